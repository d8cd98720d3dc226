using System.Security.Cryptography;
using System.Text;
namespace BackupManager.Core.Licensing;

/// <summary>
/// Код устройства по фактам железа. Если надёжных фактов хватает, это код железа; иначе код
/// строится по ключу установки.
/// </summary>
public static class HardwareCode
{
    /// <summary>Первый знак кода железа.</summary>
    public const char HardwarePrefix = 'H';

    /// <summary>Первый знак кода установки.</summary>
    public const char InstallationPrefix = 'K';

    /// <summary>
    /// Сколько надёжных фактов нужно, чтобы код строился по железу. Надёжными считаются UUID
    /// платы, серийник платы и серийник системного диска. Если их меньше, получается код
    /// установки.
    /// </summary>
    public const int RequiredRealFacts = 2;

    private static readonly string[] CountedFacts = [HardwareFacts.BoardUuid, HardwareFacts.BoardSerial, HardwareFacts.SystemDiskSerial];

    // Заглушки производителей плат и BIOS, одинаковые у многих машин: такие значения фактом не считаются.
    private static readonly string[] Placeholders =
    [
        // заглушки AMI и Award BIOS
        "TO BE FILLED BY O.E.M.", "TO BE FILLED BY OEM", "DEFAULT STRING",

        // шаблонные подписи полей вместо значений
        "SYSTEM SERIAL NUMBER", "SYSTEM PRODUCT NAME",
        "BASE BOARD SERIAL NUMBER", "BASEBOARD SERIAL NUMBER", "CHASSIS SERIAL NUMBER",
        "NOT APPLICABLE", "NOT SPECIFIED", "NOT AVAILABLE", "NONE", "N/A", "NA", "NULL",
        "INVALID", "UNKNOWN", "OEM", "O.E.M.", "SERIAL",

        // заводские номера и GUID, одинаковые у многих плат
        "0123456789", "123456789", "1234567890",
        "03000200-0400-0500-0006-000700080009",
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
        "00000000-0000-0000-0000-000000000000",
    ];

    private static string Build(char prefix, string material)
        => DeviceCode.FromDigest(prefix, SHA256.HashData(Encoding.UTF8.GetBytes(material)));

    /// <summary>
    /// Приводит значение к одному виду для сравнения и показа. Крайние пробелы снимаются, буквы
    /// переводятся в верхний регистр, пробелы внутри сжимаются в один. Null или пустое значение
    /// дают null.
    /// </summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var parts = value.Trim().ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Годится ли значение в факт. Оно должно быть не короче четырёх знаков и не быть известной
    /// заглушкой. В нём должно быть не меньше четырёх букв и цифр, и они не все одинаковые.
    /// </summary>
    public static bool IsMeaningful(string? value)
    {
        var normalized = Normalize(value);
        if (normalized is null || normalized.Length < 4) return false;

        if (Placeholders.Contains(normalized, StringComparer.Ordinal))
            return false;

        var letters = normalized.Where(char.IsLetterOrDigit).ToArray();
        return letters.Length >= 4 && letters.Distinct().Count() > 1;
    }

    /// <summary>
    /// Отпечаток годных фактов (SHA-256 в шестнадцатеричной записи) и число надёжных фактов среди них.
    /// </summary>
    public static (string, int) Digest(HardwareFacts facts)
    {
        var known = facts.Items
            .Where(f => IsMeaningful(f.Value))
            .Select(f => (Name: f.Name, Value: Normalize(f.Value)))
            .DistinctBy(f => f.Name, StringComparer.Ordinal)
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .ToList();

        var material = new StringBuilder("dralarex-hw-v1\n");
        foreach (var (name, value) in known)
            material.Append(name).Append('=').Append(value).Append('\n');

        var realFacts = known.Count(f => CountedFacts.Contains(f.Name, StringComparer.Ordinal));
        return (Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString()))), realFacts);
    }

    /// <summary>Код этой машины: по железу или, если фактов мало, по ключу установки.</summary>
    public static DeviceIdentity ForMachine(HardwareFacts facts, string installationPublicKey)
    {
        var (digest, realFacts) = Digest(facts);
        if (realFacts < RequiredRealFacts)
            return new DeviceIdentity(
                Build(InstallationPrefix, "dralarex-machine-install-v1\n" + digest + "\n" + installationPublicKey),
                HardwareCodeKind.Installation, digest, realFacts);

        return new DeviceIdentity(Build(HardwarePrefix, "dralarex-machine-v1\n" + digest), HardwareCodeKind.Hardware, digest, realFacts);
    }

    /// <summary>Код машины центра, связанный с ключом эмитента.</summary>
    public static DeviceIdentity ForCenter(HardwareFacts facts, string authorityPublicKey)
    {
        var (digest, realFacts) = Digest(facts);
        var kind = realFacts >= RequiredRealFacts ? HardwareCodeKind.Hardware : HardwareCodeKind.Installation;
        return new DeviceIdentity(CenterCode(digest, authorityPublicKey, kind), kind, digest, realFacts);
    }

    /// <summary>Код центра по готовому отпечатку, ключу эмитента и виду кода.</summary>
    public static string CenterCode(string digest, string authorityPublicKey, HardwareCodeKind kind)
        => Build(kind == HardwareCodeKind.Hardware ? HardwarePrefix : InstallationPrefix,
            "dralarex-center-v1\n" + digest.ToUpperInvariant() + "\n" + authorityPublicKey);

    /// <summary>Вид кода по его первому знаку. Код, который не разобрать, считается старым.</summary>
    public static HardwareCodeKind KindOf(string? code)
    {
        var normalized = DeviceCode.Normalize(code);
        if (normalized is null) return HardwareCodeKind.Legacy;

        return normalized[0] switch
        {
            HardwarePrefix => HardwareCodeKind.Hardware,
            InstallationPrefix => HardwareCodeKind.Installation,
            _ => HardwareCodeKind.Legacy,
        };
    }

    /// <summary>Название вида кода для человека.</summary>
    public static string Describe(HardwareCodeKind kind) => kind switch
    {
        HardwareCodeKind.Hardware => "код железа",
        HardwareCodeKind.Installation => "код установки",
        _ => "код версии 1.2",
    };
}
