/*
 * Gathers the game's fixed names and the figures the installer plans with. The version comes from
 * the assembly version. Install size and the longest relative path come from AssemblyMetadata
 * attributes, read as numbers that default to 0. The payload is a manifest resource streamed on
 * demand. Its size is read once, when the class first initialises. The checks and the runner use
 * these values for path-length limits, free-space estimates and progress.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TriangleDotaInstaller
{
    // Game facts: the size figures come from the assembly metadata, the setup exe from an embedded resource.
    internal static class GameInfo
    {
        public const string Name = "Triangle Dota";
        public const string ExeName = "Triangle Dota.exe";
        public const string ProcessName = "Triangle Dota";
        public const string SubfolderName = "Triangle Dota";
        /// <summary>
        /// Subkey under HKCU or HKLM where ExistingInstall looks for the game's InstallLocation
        /// value.
        /// </summary>
        public const string RegistryKey = @"Software\84beabc6-a6ed-5757-b388-5a6214aff9f4";

        public static string Version { get; } = ReadVersion();
        public static long InstallSizeBytes { get; } = Metadata("InstallSizeBytes");
        /// <summary>
        /// Clamped to at least 1, so a missing attribute still gives a usable limit; with
        /// MaxRelativePath 60, MaxInstallPathLength is 259 - 60 - 1 = 198.
        /// </summary>
        public static int MaxRelativePath { get; } = (int)Math.Max(1L, Metadata("MaxRelativePath"));

        // The whole install must fit into MAX_PATH once the setup exe re-creates the folder tree at its destination.
        public static int MaxInstallPathLength => 259 - MaxRelativePath - 1;

        public static Stream OpenPayload()
        {
            // Returns null if the resource is missing; every caller checks for null.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe");
        }
        /// <summary>
        /// Opens and closes the resource once during type initialisation; a missing payload gives a
        /// size of 0 rather than an error.
        /// </summary>
        public static long PayloadSize { get; } = ReadPayloadSize();

        static long ReadPayloadSize()
        {
            using (var payload = OpenPayload())
                return payload != null ? payload.Length : 0L;
        }

        /// <summary>
        /// Checks both the user's desktop and the common desktop, so a shortcut created by a
        /// per-machine install is also detected.
        /// </summary>
        public static bool HasDesktopShortcut =>
            File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name + ".lnk")) ||
            File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Name + ".lnk"));

        public static string DefaultBaseFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");

        static long Metadata(string key)
        {
            var meta = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                               .FirstOrDefault(a => a.Key == key);
            // A missing key or a value that is not a whole number both give 0.
            return meta != null && long.TryParse(meta.Value, out var value) ? value : 0L;
        }
        static string ReadVersion()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "?";
        }
    }
}
