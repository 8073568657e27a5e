namespace ZALVEVO.ToolHub.Core.Serial;

/// <summary>
/// The outcome of one CP210x driver install attempt.
/// </summary>
public enum Cp210xDriverInstallState
{
    Completed,
    Cancelled,
    InstallerMissing,
    Failed
}
