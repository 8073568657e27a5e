/*
 * Fetches the firmware manifest from a base address taken from an environment variable or a
 * built-in default, parses it with the injected or default parser, and downloads the files it
 * names into a temp working folder after checking each one's SHA-256. Every public method fetches
 * the manifest anew, so downloads follow the server's current manifest.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using ZALVEVO.ToolHub.Core.Manifest;

namespace ZALVEVO.ToolHub.Modules.Flash;

/// <summary>
/// Reads the OTA server's firmware manifest ({base}/manifest.json) and downloads the files it
/// names into a working folder, each checked against its SHA-256.
/// </summary>
internal sealed class FlashOtaClient
{
    private const string DefaultBaseUrl = "https://ota.example";
    private const string OtaBaseUrlEnvName = "XK_TOOLHUB_OTA_BASE_URL";
    private static readonly HttpClient SharedHttpClient = new();
    private readonly IFirmwareManifestParser manifestParser;

    public FlashOtaClient(IFirmwareManifestParser? manifestParser = null)
    {
        this.manifestParser = manifestParser ?? new FirmwareManifestParser();
    }

    /// <summary>
    /// Fixed file names are reused, so each download overwrites the file from the previous one.
    /// </summary>
    public string WorkingDirectory { get; } = Path.Combine(Path.GetTempPath(), "zalvevo-toolhub-flash");

    public async Task<FirmwareManifest> GetManifestAsync(CancellationToken cancellationToken)
    {
        // A non-success status throws HttpRequestException, which the tabs' refresh catches and
        // logs.
        var json = await SharedHttpClient.GetStringAsync(ResolveBaseUrl() + "/manifest.json", cancellationToken);
        return manifestParser.Parse(json);
    }

    public async Task<IReadOnlyList<FlashModelOption>> GetModelsAsync(CancellationToken cancellationToken)
    {
        var manifest = await GetManifestAsync(cancellationToken);
        return manifest.Models.Select(model => new FlashModelOption(model.Name, model.ApplicationId)).ToArray();
    }

    /// <summary>
    /// Returns the path of the downloaded firmware; an unknown application id or a SHA-256
    /// mismatch throws InvalidDataException.
    /// </summary>
    public async Task<string> DownloadFirmwareAsync(string applicationId, CancellationToken cancellationToken)
    {
        var manifest = await GetManifestAsync(cancellationToken);
        var model = manifest.Models.FirstOrDefault(item => string.Equals(item.ApplicationId, applicationId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"Application id '{applicationId}' is not in the firmware manifest.");
        // Id 'abc' at version '1.2' is saved as 'abc-1.2.bin'.
        return await DownloadFileAsync(model.Firmware, $"{model.ApplicationId}-{model.Version}.bin", cancellationToken);
    }

    public async Task<BootstrapBinsPackage> DownloadBootstrapAsync(CancellationToken cancellationToken)
    {
        var bootstrap = (await GetManifestAsync(cancellationToken)).Bootstrap;
        // The three files download one after another; any mismatch throws before the package is
        // built.
        return new BootstrapBinsPackage(
            WorkingDirectory,
            await DownloadFileAsync(bootstrap.Bootloader, "bootloader.bin", cancellationToken),
            await DownloadFileAsync(bootstrap.PartitionTable, "partition-table.bin", cancellationToken),
            await DownloadFileAsync(bootstrap.OtaData, "ota_data_initial.bin", cancellationToken));
    }

    private async Task<string> DownloadFileAsync(FirmwareManifestFile file, string fileName, CancellationToken cancellationToken)
    {
        // The '/' re-added below makes Uri resolve a relative name inside the base folder instead
        // of replacing its last segment.
        var baseUrl = ResolveBaseUrl();
        // Relative addresses are taken from the manifest's own folder.
        var url = Uri.TryCreate(file.Url, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(new Uri(baseUrl + "/"), file.Url);
        var bytes = await SharedHttpClient.GetByteArrayAsync(url, cancellationToken);
        // ToHexString gives uppercase, so the case-insensitive compare accepts the manifest's hash
        // in either case; on a mismatch nothing is written.
        var actual = Convert.ToHexString(SHA256.HashData(bytes));
        if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"SHA-256 mismatch for {url}: expected {file.Sha256}, got {actual.ToLowerInvariant()}.");
        }

        Directory.CreateDirectory(WorkingDirectory);
        var path = Path.Combine(WorkingDirectory, fileName);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
        return path;
    }

    private static string ResolveBaseUrl()
    {
        var baseUrl = Environment.GetEnvironmentVariable(OtaBaseUrlEnvName)?.Trim();
        // Read on every call; a blank value means the default, and trailing slashes are stripped
        // before paths are appended.
        return (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl).TrimEnd('/');
    }
}
