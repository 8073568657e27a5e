/*
 * Classifies flash log messages as info, warning, error or success.
 */
namespace ZALVEVO.ToolHub.Modules.Flash;

internal enum FlashMiniLogLevel
{
    Info,
    Warning,
    Error,
    Success
}
