/*
 * Holds the signed-in user and raises Changed on every SetUser call, including logout with null;
 * permission checks return false when nobody is signed in.
 */
namespace BackupManager.Core.Users;

public class CurrentUserContext
{
    public UserAccount? User { get; private set; }

    public bool IsLoggedIn => User is not null;

    public event Action? Changed;

    public void SetUser(UserAccount? user)
    {
        User = user;
        Changed?.Invoke();
    }

    public bool HasPermission(string permissionKey)
        => User is not null && User.HasPermission(permissionKey);
}
