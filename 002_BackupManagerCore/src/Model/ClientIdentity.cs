using System.Security.Cryptography;
using System.Text;
using BackupManager.Core.Naming;

namespace BackupManager.Core.Model;

/// <summary>
/// Daemon del equipo -> hub: "dame un certificado para mi clave".
/// Igual que <see cref="ClientIdentity"/>, lleva MachineName + PublicKey para que todo
/// se pueda revisar con los ojos (qué máquina es, con qué clave).
/// </summary>
public sealed record ClientIdentityRequest
{
    public const string FileExtension = ".request.json";

    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Sólo un hint. El hub asigna el nombre definitivo consultando la lista (una máquina
    /// conocida conserva su nombre aunque pida otro).
    /// </summary>
    public string? ClientName { get; init; }

    public required string MachineName { get; init; }
    public required string PublicKey { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>
    /// Versión del cliente que pide. No es un permiso --la firma no lo investiga--, es por
    /// ponerse en contacto con quien atienda la máquina si falta algo. Default vacío para
    /// leer instalaciones de antes de que existiera este campo.
    /// </summary>
    public string AppVersion { get; init; } = string.Empty;

    public string? Signature { get; init; }

    /// <summary>Nombre seguro para el buzón del hub: un fichero por petición.</summary>
    public string BuildFileName() => ClientIdentity.FileNameFor(MachineName, PublicKey, FileExtension);
}

/// <summary>
/// Hub -> daemon del equipo: el cliente recibe su nombre, su certificado y la CA.
/// El nombre del cliente vive *dentro del certificado firmado*; el fichero .json es
/// sólo para que el hub lo lea y lo negocie con quien pidió.
/// </summary>
public sealed record ClientIdentity
{
    public const string FileExtension = ".identity.json";

    public int SchemaVersion { get; init; } = 1;
    public string? ClientName { get; init; }
    public required string MachineName { get; init; }
    public required string PublicKey { get; init; }
    public required DateTimeOffset IssuedAtUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public string? Signature { get; init; }

    public string BuildFileName() => FileNameFor(MachineName, PublicKey, FileExtension);

    /// <summary>
    /// El nombre del fichero lleva una etiqueta corta de la clave: dos máquinas con el mismo
    /// nombre pero claves distintas no se pisan en la entrega.
    /// </summary>
    public static string FileNameFor(string machineName, string publicKey, string extension)
        => ArchiveNaming.SanitizeJobName(machineName) + "." + KeyTag(publicKey) + extension;

    /// <summary>
    /// Los 8 primeros hexadecimales de la hash de los bytes de clave: estable, y propia de cada
    /// máquina sin necesidad de pedirle su fingerprint largo.
    /// </summary>
    public static string KeyTag(string publicKey)
        => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(publicKey)))[..8].ToLowerInvariant();
}
