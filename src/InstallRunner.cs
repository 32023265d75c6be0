/*
 * Carries out an install that passed the checks. Run copies the embedded setup exe to a uniquely
 * named TEMP file on a worker thread. It then starts that exe silently with arguments taken from
 * the plan, elevated when the plan needs admin rights. While the setup runs, Run estimates
 * progress from the growing size of the target folder. Success means a zero exit code and the game
 * exe present afterwards. The temporary exe is deleted in every outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TriangleDotaInstaller
{
    /// <summary>
    /// Either Ok with no message or failed with a user-facing message; the private constructor
    /// allows only these two shapes.
    /// </summary>
    internal sealed class InstallResult
    {
        public bool Ok { get; }
        public string Error { get; }     // null when Ok
        InstallResult(bool ok, string error) { Ok = ok; Error = error; }
        public static InstallResult Success() => new InstallResult(true, null);
        public static InstallResult Fail(string error) => new InstallResult(false, error);
    }

    // Unpack the payload, run the game's own setup exe hidden and track its progress.
    internal static class InstallRunner
    {
        // Extraction fills the first 15% of the bar; the rest follows the growing size of the installed folder.
        const double ExtractShare = 0.15;
        /// <summary>
        /// How often the target folder is re-measured while the setup runs.
        /// </summary>
        const int PollMs = 250;

        /// <summary>
        /// Progress is reported as a 0..1 fraction plus a stage label; failures come back as an
        /// InstallResult rather than as exceptions, except for unexpected ones such as a failing
        /// progress callback.
        /// </summary>
        public static async Task<InstallResult> Run(InstallPlan plan, bool desktopShortcut, IProgress<(double fraction, string stage)> progress)
        {
            string target = plan.TargetPath;
            // A GUID in the file name keeps parallel or leftover files from clashing; Extract's
            // CreateNew relies on the name being new.
            string temp = Path.Combine(Path.GetTempPath(),
                $"TriangleDota-Setup-{GameInfo.Version}-{Guid.NewGuid():N}.exe");
            try
            {
                progress.Report((0, "Распаковка…"));
                // The copy runs off the calling thread so a large payload does not block the
                // window; extraction progress is scaled into 0..0.15.
                string extractError = await Task.Run(() => Extract(temp, fraction =>
                    progress.Report((fraction * ExtractShare, "Распаковка…"))));
                if (extractError != null) return InstallResult.Fail(extractError);

                progress.Report((ExtractShare, "Установка файлов…"));
                // For example, no shortcut and no admin gives "/S --no-desktop-shortcut
                // /currentuser /D=C:\Games\Triangle Dota", with the trailing backslash stripped
                // from the target.
                string args = "/S"
                    + (desktopShortcut ? "" : " --no-desktop-shortcut")
                    + (plan.NeedsAdmin ? " /allusers" : " /currentuser")
                    + " /D=" + target.TrimEnd('\\');
                // The "runas" verb takes effect only through ShellExecute, so UseShellExecute is
                // tied to NeedsAdmin.
                var start = new ProcessStartInfo(temp, args)
                {
                    UseShellExecute = plan.NeedsAdmin,
                    Verb = plan.NeedsAdmin ? "runas" : "",
                    WorkingDirectory = Path.GetTempPath(),
                };
                Process process;
                try
                {
                    process = Process.Start(start) ?? throw new InvalidOperationException("Process.Start вернул null");
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)   // user answered No in UAC
                {
                    return InstallResult.Fail("Нет прав администратора: в окне Windows нажали «Нет». Выберите другую папку или разрешите установку.");
                }
                catch (Exception ex)
                {
                    return InstallResult.Fail("Не удалось запустить установку: " + ex.Message + ". Возможно, файл заблокировал антивирус.");
                }

                using (process)
                {
                    // Clamped to 1 so the division below is defined even when no install size was
                    // recorded.
                    long expected = Math.Max(1, GameInfo.InstallSizeBytes);
                    double shown = ExtractShare;
                    while (!process.HasExited)
                    {
                        await Task.Delay(PollMs);
                        // The bar rises from 0.15 toward 0.98 and never moves backwards; for
                        // example, half of the expected bytes gives 0.15 + 0.5 × 0.83 = 0.565.
                        double fraction = Math.Min(1.0, (double)InstallChecks.DirectorySize(target) / expected);
                        shown = Math.Max(shown, ExtractShare + fraction * 0.83);
                        progress.Report((shown, "Установка файлов…"));
                    }
                    // Exit code 2 gets its own message; any other nonzero code is shown with its
                    // number.
                    if (process.ExitCode != 0)
                        return InstallResult.Fail(process.ExitCode == 2
                            ? "Установка прервана. Проверьте, что игра закрыта, и попробуйте снова."
                            : string.Format("Установка не удалась (код {0}). Проверьте права на папку и место на диске.", process.ExitCode));
                }

                // A zero exit code alone does not count as success; the game exe must be present.
                if (!File.Exists(Path.Combine(target, GameInfo.ExeName)))
                    return InstallResult.Fail("Установка завершилась, но файлов игры в папке нет. Возможно, их удалил антивирус.");

                progress.Report((1, "Готово"));
                return InstallResult.Success();
            }
            finally
            {
                // Runs on every path, including failures and exceptions, after the child process
                // has exited or was never started.
                TryDelete(temp);
            }
        }

        // Copies the embedded setup exe into the file.
        static string Extract(string path, Action<double> onProgress)
        {
            try
            {
                using (var source = GameInfo.OpenPayload())
                {
                    if (source == null) return "Установщик повреждён: внутри нет файлов игры. Скачайте его заново.";
                    // CreateNew fails rather than overwrites if the file already exists; the 1 MiB
                    // buffer matches the copy buffer.
                    using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                    {
                        var buffer = new byte[1 << 20];
                        long copied = 0;
                        int n;
                        while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, n);
                            copied += n;
                            // Max(1, ...) keeps the fraction defined for an empty resource.
                            onProgress((double)copied / Math.Max(1, source.Length));
                        }
                    }
                }
                return null;
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 112 /*DISK_FULL*/ || (ex.HResult & 0xFFFF) == 39 /*HANDLE_DISK_FULL*/)
            {
                return "Не хватает места для временных файлов. Освободите место на системном диске.";
            }
            catch (Exception ex)
            {
                return "Не удалось распаковать установщик: " + ex.Message;
            }
        }

        static void TryDelete(string path)
        {
            // Up to five attempts 200 ms apart; a file still locked after that is left in TEMP.
            for (int i = 0; i < 5; i++)
            {
                try { if (File.Exists(path)) File.Delete(path); break; }
                catch (Exception) { Thread.Sleep(200); }   // antivirus still holding it right after the child exited
            }
        }

        // Starts the installed game.
        public static void Launch(string target)
        {
            // Started through the shell with the install folder as working directory; the Process
            // object, if one is returned, is released at once.
            var start = new ProcessStartInfo(Path.Combine(target, GameInfo.ExeName))
            {
                UseShellExecute = true,
                WorkingDirectory = target,
            };
            Process.Start(start)?.Dispose();
        }
    }
}
