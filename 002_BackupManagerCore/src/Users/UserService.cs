/*
 * Keeps local user accounts and their login rules on top of UserStore, ActivityLogStore and
 * LicenseService. The constructor seeds one admin with a random password when no users exist, and
 * keeps that password only in memory for the welcome warning. Login checks existence, the active
 * flag, the password and the licensed user cap in that order, and logs each outcome. Admin edits
 * load a fresh account by id, change fields and write the whole object back, so the store always
 * receives a full record with its permission set.
 */
using System.Linq;
using System.Security.Cryptography;
using BackupManager.Core;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;

namespace BackupManager.Core.Users;

public class UserService
{
    public const string DefaultAdminUsername = "admin";
    public const string LegacyAdminPassword = "admin";

    private readonly UserStore _userStore;
    private readonly ActivityLogStore _activityLogStore;
    private readonly LicenseService _licenseService;

    /// <summary>
    /// Только что созданный пароль admin, показывается один раз после первого запуска.
    /// </summary>
    public string? InitialAdminPassword { get; private set; }

    /// <summary>
    /// Builds a ten-character password, with each character taken independently from the chars
    /// alphabet at an index from RandomNumberGenerator.
    /// </summary>
    private static string GenerateInitialPassword()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        return new string(Enumerable.Range(0, 10).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
    }

    public UserService(UserStore userStore, ActivityLogStore activityLogStore, LicenseService licenseService)
    {
        _userStore = userStore;
        _activityLogStore = activityLogStore;
        _licenseService = licenseService;
        EnsureDefaultAdmin();
    }

    /// <summary>
    /// Runs only when the Users table is empty. MustChangePassword stays false, so the generated
    /// password keeps working and GetDefaultAdminPasswordForWelcome can still match it.
    /// </summary>
    private void EnsureDefaultAdmin()
    {
        if (_userStore.AnyUsersExist())
            return;

        InitialAdminPassword = GenerateInitialPassword();
        var (hash, salt) = PasswordHasher.Hash(InitialAdminPassword);
        var admin = new UserAccount
        {
            Username = DefaultAdminUsername,
            DisplayName = Loc.T("users.default_admin_name"),
            PasswordHash = hash,
            PasswordSalt = salt,
            Role = UserRole.Admin,
            IsActive = true,
            MustChangePassword = false,
            CreatedUtc = DateTime.UtcNow
        };
        _userStore.Insert(admin);
    }

    // ── Аутентификация ────────────────────────────────────────────────────

    public UserLoginResult Login(string username, string password)
    {
        // Null becomes empty and the name is trimmed. The store compares case-insensitively, so "
        // Admin " finds the admin.
        var user = _userStore.FindByUsername((username ?? string.Empty).Trim());
        // An unknown user and a wrong password return the same bad_credentials text, while the log
        // entry records which check failed.
        if (user is null)
        {
            LogActivity(null, username, "LoginFailed", Loc.T("users.log_username_not_found"), success: false);
            return UserLoginResult.Fail(Loc.T("users.bad_credentials"));
        }

        // The active check comes before the password check, so a disabled account gets its own
        // message whatever password is given.
        if (!user.IsActive)
        {
            LogActivity(user.Id, user.Username, "LoginFailed", Loc.T("users.log_disabled_login"), success: false);
            return UserLoginResult.Fail(Loc.T("users.account_disabled"));
        }

        if (!PasswordHasher.Verify(password ?? string.Empty, user.PasswordHash, user.PasswordSalt))
        {
            LogActivity(user.Id, user.Username, "LoginFailed", Loc.T("users.log_wrong_password"), success: false);
            return UserLoginResult.Fail(Loc.T("users.bad_credentials"));
        }

        // The license check runs only after the password matched. If no reason comes back, the
        // caller sees the generic credentials message.
        if (!IsWithinUserLicense(user, out var licenseReason))
        {
            LogActivity(user.Id, user.Username, "LoginFailed", licenseReason ?? string.Empty, success: false);
            return UserLoginResult.Fail(licenseReason ?? Loc.T("users.bad_credentials"));
        }

        // Only a fully successful login sets LastLoginUtc. GetDefaultAdminPasswordForWelcome
        // treats a null value as an admin who never signed in.
        user.LastLoginUtc = DateTime.UtcNow;
        _userStore.Update(user);
        LogActivity(user.Id, user.Username, "Login", Loc.T("users.log_login_ok"), success: true);

        return UserLoginResult.Ok(user);
    }

