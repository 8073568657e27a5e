/*
 * Logging contract with three levels: informational, warning and error messages.
 */
namespace ZALVEVO.ToolHub.Core.Logging;

public interface ILogService
{
    void Info(string message);

    void Warning(string message);

    void Error(string message);
}
