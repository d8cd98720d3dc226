/*
 * Answers licensing questions from a LicenseInfo that has already been built: whether a job type,
 * SQL backup type, destination or point-in-time restore is licensed, and whether the counts of
 * jobs, users and destinations stay under the caps. Each CanX method returns a bool. On refusal it
 * sets reason to a localized message, and on success it sets reason to null. Destination checks
 * are layered: GetEnabledDestinations reads the settings, IsDestinationAllowed tests each
 * destination, EvaluateDestinations adds the count cap, and ValidateDestinations folds everything
 * into one bool and message. The private ToLicensed overloads translate the app enums into the
 * license flag enums.
 */
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Transfer;
using BackupManager.Licensing;

namespace BackupManager.Core.Licensing;

/// Uygulamaya gömülü LicenseClaims nesnesine göre lisans kapıları.
public static class LicenseEnforcement
{
    /// <summary>
    /// Maps the job type to its license flag and tests that flag in the AllowedJobTypes bit set.
    /// </summary>
    public static bool IsJobTypeAllowed(LicenseInfo license, JobType jobType) =>
        license.AllowedJobTypes.HasFlag(ToLicensed(jobType));

    public static bool IsSqlBackupTypeAllowed(LicenseInfo license, SqlBackupType backupType) =>
        license.AllowedSqlBackupTypes.HasFlag(ToLicensed(backupType));

