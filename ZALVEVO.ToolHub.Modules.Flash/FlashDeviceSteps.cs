/*
 * Flashes one device on a serial port in a fixed order: read its info and product serial, check
 * the serial against the manifest's model prefixes, make sure esptool is installed and can
 * connect, write either a custom package or the model's OTA firmware, then read the device back
 * and report the new version to the PM server by MAC. A failed step logs its reason and returns
 * null, while exceptions from downloads or cancellation pass through to the caller. The instance
 * keeps no per-device state, so one instance serves devices in turn.
 */
using System.IO;
using ZALVEVO.ToolHub.Core.App;

namespace ZALVEVO.ToolHub.Modules.Flash;

/// <summary>
/// The steps that flash one device, written once for both the Auto and the Bulk tab.
/// </summary>
internal sealed class FlashDeviceSteps
{
    private const string PmCollectionPath = "devices";
    private readonly FlashEspToolService espToolService;
    private readonly FlashOtaClient otaClient;
    private readonly PmSoftwareVersionClient pmSoftwareVersionClient;

    public FlashDeviceSteps(FlashEspToolService espToolService, FlashOtaClient otaClient, PmSoftwareVersionClient pmSoftwareVersionClient)
    {
        this.espToolService = espToolService;
        this.otaClient = otaClient;
        this.pmSoftwareVersionClient = pmSoftwareVersionClient;
    }

    /// <summary>
    /// Returns what the device reports after the flash, or null when a step failed or the model
    /// question was cancelled (the reason is logged). Without resolveMismatch (Bulk) a serial of
    /// another model keeps the selected model.
    /// </summary>
    public async Task<DeviceInfo?> RunAsync(
        string port,
        FlashModelOption model,
        CustomFlashPackage? customPackage,
        Func<FlashModelOption, FlashModelOption, ModelMismatchDecision>? resolveMismatch,
        Action<FlashMiniLogLevel, string> log,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        // Nothing is written to a device that does not answer this first read.
        var before = await espToolService.ReadDeviceInfoAsync(port, cancellationToken);
        if (before is null)
        {
            log(FlashMiniLogLevel.Error, $"[{port}] Device not detected.");
            return null;
        }

        var serial = await espToolService.ReadProductSerialAsync(port, cancellationToken);
        // Partition addresses print as hex, so 65536 appears as 0x10000.
        log(FlashMiniLogLevel.Info, $"[{port}] MAC {before.Mac}, version {before.SoftwareVersion}, running partition 0x{before.PartitionAddress:X}, serial {serial}");

        if (!model.IsCustom)
        {
            var manifest = await otaClient.GetManifestAsync(cancellationToken);
            // The first manifest model, in manifest order, whose serial prefix starts the serial
            // (compared without case) is taken as the device's own model.
            var suggested = manifest.Models.FirstOrDefault(item => serial.StartsWith(item.SerialPrefix, StringComparison.OrdinalIgnoreCase));
            // A question arises only when a model matched and its application id differs; an
            // unmatched serial goes ahead with the selected model silently.
            if (suggested is not null && !string.Equals(suggested.ApplicationId, model.ApplicationId, StringComparison.OrdinalIgnoreCase))
            {
                var suggestedOption = new FlashModelOption(suggested.Name, suggested.ApplicationId);
                // Without a callback, as in Bulk, the decision defaults to keeping the selected
                // model.
                var decision = resolveMismatch?.Invoke(suggestedOption, model) ?? ModelMismatchDecision.KeepSelectedModel;
                if (decision == ModelMismatchDecision.Cancel)
                {
                    log(FlashMiniLogLevel.Warning, $"[{port}] Cancelled: serial {serial} belongs to {suggested.Name}.");
                    return null;
                }

                if (decision == ModelMismatchDecision.UseSuggestedModel)
                {
                    // The swap feeds the firmware download below, and the warning then names the
                    // suggested model.
                    model = suggestedOption;
                }

                log(FlashMiniLogLevel.Warning, $"[{port}] Serial {serial} belongs to {suggested.Name}; flashing {model.Name}.");
            }
        }

        if (!await espToolService.EnsureEsptoolInstalledAsync(cancellationToken, message => log(FlashMiniLogLevel.Info, message)))
        {
            log(FlashMiniLogLevel.Error, "esptool is not available.");
            return null;
        }

        // Probed only once esptool is known to be present, and before anything is written.
        if (!await espToolService.ProbeEsptoolConnectionAsync(port, cancellationToken))
        {
            log(FlashMiniLogLevel.Error, $"[{port}] esptool cannot connect to the device.");
            return null;
        }

        void Output(string line) => log(FlashMiniLogLevel.Info, $"[{port}] {line}");
        // A custom package wins over the model: when one is given, no firmware is downloaded and
        // the model served only for the serial check.
        var flashed = customPackage is not null
            ? await FlashCustomPackageAsync(port, customPackage, log, progress, Output, cancellationToken)
            : await FlashFirmwareAsync(port, model, log, progress, Output, cancellationToken);
        if (!flashed)
        {
            log(FlashMiniLogLevel.Error, $"[{port}] Flash failed.");
            return null;
        }

        // The second read checks that the device answers after the write and supplies the reported
        // version.
        var after = await espToolService.ReadDeviceInfoAsync(port, cancellationToken);
        if (after is null)
        {
            log(FlashMiniLogLevel.Error, $"[{port}] Device did not answer after the flash.");
            return null;
        }

        log(FlashMiniLogLevel.Success, $"[{port}] Flashed: version {after.SoftwareVersion}, running partition 0x{after.PartitionAddress:X}.");
        // A blank MAC after the flash falls back to the one read before, so the PM lookup still
        // has a key.
        var mac = string.IsNullOrWhiteSpace(after.Mac) ? before.Mac : after.Mac;
        // The PM sync never fails the run: either outcome is only logged and the device info is
        // still returned.
        var sync = await pmSoftwareVersionClient.SyncByMacAsync(PmCollectionPath, mac, after.SoftwareVersion, cancellationToken);
        if (sync.PatchSucceeded)
        {
            log(FlashMiniLogLevel.Success, $"[{port}] PM server records version {after.SoftwareVersion} for {mac}.");
        }
        else
        {
            // LookupSucceeded tells which of the two calls failed. The casts print numeric
            // statuses, and a missing patch status shows as empty parentheses.
            log(FlashMiniLogLevel.Warning, sync.LookupSucceeded
                ? $"[{port}] PM version update failed ({(int?)sync.PatchStatusCode}): {sync.PatchResponseBody}"
                : $"[{port}] PM lookup of {mac} failed ({(int)sync.LookupStatusCode}): {sync.LookupResponseBody}");
        }

        // The after-flash info is returned, so callers see the new version and MAC.
        return after;
    }

