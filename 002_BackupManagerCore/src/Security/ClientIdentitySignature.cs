using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BackupManager.Core.Model;

namespace BackupManager.Core.Security;

/// <summary>
/// Канонические тексты и подписи запроса на вступление, паспорта, отчёта,
/// замера занятого места и набора заданий. Подпись — base64
/// RSASSA-PKCS1-v1_5 поверх SHA-256 от UTF-8 канонического текста.
/// </summary>
public static class ClientIdentitySignature
{
    /// <summary>
    /// Канонический текст запроса на вступление: версия схемы первым
    /// полем, затем имя, компьютер, публичный ключ и время создания. Подпись
    /// в текст не входит и хранится отдельным полем запроса.
    /// </summary>
    public static string BuildRequestPayload(ClientIdentityRequest request)
    {
        return string.Join('\n', [
            request.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            request.ClientName?.Trim() ?? string.Empty,
            request.MachineName.Trim(),
            request.PublicKey,
            request.CreatedAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
        ]);
    }

    /// <summary>
    /// Канонический текст паспорта: версия схемы первым полем, затем имя,
    /// компьютер, публичный ключ, время выдачи и время окончания.
    /// </summary>
    public static string BuildIdentityPayload(ClientIdentity identity)
    {
        return string.Join('\n', [
            identity.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            identity.ClientName?.Trim() ?? string.Empty,
            identity.MachineName.Trim(),
            identity.PublicKey,
            identity.IssuedAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            identity.ExpiresAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
        ]);
    }

