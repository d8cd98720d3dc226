/*
 * Edits a backup job in a modal dialog: the constructor fills the choice lists, copies a new or
 * cloned job into the controls, and Save_Click validates the input before writing the controls
 * back into Job. Two tuple tables pair each weekday checkbox with its DayOfWeek, and each option
 * checkbox with a getter and setter on RobocopyOptions. Loading and saving both loop over these
 * tables. Combo values are matched and parsed as digit strings, and the caller reads Job once
 * DialogResult is true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BackupManager.Core.Models;

namespace BackupManager;

public partial class AddEditJobWindow : Window
{
    /// <summary>
    /// Set from whether a job was passed in, and used here only to pick the window title key.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// Listed Monday to Sunday; read when loading ScheduleDays and filtered again on save to
    /// rebuild the set.
    /// </summary>
    private readonly (CheckBox Box, DayOfWeek Day)[] _dayBoxes;
    /// <summary>
    /// Get fills each checkbox in the constructor and Set writes it back in Save_Click, so a new
    /// boolean option needs only one row here plus its checkbox in the XAML.
    /// </summary>
    private readonly (CheckBox Box, Func<RobocopyOptions, bool> Get, Action<RobocopyOptions, bool> Set)[] _optionBoxes;

    public AddEditJobWindow(BackupJob? existing = null)
    {
        InitializeComponent();
        // SourceInitialized is raised once the window's native handle exists, so Apply runs after
        // that point and not inside the constructor.
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);

        _dayBoxes =
        [
            (DayLun, DayOfWeek.Monday),    (DayMar, DayOfWeek.Tuesday),
            (DayMer, DayOfWeek.Wednesday), (DayJeu, DayOfWeek.Thursday),
            (DayVen, DayOfWeek.Friday),    (DaySam, DayOfWeek.Saturday),
            (DayDim, DayOfWeek.Sunday)
        ];

        _optionBoxes =
        [
            (OptCopySubdirs,       o => o.CopySubdirectories, (o, v) => o.CopySubdirectories = v),
            (OptPurge,             o => o.Purge,              (o, v) => o.Purge = v),
            (OptMove,              o => o.Move,               (o, v) => o.Move = v),
            (OptRestartable,       o => o.RestartableMode,    (o, v) => o.RestartableMode = v),
            (OptBackupMode,        o => o.BackupMode,         (o, v) => o.BackupMode = v),
            (OptMultiThreaded,     o => o.MultiThreaded,      (o, v) => o.MultiThreaded = v),
            (OptUnbuffered,        o => o.UnbufferedIO,       (o, v) => o.UnbufferedIO = v),
            (OptCopyAll,           o => o.CopyAll,            (o, v) => o.CopyAll = v),
            (OptCopySecurity,      o => o.CopySecurity,       (o, v) => o.CopySecurity = v),
            (OptDirTimestamps,     o => o.DirectoryTimestamps, (o, v) => o.DirectoryTimestamps = v),
            (OptExcludeJunctions,  o => o.ExcludeJunctions,   (o, v) => o.ExcludeJunctions = v),
            (OptExcludeOlder,      o => o.ExcludeOlder,       (o, v) => o.ExcludeOlder = v),
            (OptExcludeNewer,      o => o.ExcludeNewer,       (o, v) => o.ExcludeNewer = v),
            (OptExcludeChanged,    o => o.ExcludeChanged,     (o, v) => o.ExcludeChanged = v),
            (OptExcludeExtra,      o => o.ExcludeExtra,       (o, v) => o.ExcludeExtra = v),
            (OptExcludeLonely,     o => o.ExcludeLonely,      (o, v) => o.ExcludeLonely = v),
            (OptArchiveOnly,       o => o.ArchiveOnly,        (o, v) => o.ArchiveOnly = v),
            (OptArchiveReset,      o => o.ArchiveOnlyReset,   (o, v) => o.ArchiveOnlyReset = v),
            (OptVerbose,           o => o.Verbose,            (o, v) => o.Verbose = v),
            (OptListOnly,          o => o.ListOnly,           (o, v) => o.ListOnly = v),
            (OptShowFullPath,      o => o.ShowFullPath,       (o, v) => o.ShowFullPath = v),
            (OptIncludeTimestamps, o => o.IncludeTimestamps,  (o, v) => o.IncludeTimestamps = v)
        ];

        // Heures 0-23, minutes par quart d'heure.
        for (int h = 0; h < 24; h++) HourCombo.Items.Add(h.ToString("00"));
        // Only quarter-hour minutes are offered, so a saved minute is first passed through
        // RoundToQuarter before it is selected.
        foreach (int m in new[] { 0, 15, 30, 45 }) MinuteCombo.Items.Add(m.ToString("00"));

        // Items are strings, so a saved value is selected by comparing its ToString, and Save
        // turns the selection back into a number with int.Parse.
        foreach (int tc in new[] { 2, 4, 8, 16, 32, 64 }) ThreadCountCombo.Items.Add(tc.ToString());
        foreach (int r in new[] { 0, 1, 2, 3, 5, 10 }) RetriesCombo.Items.Add(r.ToString());
        foreach (int w in new[] { 0, 1, 2, 5, 10, 30 }) WaitCombo.Items.Add(w.ToString());

        _isNew = existing is null;
        // Editing works on a separate BackupJob built by Clone, so assignments to Job's own
        // properties do not touch the object passed in.
        Job = existing is null ? new BackupJob() : Clone(existing);

        Title = Loc.T(_isNew ? "Job_TitleNew" : "Job_TitleEdit");
        NameBox.Text = Job.Name;
        SourceBox.Text = Job.Source;
        DestinationBox.Text = Job.Destination;
        MirrorCheck.IsChecked = Job.Mirror;
        // Subscribed after IsChecked is set, so loading raises no toggle; the explicit call at the
        // end applies the loaded state once.
        MirrorCheck.Checked += MirrorCheck_Toggled;
        MirrorCheck.Unchecked += MirrorCheck_Toggled;
        ScheduleEnabledCheck.IsChecked = Job.ScheduleEnabled;

        foreach (var (box, day) in _dayBoxes) box.IsChecked = Job.ScheduleDays.Contains(day);

        HourCombo.SelectedItem = Job.ScheduleTime.Hours.ToString("00");
        MinuteCombo.SelectedItem = RoundToQuarter(Job.ScheduleTime.Minutes).ToString("00");
        // SelectedItem stays null when no item equals the string, and the index then picks the
        // default: 22 gives "22" and 0 gives "00".
        if (HourCombo.SelectedItem is null) HourCombo.SelectedIndex = 22;
        if (MinuteCombo.SelectedItem is null) MinuteCombo.SelectedIndex = 0;

        // Set directly because a box that starts unchecked raises no Unchecked event, so the XAML
        // handler alone would leave the panel enabled.
        SchedulePanel.IsEnabled = ScheduleEnabledCheck.IsChecked == true;

        foreach (var (box, get, _) in _optionBoxes) box.IsChecked = get(Job.Options);

        ThreadCountCombo.SelectedItem = Job.Options.ThreadCount.ToString();
        // A saved ThreadCount of 12 matches no item, so index 2 selects "8"; the Retries fallback
        // is "2", and the Wait fallback at index 1 is "1".
        if (ThreadCountCombo.SelectedItem is null) ThreadCountCombo.SelectedIndex = 2;
        RetriesCombo.SelectedItem = Job.Options.Retries.ToString();
        if (RetriesCombo.SelectedItem is null) RetriesCombo.SelectedIndex = 2;
        WaitCombo.SelectedItem = Job.Options.WaitSeconds.ToString();
        if (WaitCombo.SelectedItem is null) WaitCombo.SelectedIndex = 1;

        // Disables the checkboxes that mirror mode overrides, based on the loaded Mirror value.
        MirrorCheck_Toggled(this, EventArgs.Empty);
    }

    public BackupJob Job { get; }

    // Arrondit au quart d'heure le plus proche (gère les heures sauvegardées
    // en :00/:15/:30/:45 et laisse une marge pour des valeurs inhabituelles).
    private static int RoundToQuarter(int minutes) =>
        ((int)Math.Round(minutes / 15.0) * 15) % 60;

    /// <summary>
    /// Keeps Id and LastRun so the edited job stays the same job, and gives ScheduleDays a new set
    /// rather than sharing the source's.
    /// </summary>
    private static BackupJob Clone(BackupJob source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Source = source.Source,
        Destination = source.Destination,
        Mirror = source.Mirror,
        LastRun = source.LastRun,
        ScheduleEnabled = source.ScheduleEnabled,
        ScheduleDays = new HashSet<DayOfWeek>(source.ScheduleDays),
        ScheduleTime = source.ScheduleTime,
        Options = source.Options.Clone()
    };

    /// <summary>
    /// Only IsEnabled changes, so a disabled box keeps its checked state, and Save still writes
    /// that state into the options.
    /// </summary>
    private void MirrorCheck_Toggled(object sender, EventArgs e)
    {
        bool mirror = MirrorCheck.IsChecked == true;
        OptCopySubdirs.IsEnabled = !mirror;
        OptPurge.IsEnabled = !mirror;
        OptExcludeOlder.IsEnabled = !mirror;
    }

    private void ScheduleEnabledCheck_Toggled(object sender, RoutedEventArgs e)
    {
        // The null check keeps the handler from failing if it fires before the named SchedulePanel
        // field has been assigned.
        if (SchedulePanel is not null)
            SchedulePanel.IsEnabled = ScheduleEnabledCheck.IsChecked == true;
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Loc.T("Job_Source") };
        if (dialog.ShowDialog() == true) SourceBox.Text = dialog.FolderName;
    }

    private void BrowseDestination_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Loc.T("Job_Destination") };
        if (dialog.ShowDialog() == true) DestinationBox.Text = dialog.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show(Loc.T("Job_NameRequired_Message"), Loc.T("Job_MissingField_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(SourceBox.Text) ||
            string.IsNullOrWhiteSpace(DestinationBox.Text))
        {
            MessageBox.Show(Loc.T("Job_PathsRequired_Message"), Loc.T("Job_MissingField_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // GetFullPath resolves relative forms and TrimEnd drops a trailing backslash, so
        // "C:\Backup\" and "c:\backup" compare equal and are rejected.
        if (string.Equals(Path.GetFullPath(SourceBox.Text).TrimEnd('\\'),
                          Path.GetFullPath(DestinationBox.Text).TrimEnd('\\'),
                          StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(Loc.T("Job_SamePath_Message"), Loc.T("Job_SamePath_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Days are gathered even when scheduling is off, and they are stored, so the selection
        // survives turning the schedule off and on again.
        bool scheduleEnabled = ScheduleEnabledCheck.IsChecked == true;
        var days = _dayBoxes
            .Where(d => d.Box.IsChecked == true)
            .Select(d => d.Day)
            .ToHashSet();

        // An empty day set is rejected only when the schedule is enabled.
        if (scheduleEnabled && days.Count == 0)
        {
            MessageBox.Show(Loc.T("Job_NoDaySelected_Message"), Loc.T("Job_NoDaySelected_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Validation rejected blank fields, and trimming here strips the surrounding spaces from
        // what is stored.
        Job.Name = NameBox.Text.Trim();
        Job.Source = SourceBox.Text.Trim();
        Job.Destination = DestinationBox.Text.Trim();
        Job.Mirror = MirrorCheck.IsChecked == true;
        Job.ScheduleEnabled = scheduleEnabled;
        Job.ScheduleDays = days;
        // The null-forgiving casts rely on the constructor's fallbacks, which always leave each
        // combo with a string item selected.
        int hour = int.Parse((string)HourCombo.SelectedItem!);
        int minute = int.Parse((string)MinuteCombo.SelectedItem!);
        // RoundToQuarter wraps 53 minutes to 0 without moving the hour, so a saved 10:53 shows and
        // is re-saved as 10:00.
        Job.ScheduleTime = new TimeSpan(hour, minute, 0);

        foreach (var (box, _, set) in _optionBoxes) set(Job.Options, box.IsChecked == true);
        Job.Options.ThreadCount = int.Parse((string)ThreadCountCombo.SelectedItem!);
        Job.Options.Retries = int.Parse((string)RetriesCombo.SelectedItem!);
        Job.Options.WaitSeconds = int.Parse((string)WaitCombo.SelectedItem!);

        // Setting DialogResult closes the window shown with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }

    /// <summary>
    /// The Cancel button is also IsCancel in the XAML, so Escape reaches the same result of false.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
