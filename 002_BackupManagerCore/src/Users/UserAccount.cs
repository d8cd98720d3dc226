/*
 * Holds one user's stored account fields plus a permission set that is matched ignoring case.
 */
namespace BackupManager.Core.Users;

public class UserAccount
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public UserRole Role { get; set; } = UserRole.Standard;
    public bool IsActive { get; set; } = true;
    public bool MustChangePassword { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public HashSet<string> Permissions { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Admin passes every check, even for keys absent from Permissions.
    /// </summary>
    public bool HasPermission(string permissionKey)
        => Role == UserRole.Admin || Permissions.Contains(permissionKey);
}
