/*
 * Three stores keep backup jobs, operation history and per-host machine inventory as JSON text in
 * SQLite tables, opening a fresh connection from AppDatabase on every call. Each store guards its
 * work with its own one-slot semaphore. The private helpers expect that semaphore to be held
 * already, so they are called only from inside a locked section. Because the semaphore is not
 * reentrant, a public method called from inside another would block forever. Reads deserialize
 * each row on its own, and the inventory store also keeps small key/value signals for passing and
 * consuming discover requests.
 */
namespace BackupManager.Core.VmBackup;

using BackupManager.Core.Logging;
using BackupManager.Core.Users;
using System.Text.Json;
using Microsoft.Data.Sqlite;

/// <summary>
/// SQLite-backed store for VmBackupJobs.
/// </summary>
public sealed class VmJobStore
{
    private readonly AppDatabase _db;
    /// <summary>
    /// Serializes calls on this instance only; other instances or processes sharing the database
    /// are not covered by it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public VmJobStore(AppDatabase db) { _db = db; }

    public List<VmBackupJob> GetAll()
    {
        _lock.Wait();
        try { return ReadAll(); } finally { _lock.Release(); }
    }

    public void Save(VmBackupJob job)
    {
        _lock.Wait();
        try
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Upsert keyed on Id, so saving an existing job replaces its whole JSON payload
            // instead of adding a second row.
            cmd.CommandText = "INSERT INTO VmBackupJobs(Id, JsonPayload) VALUES($id, $json) ON CONFLICT(Id) DO UPDATE SET JsonPayload=$json";
            cmd.Parameters.AddWithValue("$id", job.Id);
            cmd.Parameters.AddWithValue("$json", Newtonsoft.Json.JsonConvert.SerializeObject(job));
            cmd.ExecuteNonQuery();
        }
        finally { _lock.Release(); }
    }

    public bool Delete(string id)
    {
        _lock.Wait();
        try {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM VmBackupJobs WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            // True only when a row with that Id existed and was removed; an unknown Id returns
            // false.
            return cmd.ExecuteNonQuery() > 0;
        } finally { _lock.Release(); }
    }

    private List<VmBackupJob> ReadAll()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT JsonPayload FROM VmBackupJobs";
        using var r = cmd.ExecuteReader();
        var list = new List<VmBackupJob>();
        // A row that fails to deserialize or comes back null is skipped silently, so one bad
        // payload does not stop the rest from loading.
        while (r.Read()) { try { var j = Newtonsoft.Json.JsonConvert.DeserializeObject<VmBackupJob>(r.GetString(0)); if (j != null) list.Add(j); } catch { } }
        return list;
    }
}

/// <summary>Persist VM operation history in SQLite.</summary>
public sealed class VmOperationStore
{
    private readonly AppDatabase _db;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Upper bound on stored history rows, enforced after every save in SaveUnlocked.
    /// </summary>
    private const int MaxEntries = 2000;

    public VmOperationStore(AppDatabase db) { _db = db; }

    public List<VmOperation> GetAll() { _lock.Wait(); try { return ReadAllUnlocked(); } finally { _lock.Release(); } }

    public void Save(VmOperation op) { _lock.Wait(); try { SaveUnlocked(op); } finally { _lock.Release(); } }

    public void MarkStaleAsInterrupted()
    {
        _lock.Wait();
        try
        {
            var all = ReadAllUnlocked();
            // Every operation still marked Running becomes Interrupted with the current UTC end
            // time. An Error that is already set is kept, and only a null Error gets the restart
            // message. Each change is written back through SaveUnlocked while the lock is still
            // held.
            foreach (var op in all.Where(o => o.Status == "Running"))
            {
                op.Status = "Interrupted"; op.EndTime = DateTime.UtcNow; op.Error ??= "Interrupted by application restart";
                SaveUnlocked(op);
            }
        }
        finally { _lock.Release(); }
    }

    public bool IsVmBusy(string vmId)
    {
        // A null or empty id returns false without touching the database or the lock.
        if (string.IsNullOrEmpty(vmId)) return false;
        _lock.Wait();
        // Loads the full history and filters in memory, so the cost grows with history size, which
        // the trim caps at 2000 rows.
        try { return ReadAllUnlocked().Any(o => o.VmId == vmId && o.Status == "Running"); } finally { _lock.Release(); }
    }