    public void Logout(UserAccount user) =>
        LogActivity(user.Id, user.Username, "Logout", Loc.T("users.log_logout"), success: true);

    // ── Управление пользователями (только Admin) ─────────────────────────

    public List<UserAccount> GetAllUsers() => _userStore.GetAll();

    /// <summary>
    /// Duplicate names fail before the license slot check. New users must change their password and
    /// get a case-insensitive permission set. A null permissions sequence makes the HashSet
    /// constructor throw before anything is stored.
    /// </summary>
    public UserAccount CreateUser(string username, string displayName, string password, UserRole role, IEnumerable<string> permissions)
    {
        if (_userStore.FindByUsername(username.Trim()) is not null)
            throw new InvalidOperationException(Loc.T("users.username_exists"));

        EnsureUserSlotAvailable();

        var (hash, salt) = PasswordHasher.Hash(password);
        var user = new UserAccount
        {
            Username = username.Trim(),
            DisplayName = (displayName ?? string.Empty).Trim(),
            PasswordHash = hash,
            PasswordSalt = salt,
            Role = role,
            IsActive = true,
            MustChangePassword = true,
            CreatedUtc = DateTime.UtcNow,
            Permissions = new HashSet<string>(permissions, StringComparer.OrdinalIgnoreCase)
        };
        _userStore.Insert(user);
        return user;
    }

    /// <summary>
    /// Replaces the whole set, because UserStore.Update rewrites the permission rows, so an empty
    /// sequence leaves the user with none.
    /// </summary>
    public void UpdateUserPermissions(int userId, IEnumerable<string> permissions)
    {
        var user = _userStore.FindById(userId) ?? throw new InvalidOperationException(Loc.T("users.not_found"));
        user.Permissions = new HashSet<string>(permissions, StringComparer.OrdinalIgnoreCase);
        _userStore.Update(user);
    }

    public void UpdateUserProfile(int userId, string displayName, UserRole role)
    {
        var user = _userStore.FindById(userId) ?? throw new InvalidOperationException(Loc.T("users.not_found"));
        user.DisplayName = (displayName ?? string.Empty).Trim();
        user.Role = role;
        _userStore.Update(user);
    }

    /// <summary>
    /// Only switching an inactive user to active needs a free slot. Deactivating never consults the
    /// license.
    /// </summary>
    public void SetUserActive(int userId, bool isActive)
    {
        var user = _userStore.FindById(userId) ?? throw new InvalidOperationException(Loc.T("users.not_found"));
        if (isActive && !user.IsActive)
            EnsureUserSlotAvailable();

        user.IsActive = isActive;
        _userStore.Update(user);
    }

    /// <summary>
    /// Writes a new hash and salt without an activity entry. By default the user must change the
    /// password at the next login.
    /// </summary>
    public void ResetPassword(int userId, string newPassword, bool mustChangeOnNextLogin = true)
    {
        var user = _userStore.FindById(userId) ?? throw new InvalidOperationException(Loc.T("users.not_found"));
        var (hash, salt) = PasswordHasher.Hash(newPassword);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        user.MustChangePassword = mustChangeOnNextLogin;
        _userStore.Update(user);
    }

    /// <summary>
    /// Пароль default admin для предупреждения после обновления: случайный из первого запуска либо legacy "admin".
    /// </summary>
    public bool IsDefaultAdminPasswordUnchanged() => GetDefaultAdminPasswordForWelcome() is not null;

    /// <summary>
    /// Returns null when the admin is missing or inactive. Otherwise it tries the in-memory
    /// InitialAdminPassword, then LegacyAdminPassword, then the case of an admin who never logged
    /// in. That last case writes a fresh random password to the store, so this method and
    /// IsDefaultAdminPasswordUnchanged can change the stored admin password. After a restart
    /// InitialAdminPassword is null, so the first call regenerates it.
    /// </summary>
    public string? GetDefaultAdminPasswordForWelcome()
    {
        var admin = _userStore.FindByUsername(DefaultAdminUsername);
        if (admin is null || !admin.IsActive)
            return null;

        if (InitialAdminPassword is not null && VerifyPassword(admin, InitialAdminPassword))
            return InitialAdminPassword;

        if (VerifyPassword(admin, LegacyAdminPassword))
            return LegacyAdminPassword;

        // Admin ещё ни разу не входил: выдаём новый случайный пароль.
        if (admin.LastLoginUtc is null && !admin.MustChangePassword)
        {
            InitialAdminPassword = GenerateInitialPassword();
            ResetPassword(admin.Id, InitialAdminPassword, mustChangeOnNextLogin: false);
            return InitialAdminPassword;
        }

        return null;
    }

