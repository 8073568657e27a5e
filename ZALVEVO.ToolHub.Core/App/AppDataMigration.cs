namespace ZALVEVO.ToolHub.Core.App;

/// <summary>
/// Moves the hub's data (tools, logs and the rest) from the folder older builds used into the
/// DefaultAppPaths folder. A file already at its new place is kept as it is and the legacy copy
/// stays where it was, so running this twice changes nothing.
/// </summary>
public static class AppDataMigration
{
    public static string LegacyRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "XK",
        "ToolHub");

    public static void MigrateFromLegacyLocation()
    {
        MigrateFromLegacyLocation(LegacyRootDirectory, DefaultAppPaths.DefaultRootDirectory);
    }

    internal static void MigrateFromLegacyLocation(string legacyRoot, string currentRoot)
    {
        if (!Directory.Exists(legacyRoot))
        {
            return;
        }

        foreach (var sourcePath in Directory.EnumerateFiles(legacyRoot, "*", SearchOption.AllDirectories))
        {
            var targetPath = Path.Combine(currentRoot, Path.GetRelativePath(legacyRoot, sourcePath));
            if (File.Exists(targetPath))
            {
                continue;
            }

            // Runs inside Velopack's hooks, where a failure must not stop the install or update;
            // a file that cannot be moved is tried again by the next hook.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                File.Move(sourcePath, targetPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
