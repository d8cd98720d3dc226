/*
 * Lets the user manage and run the backup jobs held in the shared AppState. Toolbar buttons act on
 * the grid's selected job, while each row's buttons carry their own job in Tag. Every run path
 * ends in RunJobsAsync, which refuses to start while AppState reports a run, asks for confirmation
 * when a job is flagged Mirror, Purge or Move, and disables the toolbar until the run's task
 * completes. AppState's Changed event also sets the same toolbar from IsRunning, so the buttons
 * follow runs started from other places too.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BackupManager.Core.Models;
using BackupManager.Core.Services;

namespace BackupManager.Views
{
    public partial class BackupsView : UserControl
    {
        /// <summary>
        /// Shared application state; its Jobs collection becomes the grid's ItemsSource once, in
        /// the constructor.
        /// </summary>
        private readonly AppState _state;
        /// <summary>
        /// Replaced by a fresh source at the start of each run, and its token is passed to
        /// AppState.RunJobsAsync.
        /// </summary>
        private CancellationTokenSource _cts;

        public BackupsView(AppState state)
        {
            InitializeComponent();
            _state = state;
            JobsGrid.ItemsSource = _state.Jobs;
            // Dispatcher.Invoke runs the toolbar update on the UI thread whichever thread raises
            // Changed; the toolbar is enabled exactly when IsRunning is false.
            _state.Changed += (_, _) => Dispatcher.Invoke(() => SetControlsEnabled(!_state.IsRunning));
        }

        private void AddJob_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the dialog for a new job, and the job is added only when the
            // dialog returns true, so cancelling leaves the state untouched.
            var dlg = new AddEditJobWindow(null) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                _state.AddJob(dlg.Job);
            }
        }

        private void EditJob_Click(object sender, RoutedEventArgs e)
        {
            // Toolbar actions work on the selection; with nothing selected an information box is
            // shown and nothing else happens.
            if (JobsGrid.SelectedItem is not BackupJob job)
            {
                MessageBox.Show(Loc.T("Backups_NoSelection_Message"), Loc.T("Backups_NoSelection_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            EditJob(job);
        }

        /// <summary>
        /// Shared by the toolbar Edit button and the row menu's Edit item.
        /// </summary>
        private void EditJob(BackupJob job)
        {
            var dlg = new AddEditJobWindow(job) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                // ReplaceJob gets both the original and the dialog's job, and the dialog's job is
                // then selected so the edited row stays highlighted.
                _state.ReplaceJob(job, dlg.Job);
                JobsGrid.SelectedItem = dlg.Job;
            }
        }

        private void DeleteJob_Click(object sender, RoutedEventArgs e)
        {
            if (JobsGrid.SelectedItem is not BackupJob job)
            {
                MessageBox.Show(Loc.T("Backups_NoSelection_Message"), Loc.T("Backups_NoSelection_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DeleteJob(job);
        }

        private void DeleteJob(BackupJob job)
        {
            // Deletion always asks first; the job name fills the localized message's placeholder,
            // and any answer but Yes keeps the job.
            var answer = MessageBox.Show(
                string.Format(Loc.T("Backups_ConfirmDelete_Message"), job.Name),
                Loc.T("Backups_ConfirmDelete_Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (answer == MessageBoxResult.Yes)
            {
                _state.DeleteJob(job);
            }
        }

        private async void RunJob_Click(object sender, RoutedEventArgs e)
        {
            if (JobsGrid.SelectedItem is not BackupJob job)
            {
                MessageBox.Show(Loc.T("Backups_NoSelection_Message"), Loc.T("Backups_NoSelection_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            await RunJobsAsync(new[] { job });
        }

        private async void RunAll_Click(object sender, RoutedEventArgs e)
        {
            // With no jobs there is nothing to run, so this returns before the busy check and the
            // warning in RunJobsAsync.
            if (_state.Jobs.Count == 0)
            {
                MessageBox.Show(Loc.T("Backups_NothingConfigured_Message"), Loc.T("Backups_NothingConfigured_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // ToArray takes a snapshot, so the run covers the jobs present at click time even if
            // the collection changes afterwards.
            await RunJobsAsync(_state.Jobs.ToArray());
        }

        private async void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons take their job from Tag, which is bound to the row's item, not from the
            // grid selection.
            if (sender is not Button button || button.Tag is not BackupJob job) return;
            // Status chooses the action: Running pauses, Paused resumes, and any other status
            // starts a run through the same checks as the toolbar.
            if (job.Status == "Running") _state.PauseJob(job);
            else if (job.Status == "Paused") _state.ResumeJob(job);
            else await RunJobsAsync(new[] { job });
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not BackupJob job) return;
            _state.StopJob(job);
            _cts?.Cancel();
        }

        private void RowActions_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not BackupJob job) return;
            // A new menu is built on every click; each item's handler captures this row's job, and
            // the menu is attached to the button and opened there at once instead of waiting for a
            // right-click.
            var menu = new ContextMenu();
            var run = new MenuItem { Header = Loc.T("Backups_Run") };
            run.Click += async (_, _) => await RunJobsAsync(new[] { job });
            menu.Items.Add(run);
            var edit = new MenuItem { Header = Loc.T("Backups_Edit") };
            edit.Click += (_, _) => EditJob(job);
            menu.Items.Add(edit);
            var delete = new MenuItem { Header = Loc.T("Backups_Delete") };
            delete.Click += (_, _) => DeleteJob(job);
            menu.Items.Add(delete);
            button.ContextMenu = menu;
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }

        private async Task RunJobsAsync(BackupJob[] jobs)
        {
            if (_state.IsRunning)
            {
                MessageBox.Show(Loc.T("Backups_Busy_Message"), Loc.T("Backups_Busy_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Mirror or Purge jobs go under the destination warning and Move jobs under the source
            // warning; a job with both Mirror and Move appears in both lists.
            var destructiveDest = jobs.Where(j => j.Mirror || j.Options.Purge).Select(j => j.Name).ToArray();
            var destructiveSource = jobs.Where(j => j.Options.Move).Select(j => j.Name).ToArray();
            if (destructiveDest.Length > 0 || destructiveSource.Length > 0)
            {
                var msg = "";
                // Example: job A with Purge and job B with Move give the destination heading, "•
                // A", a blank line, the source heading, "• B", another blank line, then the
                // continue prompt.
                if (destructiveDest.Length > 0) msg += Loc.T("Backups_DestructiveDest") + "\n" + string.Join("\n", destructiveDest.Select(n => "• " + n)) + "\n\n";
                if (destructiveSource.Length > 0) msg += Loc.T("Backups_DestructiveSource") + "\n" + string.Join("\n", destructiveSource.Select(n => "• " + n)) + "\n\n";
                msg += Loc.T("Backups_Continue");
                // Any answer but Yes, including closing the box, cancels the whole run, not only
                // the flagged jobs.
                if (MessageBox.Show(msg, Loc.T("Backups_DestructiveTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            _cts = new CancellationTokenSource();
            // The toolbar is disabled before the await, so no second run can be started from it
            // while this one is in progress.
            SetControlsEnabled(false);
            RunningIndicator.Visibility = Visibility.Visible;
            // The callback receives a job and shows its name in the indicator; Dispatcher.Invoke
            // keeps that update on the UI thread whichever thread calls it.
            await _state.RunJobsAsync(jobs, _cts.Token, job => Dispatcher.Invoke(() => RunningIndicator.Text = string.Format(Loc.T("Backups_Running"), job.Name)));
            // Reached only after the awaited run completes; it hides the indicator and re-enables
            // the toolbar.
            RunningIndicator.Visibility = Visibility.Collapsed;
            SetControlsEnabled(true);
        }

        /// <summary>
        /// Only the toolbar changes; the per-row ▶, ■ and … buttons stay clickable, which is what
        /// lets a running job be paused or stopped.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            AddButton.IsEnabled = enabled;
            EditButton.IsEnabled = enabled;
            DeleteButton.IsEnabled = enabled;
            RunButton.IsEnabled = enabled;
            RunAllButton.IsEnabled = enabled;
        }

        private void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The directory and an empty file are created first so the shell always gets an
                // existing file, even before any run has written to the log.
                Directory.CreateDirectory(Path.GetDirectoryName(BackupLog.FilePath)!);
                if (!File.Exists(BackupLog.FilePath))
                {
                    File.WriteAllText(BackupLog.FilePath, "");
                }

                // UseShellExecute must be true for a document path to open in the program
                // associated with its type; with false, .NET would try to start the file as an
                // executable.
                var info = new ProcessStartInfo(BackupLog.FilePath) { UseShellExecute = true };
                Process.Start(info);
            }
            catch (Exception ex)
            {
                // Any failure while creating or opening the file ends here as an error box that
                // shows the exception message.
                MessageBox.Show(string.Format(Loc.T("Backups_LogOpenError"), ex.Message), Loc.T("Backups_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
