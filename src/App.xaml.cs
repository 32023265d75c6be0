/*
 * Lets only one installer run per user session. A named mutex is taken at startup, a second copy
 * shows a notice and exits, and the mutex is released on exit.
 */
using System.Threading;
using System.Windows;

namespace TriangleDotaInstaller
{
    public partial class App : Application
    {
        // One installer at a time per user session.
        private Mutex single;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool first;
            // The "Local\" prefix scopes the name to the current session, so the installer can
            // still run in another user's session; first is false when the mutex already existed.
            single = new Mutex(true, @"Local\TriangleDota.Installer", out first);
            if (!first)
            {
                MessageBox.Show("Установщик Triangle Dota уже запущен.", GameInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The null check covers an exit that happens before OnStartup created the mutex.
            single?.Dispose();
            base.OnExit(e);
        }
    }
}
