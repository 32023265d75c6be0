// Stand-in for the game's own setup program, which the installer carries as payload.exe and which cannot be had here.
// It does what InstallRunner expects of the real one: installs the game (a copy of this exe) into the /D= folder,
// registers it, puts the desktop shortcut and removes a copy registered in another folder. Started without /S it
// stands for the installed game and only says what it is.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace TriangleDotaInstaller
{
    internal static class GameSetup
    {
        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/S") < 0)
            {
                Console.WriteLine(GameInfo.Name + " " + GameInfo.Version + " " + Environment.CurrentDirectory);
                return 0;
            }
            // /D= comes last and unquoted: the target is the rest of the command line, spaces included.
            string line = Environment.CommandLine;
            int at = line.IndexOf(" /D=", StringComparison.Ordinal);
            if (at < 0) return 1;
            string target = line.Substring(at + 4).Trim();
            bool allUsers = Array.IndexOf(args, "/allusers") >= 0;
            try
            {
                Directory.CreateDirectory(target);
                string exe = Path.Combine(target, GameInfo.ExeName);
                File.Copy(Assembly.GetExecutingAssembly().Location, exe, true);
                if (Array.IndexOf(args, "--no-desktop-shortcut") < 0)
                {
                    string desktop = Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory);
                    Directory.CreateDirectory(desktop);
                    WriteShortcut(Path.Combine(desktop, GameInfo.Name + ".lnk"), exe, target);
                }
                string old;
                using (var baseKey = RegistryKey.OpenBaseKey(allUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
                using (var key = baseKey.CreateSubKey(GameInfo.RegistryKey))
                {
                    old = key.GetValue("InstallLocation") as string;
                    key.SetValue("InstallLocation", target);
                }
                // The game moves: the copy in the folder registered before goes.
                if (!string.IsNullOrEmpty(old) && !InstallChecks.SamePath(old, target) && Directory.Exists(old))
                    Directory.Delete(old, true);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        // A shell link (MS-SHLLINK) that holds only the exe's local path and the working folder.
        static void WriteShortcut(string path, string exe, string folder)
        {
            const int infoHeader = 0x1C, volumeId = 0x11;
            byte[] basePath = Encoding.Default.GetBytes(exe + "\0");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x10 | 0x80);           // HasLinkInfo, HasWorkingDir, IsUnicode
                w.Write(new byte[36]);                  // attributes, times, size, icon
                w.Write(1);                             // SW_SHOWNORMAL
                w.Write(new byte[12]);                  // hot key, reserved
                w.Write(infoHeader + volumeId + basePath.Length + 1);
                w.Write(infoHeader);
                w.Write(1);                             // VolumeIDAndLocalBasePath
                w.Write(infoHeader);
                w.Write(infoHeader + volumeId);
                w.Write(0);
                w.Write(infoHeader + volumeId + basePath.Length);
                w.Write(volumeId); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);   // fixed drive, no label
                w.Write(basePath);
                w.Write((byte)0);                       // empty common path suffix
                w.Write((short)folder.Length);
                w.Write(Encoding.Unicode.GetBytes(folder));
                w.Write(0);                             // terminal block
            }
        }
    }
}
