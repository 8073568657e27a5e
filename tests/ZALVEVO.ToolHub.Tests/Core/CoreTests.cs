/*
 * Checks two core services inside a temporary root that each test instance creates and Dispose
 * deletes. The first test drives the file logger through a minimal path provider that places tools
 * and logs under that root. The second runs the legacy-to-current data migration twice, then
 * checks which files moved and which stayed.
 */
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Logging;

namespace ZALVEVO.ToolHub.Tests.Core;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own directory and no
    /// files are shared between tests.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("xk-core-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void FileLogServiceAppendsLevelledLinesToTheDatedFile()
    {
        var log = new FileLogService(new TestPaths(root));

        log.Info("first");
        log.Error("second");

        var file = Assert.Single(Directory.GetFiles(Path.Combine(root, "logs")));
        // The expected name embeds the local date as eight digits (year, month, day), and the test
        // expects exactly one file in the logs folder.
        Assert.Equal($"toolhub-{DateTimeOffset.Now:yyyyMMdd}.log", Path.GetFileName(file));
        var lines = File.ReadAllLines(file);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("[INFO] first", lines[0]);
        Assert.EndsWith("[ERROR] second", lines[1]);
    }

    [Fact]
    public void MigrationMovesLegacyDataKeepsWhatIsThereAndRunsTwice()
    {
        var legacy = Path.Combine(root, "legacy");
        var current = Path.Combine(root, "current");
        Write(Path.Combine(legacy, "tools", "installed-tools.json"), "legacy tools");
        Write(Path.Combine(legacy, "logs", "old.log"), "legacy log");
        Write(Path.Combine(current, "logs", "old.log"), "current log");

        // The second call must change nothing. The tools file has already moved, and the existing
        // current log is still not overwritten.
        AppDataMigration.MigrateFromLegacyLocation(legacy, current);
        AppDataMigration.MigrateFromLegacyLocation(legacy, current);

        Assert.Equal("legacy tools", File.ReadAllText(Path.Combine(current, "tools", "installed-tools.json")));
        Assert.False(File.Exists(Path.Combine(legacy, "tools", "installed-tools.json")));
        Assert.Equal("current log", File.ReadAllText(Path.Combine(current, "logs", "old.log")));
        // The legacy log that clashed with an existing current file stays where it was, so the
        // migration can leave files behind in the legacy folder.
        Assert.Equal("legacy log", File.ReadAllText(Path.Combine(legacy, "logs", "old.log")));
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Roots both the tool and log directories under the test root, so the logger writes into
    /// root/logs.
    /// </summary>
    private sealed record TestPaths(string RootDirectory) : IAppPaths
    {
        public string ToolDirectory => Path.Combine(RootDirectory, "tools");

        public string LogDirectory => Path.Combine(RootDirectory, "logs");
    }
}
