/*
 * The protocols or targets an upload can use: FTP, SFTP or CompanyCloud.
 */
namespace BackupManager.Core.Transfer;

public enum UploadType
{
    FTP,
    SFTP,
    CompanyCloud
}
