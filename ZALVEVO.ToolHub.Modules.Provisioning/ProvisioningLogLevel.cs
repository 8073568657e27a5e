/*
 * Severity of a provisioning log entry, from information to success.
 */
namespace ZALVEVO.ToolHub.Modules.Provisioning;

internal enum ProvisioningLogLevel
{
    Info,
    Warning,
    Error,
    Success
}
