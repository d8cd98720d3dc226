/*
 * Free bytes and optional total bytes of a storage place, with their source label.
 */
namespace BackupManager.Core.Model;








public sealed record StorageCapacity(long? TotalBytes, long FreeBytes, string Source);
