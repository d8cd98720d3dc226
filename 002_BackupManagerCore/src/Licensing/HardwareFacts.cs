namespace BackupManager.Core.Licensing;

/// <summary>Один факт о железе машины: «имя=значение».</summary>
/// <param name="Name">Постоянное имя факта, например <see cref="HardwareFacts.BoardSerial"/>.</param>
/// <param name="Value">Значение в том виде, в каком его прочли с машины.</param>
public sealed record HardwareFact(string Name, string Value);

/// <summary>Факты железа, снятые с машины.</summary>
/// <param name="Items">
/// Факты в любом порядке. <see cref="HardwareCode"/> сам сортирует их по имени, поэтому
/// перестановка ничего не меняет.
/// </param>
public sealed record HardwareFacts(IReadOnlyList<HardwareFact> Items)
{
    /// <summary>
    /// Набор без фактов. Код по нему строится как код установки.
    /// </summary>
    public static readonly HardwareFacts Empty = new([]);

    /// <summary>Идентификатор материнской платы (BIOS UUID).</summary>
    public const string BoardUuid = "board-uuid";

    /// <summary>Серийный номер материнской платы.</summary>
    public const string BoardSerial = "board-serial";

    /// <summary>Серийный номер системного диска.</summary>
    public const string SystemDiskSerial = "disk-serial";

    /// <summary>Идентификатор процессора.</summary>
    public const string ProcessorId = "cpu-id";
}
