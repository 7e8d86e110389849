// Stands in for the SDM plug-in SDK's structured log helper (SDM.Plugin.SDK.Logging.LogEvent): an event
// name with name=value fields, written to the host's log when there is one.
using SDM.Core.Abstractions;

namespace SDM.Plugin.SDK.Logging;

public static class LogEvent
{
    public static void Info(ILogService? logger, string eventName, params (string Name, object? Value)[] fields) =>
        logger?.Info(Format(eventName, fields));

    public static void Error(ILogService? logger, string eventName, Exception? exception, params (string Name, object? Value)[] fields) =>
        logger?.Error(Format(eventName, fields), exception);

    private static string Format(string eventName, (string Name, object? Value)[] fields) =>
        fields.Length == 0 ? eventName : $"{eventName} {string.Join(" ", fields.Select(f => $"{f.Name}={f.Value}"))}";
}
