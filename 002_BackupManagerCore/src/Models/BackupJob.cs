/*
 * Holds one backup job's paths, copy options, weekly schedule and last-run state, and raises
 * PropertyChanged from every notifying setter both for itself and for any display text built from
 * it, so bound views refresh together. The display properties are marked JsonIgnore and are
 * rebuilt on every read through Localization. Status is also not serialized, so a job read back
 * from JSON starts as "Ready".
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using BackupManager.Core.Services;

namespace BackupManager.Core.Models;

public class BackupJob : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call OnChanged() bare and
    /// pass a name only for a dependent display property.
    /// </summary>
    private void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public Guid Id { get; set; } = Guid.NewGuid();

    private string _name = "";
    public string Name { get => _name; set { _name = value; OnChanged(); } }

    private string _source = "";
    public string Source { get => _source; set { _source = value; OnChanged(); } }

    private string _destination = "";
    public string Destination { get => _destination; set { _destination = value; OnChanged(); } }

    public RobocopyOptions Options { get; set; } = new();

    private bool _mirror;
    public bool Mirror
    {
        get => _mirror;
        set { _mirror = value; OnChanged(); OnChanged(nameof(ModeDisplay)); }
    }

    private DateTime? _lastRun;
    public DateTime? LastRun
    {
        get => _lastRun;
        set { _lastRun = value; OnChanged(); OnChanged(nameof(LastRunDisplay)); }
    }

    [JsonIgnore]
    public string LastRunDisplay => LastRun.HasValue ? LastRun.Value.ToString("dd/MM/yyyy HH:mm") : Localization.T("Common_Never");

    [JsonIgnore]
    public string ModeDisplay => Mirror ? Localization.T("Mode_Mirror") : (Options.Move ? Localization.T("Mode_Move") : Localization.T("Mode_Additive"));

    private bool _scheduleEnabled;
    public bool ScheduleEnabled
    {
        get => _scheduleEnabled;
        set { _scheduleEnabled = value; OnChanged(); OnChanged(nameof(ScheduleDisplay)); }
    }

    private HashSet<DayOfWeek> _scheduleDays = [];
    public HashSet<DayOfWeek> ScheduleDays
    {
        get => _scheduleDays;
        set { _scheduleDays = value; OnChanged(); OnChanged(nameof(ScheduleDisplay)); }
    }

    private TimeSpan _scheduleTime = new(22, 0, 0);
    public TimeSpan ScheduleTime
    {
        get => _scheduleTime;
        set { _scheduleTime = value; OnChanged(); OnChanged(nameof(ScheduleDisplay)); }
    }

    [JsonIgnore]
    public string ScheduleDisplay
    {
        get
        {
            // An enabled schedule with no days still reads as manual.
            if (!ScheduleEnabled || ScheduleDays.Count == 0) return Localization.T("Common_Manual");
            // Sorting by the enum's integer value puts Sunday (0) first, so {Friday, Monday} lists
            // Monday before Friday.
            var days = string.Join(", ", ScheduleDays.OrderBy(d => (int)d).Select(d => Localization.DayShort((int)d)));
            // The hh\:mm format on a TimeSpan gives hours and minutes, so the default 22:00 shows
            // as "22:00".
            return $"{days} {Localization.T("Common_At")} {ScheduleTime:hh\\:mm}";
        }
    }

    private string _status = "Ready";
    [JsonIgnore]
    public string Status
    {
        get => _status;
        set { _status = value; OnChanged(); OnChanged(nameof(StatusDisplay)); }
    }

    [JsonIgnore]
    public string StatusDisplay => Status switch
    {
        "Running"   => Localization.T("Status_Running"),
        "Paused"    => Localization.T("Status_Paused"),
        "Success"   => Localization.T("Status_Success"),
        "Cancelled"  => Localization.T("Status_Cancelled"),
        _ when Status.StartsWith("Error", StringComparison.Ordinal) 
                    => Localization.T("Status_Error") + (Status.Split(':') is { Length: > 1 } p ? $" ({p[1]})" : ""),
        _           => Localization.T("Status_Ready")
    };
}
