using System.Buffers.Binary;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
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
    public const string Name = "Flash environment";
}

/// <summary>
/// Tiny images in the layout the device stand-in reads: an app image whose esp_app_desc_t (at 32)
/// carries the version (at 48), and a partition table of 32-byte entries.
/// </summary>
internal static class FlashImages
{
    public static byte[] App(string version)
    {
        var image = new byte[256];
        image[0] = 0xE9;
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(32), 0xABCD5432);
        Encoding.ASCII.GetBytes(version).CopyTo(image, 48);
        return image;
    }

    public static byte[] Table()
    {
        var entries = new (string Name, byte Type, byte SubType, uint Offset, uint Size)[]
        {
            ("nvs", 1, 2, 0x9000, 0x4000), ("otadata", 1, 0, 0xD000, 0x2000),
            ("factory", 0, 0, 0x10000, 0x100000), ("ota_0", 0, 0x10, 0x110000, 0x100000)
        };
        var table = Enumerable.Repeat((byte)0xFF, 0x1000).ToArray();
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = table.AsSpan(i * 32, 32);
            entry.Clear();
            BinaryPrimitives.WriteUInt16LittleEndian(entry, 0x50AA);
            entry[2] = entries[i].Type;
            entry[3] = entries[i].SubType;
            BinaryPrimitives.WriteUInt32LittleEndian(entry[4..], entries[i].Offset);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], entries[i].Size);
            Encoding.ASCII.GetBytes(entries[i].Name).CopyTo(entry[12..]);
        }

        return table;
    }
}

internal sealed class RecordingProgress : IProgress<int>
{
    public List<int> Values { get; } = new();

    public void Report(int value)
    {
        lock (Values)
        {
            Values.Add(value);
        }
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
        using var device = new StandInProcess("xk_device.py", "--mac", "AA:BB:CC:DD:EE:01", "--serial", "XKP-0001", "--version", "1.0.0");

        var info = await service.ReadDeviceInfoAsync(device.Address, CancellationToken.None);
        var serial = await service.ReadProductSerialAsync(device.Address, CancellationToken.None);

        Assert.Equal(new DeviceInfo("AA:BB:CC:DD:EE:01", "1.0.0", 0), info);
        Assert.Equal("XKP-0001", serial);
    }

