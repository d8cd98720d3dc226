/*
 * Defines the permission strings stored in UserPermissions.PermissionKey, plus a catalog that
 * groups them by category with display names for the user interface. The constants are the values
 * passed to HasPermission. UserAccount compares them ignoring case, so "jobs.view" and "Jobs.View"
 * count as the same permission.
 */
using BackupManager.Core.Localization;

namespace BackupManager.Core.Users;

public static class PermissionKeys
{
    /// <summary>
    /// Keys follow an Area.Action pattern; changing a value breaks the match with permission rows
    /// already saved in the database.
    /// </summary>
    public const string DashboardView = "Dashboard.View";

    public const string JobsView = "Jobs.View";
    public const string JobsCreate = "Jobs.Create";
    public const string JobsEdit = "Jobs.Edit";
    public const string JobsDelete = "Jobs.Delete";
    public const string JobsRunNow = "Jobs.RunNow";
    public const string JobsToggleEnabled = "Jobs.ToggleEnabled";

    public const string HistoryView = "History.View";

    public const string RestoreView = "Restore.View";
    public const string RestoreExecute = "Restore.Execute";

    public const string ServiceView = "Service.View";
    public const string ServiceManage = "Service.Manage";

    public const string LogsView = "Logs.View";

    public const string SettingsView = "Settings.View";
    public const string SettingsEdit = "Settings.Edit";

    public const string LicenseView = "License.View";
    public const string LicenseActivate = "License.Activate";

    public const string UsersManage = "Users.Manage";
    public const string ActivityLogView = "ActivityLog.View";

    /// <summary>
    /// Built once, when the class is first used, so Loc.T resolves every category and display name
    /// in the language active at that moment; later language changes do not refresh these strings.
    /// Items keep the order given here, with each category's items next to each other.
    /// </summary>
    public static readonly IReadOnlyList<PermissionCatalogItem> Catalog = new List<PermissionCatalogItem>
    {
        new(DashboardView, Loc.T("perm.cat_dashboard"), Loc.T("perm.dashboard_view")),

        new(JobsView, Loc.T("perm.cat_jobs"), Loc.T("perm.jobs_view")),
        new(JobsCreate, Loc.T("perm.cat_jobs"), Loc.T("perm.jobs_create")),
        new(JobsEdit, Loc.T("perm.cat_jobs"), Loc.T("perm.jobs_edit")),
        new(JobsDelete, Loc.T("perm.cat_jobs"), Loc.T("perm.jobs_delete")),
        new(JobsRunNow, Loc.T("perm.cat_jobs"), Loc.T("perm.jobs_run")),
        new(JobsToggleEnabled, Loc.T("perm.cat_jobs"), Loc.T("perm.jobs_toggle")),

        new(HistoryView, Loc.T("perm.cat_history"), Loc.T("perm.history_view")),

        new(RestoreView, Loc.T("perm.cat_restore"), Loc.T("perm.restore_view")),
        new(RestoreExecute, Loc.T("perm.cat_restore"), Loc.T("perm.restore_exec")),

        new(ServiceView, Loc.T("perm.cat_service"), Loc.T("perm.service_view")),
        new(ServiceManage, Loc.T("perm.cat_service"), Loc.T("perm.service_manage")),

        new(LogsView, Loc.T("perm.cat_logs"), Loc.T("perm.logs_view")),

        new(SettingsView, Loc.T("perm.cat_settings"), Loc.T("perm.settings_view")),
        new(SettingsEdit, Loc.T("perm.cat_settings"), Loc.T("perm.settings_edit")),

        new(LicenseView, Loc.T("perm.cat_license"), Loc.T("perm.license_view")),
        new(LicenseActivate, Loc.T("perm.cat_license"), Loc.T("perm.license_activate")),

        new(UsersManage, Loc.T("perm.cat_users"), Loc.T("perm.users_manage")),
        new(ActivityLogView, Loc.T("perm.cat_users"), Loc.T("perm.activity_view"))
    };
}

/// <summary>
/// Key is the stored permission string; Category and DisplayName are localized text for showing it.
/// </summary>
public sealed record PermissionCatalogItem(string Key, string Category, string DisplayName);