    private List<VmOperation> ReadAllUnlocked()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Newest first. StartTime is stored as round-trip "o" text with fixed-width fields ordered
        // from year to fraction, so for values of the same DateTime kind, text order matches time
        // order.
        cmd.CommandText = "SELECT JsonPayload FROM VmOperations ORDER BY StartTime DESC";
        using var r = cmd.ExecuteReader();
        var list = new List<VmOperation>();
        while (r.Read()) { try { var op = Newtonsoft.Json.JsonConvert.DeserializeObject<VmOperation>(r.GetString(0)); if (op != null) list.Add(op); } catch { } }
        return list;
    }

    private void SaveUnlocked(VmOperation op)
    {
        using var conn = _db.OpenConnection();
        using (var cmd = conn.CreateCommand())
        {
            // On conflict only JsonPayload is updated. The StartTime column therefore keeps the
            // value from the first insert, and ordering and trimming use that value.
            cmd.CommandText = "INSERT INTO VmOperations(Id, StartTime, JsonPayload) VALUES($id, $st, $json) ON CONFLICT(Id) DO UPDATE SET JsonPayload=$json";
            cmd.Parameters.AddWithValue("$id", op.Id);
            cmd.Parameters.AddWithValue("$st", op.StartTime.ToString("o"));
            cmd.Parameters.AddWithValue("$json", Newtonsoft.Json.JsonConvert.SerializeObject(op));
            cmd.ExecuteNonQuery();
        }
        // Keep the most recent 2000
        using var trim = conn.CreateCommand();
        // In SQLite, LIMIT -1 means no limit, so this selects every row after the newest 2000 by
        // StartTime. With 2003 rows the three oldest are deleted; with 2000 or fewer nothing is.
        trim.CommandText = "DELETE FROM VmOperations WHERE Id IN (SELECT Id FROM VmOperations ORDER BY StartTime DESC LIMIT -1 OFFSET $max)";
        trim.Parameters.AddWithValue("$max", MaxEntries);
        trim.ExecuteNonQuery();
    }
}

/// <summary>
/// SQLite-backed Hyper-V inventory, stored per host.
/// </summary>
public sealed class VmInventoryStore
{
    private readonly AppDatabase _db;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public VmInventoryStore(AppDatabase db) { _db = db; }

    public List<VmInfo> GetByHost(string hostId)
    {
        if (string.IsNullOrEmpty(hostId)) return new();
        _lock.Wait();
        try { return Read(hostId); } finally { _lock.Release(); }
    }

    public List<VmInfo> GetAll()
    {
        _lock.Wait();
        try { return Read(null); } finally { _lock.Release(); }
    }

