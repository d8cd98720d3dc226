namespace BackupManager.Core.Licensing;

/// <summary>Код машины и то, из чего он получен.</summary>
/// <param name="Code">Короткий код, который показывается на экране и диктуется.</param>
/// <param name="Kind">Вид кода: по железу или по установке.</param>
/// <param name="Digest">
/// SHA-256 годных фактов железа в шестнадцатеричной записи (<see cref="HardwareCode.Digest"/>).
/// </param>
/// <param name="RealFacts">
/// Сколько надёжных фактов железа нашлось на машине. Если их меньше, чем
/// <see cref="HardwareCode.RequiredRealFacts"/>, код строится как код установки.
/// </param>
public sealed record DeviceIdentity(string Code, HardwareCodeKind Kind, string? Digest, int RealFacts);
