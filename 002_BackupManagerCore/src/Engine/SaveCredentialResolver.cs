/*
 * Picks the login for a job's network destination by checking, in order, the job's own override, a
 * stored profile matched by id, and the application-wide share login. The first one with a
 * non-blank username wins, and the result carries a source tag for logging.
 */
using BackupManager.Core.Models;

namespace BackupManager.Core.Engine;

/// <summary>
/// Resolves the credential used to authenticate to a job's destination share
/// for a given action (backup, restore, or test connection).
/// Priority is: job-level override → stored profile (by id) → app-level share credentials → none.
/// </summary>
public static class SaveCredentialResolver
{
    /// <summary>
    /// Result of credential resolution. <see cref="Source"/> identifies where the
    /// credential came from for logging; <see cref="Username"/>/<see cref="Password"/>
    /// may both be null when no credential was configured.
    /// </summary>
    public sealed record ResolvedCredential(string? Username, string? Password, string Source);

    /// <summary>Resolves the credential to use for the given job. Never returns null.</summary>
    public static ResolvedCredential Resolve(BackupJob job, AppSettings settings)
    {
        // A null job short-circuits to the empty "none" result before any setting is read.
        if (job is null)
            return new ResolvedCredential(null, null, "none");

        // 1) Job-level override wins.
        if (job.UseAlternateSaveCredentials && !string.IsNullOrWhiteSpace(job.SaveUsername))
            return new ResolvedCredential(job.SaveUsername, job.SavePassword, "job");

        // 2) Stored profile looked up by id.
        if (job.SaveCredentialId is { } credId)
        {
            var profiles = settings.NetworkUsers;
            // A missing or empty profile list, an id with no match, or a matching profile whose
            // username is blank all fall through to the share fallback rather than failing. When
            // ids repeat, FirstOrDefault takes the first match.
            if (profiles is { Count: > 0 }
                && profiles.FirstOrDefault(x => x.Id == credId) is { } profile
                && !string.IsNullOrWhiteSpace(profile.Username))
            {
                // The source tag embeds the profile's Name, e.g. "profile:Office", so logs show
                // which stored login was chosen.
                return new ResolvedCredential(profile.Username, profile.Password, $"profile:{profile.Name}");
            }
        }

        // 3) Application-level fallback.
        if (!string.IsNullOrWhiteSpace(settings.Share?.Username))
            return new ResolvedCredential(settings.Share.Username, settings.Share.Password, "share");

        // Reached when no level has a usable username; both credential fields are null here.
        return new ResolvedCredential(null, null, "none");
    }
}
