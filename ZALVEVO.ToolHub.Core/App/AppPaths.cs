/*
 * Names the hub's data folders: a root under local application data, with tools and logs as
 * subfolders of it.
 */
namespace ZALVEVO.ToolHub.Core.App;

public interface IAppPaths
{
    string RootDirectory { get; }

    string ToolDirectory { get; }

    string LogDirectory { get; }
}

/// <summary>
/// The hub's data folder under the user's local application data folder.
/// </summary>
public sealed class DefaultAppPaths : IAppPaths
{
    public static string DefaultRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZALVEVO",
        "ToolHub");

    /// <summary>
    /// Captured once per instance; ToolDirectory and LogDirectory are rebuilt from it on each read.
    /// </summary>
    public string RootDirectory { get; } = DefaultRootDirectory;

    public string ToolDirectory => Path.Combine(RootDirectory, "tools");

    public string LogDirectory => Path.Combine(RootDirectory, "logs");
}
