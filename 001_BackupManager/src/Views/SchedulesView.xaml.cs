/*
 * Lists the jobs whose schedule is enabled, each with an Edit button, and offers a way back to the
 * Backups page when there are none. The list is rebuilt from AppState when the view loads and
 * whenever Changed is raised.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BackupManager.Core.Models;

namespace BackupManager.Views
{
    public partial class SchedulesView : UserControl
    {
        private readonly AppState _state;
        private readonly Action<string> _navigate;

        public SchedulesView(AppState state, Action<string> navigate)
        {
            InitializeComponent();
            _state = state;
            _navigate = navigate;
            _state.Changed += (_, _) => Dispatcher.Invoke(Refresh);
            Loaded += (_, _) => Refresh();
        }

        private void Refresh()
        {
            // ToList copies the filtered jobs, so the displayed list changes only on the next
            // Refresh.
            var scheduled = _state.Jobs.Where(j => j.ScheduleEnabled).ToList();
            ScheduleList.ItemsSource = scheduled;
            EmptyState.Visibility = scheduled.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ScheduleList.Visibility = scheduled.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void EditJob_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.Tag is not BackupJob job) return;
            // Opens the same dialog as the Backups page for the row's job taken from Tag; only a
            // true result replaces that job in AppState.
            var dlg = new AddEditJobWindow(job) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                _state.ReplaceJob(job, dlg.Job);
            }
        }

        private void GoToBackups_Click(object sender, RoutedEventArgs e) => _navigate("Backups");
    }
}
