/*
 * Tests the flash module against Python scripts started through StandInProcess. One script is a
 * serial device emulator backed by an image file. The other is an HTTP server that acts as both
 * the PM record service and the OTA feed. Server addresses, the authorization value and PYTHONPATH
 * are passed through process environment variables, which is why the fixtures that set them share
 * one non-parallel collection. FlashImages builds tiny app images and partition tables, and
 * RecordingProgress captures progress reports. Results are checked by reading the device's image
 * file and pm-records.json directly.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Manifest;
using ZALVEVO.ToolHub.Modules.Flash;

namespace ZALVEVO.ToolHub.Tests.Flash;

/// <summary>
/// These tests set process environment variables (PYTHONPATH, the server addresses), so they
/// never run alongside each other.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class FlashEnvironmentCollection
{
    /// <summary>
    /// Shared by every [Collection] attribute below, so those classes join this single collection.
    /// </summary>
    public const string Name = "Flash environment";
}

/// <summary>
/// Tiny images in the layout the device stand-in reads: an app image whose esp_app_desc_t (at 32)
/// carries the version (at 48), and a partition table of 32-byte entries.
/// </summary>
internal static class FlashImages
{
    /// <summary>
    /// Returns 256 bytes: fixed marker values sit at byte 0 and in the uint at offset 32, and the
    /// ASCII version starts at 48. The rest is zero, so the version is followed by zeros. A version
    /// longer than 208 bytes makes CopyTo throw.
    /// </summary>
    public static byte[] App(string version)
    {
        var image = new byte[256];
        image[0] = 0xE9;
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(32), 0xABCD5432);
        Encoding.ASCII.GetBytes(version).CopyTo(image, 48);
        return image;
    }

    /// <summary>
    /// Builds a 4 KiB block filled with 0xFF and overwrites the first four 32-byte slots with nvs,
    /// otadata, factory and ota_0. The parameters relocate the three partitions a test may move;
    /// slots from index 4 onward stay 0xFF.
    /// </summary>
    public static byte[] Table(uint otaData = 0xD000, uint factory = 0x10000, uint ota0 = 0x110000)
    {
        var entries = new (string Name, byte Type, byte SubType, uint Offset, uint Size)[]
        {
            ("nvs", 1, 2, 0x9000, 0x4000), ("otadata", 1, 0, otaData, 0x2000),
            ("factory", 0, 0, factory, 0x100000), ("ota_0", 0, 0x10, ota0, 0x100000)
        };
        var table = Enumerable.Repeat((byte)0xFF, 0x1000).ToArray();
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = table.AsSpan(i * 32, 32);
            // Clearing first zeroes the name field rather than leaving the 0xFF fill. For example,
            // "nvs" occupies bytes 12 to 14 of its slot and bytes 15 to 31 are zero.
            entry.Clear();
            BinaryPrimitives.WriteUInt16LittleEndian(entry, 0x50AA);
            entry[2] = entries[i].Type;
            entry[3] = entries[i].SubType;
            // Each slot is laid out as: marker at 0–1, type at 2, subtype at 3, offset at 4–7,
            // size at 8–11, and the name from 12 onward, all little-endian.
            BinaryPrimitives.WriteUInt32LittleEndian(entry[4..], entries[i].Offset);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], entries[i].Size);
            Encoding.ASCII.GetBytes(entries[i].Name).CopyTo(entry[12..]);
        }

        return table;
    }
}

/// <summary>
/// Keeps every reported value in arrival order, then runs an optional callback. Tests use the
/// callback to act on a report while the run is still in progress.
/// </summary>
internal sealed class RecordingProgress : IProgress<int>
{
    private readonly Action<int>? onReport;

    public RecordingProgress(Action<int>? onReport = null) => this.onReport = onReport;

    public List<int> Values { get; } = new();

    public void Report(int value)
    {
        // The lock guards the list against concurrent Report calls. The callback runs after the
        // lock is released, so it can cancel or abort without holding it.
        lock (Values)
        {
            Values.Add(value);
        }

        onReport?.Invoke(value);
    }
}

[Collection(FlashEnvironmentCollection.Name)]
public sealed class FlashEspToolServiceTests : IDisposable
{
    private readonly DirectoryInfo workDirectory = Directory.CreateTempSubdirectory("flash-tests-");
    private readonly FlashEspToolService service = new();

    public FlashEspToolServiceTests()
    {
        // esptool runs as `python3 -m esptool`. The device images stay in the default folder, which
        // devices started by other test classes at the same time share.
        Environment.SetEnvironmentVariable("PYTHONPATH", StandInProcess.StubsDirectory);
    }

    public void Dispose() => workDirectory.Delete(recursive: true);

    [Fact]
    public async Task ReadsDeviceInfoAndProductSerial()
    {
        // Address is the first line the device script prints, which is the port path passed to the
        // service.
        using var device = new StandInProcess("xk_device.py", "--mac", "AA:BB:CC:DD:EE:01", "--serial", "XKP-0001", "--version", "1.0.0");

        var info = await service.ReadDeviceInfoAsync(device.Address, CancellationToken.None);
        // Both reads use the same port one after the other. The third DeviceInfo field is 0 here,
        // whereas the flashing tests below expect the factory offset there after a run.
        var serial = await service.ReadProductSerialAsync(device.Address, CancellationToken.None);

        Assert.Equal(new DeviceInfo("AA:BB:CC:DD:EE:01", "1.0.0", 0), info);
        Assert.Equal("XKP-0001", serial);
    }

    [Fact]
    public async Task LedTestTurnsOnAndOff()
    {
        using var device = new StandInProcess("xk_device.py");

        // Both the on and the off command must report success.
        Assert.True(await service.SendLedTestAsync(device.Address, true, CancellationToken.None));
        Assert.True(await service.SendLedTestAsync(device.Address, false, CancellationToken.None));
    }

    [Fact]
    public async Task WriteFlashSegmentsRefusesAMissingFileBeforeEsptoolRuns()
    {
        var log = new List<string>();
        // The first segment exists and the second does not, so the check has to cover every
        // segment. The port is one that no device answers on.
        var segments = new[] { new FlashSegment(0x0, WriteFile("boot.bin", new byte[64])), new FlashSegment(0x10000, Path.Combine(workDirectory.FullName, "missing.bin")) };

        // log.Add collects each log line, so the assertion below can require that exactly one line
        // was written.
        var written = await service.WriteFlashSegmentsAsync("/dev/pts/none", segments, null, log.Add, CancellationToken.None);

        Assert.False(written);
        // esptool itself would have answered "Could not open port".
        Assert.Equal(new[] { "Missing flash segment file: " + segments[1].FilePath }, log);
    }

    /// <summary>
    /// Writes the bytes into this test's work directory and returns the full path.
    /// </summary>
    private string WriteFile(string name, byte[] bytes)
    {
        var path = Path.Combine(workDirectory.FullName, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}

[Collection(FlashEnvironmentCollection.Name)]
public sealed class FlashServerTests : IDisposable
{
    /// <summary>
    /// The same value is given to the server's --authorization option and to
    /// XK_TOOLHUB_PM_AUTHORIZATION, so the header the client sends matches what the server was
    /// started with.
    /// </summary>
    private const string Authorization = "Basic Zmxhc2g6dGVzdA==";
    private const string KnownMac = "AA:BB:CC:DD:EE:01";
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("flash-feed-");
    private readonly StandInProcess server;

    public FlashServerTests()
    {
        // Seeds the record store with one known MAC at version 1.0.0. The $$$ raw string keeps
        // single braces as literal JSON, while {{{…}}} interpolates.
        File.WriteAllText(Path.Combine(root.FullName, "pm-records.json"),
            $$$"""{"devices": {"{{{KnownMac}}}": {"MAC": "{{{KnownMac}}}", "swVer": "1.0.0"} } }""");
        server = new StandInProcess("xk_http.py", "--root", root.FullName, "--authorization", Authorization);
        Environment.SetEnvironmentVariable("XK_TOOLHUB_PM_BASE_URL", server.Address);
        Environment.SetEnvironmentVariable("XK_TOOLHUB_PM_AUTHORIZATION", Authorization);
        // The OTA base URL here ends with a slash, whereas FlashDeviceStepsTests sets it without
        // one, so both forms are exercised.
        Environment.SetEnvironmentVariable("XK_TOOLHUB_OTA_BASE_URL", server.Address + "/ota/");
    }

    public void Dispose()
    {
        server.Dispose();
        root.Delete(recursive: true);
    }

    [Fact]
    public async Task SyncLooksUpTheDeviceAndPatchesItsVersion()
    {
        // The path "/devices/" has slashes at both ends. The expected lookup URL below has single
        // slashes and the MAC percent-encoded, with each colon turned into %3A.
        var result = await new PmSoftwareVersionClient().SyncByMacAsync("/devices/", KnownMac, "1.4.2", CancellationToken.None);

        Assert.True(result.LookupSucceeded && result.PatchSucceeded);
        Assert.Equal(server.Address + "/devices/info?MAC=AA%3ABB%3ACC%3ADD%3AEE%3A01", result.LookupUrl);
        // The server rewrote the record file after the PATCH, so the new version shows up on disk.
        Assert.Contains("\"swVer\": \"1.4.2\"", File.ReadAllText(Path.Combine(root.FullName, "pm-records.json")));
    }

    [Fact]
    public async Task SyncSendsNoPatchForAnUnknownMac()
    {
        var result = await new PmSoftwareVersionClient().SyncByMacAsync("devices", "AA:BB:CC:DD:EE:99", "1.4.2", CancellationToken.None);

        // The lookup returns 404 and PatchStatusCode stays null, which shows that no PATCH request
        // was sent at all.
        Assert.Equal(HttpStatusCode.NotFound, result.LookupStatusCode);
        Assert.Null(result.PatchStatusCode);
        Assert.False(result.LookupSucceeded || result.PatchSucceeded);
    }

    /// <summary>
    /// Per these cases: the string "TRUE" counts, an integer 2 counts but 1.5 does not, a nested
    /// data.success is found, a non-JSON body containing success:true passes, and a blank body
    /// fails.
    /// </summary>
    [Theory]
    [InlineData("{\"success\":\"TRUE\"}", true)]
    [InlineData("{\"success\":2}", true)]
    [InlineData("{\"success\":1.5}", false)]
    [InlineData("{\"data\":{\"success\":true}}", true)]
    [InlineData("success:true, not JSON", true)]
    [InlineData(" ", false)]
    public void PatchSuccessValueRules(string body, bool expected)
    {
        // The method is private and static, so it is found by name through reflection. Renaming it
        // or making it an instance method leaves this null and makes Invoke throw.
        var extractSuccess = typeof(PmSoftwareVersionClient).GetMethod("ExtractSuccess", BindingFlags.NonPublic | BindingFlags.Static)!;

        Assert.Equal(expected, extractSuccess.Invoke(null, new object[] { body }));
    }

    [Fact]
    public async Task DownloadsFirmwareThatMatchesItsSha256AndRefusesOneThatDoesNot()
    {
        var firmware = FlashImages.App("1.4.2");
        Directory.CreateDirectory(Path.Combine(root.FullName, "ota"));
        File.WriteAllBytes(Path.Combine(root.FullName, "ota", "fw.bin"), firmware);
        // Builds one model entry whose sha256 is the uppercase hex SHA-256 of the given bytes.
        // "good" hashes the real firmware and "bad" hashes the single byte 1, so both entries name
        // fw.bin but only the first digest matches.
        string Model(string id, byte[] hashed) =>
            $$$"""{"name": "{{{id}}}", "applicationId": "{{{id}}}", "version": "1.4.2", "serialPrefix": "XK", "firmware": {"url": "fw.bin", "sha256": "{{{Convert.ToHexString(SHA256.HashData(hashed))}}}"}}""";
        // The bootloader, partition table and OTA data entries all reuse this one url and digest,
        // which gives the manifest every field the parser requires.
        var file = """{"url": "fw.bin", "sha256": "00"}""";
        File.WriteAllText(Path.Combine(root.FullName, "ota", "manifest.json"),
            $$$"""{"models": [{{{Model("good", firmware)}}}, {{{Model("bad", new byte[] { 1 })}}}], "bootstrap": {"bootloader": {{{file}}}, "partitionTable": {{{file}}}, "otaData": {{{file}}} } }""");
        var client = new FlashOtaClient();

        // Returns the path of the downloaded file, which the next line compares byte for byte with
        // the served firmware.
        var path = await client.DownloadFirmwareAsync("good", CancellationToken.None);

        Assert.Equal(firmware, File.ReadAllBytes(path));
        // The same bytes checked against the wrong digest must raise InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadFirmwareAsync("bad", CancellationToken.None));
    }
}

/// <summary>
/// FlashDeviceSteps built as FlashTabViewModel builds it, against device stand-ins, the esptool
/// stand-in and xk_http.py serving a copy of stubs/feed with make_firmware.py run on it.
/// </summary>
[Collection(FlashEnvironmentCollection.Name)]
public sealed class FlashDeviceStepsTests : IDisposable
{
    private const string Authorization = "Basic Zmxhc2g6dGVzdA==";
    /// <summary>
    /// The selected model in most runs. A device with an XKS serial gets "XK Switch" suggested in
    /// its place, as the mismatch test shows.
    /// </summary>
    private static readonly FlashModelOption Plug = new("XK Plug", "xk-plug");
    private readonly DirectoryInfo feed = Directory.CreateTempSubdirectory("flash-steps-");
    private readonly FlashEspToolService espToolService = new();
    private readonly FlashDeviceSteps steps;
    private readonly StandInProcess server;

    public FlashDeviceStepsTests()
    {
        // Copies stubs/feed into a fresh temp folder, keeping relative paths, so the server and
        // make_firmware.py write only into the copy.
        var source = Path.Combine(StandInProcess.StubsDirectory, "feed");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(feed.FullName, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // Runs make_firmware.py on the copied ota folder. Standard output is read to the end
        // before WaitForExit, so a full pipe cannot stall the script; its exit code is not
        // checked.
        var makeFirmware = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        makeFirmware.ArgumentList.Add(Path.Combine(StandInProcess.StubsDirectory, "make_firmware.py"));
        makeFirmware.ArgumentList.Add(Path.Combine(feed.FullName, "ota"));
        using (var process = Process.Start(makeFirmware)!)
        {
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }

        server = new StandInProcess("xk_http.py", "--root", feed.FullName, "--authorization", Authorization);
        // All variables are set before the three clients are created below, so they are already in
        // place whenever the clients read them.
        Environment.SetEnvironmentVariable("PYTHONPATH", StandInProcess.StubsDirectory);
        Environment.SetEnvironmentVariable("XK_TOOLHUB_PM_BASE_URL", server.Address);
        Environment.SetEnvironmentVariable("XK_TOOLHUB_PM_AUTHORIZATION", Authorization);
        Environment.SetEnvironmentVariable("XK_TOOLHUB_OTA_BASE_URL", server.Address + "/ota");
        steps = new FlashDeviceSteps(espToolService, new FlashOtaClient(), new PmSoftwareVersionClient());
    }

    public void Dispose()
    {
        server.Dispose();
        feed.Delete(recursive: true);
    }

    [Fact]
    public async Task FlashesTheManifestFirmwareToFactoryAndRecordsItsVersion()
    {
        using var device = RunningOta0("AA:BB:CC:DD:EE:01", "XKP-0001");
        var progress = new RecordingProgress();

        // No custom package, no mismatch handler and a no-op log callback are passed, while
        // progress values are recorded.
        var result = await steps.RunAsync(device.Address, Plug, null, null, (_, _) => { }, progress, CancellationToken.None);

        // 1.4.2 is the manifest firmware version, and 0x10000 is the factory offset from
        // FlashImages.Table's defaults, so the device reports running factory.
        Assert.Equal(new DeviceInfo("AA:BB:CC:DD:EE:01", "1.4.2", 0x10000), result);
        Assert.Equal(100, progress.Values.Last());
        // otadata is erased, so the bootloader starts factory rather than ota_0.
        Assert.All(ReadImage(device.Address).AsSpan(0xD000, 0x2000).ToArray(), value => Assert.Equal(0xFF, value));
        // The PM record moves from the seeded 1.0.0 to the flashed version.
        Assert.Equal("1.4.2", PmVersion("AA:BB:CC:DD:EE:01"));
    }

    [Fact]
    public async Task ASerialOfAnotherModelAnsweredCancelWritesNothing()
    {
        using var device = RunningOta0("AA:BB:CC:DD:EE:01", "XKS-0001");
        // Snapshot taken before the run, to show afterwards that not a single byte changed.
        var image = ReadImage(device.Address);
        (FlashModelOption Suggested, FlashModelOption Selected)? asked = null;

        // The handler receives the suggested and selected models; returning Cancel must end the
        // run with a null result.
        var result = await steps.RunAsync(device.Address, Plug, null, (suggested, selected) =>
        {
            asked = (suggested, selected);
            return ModelMismatchDecision.Cancel;
        }, (_, _) => { }, null, CancellationToken.None);

        Assert.Null(result);
        Assert.Equal((new FlashModelOption("XK Switch", "xk-switch"), Plug), asked);
        Assert.True(image.AsSpan().SequenceEqual(ReadImage(device.Address)));
        // The PM record also stays at its seeded version.
        Assert.Equal("1.0.0", PmVersion("AA:BB:CC:DD:EE:01"));
    }

    [Fact]
    public async Task ACustomPackageErasesTheFlashAndWritesEachFileAtItsOwnTablesOffset()
    {
        using var device = new StandInProcess("xk_device.py", "--mac", "AA:BB:CC:DD:EE:02");
        // Puts a 0x00 byte far above every package file. After the run it must be 0xFF again,
        // which shows the whole flash was erased.
        WriteImage(device.Address, 0xF00000, new byte[] { 0x00 });
        // The table moves otadata to 0xE000, factory to 0x20000 and ota_0 to 0x120000, away from
        // the defaults used elsewhere, so each file only lands right if the run follows this
        // package's table.
        var files = new (uint Offset, string Name, byte[] Bytes)[]
        {
            (0x0, "bootloader.bin", Enumerable.Repeat((byte)0xE9, 64).ToArray()),
            (0x8000, "partition-table.bin", FlashImages.Table(otaData: 0xE000, factory: 0x20000, ota0: 0x120000)),
            (0xE000, "ota_data_initial.bin", Enumerable.Repeat((byte)0xFF, 0x2000).ToArray()),
            (0x20000, "factory.bin", FlashImages.App("9.9.0")),
            (0x120000, "ota_0.bin", FlashImages.App("9.9.1"))
        };
        foreach (var file in files)
        {
            File.WriteAllBytes(Path.Combine(feed.FullName, file.Name), file.Bytes);
        }

        string PackageFile(int index) => Path.Combine(feed.FullName, files[index].Name);
        // The five file paths follow the order of the files array: bootloader, partition table,
        // OTA data, factory, ota_0.
        var package = new CustomFlashPackage(Path.Combine(feed.FullName, "custom.zip"), feed.FullName, PackageFile(0), PackageFile(1), PackageFile(2), PackageFile(3), PackageFile(4));

        var result = await steps.RunAsync(device.Address, new FlashModelOption("Custom package (.zip)", "custom", IsCustom: true), package, null, (_, _) => { }, null, CancellationToken.None);

        // 9.9.0 and 0x20000 are the factory image's version and offset, not ota_0's 9.9.1.
        Assert.Equal(new DeviceInfo("AA:BB:CC:DD:EE:02", "9.9.0", 0x20000), result);
        var image = ReadImage(device.Address);
        Assert.Equal(0xFF, image[0xF00000]);
        // Every file's bytes must appear unchanged at its own offset.
        Assert.All(files, file => Assert.Equal(file.Bytes, image.AsSpan((int)file.Offset, file.Bytes.Length).ToArray()));
    }

    [Fact]
    public async Task StopFromTheFirstProgressReportEndsTheRunAndKeepsThePmVersion()
    {
        using var device = RunningOta0("AA:BB:CC:DD:EE:02", "XKP-0002");
        using var cancellation = new CancellationTokenSource();
        // As FlashTabViewModel.Stop does.
        var progress = new RecordingProgress(_ =>
        {
            cancellation.Cancel();
            espToolService.AbortActiveOperations();
        });

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            steps.RunAsync(device.Address, Plug, null, null, (_, _) => { }, progress, cancellation.Token));

        // esptool was ended before it wrote the factory partition.
        Assert.Equal(0xFF, ReadImage(device.Address)[0x10000]);
        // Because the run stopped, the PM record keeps its seeded version.
        Assert.Equal("1.0.0", PmVersion("AA:BB:CC:DD:EE:02"));
    }

    /// <summary>
    /// A device whose table has a factory partition, running version 1.0.0 from ota_0.
    /// </summary>
    private static StandInProcess RunningOta0(string mac, string serial)
    {
        // Writes into the image file the script creates when it starts: a default table at 0x8000,
        // 32 zero bytes over otadata at 0xD000, and a 1.0.0 app at ota_0's 0x110000.
        var device = new StandInProcess("xk_device.py", "--mac", mac, "--serial", serial);
        WriteImage(device.Address, 0x8000, FlashImages.Table());
        WriteImage(device.Address, 0xD000, new byte[32]);
        WriteImage(device.Address, 0x110000, FlashImages.App("1.0.0"));
        return device;
    }

    /// <summary>
    /// Where the tests expect the device script's image: a xk-device-standin folder under the temp
    /// path, named after the port with surrounding slashes trimmed and inner slashes turned into
    /// underscores, for example /dev/pts/5 becomes dev_pts_5.bin.
    /// </summary>
    private static string ImagePath(string port) =>
        Path.Combine(Path.GetTempPath(), "xk-device-standin", port.Trim('/').Replace('/', '_') + ".bin");

    private static byte[] ReadImage(string port) => File.ReadAllBytes(ImagePath(port));

    private static void WriteImage(string port, long offset, byte[] bytes)
    {
        // FileMode.Open requires the image to exist already, and bytes are written at the offset
        // without truncating the rest.
        using var image = new FileStream(ImagePath(port), FileMode.Open, FileAccess.Write);
        image.Position = offset;
        image.Write(bytes);
    }

    private string? PmVersion(string mac)
    {
        // GetProperty throws KeyNotFoundException if the MAC has no record, and GetString returns
        // null for a JSON null swVer.
        using var records = JsonDocument.Parse(File.ReadAllText(Path.Combine(feed.FullName, "pm-records.json")));
        return records.RootElement.GetProperty("devices").GetProperty(mac).GetProperty("swVer").GetString();
    }
}

public sealed class FirmwareManifestParserTests
{
    [Fact]
    public void AnIncompleteManifestNamesEveryMissingField()
    {
        // Model 0 lacks its firmware sha256 and the bootstrap has no otaData entry at all.
        var json = """{"models": [{"name": "XK Plug", "applicationId": "xk-plug", "version": "1.4.2", "serialPrefix": "XKP", "firmware": {"url": "fw.bin"}}], "bootstrap": {"bootloader": {"url": "b.bin", "sha256": "00"}, "partitionTable": {"url": "p.bin", "sha256": "00"}}}""";

        var error = Assert.Throws<InvalidDataException>(() => new FirmwareManifestParser().Parse(json));

        // Every gap is reported at once, models before bootstrap; an absent entry contributes both
        // its url and its sha256.
        Assert.Equal("Firmware manifest is incomplete, missing: models[0].firmware.sha256, bootstrap.otaData.url, bootstrap.otaData.sha256", error.Message);
    }
}
