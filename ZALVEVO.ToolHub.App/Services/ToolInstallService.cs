/*
 * Installs tool packages into per-version, timestamped folders and retires them on removal,
 * keeping the installed list in the injected store. InstallAsync checks the catalog entry and then
 * copies or downloads the zip to a temp file. It verifies the zip's SHA-256, extracts it into a
 * staging folder and checks the packaged manifest against the catalog. Only then does it rename
 * staging into place and update the store. RemoveAsync marks the id as removed in the store and
 * moves its folder aside into a retired area.
 */
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Tools;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZALVEVO.ToolHub.App.Services;

internal sealed class ToolInstallService : IToolInstallService
{
    /// <summary>
    /// Web defaults match manifest property names case-insensitively and expect camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);
    private readonly IAppPaths appPaths;
    private readonly IInstalledToolStore installedToolStore;
    /// <summary>
    /// One client per service instance is reused for every download, and its five-minute Timeout
    /// applies to each request.
    /// </summary>
    private readonly HttpClient httpClient;

    public ToolInstallService(IAppPaths appPaths, IInstalledToolStore installedToolStore)
    {
        this.appPaths = appPaths;
        this.installedToolStore = installedToolStore;
        httpClient = new HttpClient
        {
            Timeout = DownloadTimeout
        };
    }

    public Task<IReadOnlyList<InstalledToolRecord>> GetInstalledToolsAsync(CancellationToken cancellationToken = default)
    {
        return installedToolStore.LoadAsync(cancellationToken);
    }

    public async Task<InstalledToolRecord> InstallAsync(ToolCatalogItem tool, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // This runs before any I/O, so an incomplete entry never creates temp or install paths.
        ValidateCatalogItem(tool);

        // A fresh GUID in the temp name keeps concurrent installs of the same tool from sharing a
        // file.
        var tempFile = Path.Combine(Path.GetTempPath(), $"xk-toolhub-{SanitizePathPart(tool.Id)}-{Guid.NewGuid():N}.zip");
        // Each install gets its own folder of the form ToolDirectory/<id>/<version>/<UTC timestamp
        // to the millisecond>, with id and version sanitized.
        var installRoot = Path.Combine(
            appPaths.ToolDirectory,
            SanitizePathPart(tool.Id),
            SanitizePathPart(tool.Version),
            DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture));
        // Staging is a sibling of installRoot, so the later Directory.Move is a rename within one
        // parent. installRoot only appears once the hash and manifest have both passed.
        var stagingRoot = $"{installRoot}.installing-{Guid.NewGuid():N}";

