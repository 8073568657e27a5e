/*
 * Defines the records and holder classes that the flash feature passes around (device details,
 * partition table entries, flash segments, extracted bin packages), a log line for the view, and
 * the module entry point. CreateView pulls the log and prompt services from the provider, builds
 * fresh tool, OTA and version clients, and hands them all to a view model that becomes the view's
 * DataContext.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Modules;

namespace ZALVEVO.ToolHub.Modules.Flash;

internal sealed record FlashModelOption(string Name, string ApplicationId, bool IsCustom = false);
internal sealed record DeviceInfo(string Mac, string SoftwareVersion, uint PartitionAddress);
internal sealed record PartitionEntry(string Label, uint Offset, uint Size, byte Type, byte SubType);
internal sealed record FlashSegment(uint Offset, string FilePath);
internal sealed record BootstrapBinsPackage(string WorkingDirectory, string BootloaderPath, string PartitionTablePath, string OtaDataInitialPath);
internal sealed record CustomFlashPackage(string SourceZipPath, string WorkingDirectory, string BootloaderPath, string PartitionTablePath, string OtaDataInitialPath, string FactoryPayloadPath, string Ota0PayloadPath);

/// <summary>
/// Each of Factory, OtaData and Ota0 may be null, so callers must check before using them.
/// </summary>
internal sealed class PartitionTableInfo
{
    public PartitionTableInfo(IReadOnlyList<PartitionEntry> entries, PartitionEntry? factory, PartitionEntry? otaData, PartitionEntry? ota0)
    {
        Entries = entries;
        Factory = factory;
        OtaData = otaData;
        Ota0 = ota0;
    }

    public IReadOnlyList<PartitionEntry> Entries { get; }

    public PartitionEntry? Factory { get; }

    public PartitionEntry? OtaData { get; }

    public PartitionEntry? Ota0 { get; }
}

internal sealed class FlashMiniLogItem
{
    public FlashMiniLogItem(DateTimeOffset timestamp, FlashMiniLogLevel level, string message, Brush foreground)
    {
        Timestamp = timestamp;
        Level = level;
        Message = message;
        Foreground = foreground;
    }

    public DateTimeOffset Timestamp { get; }

    public FlashMiniLogLevel Level { get; }

    public string Message { get; }

    public Brush Foreground { get; }

    /// <summary>
    /// Formats with the timestamp's own offset and 24-hour time, and Level prints as its enum name,
    /// e.g. "14:03:07 [Info] Done" for a level named Info.
    /// </summary>
    public string DisplayLine => $"{Timestamp:HH:mm:ss} [{Level}] {Message}";
}

public sealed class FlashModule : IModule
{
    public string Id => "flash";

    public string DisplayName => "Firmware Update";

    public object? CreateView(IServiceProvider serviceProvider)
    {
        // The as casts yield null when a service is not registered, and that null is passed on to
        // the view model instead of throwing here.
        var logService = serviceProvider.GetService(typeof(ILogService)) as ILogService;
        var userPromptService = serviceProvider.GetService(typeof(Core.App.IUserPromptService)) as Core.App.IUserPromptService;
        // These clients are created anew on each call, so separate views never share them.
        var toolService = new FlashEspToolService();
        var otaClient = new FlashOtaClient();
        var pmVersionClient = new PmSoftwareVersionClient();
        var viewModel = new FlashViewModel(toolService, otaClient, pmVersionClient, logService, userPromptService);
        return new FlashView
        {
            DataContext = viewModel
        };
    }
}
