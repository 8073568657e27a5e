using System.Globalization;

namespace ZALVEVO.ToolHub.Modules.Provisioning;

internal sealed partial class ProvisioningViewModel
{
    /// <summary>
    /// Each round scans, marks the requested targets seen in the scan and applies Wi-Fi to every
    /// matched pending one by its MAC. A failed apply leaves the target for the next round; a
    /// failed scan ends the loop. Cancellation surfaces as OperationCanceledException.
    /// </summary>
    private async Task RunBroadcastLoopAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            if (!TryBuildEspNowScanCommand(EspNowScanWaitMs, out var scanCommand, out _))
            {
                throw new InvalidOperationException("Invalid scan channel list. Use 1-13 with | separator");
            }

            var scanResponse = await SendRawCommandAsync(
                "Broadcast scan",
                scanCommand,
                GetEspNowScanResponseTimeout(EspNowScanWaitMs),
                cancellationToken);
            BroadcastLastScanAt = DateTimeOffset.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

            // Every scan opens a new session on the device, so its token replaces the old one.
            var tokenMatch = TokenRegex.Match(scanResponse);
            if (!tokenMatch.Success)
            {
                throw new InvalidOperationException("Broadcast scan returned no token");
            }

            EspNowToken = tokenMatch.Groups[1].Value.ToUpperInvariant();
            UpdateBroadcastMatches(ParseDiscoveredTargets(scanResponse));

            var hiddenSuffix = BroadcastHiddenSsid ? ",hidden=1" : string.Empty;
            foreach (var target in GetBroadcastTargetsToApply())
            {
                cancellationToken.ThrowIfCancellationRequested();
                target.State = "Applying";
                target.Attempts++;
                var command = $"XKUC+ESPNOWAPPLY,{EspNowToken},{BroadcastSsid},{BroadcastPassword},{EspNowApplyWaitMs}{hiddenSuffix},{target.MatchedMac}";
                try
                {
                    var response = await SendRawCommandAsync(
                        "Broadcast apply",
                        command,
                        GetEspNowCommandResponseTimeout(EspNowApplyWaitMs),
                        cancellationToken);
                    UpdateBroadcastApplyResult(target, response);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    target.State = "Retry";
                    target.LastResult = exception.Message;
                    AddLog($"Broadcast apply to {target.RequestedId} failed: {exception.Message}", ProvisioningLogLevel.Warning);
                }
            }

            if (BroadcastTargets.All(target => target.IsCompleted))
            {
                AddLog($"Broadcast provisioning completed for all {BroadcastTargets.Count} targets.", ProvisioningLogLevel.Success);
                SetStatus("Broadcast provisioning completed", ProvisioningLogLevel.Success);
                return;
            }

            await Task.Delay(BroadcastLoopDelayMs, cancellationToken);
        }
    }
}
