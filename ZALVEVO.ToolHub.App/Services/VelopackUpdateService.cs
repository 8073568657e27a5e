using Velopack;
using Velopack.Sources;
using ZALVEVO.ToolHub.Core.App;

namespace ZALVEVO.ToolHub.App.Services;

/// <summary>
/// The hub's self-update through Velopack over the configured feed and channel. A hub that was not
/// installed by Velopack (run from a build folder) or has no feed never finds an update.
/// </summary>
internal sealed class VelopackUpdateService : IUpdateService
{
    private readonly UpdateSettings settings;
    private UpdateManager? manager;
    private UpdateInfo? pendingUpdate;

    public VelopackUpdateService(UpdateSettings settings)
    {
        this.settings = settings;
    }

    public async Task<string?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        if (!settings.IsConfigured)
        {
            return null;
        }

        manager ??= new UpdateManager(new SimpleWebSource(settings.FeedUrl), new UpdateOptions { ExplicitChannel = settings.Channel });
        if (!manager.IsInstalled)
        {
            return null;
        }

        pendingUpdate = await manager.CheckForUpdatesAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        return pendingUpdate?.TargetFullRelease.Version.ToString();
    }

    public async Task DownloadUpdateAsync(IProgress<int>? progress, CancellationToken cancellationToken = default)
    {
        if (manager is null || pendingUpdate is null)
        {
            return;
        }

        await manager.DownloadUpdatesAsync(pendingUpdate, percent => progress?.Report(percent), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Velopack exits the process here and starts the downloaded release.
    /// </summary>
    public void ApplyUpdateAndRestart()
    {
        if (manager is null || pendingUpdate is null)
        {
            return;
        }

        manager.ApplyUpdatesAndRestart(pendingUpdate.TargetFullRelease);
    }
}