        try
        {
            await DownloadAsync(tool.DownloadUrl, tempFile, progress, cancellationToken).ConfigureAwait(false);
            // The hash is checked before extraction, so a mismatching archive is never unpacked.
            await VerifySha256Async(tempFile, tool.Sha256, cancellationToken).ConfigureAwait(false);

            Directory.CreateDirectory(stagingRoot);
            ZipFile.ExtractToDirectory(tempFile, stagingRoot);

            var manifest = await ReadPackageManifestAsync(stagingRoot, cancellationToken).ConfigureAwait(false);
            ValidateManifest(tool, manifest);
            // If anything above throws, installRoot is never created and the finally block removes
            // staging.
            Directory.Move(stagingRoot, installRoot);

            // Identity and entry point come from the verified manifest; only Description is taken
            // from the catalog item.
            var record = new InstalledToolRecord
            {
                Id = manifest.Id,
                DisplayName = manifest.DisplayName,
                Description = tool.Description,
                Version = manifest.Version,
                EntryAssembly = manifest.EntryAssembly,
                EntryType = manifest.EntryType,
                InstallPath = installRoot,
                InstalledAt = DateTimeOffset.UtcNow
            };

            // Any existing record with the same id, compared case-insensitively, is replaced. The
            // older version's folder stays on disk.
            var records = await installedToolStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            var next = records
                .Where(existing => !string.Equals(existing.Id, record.Id, StringComparison.OrdinalIgnoreCase))
                .ToList();
            next.Add(record);
            // This clears the id's mark set by MarkRemovedAsync in RemoveAsync, before the new
            // list is saved.
            await installedToolStore.ClearRemovedAsync(record.Id, cancellationToken).ConfigureAwait(false);
            await installedToolStore.SaveAsync(next, cancellationToken).ConfigureAwait(false);

            // DownloadAsync reports at most 80, so 100 appears only after the store has been
            // updated.
            progress?.Report(100);
            return record;
        }
        finally
        {
            // This runs on success and on failure. After a successful move stagingRoot no longer
            // exists, so only failed installs delete it.
            TryDeleteFile(tempFile);
            if (Directory.Exists(stagingRoot))
            {
                TryDeleteDirectory(stagingRoot);
            }
        }
    }

    public async Task RemoveAsync(string toolId, CancellationToken cancellationToken = default)
    {
        var records = await installedToolStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var record = records.FirstOrDefault(tool => string.Equals(tool.Id, toolId, StringComparison.OrdinalIgnoreCase));
        if (record is null)
        {
            return;
        }

        // An unknown id returned early above. The removal is recorded before the folder moves, and
        // RetireInstallPath swallows a failed move, so the mark stays even then.
        await installedToolStore.MarkRemovedAsync(toolId, cancellationToken).ConfigureAwait(false);
        RetireInstallPath(record.InstallPath);
    }

    private async Task DownloadAsync(string downloadUrl, string tempFile, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        // Local files are copied without intermediate steps and jump straight to 80.
        if (TryResolveLocalFile(downloadUrl, out var localFile))
        {
            await using var sourceFile = File.OpenRead(localFile);
            await using var destinationFile = File.Create(tempFile);
            await sourceFile.CopyToAsync(destinationFile, cancellationToken).ConfigureAwait(false);
            progress?.Report(80);
            return;
        }

        // ResponseHeadersRead returns once headers arrive, so the body is streamed in 64 KB chunks
        // rather than buffered whole.
        using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var contentLength = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = File.Create(tempFile);
        var buffer = new byte[64 * 1024];
        long totalRead = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            totalRead += read;
            // Without a positive Content-Length no intermediate progress is reported. For example,
            // 500 of 1000 bytes gives 500*80/1000 = 40, and the clamp holds values to 0–80 if more
            // bytes arrive than announced.
            if (contentLength is > 0)
            {
                var percent = (int)Math.Clamp(totalRead * 80 / contentLength.Value, 0, 80);
                progress?.Report(percent);
            }
        }

        progress?.Report(80);
    }

    private static bool TryResolveLocalFile(string downloadUrl, out string localFile)
    {
        localFile = string.Empty;
        // A file: URI or a fully qualified path is accepted only when the file exists. A file: URI
        // to a missing file returns false, and the string then goes to HttpClient.
        if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            localFile = uri.LocalPath;
            return File.Exists(localFile);
        }

        if (Path.IsPathFullyQualified(downloadUrl) && File.Exists(downloadUrl))
        {
            localFile = downloadUrl;
            return true;
        }

        return false;
    }

    private static async Task VerifySha256Async(string filePath, string expectedHash, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
        // Both sides are lowercase hex and the expected value is trimmed, so catalog hashes may
        // use either case and carry surrounding whitespace.
        var expected = expectedHash.Trim().ToLowerInvariant();
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Downloaded tool package failed SHA256 verification.");
        }
    }

    private static async Task<ToolPackageManifest> ReadPackageManifestAsync(string packageDirectory, CancellationToken cancellationToken)
    {
        // The manifest must sit at the archive root, directly inside the extraction folder.
        var manifestPath = Path.Combine(packageDirectory, "tool-package.json");
        if (!File.Exists(manifestPath))
        {
            throw new InvalidOperationException("Tool package manifest not found.");
        }

        await using var stream = File.OpenRead(manifestPath);
        var manifest = await JsonSerializer.DeserializeAsync<ToolPackageManifest>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        // A JSON literal null deserializes to null and is rejected here, while malformed JSON
        // throws from the serializer.
        return manifest ?? throw new InvalidOperationException("Tool package manifest is invalid.");
    }

    private static void ValidateCatalogItem(ToolCatalogItem tool)
    {
        if (string.IsNullOrWhiteSpace(tool.Id)
            || string.IsNullOrWhiteSpace(tool.DisplayName)
            || string.IsNullOrWhiteSpace(tool.Version)
            || string.IsNullOrWhiteSpace(tool.DownloadUrl)
            || string.IsNullOrWhiteSpace(tool.Sha256)
            || string.IsNullOrWhiteSpace(tool.EntryAssembly)
            || string.IsNullOrWhiteSpace(tool.EntryType))
        {
            throw new InvalidOperationException("Tool catalog item is incomplete.");
        }
    }

    private static void ValidateManifest(ToolCatalogItem catalogItem, ToolPackageManifest manifest)
    {
        // Id and version must equal the catalog's, ignoring case. The entry fields must be present
        // because the installed record takes them from the manifest, not the catalog.
        if (!string.Equals(catalogItem.Id, manifest.Id, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(catalogItem.Version, manifest.Version, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(manifest.EntryAssembly)
            || string.IsNullOrWhiteSpace(manifest.EntryType))
        {
            throw new InvalidOperationException("Tool package manifest does not match catalog item.");
        }
    }

    private static string SanitizePathPart(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid filename characters act as separators and runs of them collapse, so "a/b" and
        // "a//b" both become "a_b". A value made only of such characters is replaced by a random
        // GUID, so the segment is never empty.
        var sanitized = string.Join("_", value.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(sanitized) ? Guid.NewGuid().ToString("N") : sanitized;
    }

    private static void TryDeleteFile(string filePath)
    {
        // Cleanup errors are ignored so they cannot replace the install's own result or exception.
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch
        {
        }
    }

    private void RetireInstallPath(string installPath)
    {
        if (string.IsNullOrWhiteSpace(installPath))
        {
            return;
        }

        // Retired folders collect under ToolDirectory/.retired. The GUID suffix keeps repeated
        // removals of same-named timestamp folders apart, and CreateDirectory sits outside the
        // try, so its failure propagates.
        var retiredRoot = Path.Combine(appPaths.ToolDirectory, ".retired");
        Directory.CreateDirectory(retiredRoot);
        try
        {
            if (!Directory.Exists(installPath))
            {
                return;
            }

            var retiredPath = Path.Combine(retiredRoot, $"{Path.GetFileName(installPath)}-{Guid.NewGuid():N}");
            // Any failure of the move is swallowed, leaving the folder where it was.
            Directory.Move(installPath, retiredPath);
        }
        catch
        {
        }
    }
}
