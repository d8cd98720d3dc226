/*
 * Contract for sending a plain text message through a bot notifier asynchronously.
 */
using BackupManager.Core.Models;

namespace BackupManager.Core.Notifications;

public interface IBotNotifier
{
    Task SendAsync(string message);
}
