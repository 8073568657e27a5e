using System.Reflection;

namespace ZALVEVO.ToolHub.Core.App;

public interface IAppVersionProvider
{
    string CurrentVersion { get; }
}

/// <summary>
/// The entry assembly's version as major.minor.build, a form System.Version parses.
/// </summary>
public sealed class AssemblyAppVersionProvider : IAppVersionProvider
{
    public string CurrentVersion { get; } =
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);
}