    /// <summary>
    /// Канон отчёта <c>report-v2</c>: префикс <c>report-v2\n</c>, затем поля
    /// отчёта, число предупреждений и каждое предупреждение, адрес хранилища
    /// и ожидаемый интервал в тиках.
    /// Каждое значение входит как <c>&lt;длина&gt;:&lt;значение&gt;\n</c>; отсутствующие
    /// значения входят пустой строкой. Времена — UTC в формате "O", числа —
    /// в инвариантной культуре.
    /// </summary>
    public static string BuildReportPayload(BackupReport report)
    {
        static string Time(DateTimeOffset? value) => value?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty;
        static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

        var builder = new StringBuilder("report-v2\n");
        Append(Number(report.SchemaVersion));
        Append(report.ReportId.ToString("D"));
        Append(Time(report.CreatedAtUtc));
        Append(Number((int)report.Kind));
        Append(report.ClientName);
        Append(report.MachineName);
        Append(report.AppVersion);
        Append(report.JobId?.ToString("D"));
        Append(report.JobName);
        Append(report.RunId?.ToString("D"));
        Append(report.BackupId?.ToString("D"));
        Append(Time(report.StartedAtUtc));
        Append(Time(report.CompletedAtUtc));
        Append(report.Status.HasValue ? Number((int)report.Status.Value) : null);
        Append(report.BackupType.HasValue ? Number((int)report.BackupType.Value) : null);
        Append(Number(report.FileCount));
        Append(Number(report.TotalBytes));
        Append(Number(report.ArchiveSizeBytes));
        Append(report.ArchiveFileName);
        Append(report.RemotePath);
        Append(report.ArchiveSha256);
        Append(Number(report.BackupsKept));
        Append(Number(report.StoredBytes));
        Append(Number(report.AttemptsMade));
        Append(report.ErrorCategory.HasValue ? Number((int)report.ErrorCategory.Value) : null);
        Append(report.ErrorMessage);
        Append(report.TechnicalDetails);
        Append(Number(report.Warnings.Count));
        foreach (var warning in report.Warnings)
        {
            Append(warning);
        }
        Append(report.StorageHost);
        Append(Number(report.ExpectedInterval.Ticks));
        return builder.ToString();

        void Append(string? value)
        {
            value ??= string.Empty;
            builder.Append(value.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(value)
                .Append('\n');
        }
    }

    /// <summary>
    /// Подпись отчёта закрытым паспортным ключом. Сам ключ не хранится в
    /// модели.
    /// </summary>
    public static BackupReport SignReport(BackupReport report, RSA key)
    {
        return report with { Signature = Sign(BuildReportPayload(report), key) };
    }

    /// <summary>
    /// Проверка подписи отчёта по паспортному ключу отправителя. Отчёт без
    /// подписи не проходит проверку; неверный формат ключа или base64 —
    /// тоже отказ, а не ошибка наверх.
    /// </summary>
    public static bool VerifyReport(BackupReport report, ClientIdentity identity)
    {
        if (string.IsNullOrWhiteSpace(report.Signature))
        {
            return false;
        }

        try
        {
            using var key = RSA.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(identity.PublicKey), out _);
            return Verify(BuildReportPayload(report), report.Signature, key);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Подпись запроса на вступление закрытым ключом запрашиваемого паспорта.
    /// </summary>
    public static ClientIdentityRequest SignRequest(ClientIdentityRequest request, RSA key)
    {
        return request with { Signature = Sign(BuildRequestPayload(request), key) };
    }

    /// <summary>
    /// Проверяет, что запрос подписан ключом, публичная часть которого в нём
    /// указана. Доверие к самому ключу этим не устанавливается. Запрос без
    /// подписи, неверный формат публичного ключа или base64 — отказ, а не
    /// ошибка наверх.
    /// </summary>
    public static bool VerifyRequest(ClientIdentityRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Signature))
        {
            return false;
        }

        try
        {
            using var key = RSA.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(request.PublicKey), out _);
            return Verify(BuildRequestPayload(request), request.Signature, key);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Подпись паспорта закрытым ключом сертификата центра. Без закрытого
    /// ключа у сертификата паспорт выдать нельзя.
    /// </summary>
    public static ClientIdentity SignIdentity(ClientIdentity identity, X509Certificate2 authority)
    {
        using var key = authority.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("У сертификата центра отчётов нет закрытого ключа: выдать паспорт невозможно.");
        return identity with { Signature = Sign(BuildIdentityPayload(identity), key) };
    }

    /// <summary>
    /// Проверка подписи паспорта открытым ключом сертификата центра. Паспорт
    /// без подписи или сертификат без RSA-ключа — отказ.
    /// </summary>
    public static bool VerifyIdentity(ClientIdentity identity, X509Certificate2 authority)
    {
        if (string.IsNullOrWhiteSpace(identity.Signature))
        {
            return false;
        }

        using var key = authority.GetRSAPublicKey();
        return key is not null && Verify(BuildIdentityPayload(identity), identity.Signature, key);
    }

    /// <summary>
    /// Канонический текст замера занятого места: отдельный префикс
    /// <c>storage-v1\n</c>, чтобы подпись замера не совпала с подписью
    /// отчёта. Кодирование полей то же, что у report-v2; идентификатор
    /// хранилища входит, только если он задан.
    /// </summary>
    public static string BuildStorageUsagePayload(StorageUsageReport usage)
    {
        static string Number(long? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

        var builder = new StringBuilder("storage-v1\n");
        Append(Number(usage.SchemaVersion));
        Append(usage.ReportId.ToString("D"));
        Append(usage.MeasuredAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        Append(usage.ClientName);
        Append(usage.MachineName);
        Append(usage.JobId.ToString("D"));
        Append(usage.JobName);
        Append(usage.StorageHost);
        Append(Number(usage.OursBytes));
        Append(Number(usage.TotalBytes));
        Append(Number(usage.FreeBytes));
        Append(usage.CapacitySource);
        Append(usage.AppVersion);
        if (usage.StorageId is not null)
        {
            Append(usage.StorageId);
        }
        return builder.ToString();

        void Append(string? value)
        {
            value ??= string.Empty;
            builder.Append(value.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(value)
                .Append('\n');
        }
    }

    /// <summary>
    /// Подпись замера паспортным ключом клиента; ключ в модель не входит.
    /// </summary>
    public static StorageUsageReport SignStorageUsage(StorageUsageReport usage, RSA key)
    {
        return usage with { Signature = Sign(BuildStorageUsagePayload(usage), key) };
    }

    /// <summary>
    /// Проверка подписи замера ключом из паспорта клиента.
    /// </summary>
    public static bool VerifyStorageUsage(StorageUsageReport usage, ClientIdentity identity)
    {
        if (string.IsNullOrWhiteSpace(usage.Signature))
        {
            return false;
        }

        try
        {
            using var key = RSA.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(identity.PublicKey), out _);
            return Verify(BuildStorageUsagePayload(usage), usage.Signature, key);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Канон набора заданий jobs-v1: префикс, id отчёта, компьютер, имя
    /// клиента и число заданий, затем id, имя и признак включения каждого
    /// задания. Отдельный префикс не даёт подписи отчёта и подписи набора
    /// подменять друг друга.
    /// </summary>
    public static string BuildJobsPayload(BackupReport report)
    {
        var builder = new StringBuilder("jobs-v1\n");
        Write(report.ReportId.ToString("D"));
        // Имя клиента и машина входят в подписанный текст, чтобы подмена
        // заявленной принадлежности ломала проверку.
        Write(report.MachineName);
        Write(report.ClientName);
        var jobs = report.Jobs ?? Array.Empty<ReportedJob>();
        Write(jobs.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var job in jobs)
        {
            Write(job.Id.ToString("D"));
            Write(job.Name);
            Write(job.Enabled ? "1" : "0");
        }

        return builder.ToString();

        void Write(string? value)
        {
            value ??= string.Empty;
            builder.Append(value.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(value)
                .Append('\n');
        }
    }

    /// <summary>
    /// Подпись набора заданий паспортным ключом клиента. Без набора
    /// подписывать нечего, и отчёт возвращается как есть.
    /// </summary>
    public static BackupReport SignJobs(BackupReport report, RSA key)
    {
        return report.Jobs is null
            ? report
            : report with { JobsSignature = Sign(BuildJobsPayload(report), key) };
    }

    /// <summary>
    /// Сверяет набор заданий ключом из паспорта клиента. Отчёт без набора
    /// или без его подписи проверку не проходит.
    /// </summary>
    public static bool VerifyJobs(BackupReport report, ClientIdentity identity)
    {
        if (report.Jobs is null || string.IsNullOrWhiteSpace(report.JobsSignature))
        {
            return false;
        }

        try
        {
            using var key = RSA.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(identity.PublicKey), out _);
            return Verify(BuildJobsPayload(report), report.JobsSignature, key);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static string Sign(string payload, RSA key)
    {
        var signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(signature);
    }

    private static bool Verify(string payload, string signature, RSA key)
    {
        try
        {
            return key.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
