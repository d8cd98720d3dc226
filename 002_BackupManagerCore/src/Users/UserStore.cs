/*
 * Persists accounts and their permission keys in the SQLite tables Users and UserPermissions,
 * opening a connection from AppDatabase for each call. Reads build the account with ReadUser and
 * then attach its permission rows. Writes bind values through AddUserParameters and replace the
 * permission rows in the same transaction as the user row. Dates are stored as round-trip text and
 * roles as enum names, so ReadUser must stay in step with AddUserParameters.
 */
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Globalization;
using BackupManager.Core;

namespace BackupManager.Core.Users;

public class UserStore
{
    private readonly AppDatabase _database;

    public UserStore(AppDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Uses two queries on one connection instead of one per user: all users first, then every
    /// permission row, attached by UserId. Permission rows whose user was not read are ignored.
    /// </summary>
    public List<UserAccount> GetAll()
    {
        using var connection = _database.OpenConnection();
        var dict = new Dictionary<int, UserAccount>();

        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT Id, Username, DisplayName, PasswordHash, PasswordSalt,
       Role, IsActive, MustChangePassword, CreatedUtc, LastLoginUtc
FROM Users
ORDER BY Username COLLATE NOCASE;
""";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var user = ReadUser(reader);
                dict[user.Id] = user;
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT UserId, PermissionKey FROM UserPermissions;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var userId = reader.GetInt32(0);
                var key = reader.GetString(1);
                if (dict.TryGetValue(userId, out var user))
                    user.Permissions.Add(key);
            }
        }

        return dict.Values.ToList();
    }

    /// <summary>
    /// COLLATE NOCASE makes the match case-insensitive for ASCII letters, so "Admin" finds "admin".
    /// A null name is searched as empty text.
    /// </summary>
    public UserAccount? FindByUsername(string username)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT Id, Username, DisplayName, PasswordHash, PasswordSalt,
       Role, IsActive, MustChangePassword, CreatedUtc, LastLoginUtc
FROM Users
WHERE Username = $username COLLATE NOCASE;
""";
        command.Parameters.AddWithValue("$username", username ?? string.Empty);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;

        var user = ReadUser(reader);
        LoadPermissions(connection, user);
        return user;
    }

    public UserAccount? FindById(int id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT Id, Username, DisplayName, PasswordHash, PasswordSalt,
       Role, IsActive, MustChangePassword, CreatedUtc, LastLoginUtc
FROM Users
WHERE Id = $id;
""";
        command.Parameters.AddWithValue("$id", id);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;

        var user = ReadUser(reader);
        LoadPermissions(connection, user);
        return user;
    }

    /// <summary>
    /// COUNT(*) comes back as a 64-bit integer, hence the cast to long.
    /// </summary>
    public bool AnyUsersExist()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Users;";
        return (long)command.ExecuteScalar()! > 0;
    }

    /// <summary>
    /// The row insert, the id lookup and the permission rows share one transaction, so a failure
    /// leaves no partial user. The new id is copied onto the passed object only after commit.
    /// </summary>
    public int Insert(UserAccount user)
    {
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        int newId;

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO Users
    (Username, DisplayName, PasswordHash, PasswordSalt, Role,
     IsActive, MustChangePassword, CreatedUtc, LastLoginUtc)
VALUES
    ($username, $displayName, $hash, $salt, $role,
     $isActive, $mustChange, $createdUtc, $lastLoginUtc);
""";
            AddUserParameters(command, user);
            command.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // last_insert_rowid is tracked per connection, so it must run on this same connection
            // right after the INSERT to return the new Id.
            command.CommandText = "SELECT last_insert_rowid();";
            newId = (int)(long)command.ExecuteScalar()!;
        }

        SavePermissions(connection, transaction, newId, user.Permissions);
        transaction.Commit();

        user.Id = newId;
        return newId;
    }

