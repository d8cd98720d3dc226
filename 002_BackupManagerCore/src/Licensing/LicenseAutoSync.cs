/*
 * Fetches the activation code the server holds for this machine's hardware identifier. It
 * activates that code locally when it differs from the stored code or the stored licence is
 * invalid. Returns true only when such a new activation succeeds.
 */
using BackupManager.Core.Logging;
using BackupManager.Core.Panel;

namespace BackupManager.Core.Licensing;

public static class LicenseAutoSync
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// WaitAsync(0) doesn't wait: a call made while another sync is running returns false at once
    /// instead of queuing.
    /// </summary>
    public static async Task<bool> TrySyncAsync(
        LicenseService licenseService,
        PanelApiClient panelApiClient)
    {
        // for concurrency prevention
        if (!await Gate.WaitAsync(0))
            return false;

        try
        {
            var activationCode = await panelApiClient.SyncLicenseAsync(licenseService.CurrentHardwareId);
            if (string.IsNullOrWhiteSpace(activationCode))
                return false;

            activationCode = activationCode.Trim();

            // The same code with a licence that is already valid leaves nothing to do, so no
            // redundant activation happens.
            if (string.Equals(
                    licenseService.GetRawActivationCode(),
                    activationCode,
                    StringComparison.Ordinal) &&
                licenseService.GetStatus().IsValid)
            {
                return false;
            }

            var status = licenseService.Activate(activationCode);
            if (status.IsValid)
            {
                AppLogger.Info("License auto-activated from server.");
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Warning("License auto-sync failed: " + ex.Message);
            return false;
        }
        finally
        {
            // Reached only after the gate was taken, because the early return sits before the try.
            Gate.Release();
        }
    }
}
