using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Core.Security;

namespace BackupManager.Core.Updates;

/// <summary>
/// Что написано в манифесте обновления. Распознанное и проверенное — в <see cref="UpdateOffer"/>.
/// </summary>
public sealed record UpdateManifestPayload
{
    /// <summary>Продукт: <c>backupmanager-desktop</c> для резервного копировщика.</summary>
    public required string Product { get; init; }

    /// <summary>Версия в виде <c>1.5.2</c>, максимум четыре числа.</summary>
    public required string Version { get; init; }

    /// <summary>Дата выпуска в виде <c>2026-11-02</c>.</summary>
    public required string ReleaseDate { get; init; }

    /// <summary>До какой даты (включительно) манифест действителен — после этого его отбрасывают.</summary>
    public required string NotAfter { get; init; }

    /// <summary>Адрес установщика. Только на сайте программы, имя оканчивается на <c>.exe</c>.</summary>
    public required string InstallerUrl { get; init; }

    /// <summary>Размер установщика, байт — сверяется и как защита от чрезмерно большого файла.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>SHA-256 установщика в шестнадцатеричном виде.</summary>
    public required string Sha256 { get; init; }
}

/// <summary>
/// Проверенное предложение обновления: манифест подписан ключом DralaRex, продукт совпал, номер и даты приняты,
/// адрес установщика — с сайта DralaRex.
/// </summary>
public sealed record UpdateOffer
{
    /// <summary>Для какого продукта выпущено обновление.</summary>
    public required SiteProduct Product { get; init; }

    /// <summary>Что предложено.</summary>
    public required Version Version { get; init; }

    /// <summary>Дата выпуска.</summary>
    public required DateOnly ReleaseDate { get; init; }

    /// <summary>На какую дату (включительно) манифест действителен.</summary>
    public required DateOnly NotAfter { get; init; }

    /// <summary>Адрес установщика на сайте DralaRex.</summary>
    public required Uri InstallerUrl { get; init; }

    /// <summary>Размер установщика, байт.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>SHA-256 установщика, в нижнем регистре.</summary>
    public required string Sha256 { get; init; }

    /// <summary>На какой ключ обновлений DralaRex пришлась подпись.</summary>
    public required string SignedBy { get; init; }

    /// <summary>Имя файла установщика из адреса на сайте.</summary>
    public string FileName => Uri.UnescapeDataString(InstallerUrl.Segments[^1]);

    /// <summary>Версия одним текстом: <c>1.5.2</c>.</summary>
    public string VersionText => UpdateVersions.Format(Version);
}

/// <summary>Разбор номеров версий обновления.</summary>
public static class UpdateVersions
{
    /// <summary>
    /// Приводит номер к четырём частям: недостающие — нули. Так <c>1.5.2</c> и <c>1.5.2.0</c> сравниваются как равные.
    /// </summary>
    public static Version Normalize(Version version) => new(
        Math.Max(version.Major, 0), Math.Max(version.Minor, 0),
        Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    /// <summary>Свежей ли предложенная версия установленной.</summary>
    public static bool IsNewer(Version offered, Version current)
        => Normalize(offered) is var o && Normalize(current) is var c && o > c;

    /// <summary>Текст из трёх чисел, четвёртое — только если не ноль: <c>1.5</c> → <c>1.5.0</c>, но <c>1.5.0.4</c> остаётся.</summary>
    public static string Format(Version version)
    {
        var v = Normalize(version);
        return v.Revision != 0 ? v.ToString(4) : v.ToString(3);
    }

    /// <summary>Разбирает номер вида <c>1.5.2</c>; не номер — <see langword="null"/>: манифест не принимается.</summary>
    public static Version? Parse(string? text)
        => Version.TryParse(text?.Trim(), out var version) && version.Build >= 0 ? version : null;
}

/// <summary>Разбор и приёмка манифеста обновления — общая точка для клиента и проверяемых тестов.</summary>
public static partial class UpdateManifestReader
{
    /// <summary>Потолок размера манифеста: не файл источника обновления, а короткая подписанная записка.</summary>
    public const int MaxManifestBytes = 64 * 1024;

