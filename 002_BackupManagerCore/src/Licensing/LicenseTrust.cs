namespace BackupManager.Core.Licensing;

/// <summary>Набор ключей поставщика, которым машина доверяет при проверке лицензии.</summary>
/// <param name="Keys">Открытые ключи поставщика.</param>
public sealed record LicenseTrust(IReadOnlyList<VendorPublicKey> Keys)
{
    /// <summary>Набор ключей, встроенный в сборку, — <see cref="VendorKeys.Trusted" />.</summary>
    public static LicenseTrust DralaRex { get; } = new(VendorKeys.Trusted);
}
