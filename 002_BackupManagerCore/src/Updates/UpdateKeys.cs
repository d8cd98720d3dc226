using System.Collections.Generic;
using BackupManager.Core.Licensing;

namespace BackupManager.Core.Updates;

/// <summary>
/// Встроенные открытые ключи, которым приложение доверяет при проверке обновлений.
/// </summary>
public static class UpdateKeys
{
    /// <summary>Список доверенных ключей подписи обновлений.</summary>
    public static readonly IReadOnlyList<VendorPublicKey> Trusted =
    [
        new("update-2026",
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAId3c1MPeXTGFWpNBh8rzLd/W2qbgq5MM1McwE8jlCFuWFcpx/03lnuS2n4b5RM0lxMGd2ZKcSYtxg7UHgmppQ=="),
        new("update-2026-reserve",
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE8DU09W8zPcauJ+acOOL2fnhYqq82a3GHyTTcX2vOowWrBgW7Bu+JsA3M1nTJPGX9nm6gYb8+sGzvlJzU9sRR/w==")
    ];
}
