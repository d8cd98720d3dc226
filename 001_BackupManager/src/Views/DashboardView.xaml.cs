/*
 * Shows job counts from AppState and the latest log entries, and passes navigation to the Log page
 * to the host through the navigate callback. The counts are redrawn whenever AppState raises
 * Changed or the language changes. The activity list is read from the log at construction and
 * again on every tick of a 30-second timer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BackupManager.Services;

namespace BackupManager.Views
{
    public partial class DashboardView : UserControl
    {
        private readonly AppState _state;
        private readonly Action<string> _navigate;
        private readonly DispatcherTimer _refreshTimer;

        public DashboardView(AppState state, Action<string> navigate)
        {
            InitializeComponent();
            _state = state;
            _navigate = navigate;

            _state.Changed += (_, _) => Dispatcher.Invoke(RefreshKpis);
            LocalizationManager.LanguageChanged += (_, _) => Dispatcher.Invoke(RefreshKpis);

            // Polling is the only way new log entries reach this view, since no event here reports
            // them.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _refreshTimer.Tick += (_, _) => RefreshActivity();
            _refreshTimer.Start();

            RefreshKpis();
            RefreshActivity();
        }

        private void RefreshKpis()
        {
            TotalJobsText.Text = _state.TotalJobs.ToString();
            ScheduledJobsText.Text = _state.ScheduledJobs.ToString();
            ErrorJobsText.Text = _state.ErrorJobs.ToString();
            // A null LastRunAny is shown as the localized never text, which is why a language
            // change also refreshes the counts.
            LastRunText.Text = _state.LastRunAny.HasValue ? _state.LastRunAny.Value.ToString("dd-MM-yyyy HH:mm") : Loc.T("Common_Never");
        }

        private void RefreshActivity()
        {
            // Only the first six entries, in the order ReadAll returns them, are shown; an empty
            // result swaps the list for the empty-state panel.
            var entries = ActivityLogParser.ReadAll().Take(6).ToList();
            ActivityList.ItemsSource = entries;
            EmptyState.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ActivityList.Visibility = entries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ViewAll_Click(object sender, RoutedEventArgs e) => _navigate("Log");
    }
}
