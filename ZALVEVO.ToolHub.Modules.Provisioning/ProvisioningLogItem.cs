/*
 * Immutable log entry that pairs a message with its level and the brush used to colour it in the
 * log display.
 */
using System.Windows.Media;

namespace ZALVEVO.ToolHub.Modules.Provisioning;

internal sealed class ProvisioningLogItem
{
    public ProvisioningLogItem(DateTimeOffset timestamp, ProvisioningLogLevel level, string message, Brush foreground)
    {
        Timestamp = timestamp;
        Level = level;
        Message = message;
        Foreground = foreground;
    }

    public DateTimeOffset Timestamp { get; }

    public ProvisioningLogLevel Level { get; }

    public string Message { get; }

    public Brush Foreground { get; }

    /// <summary>
    /// Uses a 24-hour clock in the timestamp's own offset, with no date part.
    /// </summary>
    public string DisplayLine => $"{Timestamp:HH:mm:ss} [{Level}] {Message}";
}
