/*
 * Runs the settings page. It fills in the path and version texts, checks the service status every
 * 15 seconds, and restyles the FR/EN buttons and localized texts whenever the language changes.
 * Updates take two steps that share _pendingUpdate: a silent check at startup or a manual check
 * stores the update it finds and shows the install button, and only then can UpdateNow_Click
 * download that update. The script buttons search upward from the executable's folder, while the
 * folder buttons open the folders of the displayed paths.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BackupManager.Core.Services;
using BackupManager.Services;

namespace BackupManager.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// ServiceController uses this name on every status check. If no service is registered
        /// under it, every check ends in the not-installed branch.
        /// </summary>
        private const string ServiceName = "BackupManager";
        private readonly DispatcherTimer _timer;
        private readonly UpdateService _updateService = new UpdateService();
        /// <summary>
        /// Stays null until a check finds a newer version. Only ShowUpdateAvailable sets it, and
        /// UpdateNow_Click reads it, so the install button always acts on the last update found.
        /// </summary>
        private UpdateService.UpdateInfo? _pendingUpdate;

        public SettingsView()
        {
            // Must run first, because the named elements used below are null until the XAML is
            // loaded.
            InitializeComponent();

            // CommonApplicationData is the machine-wide data folder. OpenJobsFolder_Click later
            // reads this text back to decide which folder to open.
            JobsPathText.Text = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                              + @"\BackupManager\jobs.json";
            LogPathText.Text = BackupLog.FilePath;

            // Sur changement de langue, on refresh les statuts (chaînes localisées)
            // ET on rafraîchit l'état visuel des boutons FR/EN ainsi que la version affichée.
            LocalizationManager.LanguageChanged += (_, _) =>
            {
                // Dispatcher.Invoke runs the refresh on this view's UI thread and waits for it to
                // finish, so the handler can touch the controls whatever thread raises the event.
                Dispatcher.Invoke(() =>
                {
                    RefreshStatus();
                    RefreshLanguageButtons();
                    RefreshVersionText();
                });
            };

            RefreshLanguageButtons();
            RefreshVersionText();

            // Checking every 15 seconds catches service starts and stops made outside the app. The
            // direct RefreshStatus call fills the status at once instead of waiting for the first
            // tick.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _timer.Tick += (_, _) => RefreshStatus();
            _timer.Start();
            RefreshStatus();

            // Started without awaiting so the constructor returns at once. When no update is
            // found, the status text stays empty and the install button stays collapsed.
            _ = CheckForUpdateSilentlyAsync();
        }

        private void RefreshVersionText()
        {
            CurrentVersionText.Text = string.Format(
                Loc.T("Settings_CurrentVersionFormat"),
                UpdateService.CurrentVersion.ToString(3));
        }

        private async Task CheckForUpdateSilentlyAsync()
        {
            var update = await _updateService.CheckForUpdateAsync();
            if (update is null) return;

            ShowUpdateAvailable(update);
        }

        private void ShowUpdateAvailable(UpdateService.UpdateInfo update)
        {
            _pendingUpdate = update;
            UpdateStatusText.Text = string.Format(Loc.T("Settings_UpdateAvailableFormat"), update.LatestVersion);
            BtnUpdateNow.Visibility = Visibility.Visible;
        }

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The check button is disabled during the await so a second click can't start an
            // overlapping check. It is enabled again before either result is shown.
            BtnCheckUpdate.IsEnabled = false;
            UpdateStatusText.Text = Loc.T("Settings_UpdateChecking");

            var update = await _updateService.CheckForUpdateAsync();

            BtnCheckUpdate.IsEnabled = true;

            if (update is null)
            {
                UpdateStatusText.Text = Loc.T("Settings_UpdateUpToDate");
                BtnUpdateNow.Visibility = Visibility.Collapsed;
                return;
            }

            ShowUpdateAvailable(update);
        }

        private async void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingUpdate is null) return;

            // Both buttons stay disabled during the download so no check can replace
            // _pendingUpdate mid-install.
            BtnUpdateNow.IsEnabled = false;
            BtnCheckUpdate.IsEnabled = false;
            UpdateStatusText.Text = Loc.T("Settings_UpdateDownloading");

            try
            {
                await _updateService.DownloadAndApplyUpdateAsync(_pendingUpdate);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // On failure the exception message is shown and both buttons are enabled again,
                // with _pendingUpdate kept, so the same update can be retried.
                UpdateStatusText.Text = string.Format(Loc.T("Settings_UpdateFailedFormat"), ex.Message);
                BtnUpdateNow.IsEnabled = true;
                BtnCheckUpdate.IsEnabled = true;
            }
        }

        private void RefreshLanguageButtons()
        {
            // The active language gets PrimaryButton and the other gets BaseButton. Any language
            // other than "fr" or "en" leaves both on BaseButton.
            FrenchButton.Style = FindResource(LocalizationManager.CurrentLanguage == "fr"
                ? "PrimaryButton" : "BaseButton") as Style;
            EnglishButton.Style = FindResource(LocalizationManager.CurrentLanguage == "en"
                ? "PrimaryButton" : "BaseButton") as Style;
        }

        /// <summary>
        /// The button highlight isn't changed here; the LanguageChanged handler registered in the
        /// constructor updates it.
        /// </summary>
        private void French_Click(object sender, RoutedEventArgs e)
            => LocalizationManager.SetLanguage("fr", true);

        private void English_Click(object sender, RoutedEventArgs e)
            => LocalizationManager.SetLanguage("en", true);

        private void RefreshStatus()
        {
            try
            {
                // Reading Status throws when no service has this name. The catch below turns any
                // exception into the not-installed message with a muted dot.
                using var sc = new ServiceController(ServiceName);
                (string? key, string brush) = sc.Status switch
                {
                    ServiceControllerStatus.Running       => ("Settings_ServiceActive", "SuccessBrush"),
                    ServiceControllerStatus.Stopped       => ("Settings_ServiceStoppedInstalled", "WarningBrush"),
                    ServiceControllerStatus.StartPending  => ("Settings_ServiceStarting", "PrimaryBrush"),
                    _                                     => (null, "DangerBrush"),
                };
                // States without their own key, such as Paused or StopPending, show the formatted
                // state name with the danger dot.
                StatusText.Text = key != null ? Loc.T(key) : string.Format(Loc.T("Settings_ServiceState"), sc.Status);
                StatusDot.Fill = (System.Windows.Media.Brush)FindResource(brush);
            }
            catch (Exception)
            {
                StatusText.Text = Loc.T("Settings_ServiceNotInstalled");
                StatusDot.Fill = (System.Windows.Media.Brush)FindResource("TextMutedBrush");
            }
        }

        /// <summary>
        /// Cherche un fichier en remontant l'arborescence (au plus 8 niveaux) à partir
        /// du dossier de l'exécutable (<c>AppContext.BaseDirectory</c>).
        /// </summary>
        private static string? FindAncestorFile(string fileName)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Checks at most 8 folders, the executable's own folder and up to 7 parents, and stops
            // early at the drive root where Parent is null. Starting from C:\a\b\bin it tries
            // C:\a\b\bin, then C:\a\b, C:\a and C:\, and the closest match wins.
            for (int i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, fileName);
                if (File.Exists(candidate))
                    return candidate;
            }
            return null;
        }

        private void RevealInExplorer(string? path, string fileName)
        {
            if (path is null)
            {
                MessageBox.Show(string.Format(Loc.T("Settings_ScriptNotFound"), fileName), Loc.T("Settings_NotFoundTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The /select, argument opens Explorer with the file highlighted. The path is quoted
            // so a folder with spaces stays one argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                $"/select,\"{path}\"") { UseShellExecute = true });
        }

        private void OpenInstallScript_Click(object sender, RoutedEventArgs e)
            => RevealInExplorer(FindAncestorFile("install-service.ps1"), "install-service.ps1");

        private void OpenUninstallScript_Click(object sender, RoutedEventArgs e)
            => RevealInExplorer(FindAncestorFile("uninstall-service.ps1"), "uninstall-service.ps1");

        /// <summary>
        /// Ouvre le dossier de jobs.json.
        /// NB : on utilise CreateDirectory forcé avant ouverture — sinon si le fichier
        /// <c>jobs.json</c> n'a encore jamais été créé (app neuve, aucun job), le
        /// dossier <c>ProgramData\BackupManager</c> n'existe pas non plus et
        /// l'explorateur reste silencieux sans aucun message d'erreur.
        /// </summary>
        private void OpenJobsFolder_Click(object sender, RoutedEventArgs e)
            => OpenFolder(JobsPathText.Text);

        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
            => OpenFolder(LogPathText.Text);

        private static void OpenFolder(string filePath)
        {
            // The folder comes from the displayed text, so what opens always matches the path on
            // screen. CreateDirectory does nothing when the folder already exists.
            var dir = Path.GetDirectoryName(filePath)!;
            Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }
    }
}
