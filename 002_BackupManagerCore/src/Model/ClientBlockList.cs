using System.Text.Json;

namespace BackupManager.Core.Model;

/// <summary>
/// Lista efectiva de clientes bloqueados y la CA de la que los daemons se fían para saber
/// qué listas aceptar. El hub la publica junto a los paquetes; el daemon la valida con su
/// CA anclada (o con la que ella misma atestigua) y la *recuerda*: así, aunque el día
/// siguiente no haya nada en la carpeta, el bloqueo se sigue mirando.
///
/// Sin fecha de caducidad a propósito: una lista "que expira" acaba liberando en silencio a
/// un cliente revocado si el distribuidor no vuelve a publicarla a tiempo. Para desbloquear
/// se publica una lista nueva sin el cliente.
///
/// Los clientes se identifican por su *nombre*, no por su clave: al equipo retirado se le
/// aprovisiona un keypair nuevo y, si la lista registrara claves, el bloqueo se le escaparía.
/// </summary>
public sealed record ClientBlockList
{
    public const string FileName = "blocked.json";

    /// <summary>
    /// La CA ancla que el hub firma y publica junto a la lista.
    /// </summary>
    public const string AuthorityFileName = "hub-ca.crt";

    public int SchemaVersion { get; init; } = 1;
    public DateTimeOffset UpdatedAtUtc { get; init; }

    /// <summary>
    /// Contador de la lista. Sube en cada cambio.
    /// </summary>
    public long Serial { get; init; }

    public IReadOnlyList<BlockedClient> Clients { get; init; } = Array.Empty<BlockedClient>();

    /// <summary>
    /// Máquinas bloqueadas. Casan por huella de clave; una entrada sin huellas casa por
    /// nombre de máquina.
    /// </summary>
    public IReadOnlyList<BlockedMachine> Machines { get; init; } = Array.Empty<BlockedMachine>();

    public string? Signature { get; init; }

    public string? MachineSignature { get; init; }

    public BlockedMachine? FindMachine(string? machineName, string? keyTag)
        => Machines.FirstOrDefault(machine => machine.KeyTags.Count > 0
            ? !string.IsNullOrEmpty(keyTag) && machine.KeyTags.Contains(keyTag, StringComparer.OrdinalIgnoreCase)
            : string.Equals(machine.MachineName.Trim(), machineName!.Trim(), StringComparison.OrdinalIgnoreCase));

    public BlockedClient? Find(string? clientName)
        => string.IsNullOrWhiteSpace(clientName)
            ? null
            : Clients.FirstOrDefault(c => Naming.ClientKey.Same(c.ClientName, clientName));
}

public sealed record BlockedClient
{
    public required string ClientName { get; init; }
    public string? Reason { get; init; }
    public DateTimeOffset BlockedAtUtc { get; init; }
}

public sealed record BlockedMachine
{
    public required string MachineName { get; init; }
    /// <summary>
    /// Huella de la clave que pidió el certificado retirado. Es la identidad buena:
    /// el nombre es gratis en la red, la clave no. Lista vacía = entrada anterior
    /// a las claves, casa por nombre.
    /// </summary>
    public IReadOnlyList<string> KeyTags { get; init; } = Array.Empty<string>();
    public string? ClientName { get; init; }
    public string? Reason { get; init; }
    public DateTimeOffset BlockedAtUtc { get; init; }
}