    public bool VerifyPassword(UserAccount user, string password) =>
        PasswordHasher.Verify(password ?? string.Empty, user.PasswordHash, user.PasswordSalt);

    /// <summary>
    /// Writes every field of the passed object back, including its permissions, so the caller must
    /// pass a current account.
    /// </summary>
    public void ChangeOwnPassword(UserAccount user, string newPassword)
    {
        var (hash, salt) = PasswordHasher.Hash(newPassword);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        user.MustChangePassword = false;
        _userStore.Update(user);
        LogActivity(user.Id, user.Username, "PasswordChanged", Loc.T("users.log_self_password_change"), success: true);
    }

    /// <summary>
    /// Deletes by id even when no such user exists. The log entry is written only if the user was
    /// found beforehand, with a null UserId because the row is gone.
    /// </summary>
    public void DeleteUser(int userId)
    {
        var user = _userStore.FindById(userId);
        _userStore.Delete(userId);
        if (user is not null)
            LogActivity(null, user.Username, "UserDeleted", Loc.F("users.log_deleted", user.Username), success: true);
    }

    /// <summary>
    /// Skips the check when there is no license object. Otherwise it counts active users and throws
    /// with LicenseEnforcement's reason when CanAddUser refuses.
    /// </summary>
    private void EnsureUserSlotAvailable()
    {
        var license = _licenseService.GetStatus().License;
        if (license is null) return;

        var activeUsers = _userStore.GetAll().Count(u => u.IsActive);
        if (!LicenseEnforcement.CanAddUser(license, activeUsers, out var reason))
            throw new InvalidOperationException(reason);
    }

    /// <summary>
    /// При действующей лицензии войти могут только первые MaxUsers активных пользователей
    /// (сначала администраторы, затем по дате создания).
    /// </summary>
    private bool IsWithinUserLicense(UserAccount user, out string? reason)
    {
        reason = null;
        var status = _licenseService.GetStatus();
        // An invalid or absent license lets every active user in.
        if (!status.IsValid || status.License is null)
            return true;

        // A negative MaxUsers becomes zero, which admits nobody. Example: with a cap of 2 and
        // active users admin, X (created earlier) and Y (created later), eligible is {admin, X},
        // so Y is refused. Id breaks ties on equal creation times.
        var cap = Math.Max(0, status.License.MaxUsers);
        var eligible = _userStore.GetAll()
            .Where(u => u.IsActive)
            .OrderBy(u => u.Role == UserRole.Admin ? 0 : 1)
            .ThenBy(u => u.CreatedUtc)
            .ThenBy(u => u.Id)
            .Take(cap)
            .Select(u => u.Id)
            .ToHashSet();

        if (eligible.Contains(user.Id))
            return true;

        reason = Loc.F("license.user_cap", status.License.MaxUsers);
        return false;
    }

    // ── Журнал действий ──────────────────────────────────────────────────

    public void LogActivity(int? userId, string? username, string action, string? details, bool success = true)
    {
        // Blank usernames are logged as the localized unknown actor, and null details become
        // empty.
        _activityLogStore.Add(new ActivityLogEntry
        {
            UserId = userId,
            Username = string.IsNullOrWhiteSpace(username) ? Loc.T("users.unknown_actor") : username,
            Action = action,
            Details = details ?? string.Empty,
            Success = success,
            TimestampUtc = DateTime.UtcNow
        });
    }

    public List<ActivityLogEntry> GetRecentActivity(int take = 500) => _activityLogStore.GetRecent(take);
}

/// <summary>
/// Built only through Ok and Fail, since the setters are private init. User is set only on success
/// and Error only on failure.
/// </summary>
public class UserLoginResult
{
    public bool Success { get; private init; }
    public string? Error { get; private init; }
    public UserAccount? User { get; private init; }

    public static UserLoginResult Ok(UserAccount user) => new() { Success = true, User = user };
    public static UserLoginResult Fail(string error) => new() { Success = false, Error = error };
}
