/*
 * Tests the tool library: installing packaged tools, rejecting bad ones, removal with a tombstone,
 * rebuilding the installed-tools store, loading tool modules into their own load context, reading
 * the catalog feed, and saving the MQTT endpoint. Each test gets a fresh temp root, since xUnit
 * builds a new instance per test, and Dispose deletes it. Packages are zip files built by
 * MakePackage from a manifest and a dummy assembly, with their SHA-256 taken over the zip.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using ZALVEVO.ToolHub.App;
using ZALVEVO.ToolHub.App.Services;
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Modules;
using ZALVEVO.ToolHub.Core.Tools;
using ZALVEVO.ToolHub.Modules.MqttSettings;

namespace ZALVEVO.ToolHub.Tests.App;

/// <summary>
/// Loaded by DynamicModuleLoader from this test assembly as an installed tool's entry type.
/// </summary>
public sealed class SampleToolModule : IModule
{
    /// <summary>
    /// The loader test expects this id back from the loaded module.
    /// </summary>
    public string Id => "sample";

    public string DisplayName => "Sample";

    public object? CreateView(IServiceProvider serviceProvider) => null;
}

public sealed class ToolLibraryTests : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; used both to write manifests
    /// and to read the store file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string root = Directory.CreateTempSubdirectory("xk-app-").FullName;
    private readonly TestPaths paths;
    private readonly ToolInstallService installService;

    public ToolLibraryTests()
    {
        paths = new TestPaths(root);
        // Service and store share one path set, so installs land in the test root.
        installService = new ToolInstallService(paths, new InstalledToolStore(paths));
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    private string StoreFile => Path.Combine(paths.ToolDirectory, "installed-tools.json");

    [Fact]
    public async Task InstallFromPackageFileWritesRecordFolderAndStore()
    {
        var tool = MakePackage("counter", "1.0.0");
        var progress = new List<int>();

        var record = await installService.InstallAsync(tool, new SyncProgress(progress.Add));

        Assert.Equal(("counter", "1.0.0", "Counter.dll", "Counter.Module"), (record.Id, record.Version, record.EntryAssembly, record.EntryType));
        // The install path's parent is tools/counter/1.0.0, so each install sits one folder deeper
        // than its version.
        Assert.Equal(Path.Combine(paths.ToolDirectory, "counter", "1.0.0"), Path.GetDirectoryName(record.InstallPath));
        Assert.True(File.Exists(Path.Combine(record.InstallPath, "Counter.dll")));
        Assert.Equal(100, progress[^1]);
        // A new store instance shows the record reached the file.
        var stored = Assert.Single(await new InstalledToolStore(paths).LoadAsync());
        Assert.Equal(record.InstallPath, stored.InstallPath);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task InstallWithWrongHashOrMismatchedManifestFailsAndLeavesNothing(bool wrongHash, bool otherManifestVersion)
    {
        // A unique id per case lets the temp-file check below see only this case's leftovers.
        var id = "bad" + Guid.NewGuid().ToString("N")[..8];
        // The second case packs a manifest whose version differs from the catalog's.
        var tool = MakePackage(id, "1.0.0", otherManifestVersion ? "1.0.1" : "1.0.0");
        if (wrongHash)
        {
            tool.Sha256 = new string('0', 64);
        }

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => installService.InstallAsync(tool));

        Assert.Contains(wrongHash ? "SHA256" : "does not match", error.Message);
        // The tools folder may never have been created; when it exists it must hold no file at
        // all.
        Assert.Empty(Directory.Exists(paths.ToolDirectory) ? Directory.GetFiles(paths.ToolDirectory, "*", SearchOption.AllDirectories) : []);
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), $"xk-toolhub-{id}-*"));
        Assert.Empty(await installService.GetInstalledToolsAsync());
    }

    [Fact]
    public async Task RemoveLeavesTombstoneAndRetiredFolderAndReinstallClearsIt()
    {
        var tool = MakePackage("counter", "1.0.0");
        var installed = await installService.InstallAsync(tool);

        // Upper case shows removal matches ids without regard to case.
        await installService.RemoveAsync("COUNTER");

        Assert.Empty(await installService.GetInstalledToolsAsync());
        Assert.False(Directory.Exists(installed.InstallPath));
        // Removal moves the folder under .retired with its manifest and keeps a store record
        // flagged IsRemoved, which the installed list leaves out.
        var retired = Assert.Single(Directory.GetDirectories(Path.Combine(paths.ToolDirectory, ".retired")));
        Assert.True(File.Exists(Path.Combine(retired, "tool-package.json")));
        Assert.True(Assert.Single(ReadStore()).IsRemoved);

        // Reinstalling the same package removes the tombstone from the store.
        var reinstalled = await installService.InstallAsync(tool);

        Assert.Equal(reinstalled.InstallPath, Assert.Single(await installService.GetInstalledToolsAsync()).InstallPath);
        Assert.DoesNotContain(ReadStore(), record => record.IsRemoved);

        // A cancelled removal must leave the store file as it was, not rewrite it from nothing.
        var before = File.ReadAllText(StoreFile);
        // The token is already cancelled when the call starts.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new InstalledToolStore(paths).MarkRemovedAsync("counter", new CancellationToken(true)));
        Assert.Equal(before, File.ReadAllText(StoreFile));
    }

    [Fact]
    public async Task LostOrCorruptStoreIsRebuiltFromPackagesWithTheNewestFolderOfAnId()
    {
        // Folders are tools/id/version/stamp. For counter the stamp folder under 1.0.0 has the
        // greater name, so 1.0.0 is expected over the higher 1.1.0.
        WriteManifest(Path.Combine(paths.ToolDirectory, "counter", "1.0.0", "20240301090000000"), "counter", "1.0.0");
        WriteManifest(Path.Combine(paths.ToolDirectory, "counter", "1.1.0", "20240101120000000"), "counter", "1.1.0");
        WriteManifest(Path.Combine(paths.ToolDirectory, "meter", "2.0.0", "20240101120000000"), "meter", "2.0.0");
        var store = new InstalledToolStore(paths);

        // The first pass has no store file, the second a corrupt one; both must rebuild and
        // rewrite it with two records.
        foreach (var corrupt in new[] { false, true })
        {
            if (corrupt)
            {
                File.WriteAllText(StoreFile, "{ not json");
            }

            var records = await store.LoadAsync();

            Assert.Equal(["counter 1.0.0", "meter 2.0.0"], records.Select(record => $"{record.Id} {record.Version}"));
            Assert.Equal(2, ReadStore().Count);
        }
    }

    [Fact]
    public void LoaderLoadsAnInstalledModuleAndSkipsMissingAssemblyOrType()
    {
        var log = new ListLog();
        var loader = new DynamicModuleLoader(log);
        // Only the file name; Record points InstallPath at the test output folder, where this
        // assembly lies.
        var assemblyName = Path.GetFileName(typeof(SampleToolModule).Assembly.Location);

        var modules = loader.LoadInstalledModules(
        [
            Record("sample", assemblyName, typeof(SampleToolModule).FullName!),
            Record("no-assembly", "Missing.dll", typeof(SampleToolModule).FullName!),
            Record("no-type", assemblyName, "ZALVEVO.ToolHub.Tests.App.Missing"),
        ]);

        var module = Assert.Single(modules);
        Assert.Equal("sample", module.Id);
        // The module must come from its own load context, not the default one.
        Assert.NotSame(AssemblyLoadContext.Default, AssemblyLoadContext.GetLoadContext(module.GetType().Assembly));
        // ListLog records errors too, so the two skipped records give two entries whichever kind
        // the loader logs.
        Assert.Equal(2, log.Warnings.Count);
    }

    [Fact]
    public async Task CatalogIsReadFromTheStandInFeed()
    {
        // Starts a local HTTP server process over the stub feed folder; the using disposes it when
        // the test ends.
        using var feed = new StandInProcess("xk_http.py", "--root", Path.Combine(StandInProcess.StubsDirectory, "feed"));

        var tools = await new ToolCatalogService(new UpdateSettings(feed.Address + "/", "stable")).GetToolsAsync();

        Assert.Equal(["sample-counter", "service-tool", "future-tool"], tools.Select(tool => tool.Id));
        // The access code hash is passed through as the feed gives it.
        Assert.Equal("30c2a713af6e11fc7f03dc0c5983f5f599d4df0ad116ea254c99e4b3e63a5bd2", tools[1].AccessCodeSha256);
        Assert.Equal("99.0", tools[2].MinHubVersion);
        // A feed path the server does not have throws HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => new ToolCatalogService(new UpdateSettings(feed.Address + "/missing", "stable")).GetToolsAsync());
    }

    [Theory]
    [InlineData("", "1883")]
    [InlineData("broker", "0")]
    [InlineData("broker", "65536")]
    public void MqttEndpointRefusesEmptyHostOrPortOutOfRange(string host, string port)
    {
        var store = new MqttEndpointStore(root);

        // A non-null result is the refusal; ports 0 and 65536 fall outside the range, and Load
        // then returns an empty host and 1883, so nothing was saved.
        Assert.NotNull(store.Save(host, port));
        Assert.Equal(new MqttEndpoint(string.Empty, 1883), store.Load());
    }

    [Fact]
    public void MqttEndpointIsSavedAndLoaded()
    {
        // Null means saved; the host comes back trimmed.
        Assert.Null(new MqttEndpointStore(root).Save(" broker.local ", "8883"));

        Assert.Equal(new MqttEndpoint("broker.local", 8883), new MqttEndpointStore(root).Load());
    }

    /// <summary>
    /// The package version names the zip, while manifestVersion, when given, goes into the manifest
    /// inside; DownloadUrl is a local file path.
    /// </summary>
    private ToolCatalogItem MakePackage(string id, string version, string? manifestVersion = null)
    {
        var content = Path.Combine(root, "content-" + id);
        WriteManifest(content, id, manifestVersion ?? version);
        var package = Path.Combine(root, $"{id}-{version}.zip");
        ZipFile.CreateFromDirectory(content, package);
        return new ToolCatalogItem
        {
            Id = id,
            DisplayName = id,
            Version = version,
            DownloadUrl = package,
            Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))),
            EntryAssembly = "Counter.dll",
            EntryType = "Counter.Module",
        };
    }

    private static void WriteManifest(string folder, string id, string version)
    {
        Directory.CreateDirectory(folder);
        var manifest = new ToolPackageManifest { Id = id, DisplayName = id, Version = version, EntryAssembly = "Counter.dll", EntryType = "Counter.Module" };
        File.WriteAllText(Path.Combine(folder, "tool-package.json"), JsonSerializer.Serialize(manifest, JsonOptions));
        // Text only; no test here loads this file.
        File.WriteAllText(Path.Combine(folder, "Counter.dll"), "not loaded here");
    }

    private List<InstalledToolRecord> ReadStore() =>
        JsonSerializer.Deserialize<List<InstalledToolRecord>>(File.ReadAllText(StoreFile), JsonOptions)!;

    private static InstalledToolRecord Record(string id, string entryAssembly, string entryType) => new()
    {
        Id = id,
        DisplayName = id,
        Version = "1.0.0",
        EntryAssembly = entryAssembly,
        EntryType = entryType,
        InstallPath = AppContext.BaseDirectory,
    };

    private sealed record TestPaths(string RootDirectory) : IAppPaths
    {
        public string ToolDirectory => Path.Combine(RootDirectory, "tools");

        public string LogDirectory => Path.Combine(RootDirectory, "logs");
    }

    /// <summary>
    /// Reports on the caller's thread, unlike Progress, so the values are all in when the install ends.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }

    /// <summary>
    /// Info is dropped; warnings and errors both land in Warnings.
    /// </summary>
    private sealed class ListLog : ILogService
    {
        public List<string> Warnings { get; } = [];

        public void Info(string message)
        {
        }

        public void Warning(string message) => Warnings.Add(message);

        public void Error(string message) => Warnings.Add(message);
    }
}