    /// <summary>Потолок заявленного размера установщика, байт.</summary>
    public const long MaxInstallerBytes = 2_147_483_648;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Разбирает и проверяет манифест, скачанный в <paramref name="manifestText"/>: подпись — по доверенным
    /// ключам обновлений, продукт — совпадает, адрес установщика — на сайте и имя файла нужного вида,
    /// срок не истёк на <paramref name="nowUtc"/>.
    /// Любое «не так» — <see cref="UpdateException"/> с внятным текстом.
    /// </summary>
    public static UpdateOffer Read(string manifestText, SiteProduct product, UpdateTrust trust, string source,
        DateTimeOffset nowUtc)
    {
        UpdateManifestFile envelope;
        try { envelope = JsonSerializer.Deserialize<UpdateManifestFile>(manifestText, Json)!; }
        catch (JsonException ex) { throw new UpdateException($"Манифест обновления {source} не разобран: {ex.Message}. Начало: {Shorten(manifestText)}", ex); }
        if (envelope is null) throw new UpdateException($"Манифест обновления {source} пуст.");

        if (envelope.SchemaVersion != 1)
            throw new UpdateException($"Манифест обновления {source} неизвестного вида (schemaVersion {envelope.SchemaVersion}): " +
                "его понимает только более новая версия — обновитесь установщиком с сайта.");

        var signer = UpdateManifestSignature.FindSigner(envelope, trust)
            ?? throw new UpdateException($"Подпись манифеста обновления {source} не подходит ни к одному ключу обновлений DralaRex " +
                $"({string.Join(", ", trust.Keys.Select(k => k.Id))}): манифест подменён или испорчен, обновление не предлагается.");

        UpdateManifestPayload payload;
        try { payload = JsonSerializer.Deserialize<UpdateManifestPayload>(envelope.Payload, Json)!; }
        catch (JsonException ex) { throw new UpdateException($"Содержимое манифеста обновления {source} не разобрано: {ex.Message}", ex); }
        if (payload is null) throw new UpdateException($"Содержимое манифеста обновления {source} пусто.");

        var expectedProduct = DralaRexSite.ProductKey(product);
        if (!string.Equals(payload.Product, expectedProduct, StringComparison.Ordinal))
            throw new UpdateException(
                $"Манифест обновления {source} — для продукта «{payload.Product}», а ожидался «{expectedProduct}»: не принят.");

        var version = UpdateVersions.Parse(payload.Version)
            ?? throw new UpdateException($"Версия «{payload.Version}» в манифесте обновления {source} — не номер версии вида 1.5.0.");
        if (!DateOnly.TryParseExact(payload.ReleaseDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var releaseDate))
            throw new UpdateException($"Дата выпуска «{payload.ReleaseDate}» в манифесте обновления {source} — не дата вида 2026-11-02.");
        if (!DateOnly.TryParseExact(payload.NotAfter, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var notAfter))
            throw new UpdateException($"Срок действия «{payload.NotAfter}» в манифесте обновления {source} — не дата вида 2027-11-02.");

        var today = DateOnly.FromDateTime(nowUtc.UtcDateTime);
        if (today > notAfter)
            throw new UpdateException($"Манифест обновления {source} (версия {payload.Version}) просрочен: действовал по {notAfter:dd.MM.yyyy}, " +
                $"сегодня {today:dd.MM.yyyy} (UTC). Устаревший манифест не принимается — на сайте должен лежать свежий.");

        if (!DralaRexSite.IsUpdateDownloadUrl(payload.InstallerUrl) || !Uri.TryCreate(payload.InstallerUrl, UriKind.Absolute, out var installerUrl))
            throw new UpdateException($"Адрес установщика «{payload.InstallerUrl}» в манифесте обновления {source} — " +
                $"не на сайте {DralaRexSite.BaseUrl}: не принят.");
        var fileName = Uri.UnescapeDataString(installerUrl.Segments[^1]);
        if (!InstallerName().IsMatch(fileName))
            throw new UpdateException($"Имя установщика «{fileName}» в манифесте обновления {source} не похоже на установщик (ожидается …Setup….exe).");
        if (payload.SizeBytes is <= 0 or > MaxInstallerBytes)
            throw new UpdateException($"Размер установщика {payload.SizeBytes} байт в манифесте обновления {source} — не размер установщика.");
        if (!Sha256Hex().IsMatch(payload.Sha256 ?? string.Empty))
            throw new UpdateException($"SHA-256 «{payload.Sha256}» в манифесте обновления {source} — не 64 шестнадцатеричных знака.");

        return new UpdateOffer
        {
            Product = product,
            Version = version,
            ReleaseDate = releaseDate,
            NotAfter = notAfter,
            InstallerUrl = installerUrl,
            SizeBytes = payload.SizeBytes,
            Sha256 = payload.Sha256!.ToLowerInvariant(),
            SignedBy = signer,
        };
    }

    private static string Shorten(string text) => string.IsNullOrWhiteSpace(text) ? "(пусто)" :
        text.Length <= 200 ? text : text[..200] + "…";

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*\.exe$", RegexOptions.CultureInvariant)]
    private static partial Regex InstallerName();

    [GeneratedRegex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Hex();
}

/// <summary>Не удалось получить, прочитать или принять проверкой обновление с сайта DralaRex.</summary>
public sealed class UpdateException : Exception
{
    /// <inheritdoc />
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}
