using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;

namespace BackupManager.Service;

/// <summary>Уровень журнала службы из настроек (<c>Logging.MinimumLevel</c>).</summary>
public static class LogLevelSetting
{
    public static void Apply(LoggingLevelSwitch levelSwitch, string? level, ILogger logger)
    {
        if (Enum.TryParse<LogEventLevel>(level, ignoreCase: true, out var parsed))
        {
            levelSwitch.MinimumLevel = parsed;
            return;
        }
        logger.LogWarning("Уровень журнала «{Level}» в настройках не распознан — остаётся {Current}", level, levelSwitch.MinimumLevel);
    }
}
