/*
 * Runs the device side of offline password recovery through PasswordRecoveryProtocol. NewSession
 * captures the hardware ID and the current time into a challenge and its text form. The session
 * must be kept until the response arrives, because Verify checks the response against that same
 * challenge, the embedded public key and the current time. Describe turns the resulting status
 * into a localized message, and any status it does not list shows the bad-signature text.
 */
using System.Security.Cryptography;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Licensing;

namespace BackupManager.Core.Users;

/// <summary>
/// Offline-safe password recovery. We cannot recover the old password
/// (only its random-salted hash is stored), so instead the operator's
/// device authorizes a one-time reset code: the device shows a challenge
/// bound to its hardware ID, a central holder of the private key
/// signs it into a response code, and this device verifies that signature
/// against the public key embedded below before allowing a password change.
/// </summary>
public sealed class PasswordRecoverySession
{
    public string ChallengeText { get; init; } = "";
    public PasswordRecoveryChallenge Challenge { get; init; } = new PasswordRecoveryChallenge("", "", DateTimeOffset.MinValue);
}

public static class PasswordRecoveryService
{
    // Public half of the key that signs recovery response codes.
    private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEuEelWQGxYGu/Fyg3d9r7W+24KOGy
wVegcFQKnkUhQ8W0aWx+E10dcSgM2shg3vBpLIYoOfnoxTk/XYZYC74d8A==
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Parsed from the PEM on first use and then reused for every Verify call; in Lazy's default
    /// mode only one thread runs the factory.
    /// </summary>
    private static readonly Lazy<ECDsa> PublicKey = new(() =>
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(PublicKeyPem);

        return ecdsa;
    });

    public static PasswordRecoverySession NewSession()
    {
        // Ties the challenge to this machine; a response made for another machine's ID comes back
        // as HardwareMismatch.
        var hardwareId = HardwareIdProvider.GetHardwareId();
        var challengeText = PasswordRecoveryProtocol.CreateChallenge(
            hardwareId,
            DateTimeOffset.UtcNow,
            out var challenge);

        return new PasswordRecoverySession
        {
            ChallengeText = challengeText,
            Challenge = challenge
        };
    }

    /// <summary>
    /// Reads the clock at verification time, so a response can be rejected as expired or not yet
    /// valid depending on when it is entered, not when the session was created.
    /// </summary>
    public static PasswordRecoveryStatus Verify(PasswordRecoverySession session, string responseText)
    {
        return PasswordRecoveryProtocol.Verify(
            responseText,
            session.Challenge,
            PublicKey.Value,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// User-facing explanation for a verification result.
    /// </summary>
    public static string Describe(PasswordRecoveryStatus status) => status switch
    {
        PasswordRecoveryStatus.Valid => Loc.T("recoverycode.valid"),
        PasswordRecoveryStatus.MalformedResponse => Loc.T("recoverycode.malformed"),
        PasswordRecoveryStatus.BadSignature => Loc.T("recoverycode.bad_signature"),
        PasswordRecoveryStatus.HardwareMismatch => Loc.T("recoverycode.wrong_device"),
        PasswordRecoveryStatus.ChallengeMismatch => Loc.T("recoverycode.wrong_challenge"),
        PasswordRecoveryStatus.ResponseExpired => Loc.T("recoverycode.expired"),
        PasswordRecoveryStatus.ResponseNotYetValid => Loc.T("recoverycode.not_yet_valid"),
        _ => Loc.T("recoverycode.bad_signature")
    };
}