    public static bool CanUseVmBackup(LicenseInfo license, out string? reason)
    {
        if (license is null)
        {
            reason = Loc.T("vm.license_missing");
            return false;
        }

        if (!license.VmBackupEnabled)
        {
            reason = Loc.T("vm.not_licensed");
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// The cap is checked before adding, so the caller passes the count without the new job. With
    /// MaxJobs 5, a count of 4 passes and a count of 5 is refused.
    /// </summary>
    public static bool CanCreateJob(LicenseInfo license, int currentJobCount, out string? reason)
    {
        if (currentJobCount >= license.MaxJobs)
        {
            reason = Loc.F("license.job_count_cap", license.MaxJobs);
            return false;
        }

        reason = null;
        return true;
    }

    public static bool CanRunJob(LicenseInfo license, BackupJob job, out string? reason)
    {
        if (!IsJobTypeAllowed(license, job.JobType))
        {
            reason = Loc.T("jobs.type_not_licensed");
            return false;
        }

        // The SQL backup type is only checked for Database jobs, so a Folder job's BackupType is
        // ignored.
        if (job.JobType == JobType.Database && !IsSqlBackupTypeAllowed(license, job.BackupType))
        {
            reason = Loc.T("jobs.sql_type_not_licensed");
            return false;
        }

        reason = null;
        return true;
    }

    /// Belirli bir job'un lisanstaki job sınırı içinde kalıp kalmadığını doğrular.
    /// Etkin işler önce, sonra ada göre sıralanır; sınırın dışına düşen job reddedilir.
    public static bool IsJobWithinCount(LicenseInfo license, IReadOnlyList<BackupJob> allJobs, Guid jobId, out string? reason)
    {
        // Ranks jobs so enabled ones take the licensed slots first, then sorts by name ignoring
        // case. With MaxJobs 3, enabled A, b and d plus disabled c are ordered A, b, d, c, and
        // only c falls outside the cap.
        List<BackupJob> ordered = allJobs
            .OrderByDescending(j => j.Enabled)
            .ThenBy(j => j.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        for (int i = 0; i < ordered.Count; i++)
        {
            if (ordered[i].Id != jobId)
            {
                continue;
            }

            // The job's zero-based rank must be below MaxJobs; a rank equal to MaxJobs is the
            // first one over the cap.
            if (i >= license.MaxJobs)
            {
                reason = Loc.F("license.job_count_cap", license.MaxJobs);
                return false;
            }

            break;
        }

        // Reached both when the job ranks inside the cap and when jobId is not in the list at all,
        // so an unknown id returns true.
        reason = null;
        return true;
    }

    /// <summary>
    /// Uses the same before-adding rule as CanCreateJob: it refuses once the active user count
    /// already equals MaxUsers.
    /// </summary>
    public static bool CanAddUser(LicenseInfo license, int currentActiveUserCount, out string? reason)
    {
        if (currentActiveUserCount >= license.MaxUsers)
        {
            reason = Loc.F("license.user_cap", license.MaxUsers);
            return false;
        }

        reason = null;
        return true;
    }

    public static bool CanAddDestination(LicenseInfo license, int currentRemoteDestinationCount, out string? reason)
    {
        if (currentRemoteDestinationCount >= license.MaxBackupDestinations)
        {
            reason = Loc.F("license.destination_cap", license.MaxBackupDestinations);
            return false;
        }

        reason = null;
        return true;
    }

    /// CompanyCloud ayrı bir bayrakla (CloudUploadEnabled) korunur, FTP/SFTP türü bayraklarıyla değil.
    public static bool IsDestinationTypeAllowed(LicenseInfo license, UploadType uploadType)
    {
        if (uploadType == UploadType.CompanyCloud)
        {
            return license.CloudUploadEnabled;
        }

        return license.AllowedDestinationTypes.HasFlag(ToLicensed(uploadType));
    }

    /// Tek bir hedefin lisansça açık olup olmadığı (ayrı bayrak ya da tür bayrağı).
    /// PrivateCloud ve GoogleDrive lisans tipine bakılmaksızın her zaman açıktır.
    public static bool IsDestinationAllowed(LicenseInfo license, RemoteDestination destination) => destination switch
    {
        RemoteDestination.Ftp => license.AllowedDestinationTypes.HasFlag(LicensedDestinationTypes.Ftp),
        RemoteDestination.Sftp => license.AllowedDestinationTypes.HasFlag(LicensedDestinationTypes.Sftp),
        RemoteDestination.Share => license.AllowedDestinationTypes.HasFlag(LicensedDestinationTypes.NetworkShare),
        RemoteDestination.CompanyCloud => license.CloudUploadEnabled,
        RemoteDestination.PrivateCloud => true,
        RemoteDestination.GoogleDrive => true,
        _ => false,
    };

    /// Ayarlarda açık olan hedeflerin (FTP/SFTP, paylaşım, bulut, özel bulut, Google Drive) tamamı.
    public static List<RemoteDestination> GetEnabledDestinations(AppSettings settings)
    {
        // The order of the checks below fixes the order of the list, and EvaluateDestinations uses
        // that order as priority when the cap is reached.
        List<RemoteDestination> enabled = [];

        if (settings.Ftp.Enabled)
        {
            // FTP and SFTP share one settings section, so at most one of the two is listed.
            enabled.Add(settings.Ftp.UseSftp ? RemoteDestination.Sftp : RemoteDestination.Ftp);
        }

        if (settings.Share.Enabled)
        {
            enabled.Add(RemoteDestination.Share);
        }

        if (settings.CompanyCloudUpload.Enabled)
        {
            enabled.Add(RemoteDestination.CompanyCloud);
        }

        // These sections may be null, and a null section counts as disabled.
        if (settings.PrivateCloud?.Enabled == true)
        {
            enabled.Add(RemoteDestination.PrivateCloud);
        }

        if (settings.GoogleDrive?.Enabled == true)
        {
            enabled.Add(RemoteDestination.GoogleDrive);
        }

        return enabled;
    }

    /// Ayarlarda açık olan hedefleri lisansa karşı değerlendirir: lisansça izinli olanlar
    /// (sırayla, MaxBackupDestinations sınırına kadar) ile nedenleriyle reddedilenler.
    public static DestinationEvaluation EvaluateDestinations(LicenseInfo license, AppSettings settings)
    {
        DestinationEvaluation result = new();

        // Walks destinations in settings order. A destination that fails the type check is blocked
        // without taking a slot, so only licensed ones count toward MaxBackupDestinations. With a
        // cap of 1 and licensed FTP and Share both enabled, FTP is allowed and Share is blocked
        // with the cap message.
        foreach (RemoteDestination destination in GetEnabledDestinations(settings))
        {
            if (!IsDestinationAllowed(license, destination))
            {
                // Company cloud gets its own message because it is gated by CloudUploadEnabled
                // rather than by a destination type flag.
                string reason = destination == RemoteDestination.CompanyCloud
                    ? Loc.T("license.cloud_not_licensed")
                    : Loc.F("license.destination_type_not_licensed", DisplayName(destination));
                result.Blocked.Add(new BlockedDestination(destination, reason));
            }
            else if (result.Allowed.Count >= license.MaxBackupDestinations)
            {
                // The display name is appended so each blocked line says which destination went
                // over the cap.
                result.Blocked.Add(new BlockedDestination(destination, Loc.F("license.destination_cap", license.MaxBackupDestinations) + " (" + DisplayName(destination) + ")"));
            }
            else
            {
                result.Allowed.Add(destination);
            }
        }

        return result;
    }

    /// Tam doğrulama: herhangi bir hedef reddediliyorsa false + satır satır nedenler.
    public static bool ValidateDestinations(LicenseInfo license, AppSettings settings, out string? reason)
    {
        DestinationEvaluation evaluation = EvaluateDestinations(license, settings);
        // Blocked reasons are joined one per line, in the order they were found.
        reason = evaluation.IsFullyAllowed
            ? null
            : string.Join(Environment.NewLine, evaluation.Blocked.Select(b => b.Reason));
        return evaluation.IsFullyAllowed;
    }

    /// <summary>
    /// Supplies the names used inside refusal messages; unknown values fall back to the enum name.
    /// </summary>
    public static string DisplayName(RemoteDestination destination) => destination switch
    {
        RemoteDestination.Ftp => "FTP",
        RemoteDestination.Sftp => "SFTP",
        RemoteDestination.Share => Loc.T("dashboard.network_share"),
        RemoteDestination.CompanyCloud => Loc.T("license.cloud_name"),
        RemoteDestination.PrivateCloud => Loc.T("dest.private_cloud"),
        RemoteDestination.GoogleDrive => "Google Drive",
        _ => destination.ToString(),
    };

    /// Kota byte cinsinden; null = cloudQuotaGB yoksa sınırsız.
    public static long? CloudQuotaBytes(LicenseInfo license) =>
        license.CloudQuotaGB is { } gb ? gb * 1024L * 1024L * 1024L : null;

    /// Belirli bir ana geri yükleme (StopAt ya da log adımı) lisansta PointInTimeRestoreEnabled ister.
    public static bool CanRestore(LicenseInfo license, Sql.RestorePlan plan, out string? reason)
    {
        // Only plans that stop at a chosen moment or replay log backups are gated; plans with only
        // full or differential steps restore without the flag.
        if (!license.PointInTimeRestoreEnabled && PlanNeedsPointInTime(plan))
        {
            reason = Loc.T("license.pitr_not_licensed");
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// A plan needs point-in-time support if it has a StopAt time or any log step, even when StopAt
    /// is absent.
    /// </summary>
    public static bool PlanNeedsPointInTime(Sql.RestorePlan plan) =>
        plan.StopAt.HasValue || plan.Steps.Any(s => s.Kind == Sql.RestoreFileKind.Log);

    /// <summary>
    /// Translates the app enum into the license flag enum used by the HasFlag checks above.
    /// </summary>
    private static LicensedJobTypes ToLicensed(JobType jobType) => jobType switch
    {
        JobType.Database => LicensedJobTypes.Database,
        JobType.Folder => LicensedJobTypes.Folder,
        _ => LicensedJobTypes.None,
    };

    private static LicensedSqlBackupTypes ToLicensed(SqlBackupType backupType) => backupType switch
    {
        SqlBackupType.Full => LicensedSqlBackupTypes.Full,
        SqlBackupType.Differential => LicensedSqlBackupTypes.Differential,
        SqlBackupType.Log => LicensedSqlBackupTypes.Log,
        _ => LicensedSqlBackupTypes.None,
    };

    /// <summary>
    /// Only FTP and SFTP have destination type flags here; CompanyCloud is handled before this is
    /// reached.
    /// </summary>
    private static LicensedDestinationTypes ToLicensed(UploadType uploadType) => uploadType switch
    {
        UploadType.FTP => LicensedDestinationTypes.Ftp,
        UploadType.SFTP => LicensedDestinationTypes.Sftp,
        _ => LicensedDestinationTypes.None,
    };
}
