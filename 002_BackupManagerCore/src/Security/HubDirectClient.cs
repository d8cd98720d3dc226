/*
 * Builds an HTTPS client for a hub at host:port from a connection code, then uploads and fetches
 * files by folder and name. The constructor parses the code into a secret and a pin. The
 * certificate callback accepts the server only when its public key matches the pin, and every
 * request carries a bearer derived from the secret. ConnectAsync builds the client for a HubDirect
 * storage target, using the code held in the secret store.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;

namespace BackupManager.Core.Security;

/// <summary>
/// Клиент прямого канала к Центру: https на <c>host:port</c>, сертификат Центра сверяется с отпечатком
/// из кода подключения (<see cref="HubConnectionCode"/>), запросы несут секрет кода как Bearer.
/// Маршруты: <c>PUT|GET {Prefix}/files/{folder}/{name}</c>, <c>GET {Prefix}/files/{folder}</c> — листинг.
/// </summary>
public sealed class HubDirectClient : IDisposable
{
    private readonly HttpClient _http;

    public HubDirectClient(string host, int port, string connectionCode)
    {
        // TryParse returns error text or null. On error the constructor throws, so no client is
        // ever built from a code that failed to parse.
        var error = HubConnectionCode.TryParse(connectionCode, out var secret, out var pin);
        if (error is not null)
            throw new InvalidOperationException($"Код подключения к Центру не принят: {error}.");

        var handler = new SocketsHttpHandler();
        // The callback's result alone decides the handshake. It is true only for an
        // X509Certificate2 whose SubjectPublicKeyInfo pin equals the parsed pin. FixedTimeEquals
        // also returns false when the lengths differ.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
            certificate is X509Certificate2 hub &&
            CryptographicOperations.FixedTimeEquals(HubConnectionCode.PinOf(hub.PublicKey.ExportSubjectPublicKeyInfo()), pin);
        // The base address ends in "/files/", so a relative route such as "a%20b/x.zip" is
        // appended after it rather than replacing the last segment.
        _http = new HttpClient(handler) { BaseAddress = new Uri($"https://{host}:{port}{HubDirectProtocol.Prefix}/files/") };
        // The header is set once on the default headers, so every PUT and GET sends the same
        // bearer.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", HubConnectionCode.BearerOf(secret));
    }

    /// <summary>Клиент для хранилища вида HubDirect с кодом подключения из хранилища секретов; иначе null.</summary>
    public static async Task<HubDirectClient?> ConnectAsync(StorageTarget? target, ISecretStore secrets, CancellationToken ct)
    {
        // A null target or a target of another kind yields null instead of throwing, so callers
        // may pass any target.
        if (target is not { Kind: StorageKind.HubDirect })
            return null;
        // A missing secret throws and names the secret id, which separates "hub storage without a
        // code" from "not hub storage".
        var code = await secrets.GetAsync(target.PasswordSecretId, ct)
            ?? throw new InvalidOperationException($"Нет кода подключения к Центру в секрете «{target.PasswordSecretId}».");
        return new HubDirectClient(target.Host, target.Port, code);
    }

    public async Task PutAsync(string folder, string name, byte[] content, CancellationToken ct)
    {
        using var response = await _http.PutAsync(Route(folder, name), new ByteArrayContent(content), ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Файл Центра; нет такого — null.</summary>
    public async Task<byte[]?> GetAsync(string folder, string name, CancellationToken ct)
    {
        using var response = await _http.GetAsync(Route(folder, name), ct);
        // Only a 404 means the file is absent; any other non-success status throws on the next
        // step.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Each part is escaped on its own, so a slash stays inside one segment. For example, folder "a
    /// b" and name "x/y" give "a%20b/x%2Fy".
    /// </summary>
    private static string Route(string folder, string name) => $"{Uri.EscapeDataString(folder)}/{Uri.EscapeDataString(name)}";

    public void Dispose() => _http.Dispose();
}
