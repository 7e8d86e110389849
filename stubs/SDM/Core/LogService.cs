// Stands in for the SDM SDK's logging contract (SDM.Core.Abstractions.ILogService).
namespace SDM.Core.Abstractions;

/// <summary>The host's log, handed to plug-ins through the container.</summary>
public interface ILogService
{
    void Debug(string message);

    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception? exception = null);
}
