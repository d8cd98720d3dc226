using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BackupManager.Core.Model;

namespace BackupManager.Core.Security;

/// <summary>
/// Подписи управляемых заданий. Файл заданий подписывает центр закрытым
/// ключом своего сертификата, файл состояния — клиент своим паспортным
/// ключом. Каждый файл подписывается под своим префиксом, чтобы подпись
/// одного никогда не сходилась у другого.
///
/// Подписывается префикс и payload-строка ровно как есть, в UTF-8. Подпись —
/// base64 RSASSA-PKCS1-v1_5 поверх SHA-256.
/// </summary>
public static class ManagedJobsSignature
{
    /// <summary>
    /// Префикс подписи файла заданий.
    /// </summary>
    private const string JobsContext = "dralarex-managed-jobs-v1\n";

    /// <summary>
    /// Префикс подписи файла состояния: другой, чтобы подпись одного файла не
    /// проходила проверку другого.
    /// </summary>
    private const string StateContext = "dralarex-machine-jobs-state-v1\n";

    /// <summary>Подпись файла заданий закрытым ключом сертификата центра.</summary>
    public static ManagedJobsFile SignJobs(string payloadJson, X509Certificate2 authority)
    {
        using var key = authority.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("У сертификата центра отчётов нет закрытого ключа: подписать задания невозможно.");
        return new ManagedJobsFile
        {
            Payload = payloadJson,
            Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(JobsContext + payloadJson), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        };
    }

    /// <summary>Сверяет подпись файла заданий открытым ключом сертификата центра.</summary>
    public static bool VerifyJobs(ManagedJobsFile file, X509Certificate2 authority)
    {
        using var key = authority.GetRSAPublicKey();
        return key is not null && Verify(key, JobsContext + file.Payload, file.Signature);
    }

    /// <summary>
    /// Подпись файла состояния паспортным RSA-ключом клиента, под префиксом
    /// этого файла, чтобы она не сошлась ни у файла заданий, ни у отчёта.
    /// </summary>
    public static MachineJobsStateFile SignState(string payloadJson, RSA machineKey)
    {
        return new MachineJobsStateFile
        {
            Payload = payloadJson,
            Signature = Convert.ToBase64String(machineKey.SignData(Encoding.UTF8.GetBytes(StateContext + payloadJson), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        };
    }

    /// <summary>
    /// Сверяет подпись файла состояния публичным ключом клиента из его паспорта.
    /// Неверный ключ или подпись дают false, а не исключение наружу.
    /// </summary>
    public static bool VerifyState(MachineJobsStateFile file, string machinePublicKey)
    {
        using var key = RSA.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(machinePublicKey), out _);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }

        return Verify(key, StateContext + file.Payload, file.Signature);
    }

    private static bool Verify(RSA key, string signed, string encodedSignature)
    {
        if (string.IsNullOrWhiteSpace(encodedSignature))
        {
            return false;
        }

        byte[] sig;
        try { sig = Convert.FromBase64String(encodedSignature); }
        catch (FormatException) { return false; }
        return key.VerifyData(Encoding.UTF8.GetBytes(signed), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
