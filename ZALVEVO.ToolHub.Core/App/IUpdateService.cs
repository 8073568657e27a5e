namespace ZALVEVO.ToolHub.Core.App;

/// <summary>
/// The hub's own update: check the feed, download the newer release, then apply it and restart.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// The newer version that is available, or null when there is none or updates are off.
    /// </summary>
    Task<string?> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    Task DownloadUpdateAsync(IProgress<int>? progress, CancellationToken cancellationToken = default);

    void ApplyUpdateAndRestart();
}