    public void ReplaceHost(string hostId, List<VmInfo> vms)
    {
        // A null or empty host id is ignored without error.
        if (string.IsNullOrEmpty(hostId)) return;
        _lock.Wait();
        try
        {
            using var conn = _db.OpenConnection();
            // The delete and the reinserts run in one transaction. If an insert throws, disposing
            // the uncommitted transaction rolls it back and the previous inventory for the host
            // remains.
            using var tx = conn.BeginTransaction();
            using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = "DELETE FROM VmInventory WHERE HostId = $id";
                del.Parameters.AddWithValue("$id", hostId);
                del.ExecuteNonQuery();
            }
            // One timestamp for the whole batch, so every row written for this host shares the
            // same UpdatedUtc.
            var now = DateTime.UtcNow.ToString("o");
            foreach (var v in vms)
            {
                // Machines without an Id are dropped. If the list holds the same Id twice, the
                // conflict clause makes the later entry overwrite the earlier one.
                if (string.IsNullOrEmpty(v.Id)) continue;
                using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT INTO VmInventory(HostId, VmId, UpdatedUtc, JsonPayload) VALUES($h, $v, $u, $json) " +
                                  "ON CONFLICT(HostId, VmId) DO UPDATE SET UpdatedUtc=$u, JsonPayload=$json";
                ins.Parameters.AddWithValue("$h", hostId);
                ins.Parameters.AddWithValue("$v", v.Id);
                ins.Parameters.AddWithValue("$u", now);
                ins.Parameters.AddWithValue("$json", Newtonsoft.Json.JsonConvert.SerializeObject(v));
                ins.ExecuteNonQuery();
            }
            tx.Commit();
        }
        finally { _lock.Release(); }
    }

    public void DeleteHost(string hostId)
    {
        if (string.IsNullOrEmpty(hostId)) return;
        _lock.Wait();
        try
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM VmInventory WHERE HostId = $id";
            cmd.Parameters.AddWithValue("$id", hostId);
            cmd.ExecuteNonQuery();
        }
        finally { _lock.Release(); }
    }

    // ── Signals ────────────────────────────────────────────────────────────

    public void RequestDiscover() => SetSignal("discover", DateTime.UtcNow.ToString("o"));

    /// <summary>Consume a pending discover request. Returns false if already consumed or stale.</summary>
    public bool TakeDiscoverRequest()
    {
        // TakeSignal deletes the stored request before its age is checked, so a stale request is
        // consumed too. For example, a request made 9 minutes ago returns true and one made 11
        // minutes ago returns false. Either way, a second call returns false. A value that does
        // not parse also returns false.
        var v = TakeSignal("discover");
        if (v == null) return false;
        if (DateTime.TryParse(v, null, System.Globalization.DateTimeStyles.RoundtripKind, out var ts))
            return (DateTime.UtcNow - ts) < TimeSpan.FromMinutes(10);
        return false;
    }

    public DateTime? LastDiscoverUtc
    {
        get
        {
            var v = GetSignal("last-discover");
            // Null when no discovery has been marked completed or the stored text does not parse.
            return v != null && DateTime.TryParse(v, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : (DateTime?)null;
        }
    }

    public void MarkDiscoverCompleted() => SetSignal("last-discover", DateTime.UtcNow.ToString("o"));

    private void SetSignal(string key, string value)
    {
        _lock.Wait();
        try
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Upsert, so each key holds one value, and a new discover request overwrites a pending
            // one with a newer timestamp.
            cmd.CommandText = "INSERT INTO VmSignals(Key, Value) VALUES($k, $v) ON CONFLICT(Key) DO UPDATE SET Value=$v";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Warning("VmSignal write failed: " + ex.Message); }
        finally { _lock.Release(); }
    }

    private string? GetSignal(string key)
    {
        _lock.Wait();
        try
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM VmSignals WHERE Key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            return cmd.ExecuteScalar() as string;
        }
        catch { return null; }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// The read and the delete share a connection but not a transaction, and the lock keeps other
    /// calls on this instance from running between them. Unlike the other signal helpers, errors
    /// here propagate to the caller.
    /// </summary>
    private string? TakeSignal(string key)
    {
        _lock.Wait();
        try
        {
            using var conn = _db.OpenConnection();
            string? v = null;
            using (var get = conn.CreateCommand())
            {
                get.CommandText = "SELECT Value FROM VmSignals WHERE Key = $k";
                get.Parameters.AddWithValue("$k", key);
                v = get.ExecuteScalar() as string;
            }
            if (v == null) return null;
            using (var del = conn.CreateCommand())
            {
                del.CommandText = "DELETE FROM VmSignals WHERE Key = $k";
                del.Parameters.AddWithValue("$k", key);
                del.ExecuteNonQuery();
            }
            return v;
        }
        finally { _lock.Release(); }
    }

    private List<VmInfo> Read(string? hostId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // A null hostId reads every host. GetByHost screens out null and empty ids beforehand, so
        // only GetAll passes null.
        cmd.CommandText = hostId == null
            ? "SELECT JsonPayload FROM VmInventory"
            : "SELECT JsonPayload FROM VmInventory WHERE HostId = $id";
        if (hostId != null) cmd.Parameters.AddWithValue("$id", hostId);
        using var r = cmd.ExecuteReader();
        var list = new List<VmInfo>();
        while (r.Read())
        {
            try
            {
                var v = Newtonsoft.Json.JsonConvert.DeserializeObject<VmInfo>(r.GetString(0));
                if (v != null) list.Add(v);
            }
            catch { }
        }
        return list;
    }
}
