using System;

namespace BackupManager.Core;

/// <summary>Живой сайт DralaRex — единый источник ссылок на покупку/пробный/скидки и каналы связи.</summary>
public static class DralaRexSite
{
    public const string Domain = "site.vendor.example";

    public const string Phone = "+7 000 000-00-00";

    public const string Email = "support@vendor.example";

    public const string Telegram = "https://t.me/vendor_support";

    public const string Home = $"https://{Domain}";

    /// <summary>Адрес сайта, которому принадлежат ссылки на обновления.</summary>
    public const string BaseUrl = Home;

    public const string Guide = $"{Home}/guide";

    public const string Contacts = $"{Home}/contacts";

    public const string Pricing = $"{Home}/pricing";

    /// <summary>Универсальная страница покупки: сначала продукт и план, код лицензии — отдельная опция.</summary>
    public const string Buy = $"{Home}/buy";

    /// <summary>Единая страница продления подписки для обоих продуктов.</summary>
    public const string Renew = $"{Home}/renew";

    /// <summary>Универсальная страница пробной лицензии: продукт выбирается там же, код можно ввести или получить.</summary>
    public const string Trial = $"{Home}/trial";

    /// <summary>Адрес сервиса лицензирования.</summary>
    public const string LicenseService = Home;

    /// <summary>Корень выдачи обновлений.</summary>
    public const string UpdatesRoot = $"{Home}/updates";

    /// <summary>Корень прямых файлов обновлений.</summary>
    public const string FilesRoot = $"{Home}/files";

    /// <summary>Полный адрес манифеста обновлений Backupper.</summary>
    public const string BackupperUpdateManifest = $"{UpdatesRoot}/backupper.json";

    /// <summary>Полный адрес манифеста обновлений Hub.</summary>
    public const string HubUpdateManifest = $"{UpdatesRoot}/hub.json";

    /// <summary>Манифест обновлений для продукта.</summary>
    public static string UpdateManifestFor(SiteProduct product) => product switch
    {
        SiteProduct.Backupper => BackupperUpdateManifest,
        SiteProduct.Hub => HubUpdateManifest,
        _ => throw new ArgumentOutOfRangeException(nameof(product), product, "Неизвестный продукт для манифеста обновления"),
    };

    /// <summary>Прямой адрес пакета обновления, опубликованный этим сайтом по https.</summary>
    public static bool IsUpdateDownloadUrl(string? url) =>
        IsOwnUrl(url) &&
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        string.Equals(uri.Host, Domain, StringComparison.OrdinalIgnoreCase) &&
        uri.IsDefaultPort &&
        string.IsNullOrEmpty(uri.UserInfo) &&
        string.IsNullOrEmpty(uri.Query) &&
        string.IsNullOrEmpty(uri.Fragment);

    /// <summary>Ссылка на покупку для продукта, при наличии подставляет код. План пользователь выберет там сам, цена не вшита.</summary>
    public static string BuyFor(string? code, SiteProduct product)
    {
        var url = $"{Buy}?product={ProductKey(product)}";
        return string.IsNullOrWhiteSpace(code)
            ? url
            : url + $"&code={Uri.EscapeDataString(code.Trim())}";
    }

    /// <summary>Ссылка на пробную лицензию с явным выбором продукта; код, если известен, передаётся в query.</summary>
    public static string TrialFor(string? code, SiteProduct product)
    {
        var url = $"{Trial}?product={ProductKey(product)}";
        return string.IsNullOrWhiteSpace(code)
            ? url
            : url + $"&code={Uri.EscapeDataString(code.Trim())}";
    }

    /// <summary>Адрес, принадлежащий сайту DralaRex (https на нашем домене).</summary>
    public static bool IsOwnUrl(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               (string.Equals(uri.Host, Domain, StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith("." + Domain, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Ссылка пробной лицензии из ответа сервиса, но только на собственный сайт; иначе — с явным продуктом.</summary>
    public static string SafeTrialUrl(string? fromService, string? code, SiteProduct product) =>
        IsOwnUrl(fromService) ? fromService! : TrialFor(code, product);

    /// <summary>Ключ продукта в ссылках сайта: backupper или hub.</summary>
    public static string ProductKey(SiteProduct product) => product switch
    {
        SiteProduct.Backupper => "backupper",
        SiteProduct.Hub => "hub",
        _ => throw new ArgumentOutOfRangeException(nameof(product), product, "Неизвестный продукт для ссылки на сайт"),
    };
}