    /// <summary>
    /// A device with a factory partition gets the firmware there and its otadata erased so that it
    /// boots factory; a blank one gets the bootstrap files and the firmware at the bootstrap
    /// table's factory offset.
    /// </summary>
    private async Task<bool> FlashFirmwareAsync(string port, FlashModelOption model, Action<FlashMiniLogLevel, string> log, IProgress<int>? progress, Action<string> output, CancellationToken cancellationToken)
    {
        // Downloaded before the device is written; an unknown id or a hash mismatch throws out of
        // the whole run.
        var firmwarePath = await otaClient.DownloadFirmwareAsync(model.ApplicationId, cancellationToken);
        log(FlashMiniLogLevel.Info, $"Firmware of {model.Name} downloaded and verified.");
        var table = await espToolService.ReadPartitionTableAsync(port, cancellationToken);
        if (table?.Factory is not null)
        {
            // The && means otadata is erased only when the firmware write succeeded; its offset
            // and size come from the device table, or from the defaults when that table has no
            // otadata entry.
            return await espToolService.FlashFactoryAsync(port, table.Factory.Offset, firmwarePath, progress, output, cancellationToken)
                && await espToolService.EraseRegionAsync(
                    port,
                    table.OtaData?.Offset ?? FlashEspToolService.DefaultOtaDataOffset,
                    table.OtaData?.Size ?? FlashEspToolService.DefaultOtaDataSize,
                    cancellationToken);
        }

        log(FlashMiniLogLevel.Info, $"[{port}] No factory partition on the device; writing the bootstrap files.");
        var bootstrap = await otaClient.DownloadBootstrapAsync(cancellationToken);
        // Offsets come from the table about to be written, not from the device, so the firmware
        // lands where the new table puts factory.
        var bootstrapTable = await espToolService.ReadPartitionTableFromFileAsync(bootstrap.PartitionTablePath, cancellationToken);
        if (bootstrapTable?.Factory is null)
        {
            log(FlashMiniLogLevel.Error, "The bootstrap partition table has no factory partition.");
            return false;
        }

        // Four regions in one write: bootloader at 0, the table at its default offset, the initial
        // otadata at its table offset or the default, and the firmware at factory.
        return await espToolService.WriteFlashSegmentsAsync(
            port,
            new[]
            {
                new FlashSegment(0x0, bootstrap.BootloaderPath),
                new FlashSegment(FlashEspToolService.DefaultPartitionTableFlashOffset, bootstrap.PartitionTablePath),
                new FlashSegment(bootstrapTable.OtaData?.Offset ?? FlashEspToolService.DefaultOtaDataOffset, bootstrap.OtaDataInitialPath),
                new FlashSegment(bootstrapTable.Factory.Offset, firmwarePath)
            },
            progress,
            output,
            cancellationToken);
    }

    /// <summary>
    /// Requires factory and ota_0 in the package's own table, erases the entire flash, then writes
    /// five regions; the &amp;&amp; skips the write when the erase fails, and neither happens when
    /// the table check fails.
    /// </summary>
    private async Task<bool> FlashCustomPackageAsync(string port, CustomFlashPackage package, Action<FlashMiniLogLevel, string> log, IProgress<int>? progress, Action<string> output, CancellationToken cancellationToken)
    {
        var table = await espToolService.ReadPartitionTableFromFileAsync(package.PartitionTablePath, cancellationToken);
        if (table?.Factory is null || table.Ota0 is null)
        {
            log(FlashMiniLogLevel.Error, "The package's partition table needs a factory and an ota_0 partition.");
            return false;
        }

        log(FlashMiniLogLevel.Info, $"[{port}] Erasing the whole flash for {Path.GetFileName(package.SourceZipPath)}.");
        return await espToolService.EraseFlashAsync(port, cancellationToken)
            && await espToolService.WriteFlashSegmentsAsync(
                port,
                new[]
                {
                    new FlashSegment(0x0, package.BootloaderPath),
                    new FlashSegment(FlashEspToolService.DefaultPartitionTableFlashOffset, package.PartitionTablePath),
                    new FlashSegment(table.OtaData?.Offset ?? FlashEspToolService.DefaultOtaDataOffset, package.OtaDataInitialPath),
                    new FlashSegment(table.Factory.Offset, package.FactoryPayloadPath),
                    new FlashSegment(table.Ota0.Offset, package.Ota0PayloadPath)
                },
                progress,
                output,
                cancellationToken);
    }
}