    [Fact]
    public async Task FlashesFactoryAndErasesOtaDataSoThatTheDeviceBootsIt()
    {
        using var device = new StandInProcess("xk_device.py", "--mac", "AA:BB:CC:DD:EE:01");
        var port = device.Address;
        // A device running ota_0 (otadata written) with an older version.
        var segments = new[] { (0x8000u, FlashImages.Table()), (0xD000u, new byte[32]), (0x110000u, FlashImages.App("1.0.0")) }
            .Select(segment => new FlashSegment(segment.Item1, WriteFile($"{segment.Item1:X}.bin", segment.Item2)))
            .ToArray();
        Assert.True(await service.WriteFlashSegmentsAsync(port, segments, null, null, CancellationToken.None));
        Assert.Equal(0x110000u, (await service.ReadDeviceInfoAsync(port, CancellationToken.None))!.PartitionAddress);

        var table = await service.ReadPartitionTableAsync(port, CancellationToken.None);
        var firmware = FlashImages.App("1.4.2");
        var progress = new RecordingProgress();
        var flashed = await service.FlashFactoryAsync(port, table!.Factory!.Offset, WriteFile("fw.bin", firmware), progress, null, CancellationToken.None);
        var erased = await service.EraseRegionAsync(port, table.OtaData!.Offset, table.OtaData.Size, CancellationToken.None);

        Assert.True(flashed && erased);
        Assert.Equal(100, progress.Values.Last());
        var image = File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "xk-device-standin", port.Trim('/').Replace('/', '_') + ".bin"));
        Assert.Equal(firmware, image.AsSpan(0x10000, firmware.Length).ToArray());
        Assert.All(image.AsSpan(0xD000, 0x2000).ToArray(), value => Assert.Equal(0xFF, value));
        Assert.Equal(new DeviceInfo("AA:BB:CC:DD:EE:01", "1.4.2", 0x10000), await service.ReadDeviceInfoAsync(port, CancellationToken.None));
    }

    [Fact]
    public async Task WriteFlashSegmentsRefusesAMissingFileBeforeEsptoolRuns()
    {
        var log = new List<string>();
        var segments = new[] { new FlashSegment(0x0, WriteFile("boot.bin", new byte[64])), new FlashSegment(0x10000, Path.Combine(workDirectory.FullName, "missing.bin")) };

        var written = await service.WriteFlashSegmentsAsync("/dev/pts/none", segments, null, log.Add, CancellationToken.None);

        Assert.False(written);
        // esptool itself would have answered "Could not open port".
        Assert.Equal(new[] { "Missing flash segment file: " + segments[1].FilePath }, log);
    }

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
    private const string Authorization = "Basic Zmxhc2g6dGVzdA==";
    private const string KnownMac = "AA:BB:CC:DD:EE:01";
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("flash-feed-");
    private readonly StandInProcess server;

    public FlashServerTests()
    {
        File.WriteAllText(Path.Combine(root.FullName, "pm-records.json"),
            $$$"""{"devices": {"{{{KnownMac}}}": {"MAC": "{{{KnownMac}}}", "swVer": "1.0.0"} } }""");
        server = new StandInProcess("xk_http.py", "--root", root.FullName, "--authorization", Authorization);
        Environment.SetEnvironmentVariable("XK_TOOLHUB_PM_BASE_URL", server.Address);
        Environment.SetEnvironmentVariable("XK_TOOLHUB_PM_AUTHORIZATION", Authorization);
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
        var result = await new PmSoftwareVersionClient().SyncByMacAsync("/devices/", KnownMac, "1.4.2", CancellationToken.None);

        Assert.True(result.LookupSucceeded && result.PatchSucceeded);
        Assert.Equal(server.Address + "/devices/info?MAC=AA%3ABB%3ACC%3ADD%3AEE%3A01", result.LookupUrl);
        Assert.Contains("\"swVer\": \"1.4.2\"", File.ReadAllText(Path.Combine(root.FullName, "pm-records.json")));
    }

    [Fact]
    public async Task SyncSendsNoPatchForAnUnknownMac()
    {
        var result = await new PmSoftwareVersionClient().SyncByMacAsync("devices", "AA:BB:CC:DD:EE:99", "1.4.2", CancellationToken.None);

        Assert.Equal(HttpStatusCode.NotFound, result.LookupStatusCode);
        Assert.Null(result.PatchStatusCode);
        Assert.False(result.LookupSucceeded || result.PatchSucceeded);
    }

    [Theory]
    [InlineData("{\"success\":\"TRUE\"}", true)]
    [InlineData("{\"success\":2}", true)]
    [InlineData("{\"success\":1.5}", false)]
    [InlineData("{\"data\":{\"success\":true}}", true)]
    [InlineData("success:true, not JSON", true)]
    [InlineData(" ", false)]
    public void PatchSuccessValueRules(string body, bool expected)
    {
        var extractSuccess = typeof(PmSoftwareVersionClient).GetMethod("ExtractSuccess", BindingFlags.NonPublic | BindingFlags.Static)!;

        Assert.Equal(expected, extractSuccess.Invoke(null, new object[] { body }));
    }

    [Fact]
    public async Task DownloadsFirmwareThatMatchesItsSha256AndRefusesOneThatDoesNot()
    {
        var firmware = FlashImages.App("1.4.2");
        Directory.CreateDirectory(Path.Combine(root.FullName, "ota"));
        File.WriteAllBytes(Path.Combine(root.FullName, "ota", "fw.bin"), firmware);
        string Model(string id, byte[] hashed) =>
            $$$"""{"name": "{{{id}}}", "applicationId": "{{{id}}}", "version": "1.4.2", "serialPrefix": "XK", "firmware": {"url": "fw.bin", "sha256": "{{{Convert.ToHexString(SHA256.HashData(hashed))}}}"}}""";
        var file = """{"url": "fw.bin", "sha256": "00"}""";
        File.WriteAllText(Path.Combine(root.FullName, "ota", "manifest.json"),
            $$$"""{"models": [{{{Model("good", firmware)}}}, {{{Model("bad", new byte[] { 1 })}}}], "bootstrap": {"bootloader": {{{file}}}, "partitionTable": {{{file}}}, "otaData": {{{file}}} } }""");
        var client = new FlashOtaClient();

        var path = await client.DownloadFirmwareAsync("good", CancellationToken.None);

        Assert.Equal(firmware, File.ReadAllBytes(path));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadFirmwareAsync("bad", CancellationToken.None));
    }
}

public sealed class FirmwareManifestParserTests
{
    [Fact]
    public void AnIncompleteManifestNamesEveryMissingField()
    {
        var json = """{"models": [{"name": "XK Plug", "applicationId": "xk-plug", "version": "1.4.2", "serialPrefix": "XKP", "firmware": {"url": "fw.bin"}}], "bootstrap": {"bootloader": {"url": "b.bin", "sha256": "00"}, "partitionTable": {"url": "p.bin", "sha256": "00"}}}""";

        var error = Assert.Throws<InvalidDataException>(() => new FirmwareManifestParser().Parse(json));

        Assert.Equal("Firmware manifest is incomplete, missing: models[0].firmware.sha256, bootstrap.otaData.url, bootstrap.otaData.sha256", error.Message);
    }
}
