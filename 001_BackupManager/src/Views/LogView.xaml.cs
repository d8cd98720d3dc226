/*
 * Shows the whole activity log and lets the user re-read, export or clear it. Each action reads
 * the log afresh through ActivityLogParser.ReadAll, and the view keeps no state of its own, so a
 * refresh after clearing shows exactly what is left in the file.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using BackupManager.Core.Services;
using BackupManager.Services;
using Microsoft.Win32;

namespace BackupManager.Views
{
    public partial class LogView : UserControl
    {
        public LogView()
        {
            InitializeComponent();
            // A language change re-reads and re-binds the entries, just as the Refresh button
            // does.
            LocalizationManager.LanguageChanged += (_, _) => Dispatcher.Invoke(Refresh);
            Refresh();
        }

        private void Refresh()
        {
            var entries = ActivityLogParser.ReadAll();
            ActivityList.ItemsSource = entries;
            // Either the empty-state panel or the list is visible, never both.
            EmptyState.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ActivityList.Visibility = entries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Export reads the log again instead of reusing the displayed list, so entries written
            // since the last refresh are included; an empty log stops before the save dialog
            // opens.
            var entries = ActivityLogParser.ReadAll();
            if (entries.Count == 0)
            {
                MessageBox.Show(Loc.T("Log_ExportEmpty_Message"), Loc.T("Log_ExportEmpty_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The suggested file name carries today's date in yyyy-MM-dd form; cancelling the
            // dialog writes nothing.
            var dialog = new SaveFileDialog
            {
                Title = Loc.T("Log_ExportDialogTitle"),
                Filter = Loc.T("Log_ExportFilter"),
                FileName = $"journal-sauvegardes_{DateTime.Now:yyyy-MM-dd}.txt",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var sb = new StringBuilder();
            foreach (var entry in entries)
            {
                // One line per entry: the timestamp in brackets, the kind in parentheses, the job
                // name, a dash, then the message.
                sb.AppendLine($"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss}] ({entry.Kind}) {entry.JobName} — {entry.Message}");
            }

            try
            {
                File.WriteAllText(dialog.FileName, sb.ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Loc.T("Log_ExportError"), ex.Message), Loc.T("Log_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            var answer = MessageBox.Show(
                Loc.T("Log_ClearConfirm_Message"),
                Loc.T("Log_ClearConfirm_Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Clearing truncates the log file to empty rather than deleting it; on failure an
                // error box reports it and the list is left as it was.
                File.WriteAllText(BackupLog.FilePath, "");
                Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Loc.T("Log_ClearError"), ex.Message), Loc.T("Log_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
