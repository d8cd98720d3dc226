namespace BackupManager.Core.Licensing;

/// <summary>Открытый ключ поставщика.</summary>
/// <param name="Id">Имя ключа, под которым он известен в подписях.</param>
/// <param name="PublicKey">Ключ в виде base64 SubjectPublicKeyInfo.</param>
public sealed record VendorPublicKey(string Id, string PublicKey);
