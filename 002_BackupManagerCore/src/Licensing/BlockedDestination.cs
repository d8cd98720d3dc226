/*
 * Holds the result of checking destinations against a licence: the allowed ones, and the blocked
 * ones each paired with a reason.
 */
namespace BackupManager.Core.Licensing;

public sealed record BlockedDestination(RemoteDestination Destination, string Reason);

public sealed class DestinationEvaluation
{
    public List<RemoteDestination> Allowed { get; } = new();
    public List<BlockedDestination> Blocked { get; } = new();
    public bool IsFullyAllowed => Blocked.Count == 0;
}
