/*
 * The role a user holds; Admin is 0, which is the default value.
 */
namespace BackupManager.Core.Users;

public enum UserRole { Admin, Standard }
