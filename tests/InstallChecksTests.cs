/*
 * Exercises the installer's pure checks and text helpers: folder text that cannot name a local
 * folder yields exactly one error and no target, quoted paths are unquoted and may get the game's
 * subfolder appended, versions are padded or cut to three parts, and sizes switch from megabytes
 * to gigabytes at one gigabyte.
 */
using System.IO;
using Xunit;

namespace TriangleDotaInstaller.Tests
{
    public class InstallChecksTests
    {
        [Theory]
        [InlineData("   ", "Укажите папку для установки.")]
        [InlineData(@"\\server\share", "Сетевые папки не поддерживаются — выберите папку на локальном диске.")]
        [InlineData("Games", @"Неверный путь. Пример: C:\Games")]
        public void CheckRefusesBadInput(string folder, string message)
        {
            // No existing install is passed, so the outcome depends on the folder text alone.
            var plan = InstallChecks.Check(folder, true, null);

            Assert.Null(plan.TargetPath);
            Assert.False(plan.CanInstall);
            // Single fails if validation reports more than one issue, so each bad input must stop
            // at its first error.
            var issue = Assert.Single(plan.Issues);
            Assert.Equal(IssueLevel.Error, issue.Level);
            Assert.Equal(message, issue.Text);
        }

        [Fact]
        public void ResolveTargetStripsQuotesAndAppendsSubfolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Games");

            Assert.Null(InstallChecks.ResolveTarget("  ", true));
            // With the subfolder off, a pasted quoted path resolves to the bare folder.
            Assert.Equal(folder, InstallChecks.ResolveTarget("\"" + folder + "\"", false));
            Assert.Equal(Path.Combine(folder, GameInfo.SubfolderName), InstallChecks.ResolveTarget(folder, true));
        }

        [Fact]
        public void FormatVersionKeepsThreeParts()
        {
            // Two parts gain a zero, four parts lose the last, and a non-numeric tail is kept.
            Assert.Equal("1.2.0", Format.Version("1.2"));
            Assert.Equal("1.2.3", Format.Version("1.2.3.4"));
            Assert.Equal("1.2-beta", Format.Version("1.2-beta"));
            Assert.Null(Format.Version(null));
        }

        [Fact]
        public void FormatSizeUsesMegabytesBelowOneGigabyte()
        {
            // 500 KB is about 0.49 MB, yet it shows as 1 МБ rather than 0.
            Assert.Equal("1 МБ", Format.Size(500 * 1024));
            Assert.Equal("300 МБ", Format.Size(300L * 1024 * 1024));
            // 3584 MB is 3.5 GB; the expected text uses the current culture's decimal separator so
            // the test holds in any locale.
            Assert.Equal(3.5.ToString("0.#") + " ГБ", Format.Size(3584L * 1024 * 1024));
        }
    }
}
