namespace BackupManager.Service;

/// <summary>Сколько локальных клиентов (приложений) сейчас подключено к службе по IPC.</summary>
public sealed class IpcConnections
{
    private int _count;

    public int Count => Volatile.Read(ref _count);

    public void Opened() => Interlocked.Increment(ref _count);

    public void Closed() => Interlocked.Decrement(ref _count);
}
