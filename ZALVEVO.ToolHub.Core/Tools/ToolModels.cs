namespace ZALVEVO.ToolHub.Core.Tools;

/// <summary>
/// One tool as the installed-tools file keeps it; a removed tool stays as a tombstone with
/// IsRemoved set.
/// </summary>
public sealed class InstalledToolRecord
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string EntryAssembly { get; set; } = string.Empty;

    public string EntryType { get; set; } = string.Empty;

    public string InstallPath { get; set; } = string.Empty;

    public DateTimeOffset InstalledAt { get; set; }

    public bool IsRemoved { get; set; }
}

/// <summary>
/// tools/catalog.json under the update feed.
/// </summary>
public sealed class ToolCatalog
{
    public List<ToolCatalogItem>? Tools { get; set; }
}

public sealed class ToolCatalogItem
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public string EntryAssembly { get; set; } = string.Empty;

    public string EntryType { get; set; } = string.Empty;

    /// <summary>
    /// Blank means any hub version.
    /// </summary>
    public string MinHubVersion { get; set; } = string.Empty;

    /// <summary>
    /// Blank means the tool installs without an access code.
    /// </summary>
    public string AccessCodeSha256 { get; set; } = string.Empty;
}

/// <summary>
/// tool-package.json at the root of a tool package.
/// </summary>
public sealed class ToolPackageManifest
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string EntryAssembly { get; set; } = string.Empty;

    public string EntryType { get; set; } = string.Empty;
}
