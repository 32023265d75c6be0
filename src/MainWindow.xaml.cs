using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace TriangleDotaInstaller
{
    // The one screen: folder, what the checks found, install with progress, then play.
    public partial class MainWindow : Window
    {
        readonly ExistingInstall existing = ExistingInstall.Find();
        InstallPlan plan;
        // Checks overlap when the user types; only the latest one is shown.
        int checkNumber;

        public MainWindow()
        {
            InitializeComponent();
            Title = "Установка " + GameInfo.Name + " " + GameInfo.Version;
            SubfolderBox.Content = "Создать подпапку «" + GameInfo.SubfolderName + "»";
            // The check box goes first: while the folder is still blank its check returns at once.
            SubfolderBox.IsChecked = existing == null;
            // With an install found the folder is the install itself, so the checks report an update.
            FolderBox.Text = existing != null ? existing.Location : GameInfo.DefaultBaseFolder;
            ShortcutBox.IsChecked = existing == null || GameInfo.HasDesktopShortcut;
        }

        Task<InstallPlan> CheckAsync()
        {
            string folder = FolderBox.Text;
            bool subfolder = SubfolderBox.IsChecked == true;
            // The checks walk the disk, so they stay off the UI thread.
            return Task.Run(() => InstallChecks.Check(folder, subfolder, existing));
        }

        async void Recheck()
        {
            // Locked inputs: an install is running or done, and its plan stays on screen.
            if (!FolderBox.IsEnabled) return;
            int number = ++checkNumber;
            var result = await CheckAsync();
            if (number == checkNumber && FolderBox.IsEnabled) Show(result);
        }

        void Show(InstallPlan result)
        {
            plan = result;
            TargetText.Text = plan.TargetPath != null ? "Игра будет установлена в: " + plan.TargetPath : "";
            IssueList.Children.Clear();
            foreach (var issue in plan.Issues)
                IssueList.Children.Add(new TextBlock
                {
                    Text = issue.Text,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0),
                    Foreground = issue.Level == IssueLevel.Error ? Brushes.Firebrick
                               : issue.Level == IssueLevel.Warning ? Brushes.DarkOrange : Brushes.SteelBlue,
                });
            SpaceText.Text = plan.FreeBytes.HasValue
                ? "Нужно " + Format.Size(plan.NeededBytes) + ", свободно на диске " + plan.DriveName + ": " + Format.Size(plan.FreeBytes.Value) + "."
                : "";
            InstallButton.IsEnabled = plan.CanInstall && FolderBox.IsEnabled;
            InstallButton.Content = plan.SameVersion ? "Переустановить" : plan.SameAsExisting ? "Обновить" : "Установить";
        }

        void SetInputsEnabled(bool enabled)
        {
            FolderBox.IsEnabled = BrowseButton.IsEnabled = SubfolderBox.IsEnabled = ShortcutBox.IsEnabled = enabled;
            InstallButton.IsEnabled = false;
        }

        void OnInputChanged(object sender, RoutedEventArgs e) => Recheck();

        // The user may have closed the running game meanwhile.
        void OnActivated(object sender, EventArgs e) => Recheck();

        void OnBrowse(object sender, RoutedEventArgs e)
        {
            string folder = FolderPicker.Pick(new WindowInteropHelper(this).Handle, "Папка для установки " + GameInfo.Name, FolderBox.Text);
            if (folder != null) FolderBox.Text = folder;
        }

        async void OnInstall(object sender, RoutedEventArgs e)
        {
            SetInputsEnabled(false);
            // The disk or the running game may have changed since the shown check; one still under way is dropped.
            checkNumber++;
            Show(await CheckAsync());
            // The plan just shown stays: its install button is off, and it needs no second check.
            if (!plan.CanInstall) { SetInputsEnabled(true); return; }

            InstallProgress.Visibility = Visibility.Visible;
            var result = await InstallRunner.Run(plan, ShortcutBox.IsChecked == true,
                new Progress<(double fraction, string stage)>(p => { InstallProgress.Value = p.fraction; StageText.Text = p.stage; }));
            if (!result.Ok)
            {
                MessageBox.Show(this, result.Error, GameInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
                InstallProgress.Visibility = Visibility.Collapsed;
                StageText.Text = "";
                SetInputsEnabled(true);
                Recheck();
                return;
            }
            InstallButton.Visibility = Visibility.Collapsed;
            PlayButton.Visibility = CloseButton.Visibility = Visibility.Visible;
        }

        void OnPlay(object sender, RoutedEventArgs e)
        {
            InstallRunner.Launch(plan.TargetPath);
            Close();
        }

        void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
