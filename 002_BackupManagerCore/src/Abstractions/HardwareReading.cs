using BackupManager.Core.Errors;
using BackupManager.Core.Licensing;

namespace BackupManager.Core.Abstractions
{
    /// <summary>
    /// Снимок состава оборудования. <c>Complete == false</c> означает, что сведения собраны
    /// не полностью; <c>Problem</c> описывает причину.
    /// </summary>
    public sealed record HardwareReading(
        HardwareFacts Facts,
        bool Complete,
        string? Problem = null);
}
