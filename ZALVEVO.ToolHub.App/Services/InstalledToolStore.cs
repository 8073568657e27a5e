/*
 * Keeps the list of installed tools in a JSON file inside the tool directory and reconciles it
 * with tool-package.json manifests found on disk. LoadAsync reads the stored records, drops ids
 * that carry a removal marker, scans the directory for manifests of the remaining tools, merges
 * both sets and writes the result back when ids, install paths or versions differ. SaveAsync,
 * MarkRemovedAsync and ClearRemovedAsync share that file, and removal markers survive ordinary
 * saves so the disk scan cannot bring a removed tool back until its marker is cleared. Ids are
 * compared case-insensitively throughout.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Tools;

namespace ZALVEVO.ToolHub.App.Services;

internal sealed class InstalledToolStore : IInstalledToolStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching; the same options
    /// read the store file and every manifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Seventeen digits, year down to milliseconds; ResolveInstalledAt reads install folder names
    /// in this pattern as UTC.
    /// </summary>
    private const string InstallFolderTimestampFormat = "yyyyMMddHHmmssfff";

    private readonly string filePath;
    private readonly string toolDirectory;

    public InstalledToolStore(IAppPaths appPaths)
    {
        toolDirectory = appPaths.ToolDirectory;
        // The store file sits inside the scanned tree, but the scan only picks up files named
        // tool-package.json, so it never reads this one as a manifest.
        filePath = Path.Combine(toolDirectory, "installed-tools.json");
    }

    public async Task<IReadOnlyList<InstalledToolRecord>> LoadAsync(CancellationToken cancellationToken = default)
    {
        var storeRecords = await LoadRecordsFromStoreAsync(cancellationToken).ConfigureAwait(false);
        // Removed ids are resolved first so that both stored and recovered records for them are
        // filtered out.
        var removedToolIds = ResolveRemovedToolIds(storeRecords);
        var loadedRecords = storeRecords
            .Where(record => !record.IsRemoved)
            .Where(record => !removedToolIds.Contains(record.Id))
            .ToList();
        // Recovery runs on every load, so a manifest on disk whose tool is missing from the store
        // is added to the list.
        var recoveredRecords = await RecoverInstalledToolsAsync(removedToolIds, cancellationToken).ConfigureAwait(false);
        var mergedRecords = MergeLoadedAndRecoveredRecords(loadedRecords, recoveredRecords);

        if (HasStoreChanged(loadedRecords, mergedRecords))
        {
            // Goes through SaveAsync, which re-reads the file and keeps its removal markers.
            await SaveAsync(mergedRecords, cancellationToken).ConfigureAwait(false);
        }

        return mergedRecords;
    }

    /// <summary>
    /// The caller's list replaces every live record; records in it flagged IsRemoved are not
    /// written, and a removal marker already in the file is kept only when no record in the list
    /// has the same id.
    /// </summary>
    public async Task SaveAsync(IReadOnlyList<InstalledToolRecord> tools, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var existingRemovedRecords = (await LoadRecordsFromStoreAsync(cancellationToken).ConfigureAwait(false))
            .Where(record => record.IsRemoved)
            .Where(record => tools.All(tool => !string.Equals(tool.Id, record.Id, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var persistedRecords = tools.Where(tool => !tool.IsRemoved).Concat(existingRemovedRecords).ToList();

        // File.Create truncates an existing file, so the whole list is rewritten on each save.
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, persistedRecords, JsonOptions, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces any record with this id, a live one included, with a removal marker; blank ids are
    /// ignored and a second call for the same id returns without writing.
    /// </summary>
    public async Task MarkRemovedAsync(string toolId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(toolId))
        {
            return;
        }

        var normalizedToolId = toolId.Trim();
        var records = await LoadRecordsFromStoreAsync(cancellationToken).ConfigureAwait(false);
        if (records.Any(record => record.IsRemoved && string.Equals(record.Id, normalizedToolId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        records = records.Where(record => !string.Equals(record.Id, normalizedToolId, StringComparison.OrdinalIgnoreCase)).ToList();
        records.Add(new InstalledToolRecord
        {
            Id = normalizedToolId,
            DisplayName = normalizedToolId,
            Version = string.Empty,
            EntryAssembly = string.Empty,
            EntryType = string.Empty,
            InstallPath = string.Empty,
            InstalledAt = DateTimeOffset.UtcNow,
            IsRemoved = true,
        });

        // Written directly because SaveAsync would drop a record flagged IsRemoved from its input.
        await SaveRecordsToStoreAsync(records, cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearRemovedAsync(string toolId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(toolId))
        {
            return;
        }

        var normalizedToolId = toolId.Trim();
        var records = await LoadRecordsFromStoreAsync(cancellationToken).ConfigureAwait(false);
        // Drops only the removal marker for this id; a live record with the same id stays, and the
        // file is rewritten even when nothing matched.
        records = records.Where(record => !record.IsRemoved || !string.Equals(record.Id, normalizedToolId, StringComparison.OrdinalIgnoreCase)).ToList();

        await SaveRecordsToStoreAsync(records, cancellationToken).ConfigureAwait(false);
    }

    private async Task<List<InstalledToolRecord>> LoadRecordsFromStoreAsync(CancellationToken cancellationToken)
    {
        // A missing file reads as an empty store, which LoadAsync then fills from the disk scan.
        if (!File.Exists(filePath))
        {
            return [];
        }

        // Malformed JSON gives an empty list, and the disk scan in LoadAsync then rebuilds the
        // list. A locked or unreadable file and a cancelled token throw instead, so no caller
        // overwrites the real contents with an empty list.
        try
        {
            await using var stream = File.OpenRead(filePath);
            var records = await JsonSerializer.DeserializeAsync<List<InstalledToolRecord>>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);

            // A JSON null literal deserializes to null and is treated as an empty list.
            return records ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private async Task SaveRecordsToStoreAsync(IReadOnlyList<InstalledToolRecord> records, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, records, JsonOptions, cancellationToken)
            .ConfigureAwait(false);
    }

    private static HashSet<string> ResolveRemovedToolIds(IReadOnlyList<InstalledToolRecord> records)
    {
        // Markers with a blank id are skipped, so they filter nothing.
        return records
            .Where(record => record.IsRemoved)
            .Where(record => !string.IsNullOrWhiteSpace(record.Id))
            .Select(record => record.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private async Task<IReadOnlyList<InstalledToolRecord>> RecoverInstalledToolsAsync(
        HashSet<string> removedToolIds,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(toolDirectory))
        {
            return [];
        }

        var records = new List<InstalledToolRecord>();
        // Searches every subfolder, so a manifest can sit at any depth below the tool directory.
        foreach (var manifestPath in Directory.EnumerateFiles(toolDirectory, "tool-package.json", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Separators on both sides mean only a folder named exactly ".retired", in any letter
            // case, is skipped.
            if (manifestPath.Contains($"{Path.DirectorySeparatorChar}.retired{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var record = await TryReadRecordFromManifestAsync(manifestPath, cancellationToken).ConfigureAwait(false);
            if (record is null || removedToolIds.Contains(record.Id))
            {
                continue;
            }

            records.Add(record);
        }

        // When two folders hold the same id, the one with the latest InstalledAt wins.
        return records
            .GroupBy(record => record.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(record => record.InstalledAt).First())
            .OrderBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Any failure, such as a locked file, bad JSON or a cancellation during the read, gives null
    /// so one bad manifest does not stop the scan; the loop's own cancellation check still throws
    /// at the next manifest.
    /// </summary>
    private static async Task<InstalledToolRecord?> TryReadRecordFromManifestAsync(string manifestPath, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(manifestPath);
            var manifest = await JsonSerializer.DeserializeAsync<ToolPackageManifest>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            var installPath = Path.GetDirectoryName(manifestPath) ?? string.Empty;
            if (manifest is null
                || string.IsNullOrWhiteSpace(manifest.Id)
                || string.IsNullOrWhiteSpace(manifest.DisplayName)
                || string.IsNullOrWhiteSpace(manifest.Version)
                || string.IsNullOrWhiteSpace(manifest.EntryAssembly)
                || string.IsNullOrWhiteSpace(manifest.EntryType)
                || string.IsNullOrWhiteSpace(installPath))
            {
                return null;
            }

            return new InstalledToolRecord
            {
                Id = manifest.Id!,
                DisplayName = manifest.DisplayName!,
                Description = string.Empty,
                Version = manifest.Version!,
                EntryAssembly = manifest.EntryAssembly!,
                EntryType = manifest.EntryType!,
                InstallPath = installPath,
                InstalledAt = ResolveInstalledAt(installPath),
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The folder name is tried first as a timestamp in UTC, then the folder's last write time is
    /// used, and the current time only when the folder no longer exists.
    /// </summary>
    private static DateTimeOffset ResolveInstalledAt(string installPath)
    {
        if (DateTimeOffset.TryParseExact(
                Path.GetFileName(installPath),
                InstallFolderTimestampFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return parsed;
        }

        if (!Directory.Exists(installPath))
        {
            return DateTimeOffset.UtcNow;
        }

        return new DateTimeOffset(Directory.GetLastWriteTimeUtc(installPath), TimeSpan.Zero);
    }

    /// <summary>
    /// A stored record that is still usable wins; otherwise a recovered record with the same id
    /// replaces it, and a stored record that is neither usable nor recovered is dropped. For
    /// example, a stored record pointing at a deleted folder is swapped for the recovered record
    /// from the new folder.
    /// </summary>
    private IReadOnlyList<InstalledToolRecord> MergeLoadedAndRecoveredRecords(
        IReadOnlyList<InstalledToolRecord> loadedRecords,
        IReadOnlyList<InstalledToolRecord> recoveredRecords)
    {
        // Ids are already unique here because RecoverInstalledToolsAsync grouped them
        // case-insensitively.
        var recoveredByToolId = recoveredRecords.ToDictionary(record => record.Id, StringComparer.OrdinalIgnoreCase);
        var merged = new Dictionary<string, InstalledToolRecord>(StringComparer.OrdinalIgnoreCase);

        foreach (var loaded in loadedRecords)
        {
            if (IsRecordUsableFromCurrentToolDirectory(loaded))
            {
                merged[loaded.Id] = loaded;
                continue;
            }

            if (recoveredByToolId.TryGetValue(loaded.Id, out var recovered))
            {
                merged[loaded.Id] = CopyDescriptionIfNeeded(loaded, recovered);
            }
        }

        // Adds tools found only on disk, without overriding stored records kept above.
        foreach (var recovered in recoveredRecords)
        {
            if (!merged.ContainsKey(recovered.Id))
            {
                merged[recovered.Id] = recovered;
            }
        }

        return merged.Values
            .OrderBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A record counts only when all required fields are set, its install path resolves inside the
    /// tool directory and its entry assembly file exists there.
    /// </summary>
    private bool IsRecordUsableFromCurrentToolDirectory(InstalledToolRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.Id)
            || string.IsNullOrWhiteSpace(record.DisplayName)
            || string.IsNullOrWhiteSpace(record.Version)
            || string.IsNullOrWhiteSpace(record.EntryAssembly)
            || string.IsNullOrWhiteSpace(record.EntryType)
            || string.IsNullOrWhiteSpace(record.InstallPath))
        {
            return false;
        }

        // The prefix ends with a separator, so a sibling folder whose name starts with the tool
        // directory's name does not pass.
        var normalizedToolDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(toolDirectory)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(record.InstallPath).StartsWith(normalizedToolDirectory, StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(record.InstallPath, record.EntryAssembly));
    }

    /// <summary>
    /// Changes and returns the recovered record, taking the stored description only when the
    /// recovered one is blank and the stored one is not.
    /// </summary>
    private static InstalledToolRecord CopyDescriptionIfNeeded(InstalledToolRecord loaded, InstalledToolRecord recovered)
    {
        if (!string.IsNullOrWhiteSpace(recovered.Description) || string.IsNullOrWhiteSpace(loaded.Description))
        {
            return recovered;
        }

        recovered.Description = loaded.Description;
        return recovered;
    }

    /// <summary>
    /// Only count, ids, install paths and versions are compared, so a change in display name or
    /// description alone does not cause a save.
    /// </summary>
    private static bool HasStoreChanged(IReadOnlyList<InstalledToolRecord> loadedRecords, IReadOnlyList<InstalledToolRecord> mergedRecords)
    {
        if (loadedRecords.Count != mergedRecords.Count)
        {
            return true;
        }

        var loadedByToolId = loadedRecords.ToDictionary(record => record.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var merged in mergedRecords)
        {
            if (!loadedByToolId.TryGetValue(merged.Id, out var loaded)
                || !string.Equals(loaded.InstallPath, merged.InstallPath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(loaded.Version, merged.Version, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
