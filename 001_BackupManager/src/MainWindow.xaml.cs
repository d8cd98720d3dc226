/*
 * Main window that hosts one AppState, swaps cached pages into PageHost when the navigation radio
 * buttons change, and keeps a status bar and service indicator up to date. The status bar is
 * refreshed whenever AppState raises Changed or the language changes. A 15-second timer probes the
 * Windows service named BackupManager. When the service cannot be read, a button appears that
 * searches upward from the app folder for install-service.ps1.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BackupManager.Views;
using MahApps.Metro.IconPacks;

namespace BackupManager;

public partial class MainWindow : Window
{
    private const string ServiceName = "BackupManager";
    /// <summary>
    /// A single state instance is shared by every page, so a running backup survives navigation.
    /// </summary>
    private readonly AppState _state = new();
    /// <summary>
    /// Pages are created once per key and reused, keeping their controls and state across
    /// navigation.
    /// </summary>
    private readonly Dictionary<string, UserControl> _pages = new();
    private readonly System.Windows.Threading.DispatcherTimer _serviceStatusTimer;

    public MainWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        // Dispatcher.Invoke marshals the refresh onto the UI thread whichever thread raises
        // Changed.
        _state.Changed += (_, _) => Dispatcher.Invoke(RefreshStatusBar);
        LocalizationManager.LanguageChanged += (_, _) => Dispatcher.Invoke(() =>
        {
            RefreshStatusBar();
            RefreshServiceStatus();
        });
        AppVersionText.Text = "Version " + Services.UpdateService.CurrentVersion.ToString(3);
        NavigateTo("Dashboard");

        // Sonde périodique (toutes les 15 s) de l'état du service Windows.
        _serviceStatusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _serviceStatusTimer.Tick += (_, _) => RefreshServiceStatus();
        _serviceStatusTimer.Start();
        // An immediate probe fills the header at startup instead of leaving it empty until the
        // first tick.
        RefreshServiceStatus();
        RefreshStatusBar();

        Closing += (_, _) =>
        {
            // Jobs are saved one last time when the window closes.
            _state.SaveJobs();
            _serviceStatusTimer.Stop();
        };
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string key })
            NavigateTo(key);
    }

    private void NavigateTo(string key)
    {
        // Pages are built lazily on first visit; an unknown key throws.
        if (!_pages.TryGetValue(key, out var page))
        {
            page = key switch
            {
                "Dashboard" => new DashboardView(_state, NavigateTo),
                "Backups" => new BackupsView(_state),
                "Schedules" => new SchedulesView(_state, NavigateTo),
                "Log" => new LogView(),
                "Settings" => new SettingsView(),
                "About" => new AboutView(),
                _ => throw new ArgumentOutOfRangeException(nameof(key)),
            };
            _pages[key] = page;
        }
        PageHost.Content = page;

        foreach (var nav in new[] { NavDashboard, NavBackups, NavSchedules, NavLog, NavSettings, NavAbout })
        {
            // Setting IsChecked raises Nav_Checked, which calls NavigateTo again with the same
            // key; that call finds the page in the cache and the button already checked, so it
            // stops there.
            if (nav.Tag as string == key) nav.IsChecked = true;
        }
    }

    private void RefreshStatusBar()
    {
        LastCheckText.Text = string.Format(Loc.T("StatusBar_LastCheck"), DateTime.Now.ToString("HH:mm:ss"));
        var count = _state.TotalJobs;
        // A count of 1 uses the singular key; 0, 2 and more use the plural key.
        TaskCountText.Text = string.Format(Loc.T(count == 1 ? "StatusBar_TaskSingular" : "StatusBar_TaskPlural"), count);
        StateText.Text = Loc.T(_state.IsRunning ? "StatusBar_Running" : "StatusBar_Ready");
    }

    /// <summary>
    /// Sonde l'état réel du service Windows et met à jour l'en-tête et
    /// l'encart de la barre latérale.
    /// </summary>
    private void RefreshServiceStatus()
    {
        try
        {
            using var controller = new System.ServiceProcess.ServiceController(ServiceName);
            // Running, Stopped and StartPending have their own texts; any other state falls to the
            // danger style, where the header and subtitle show the raw status name.
            var (headerKey, dotBrush, titleKey, subKey, iconKind) = controller.Status switch
            {
                System.ServiceProcess.ServiceControllerStatus.Running => ("Header_ServiceActive", "SuccessBrush", "Sidebar_ServiceOk", "Sidebar_ServiceOkSub", "CircleCheck"),
                System.ServiceProcess.ServiceControllerStatus.Stopped => ("Header_ServiceStoppedInstalled", "WarningBrush", "Sidebar_ServiceStopped", "Sidebar_ServiceStoppedSub", "TriangleAlert"),
                System.ServiceProcess.ServiceControllerStatus.StartPending => ("Header_ServiceStarting", "PrimaryBrush", "Sidebar_ServiceStarting", "Sidebar_ServiceStartingSub", "CircleCheck"),
                _ => (null, "DangerBrush", "Sidebar_ServiceErrorTitle", null, "CircleX"),
            };

            ServiceStatusText.Text = headerKey is not null
                ? Loc.T(headerKey)
                : string.Format(Loc.T("Header_ServiceGeneric"), controller.Status);
            // The same brush colours both the header dot and the sidebar icon.
            ServiceStatusDot.Fill = (System.Windows.Media.Brush)FindResource(dotBrush);
            InstallLinkButton.Visibility = Visibility.Collapsed;

            SidebarServiceTitle.Text = Loc.T(titleKey);
            SidebarServiceSubtitle.Text = subKey is null ? controller.Status.ToString() : Loc.T(subKey);
            SidebarServiceIcon.Foreground = (System.Windows.Media.Brush)FindResource(dotBrush);
            SidebarServiceIcon.Kind = Enum.Parse<PackIconLucideKind>(iconKind);
        }
        catch (Exception)
        {
            ServiceStatusText.Text = Loc.T("Header_ServiceNotInstalled");
            ServiceStatusDot.Fill = (System.Windows.Media.Brush)FindResource("TextMutedBrush");
            InstallLinkButton.Visibility = Visibility.Visible;

            SidebarServiceTitle.Text = Loc.T("Sidebar_ServiceStopped");
            SidebarServiceSubtitle.Text = Loc.T("Sidebar_ServiceNotInstalledSub");
            SidebarServiceIcon.Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush");
            SidebarServiceIcon.Kind = PackIconLucideKind.CircleArrowLeft;
        }
    }

    private void OpenInstallScript_Click(object sender, RoutedEventArgs e)
    {
        // Remonte depuis le répertoire de sortie pour retrouver la racine du dépôt.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the base directory and up to seven ancestors, eight folders at most, and stops
        // early at the drive root when Parent is null.
        for (int i = 0; i < 8 && dir is not null; dir = dir.Parent, i++)
        {
            var candidate = Path.Combine(dir.FullName, "install-service.ps1");
            if (File.Exists(candidate))
            {
                // Opens Explorer on the containing folder with the script selected.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{candidate}\"") { UseShellExecute = true });
                return;
            }
        }
        System.Windows.MessageBox.Show(
            string.Format(Loc.T("Settings_ScriptNotFound"), "install-service.ps1"),
            Loc.T("Settings_NotFoundTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
