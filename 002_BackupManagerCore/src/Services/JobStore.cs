/*
 * Stores all jobs as indented JSON in a single file under common application data, with enums
 * written as names. Load returns an empty list when the file is missing, holds JSON null, or fails
 * to parse. Save rewrites the whole file each time.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BackupManager.Core.Models;

namespace BackupManager.Core.Services;

public static class JobStore
{
    private static readonly string FolderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BackupManager");

    private static readonly string FilePath = Path.Combine(FolderPath, "jobs.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static List<BackupJob> Load()
    {
        if (!File.Exists(FilePath))
            return [];
        try
        {
            var json = File.ReadAllText(FilePath);
            // A file containing the JSON literal null deserializes to null, which maps to an empty
            // list.
            return JsonSerializer.Deserialize<List<BackupJob>>(json, JsonOptions) ?? [];
        }
        catch
        {
            // The unreadable file is kept aside, so the next Save does not lose the jobs it holds.
            try { File.Copy(FilePath, FilePath + ".bad", overwrite: true); } catch { }
            return [];
        }
    }

    public static void Save(IEnumerable<BackupJob> jobs)
    {
        // Creating the folder first lets the very first Save succeed on a clean machine.
        Directory.CreateDirectory(FolderPath);
        var json = JsonSerializer.Serialize(jobs, JsonOptions);
        // The whole file is replaced with the given jobs, so passing an empty sequence clears it.
        File.WriteAllText(FilePath, json);
    }
}