    /// <summary>
    /// Overwrites every column except CreatedUtc and rewrites the permissions from
    /// user.Permissions. Keys missing from the object are removed from the table.
    /// </summary>
    public void Update(UserAccount user)
    {
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
UPDATE Users SET
    Username = $username,
    DisplayName = $displayName,
    PasswordHash = $hash,
    PasswordSalt = $salt,
    Role = $role,
    IsActive = $isActive,
    MustChangePassword = $mustChange,
    LastLoginUtc = $lastLoginUtc
WHERE Id = $id;
""";
            AddUserParameters(command, user);
            command.Parameters.AddWithValue("$id", user.Id);
            command.ExecuteNonQuery();
        }

        SavePermissions(connection, transaction, user.Id, user.Permissions);
        transaction.Commit();
    }

    /// <summary>
    /// Removes only the Users row. This method issues no statement for UserPermissions.
    /// </summary>
    public void Delete(int userId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM Users WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", userId);
        command.ExecuteNonQuery();
    }

    // ── Внутренности ─────────────────────────────────────────────────────

    private static void LoadPermissions(SqliteConnection connection, UserAccount? user)
    {
        if (user is null)
            return;

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT PermissionKey FROM UserPermissions WHERE UserId = $id;";
        command.Parameters.AddWithValue("$id", user.Id);

        using var reader = command.ExecuteReader();
        while (reader.Read())
            user.Permissions.Add(reader.GetString(0));
    }

    /// <summary>
    /// Deletes all existing rows for the user, then inserts one row per key. Keys that differ only
    /// by case collapse, so ["Backup", "backup"] stores just "Backup".
    /// </summary>
    private static void SavePermissions(SqliteConnection connection, SqliteTransaction transaction, int userId, IEnumerable<string> permissions)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM UserPermissions WHERE UserId = $id;";
            command.Parameters.AddWithValue("$id", userId);
            command.ExecuteNonQuery();
        }

        foreach (var key in permissions.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO UserPermissions (UserId, PermissionKey)
VALUES ($id, $key);
""";
            command.Parameters.AddWithValue("$id", userId);
            command.Parameters.AddWithValue("$key", key);
            command.ExecuteNonQuery();
        }
    }

    private static void AddUserParameters(SqliteCommand cmd, UserAccount user)
    {
        cmd.Parameters.AddWithValue("$username", user.Username);
        cmd.Parameters.AddWithValue("$displayName", user.DisplayName ?? string.Empty);
        cmd.Parameters.AddWithValue("$hash", user.PasswordHash);
        cmd.Parameters.AddWithValue("$salt", user.PasswordSalt);
        cmd.Parameters.AddWithValue("$role", user.Role.ToString());
        cmd.Parameters.AddWithValue("$isActive", user.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("$mustChange", user.MustChangePassword ? 1 : 0);
        cmd.Parameters.AddWithValue("$createdUtc", user.CreatedUtc.ToString("O", CultureInfo.InvariantCulture));
        // The cast to object lets ?? choose between a string and DBNull.Value, which is stored as
        // NULL when LastLoginUtc is unset.
        cmd.Parameters.AddWithValue("$lastLoginUtc", (user.LastLoginUtc?.ToString("O", CultureInfo.InvariantCulture) as object) ?? DBNull.Value);
    }

    /// <summary>
    /// Ordinals follow the column order of the SELECT statements above. Enum.Parse throws on an
    /// unknown role name, and RoundtripKind turns the "O" text back into a UTC DateTime.
    /// </summary>
    private static UserAccount ReadUser(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        Username = reader.GetString(1),
        DisplayName = reader.GetString(2),
        PasswordHash = reader.GetString(3),
        PasswordSalt = reader.GetString(4),
        Role = Enum.Parse<UserRole>(reader.GetString(5)),
        IsActive = reader.GetInt32(6) != 0,
        MustChangePassword = reader.GetInt32(7) != 0,
        CreatedUtc = DateTime.Parse(reader.GetString(8), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        LastLoginUtc = reader.IsDBNull(9)
            ? null
            : DateTime.Parse(reader.GetString(9), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
    };
}
