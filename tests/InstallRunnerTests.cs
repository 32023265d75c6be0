/*
 * Runs real installs through InstallRunner into a fresh temporary folder and reads the outcome
 * back through ExistingInstall. xUnit builds a new instance per test, so the constructor and
 * Dispose wrap each test: a GUID-named folder is created, then removed together with the current
 * user's game registry key. The tests cover a successful install, a setup failure surfaced by its
 * exit code, and a registration whose folder holds no game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace TriangleDotaInstaller.Tests
{
    // Runs the embedded setup stand-in (stubs/GameSetup) through the installer's own code.
    public class InstallRunnerTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps parallel or leftover runs from sharing a folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "td-tests-" + Guid.NewGuid().ToString("N"));

        public InstallRunnerTests() => Directory.CreateDirectory(folder);

        public void Dispose()
        {
            // False means no exception when a failed install never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(GameInfo.RegistryKey, false);
            Directory.Delete(folder, true);
        }

        // Keeps every report in order on the reporting thread, unlike Progress<T>.
        sealed class Recorder : IProgress<(double fraction, string stage)>
        {
            public readonly List<(double fraction, string stage)> Reports = new List<(double fraction, string stage)>();
            public void Report((double fraction, string stage) value) => Reports.Add(value);
        }

        /// <summary>
        /// Comparing this list before and after a run shows the installer leaves no setup exe
        /// behind in the temp folder.
        /// </summary>
        static string[] ExtractedSetups() => Directory.GetFiles(Path.GetTempPath(), "TriangleDota-Setup-*.exe");

        [Fact]
        public async Task InstallPutsTheGameIntoTheTargetAndRegistersIt()
        {
            var plan = new InstallPlan { TargetPath = Path.Combine(folder, GameInfo.SubfolderName) };
            var setupsBefore = ExtractedSetups();
            var progress = new Recorder();

            // The shortcut is off, so no desktop link is written.
            var result = await InstallRunner.Run(plan, false, progress);

            Assert.True(result.Ok, result.Error);
            Assert.True(File.Exists(Path.Combine(plan.TargetPath, GameInfo.ExeName)));
            // A finished install ends its reports at full progress with the final stage text.
            Assert.Equal((1.0, "Готово"), progress.Reports.Last());
            Assert.Equal(setupsBefore, ExtractedSetups());
            var existing = ExistingInstall.Find();
            // The registry must hold exactly the target path for Find to return it.
            Assert.Equal(plan.TargetPath, existing.Location);
            Assert.Equal(GameInfo.Version, existing.Version);
        }

        [Fact]
        public async Task InstallFailsWithTheSetupExitCode()
        {
            // The target is an existing file, so the folder cannot be created and setup exits with
            // code 1, which the error text carries.
            var plan = new InstallPlan { TargetPath = Path.Combine(folder, "file") };
            File.WriteAllText(plan.TargetPath, "");

            var result = await InstallRunner.Run(plan, false, new Recorder());

            Assert.False(result.Ok);
            Assert.Equal("Установка не удалась (код 1). Проверьте права на папку и место на диске.", result.Error);
        }

        [Fact]
        public void FindIgnoresARegistrationWithoutTheGame()
        {
            // The registration points at an empty folder with no game exe, so Find treats it as no
            // install.
            using (var key = Registry.CurrentUser.CreateSubKey(GameInfo.RegistryKey))
                key.SetValue("InstallLocation", folder);

            Assert.Null(ExistingInstall.Find());
        }
    }
}
