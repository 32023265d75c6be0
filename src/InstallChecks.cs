/*
 * Works out where the game will be installed and whether it can be. ExistingInstall.Find reads a
 * prior install's registration, per-user first. Check then validates the chosen folder and returns
 * an InstallPlan. The format and drive checks stop at the first error. Later checks (root, length,
 * Windows folder, folder contents, relocation, write access, free space, running game) add Errors,
 * Warnings and Info to the same plan. CanInstall is true only when a target path exists and no
 * Error was added. Format supplies the version and size text that those messages embed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace TriangleDotaInstaller
{
    // An install already on this machine (read from its uninstaller registration).
    internal sealed class ExistingInstall
    {
        public string Location { get; }
        public string Version { get; }        // may be null
        public bool PerMachine { get; }

        ExistingInstall(string location, string version, bool perMachine)
        { Location = location; Version = version; PerMachine = perMachine; }

        /// <summary>
        /// The per-user registration wins; the machine-wide one is only consulted when HKCU has
        /// none.
        /// </summary>
        public static ExistingInstall Find() =>
            Read(RegistryHive.CurrentUser, false) ?? Read(RegistryHive.LocalMachine, true);

        static ExistingInstall Read(RegistryHive hive, bool perMachine)
        {
            try
            {
                // The 64-bit registry view is requested explicitly, so a 32-bit process still
                // reads the same key as a 64-bit one.
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(GameInfo.RegistryKey))
                {
                    var location = key?.GetValue("InstallLocation") as string;
                    if (string.IsNullOrEmpty(location)) return null;
                    var exe = Path.Combine(location, GameInfo.ExeName);
                    if (!File.Exists(exe)) return null;     // registration points at a gone folder - not an install
                    // The product version is read from the exe itself and shortened to
                    // Major.Minor.Build; any failure in this method makes the install count as
                    // absent.
                    return new ExistingInstall(location, Format.Version(FileVersionInfo.GetVersionInfo(exe).ProductVersion), perMachine);
                }
            }
            catch (Exception) { return null; }
        }
    }

    internal enum IssueLevel { Error, Warning, Info }

    internal sealed class Issue
    {
        public IssueLevel Level { get; }
        public string Text { get; }
        public Issue(IssueLevel level, string text) { Level = level; Text = text; }
    }

    internal sealed class InstallPlan
    {
        public string TargetPath { get; set; }          // computed even while there are errors
        public bool NeedsAdmin { get; set; }
        public bool SameAsExisting { get; set; }        // the target already holds this game - the install will update it
        public bool SameVersion { get; set; }           // the target already holds this version - the install will just reinstall it
        public string DriveName { get; set; }
        public long? FreeBytes { get; set; }            // null - the drive could not be examined
        public long NeededBytes { get; set; }

        /// <summary>
        /// TargetPath is null exactly when Check stopped at a path-format error, so that case alone
        /// also blocks installing.
        /// </summary>
        public bool CanInstall => TargetPath != null && Issues.All(i => i.Level != IssueLevel.Error);

        public List<Issue> Issues { get; } = new List<Issue>();
        public void Error(string text) => Issues.Add(new Issue(IssueLevel.Error, text));
        public void Warning(string text) => Issues.Add(new Issue(IssueLevel.Warning, text));
        public void Info(string text) => Issues.Add(new Issue(IssueLevel.Info, text));
    }

    // Everything except copying: resolving the folder, recognising an existing install, the access the target path needs,
    // free space, and whether the game is running.
    internal static class InstallChecks
    {
        /// <summary>
        /// 50 MiB of headroom added on top of every space requirement.
        /// </summary>
        const long SpareBytes = 50L * 1024 * 1024;

        // Where the game will end up for this base folder (null until it can be spelled at all).
        public static string ResolveTarget(string baseFolder, bool subfolder)
        {
            // Surrounding spaces and quotes from a pasted path are removed. For example, "
            // "D:\Games" " with subfolder gives "D:\Games\Triangle Dota", and "D:\" without
            // subfolder gives "D:\": a drive root keeps its trailing backslash, other paths lose
            // theirs.
            var raw = baseFolder.Trim().Trim('"');
            if (raw.Length == 0) return null;
            try
            {
                var full = Path.GetFullPath(raw);
                // GetFullPath throws on malformed input, and the catch turns that into null.
                return subfolder ? Path.Combine(full, GameInfo.SubfolderName) : full.TrimEnd('\\', '/') + (IsDriveRoot(full) ? "\\" : "");
            }
            catch (Exception) { return null; }
        }

        public static InstallPlan Check(string baseFolder, bool subfolder, ExistingInstall existing)
        {
            var plan = new InstallPlan();
            var raw = baseFolder.Trim().Trim('"');
            if (raw.Length == 0) { plan.Error("Укажите папку для установки."); return plan; }
            if (raw.StartsWith(@"\\")) { plan.Error("Сетевые папки не поддерживаются — выберите папку на локальном диске."); return plan; }
            // Only drive-letter paths pass: the second character must be ':' and the path at least
            // three characters long, so relative paths and paths like "C:" are refused.
            if (raw.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(raw) || raw.Length < 3 || raw[1] != ':')
            { plan.Error(@"Неверный путь. Пример: C:\Games"); return plan; }
            string target = ResolveTarget(raw, subfolder);
            // The first two characters ("C:") are skipped, so only a colon or wildcard later in
            // the path counts as invalid.
            if (target == null || target.Substring(2).IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            { plan.Error(@"Неверный путь. Пример: C:\Games"); return plan; }
            plan.TargetPath = target;

            DriveInfo drive;
            try { drive = new DriveInfo(Path.GetPathRoot(target)); }
            catch (Exception) { plan.Error("Неверный диск."); return plan; }
            plan.DriveName = drive.Name.TrimEnd('\\');
            // The drive is checked for readiness before its type or free space is read.
            if (!drive.IsReady) { plan.Error("Диск " + plan.DriveName + " недоступен."); return plan; }
            if (drive.DriveType == DriveType.CDRom || drive.DriveType == DriveType.Network)
            { plan.Error("На диск " + plan.DriveName + " установить нельзя — выберите локальный диск."); return plan; }   // RemovableMedia (flash) is allowed

            // From here on, errors accumulate instead of returning early, so the user sees every
            // problem at once.
            if (IsDriveRoot(target)) plan.Error("Нельзя ставить прямо в корень диска — включите «Создать подпапку».");
            // For example, with a limit of 198, a 210-character target gives an error naming both
            // numbers.
            if (target.Length > GameInfo.MaxInstallPathLength)
                plan.Error(string.Format("Слишком длинный путь: {0} символов, можно до {1}.", target.Length, GameInfo.MaxInstallPathLength));
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (IsUnder(target, windows)) plan.Error("Нельзя ставить в системную папку Windows.");

            // What is already in the target folder.
            if (File.Exists(target.TrimEnd('\\')) && !IsDriveRoot(target)) plan.Error("По этому пути лежит файл, а не папка.");
            else if (Directory.Exists(target))
            {
                if (File.Exists(Path.Combine(target, GameInfo.ExeName)))
                {
                    plan.SameAsExisting = true;
                    // The registration of this very folder knows the version; otherwise the exe in it is asked.
                    var current = existing != null && SamePath(existing.Location, target)
                        ? existing.Version
                        : FileVersion(Path.Combine(target, GameInfo.ExeName));
                    // Both sides are Major.Minor.Build strings, so an install whose exe carries
                    // only a fourth-part change counts as the same version.
                    plan.SameVersion = current == GameInfo.Version;
                    plan.Info(plan.SameVersion
                        ? "Здесь уже установлена эта версия (" + current + ") — она будет переустановлена."
                        : "Здесь установлена версия " + (current ?? "?") + " — она будет обновлена до " + GameInfo.Version + ".");
                }
                // The uninstaller removes the whole folder: refuse a folder that holds anything it did not put there.
                else if (!IsEmpty(target))
                    plan.Error("Папка не пустая. При удалении игры удаляется вся папка установки вместе с чужими файлами — включите «Создать подпапку» или выберите пустую папку.");
            }

            // Installing somewhere other than the registered location means the old copy is
            // removed; this is a warning, not an error.
            if (existing != null && !SamePath(existing.Location, target))
                plan.Warning("Установленная версия " + (existing.Version ?? "?") + " в «" + existing.Location + "» будет удалена — игра переедет в новую папку. Настройки сохранятся.");

            // Writing: the first existing ancestor decides (creating the folder tree may need admin rights too).
            string existingAncestor = NearestExisting(target);
            if (existingAncestor != null)
            {
                // When no ancestor exists at all, no probe is made and no access issue is
                // reported.
                var probe = TryWrite(existingAncestor);
                if (probe == WriteAccess.Denied)
                {
                    plan.NeedsAdmin = true;
                    plan.Warning("Для этой папки нужны права администратора — Windows спросит разрешение. Игра будет установлена для всех пользователей, обновления тоже будут спрашивать права.");
                }
                else if (probe == WriteAccess.ReadOnly) plan.Error("Диск " + plan.DriveName + " доступен только для чтения.");
            }

            // Free space. When TEMP is on the target drive, the extracted setup exe takes space there too.
            long needed = GameInfo.InstallSizeBytes + SpareBytes;
            // For example, with an install size of 2 GiB and 1.5 GiB already in the folder, the
            // need is 2 GiB + 50 MiB - 1.5 GiB; the result never drops below the 50 MiB spare.
            if (plan.SameAsExisting) needed = Math.Max(SpareBytes, needed - DirectorySize(target));   // updating reuses the old bytes
            string temp = Path.GetTempPath();
            // The drives are compared by root string, such as "C:\" against "C:\", without regard
            // to case.
            bool tempOnTarget = string.Equals(Path.GetPathRoot(temp), drive.Name, StringComparison.OrdinalIgnoreCase);
            // The setup exe is extracted to TEMP, so its size counts against the target drive only
            // when TEMP lives on it.
            if (tempOnTarget) needed += GameInfo.PayloadSize;
            plan.NeededBytes = needed;
            plan.FreeBytes = drive.AvailableFreeSpace;
            if (drive.AvailableFreeSpace < needed)
                plan.Error("Не хватает места на диске " + plan.DriveName + ": нужно " + Format.Size(needed) + ", свободно " + Format.Size(drive.AvailableFreeSpace) + ".");
            // A TEMP drive that cannot be examined is ignored rather than reported.
            if (!tempOnTarget)
            {
                try
                {
                    var tempDrive = new DriveInfo(Path.GetPathRoot(temp));
                    if (tempDrive.IsReady && tempDrive.AvailableFreeSpace < GameInfo.PayloadSize + SpareBytes)
                        plan.Error("Не хватает места для временных файлов на диске " + tempDrive.Name.TrimEnd('\\') + ": нужно " + Format.Size(GameInfo.PayloadSize + SpareBytes) + ".");
                }
                catch (Exception) { }
            }

            // Checked last, so the result reflects the moment the check ran; the runner relies on
            // the setup's exit code if the game starts afterwards.
            if (IsGameRunning()) plan.Error("Игра запущена — закройте Triangle Dota, чтобы продолжить.");
            return plan;
        }

        public static bool IsGameRunning()
        {
            var processes = Process.GetProcessesByName(GameInfo.ProcessName);
            // The handles are released at once; only the count is needed.
            foreach (var p in processes) p.Dispose();
            return processes.Length > 0;
        }

        /// <summary>
        /// Also polled by InstallRunner to estimate progress. Unreadable files are skipped, and an
        /// enumeration failure returns the total gathered so far.
        /// </summary>
        public static long DirectorySize(string path)
        {
            long total = 0;
            try
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    try { total += new FileInfo(file).Length; } catch (Exception) { }
            }
            catch (Exception) { }    // partially unreadable - the size is approximate
            return total;
        }

        enum WriteAccess { Ok, Denied, ReadOnly }

        /// <summary>
        /// Creates and deletes an empty file with a random name, so it never collides with an
        /// existing file.
        /// </summary>
        static WriteAccess TryWrite(string folder)
        {
            string probe = Path.Combine(folder, ".td-write-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return WriteAccess.Ok;
            }
            catch (UnauthorizedAccessException) { return WriteAccess.Denied; }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 19) { return WriteAccess.ReadOnly; }   // ERROR_WRITE_PROTECT
            catch (Exception) { return WriteAccess.Denied; }
        }

        static string NearestExisting(string path)
        {
            var dir = new DirectoryInfo(path);
            while (dir != null && !dir.Exists) dir = dir.Parent;
            return dir != null ? dir.FullName : null;
        }

        static bool IsEmpty(string path)
        {
            try { return !Directory.EnumerateFileSystemEntries(path).Any(); }
            catch (Exception) { return false; }   // unreadable: treat as non-empty, the safe side
        }

        /// <summary>
        /// After trimming, "C:\" and "C:" both have length 2 and count as roots, while "C:\a" does
        /// not.
        /// </summary>
        static bool IsDriveRoot(string path) => path.TrimEnd('\\', '/').Length <= 2;   // "C:"

        static bool IsUnder(string path, string folder)
        {
            if (folder.Length == 0) return false;
            // The added backslash keeps "C:\WindowsApps" from matching "C:\Windows";
            // "C:\Windows\Temp" does match.
            return SamePath(path, folder) || path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trailing slashes and case are ignored, so "c:\games\" equals "C:\Games".
        /// </summary>
        public static bool SamePath(string a, string b) =>
            string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

        static string FileVersion(string exe)
        {
            try { return Format.Version(FileVersionInfo.GetVersionInfo(exe).ProductVersion); }
            catch (Exception) { return null; }
        }
    }

    internal static class Format
    {
        // Shortens a version to Major.Minor.Build; anything that does not parse is returned as is.
        public static string Version(string raw)
        {
            if (!System.Version.TryParse(raw ?? "", out var v)) return raw;
            // Build is -1 when only two parts were given, so "1.2" becomes "1.2.0".
            return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }

        public static string Size(long bytes)
        {
            // Values of 1 GiB and up show one optional decimal, for example 1610612736 bytes gives
            // "1.5 ГБ".
            if (bytes >= 1024L * 1024 * 1024) return string.Format("{0:0.#} ГБ", bytes / (1024.0 * 1024 * 1024));
            // Values below 1 GiB are whole MiB rounded down, and never less than 1, so 300 KB
            // shows as "1 МБ".
            return $"{Math.Max(1, bytes / (1024L * 1024))} МБ";
        }
    }
}
