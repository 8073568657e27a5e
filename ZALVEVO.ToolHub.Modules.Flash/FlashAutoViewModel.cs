/*
 * Drives the Auto flashing tab for one device on a serial port chosen from a refreshed list. It
 * fills in the shared tab base: the port list, an extra custom-package entry in the model list,
 * the start condition, and the run itself. The run hands Steps.RunAsync the port, the model, the
 * unpacked package when needed, a model-mismatch callback, the mini log and progress. A chosen
 * custom .zip is unpacked at once into a new temp folder, and the custom entry cannot start until
 * that succeeds. The LED test commands send on or off to the selected port.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Ui;

namespace ZALVEVO.ToolHub.Modules.Flash;

/// <summary>
/// The Auto tab: one device on the chosen port, with the model's firmware or a custom package, and
/// its LED test.
/// </summary>
internal sealed class FlashAutoViewModel : FlashTabViewModel
{
    /// <summary>
    /// One shared entry for every tab. Its IsCustom flag is how CanStart, RunAsync and
    /// ChooseCustomPackageCommand tell it apart from the server's models.
    /// </summary>
    private static readonly FlashModelOption CustomModel = new("Custom package (.zip)", "custom", IsCustom: true);
    private readonly IUserPromptService? userPromptService;
    private string selectedPort = string.Empty;
    private CustomFlashPackage? customPackage;

    public FlashAutoViewModel(
        FlashEspToolService espToolService,
        FlashOtaClient otaClient,
        PmSoftwareVersionClient pmSoftwareVersionClient,
        ILogService? logService,
        IUserPromptService? userPromptService)
        : base(espToolService, otaClient, pmSoftwareVersionClient, logService)
    {
        this.userPromptService = userPromptService;
        // Choosing a package is only enabled while idle and with the custom entry selected.
        ChooseCustomPackageCommand = new RelayCommand(ChooseCustomPackage, () => !IsOperationInProgress && SelectedModel?.IsCustom == true);
        LedTestOnCommand = new AsyncRelayCommand(() => SetLedTestAsync(true), CanUsePort);
        LedTestOffCommand = new AsyncRelayCommand(() => SetLedTestAsync(false), CanUsePort);
        RefreshCommand.Execute(null);
    }

    public ObservableCollection<string> AvailablePorts { get; } = new();

    public RelayCommand ChooseCustomPackageCommand { get; }

    public AsyncRelayCommand LedTestOnCommand { get; }

    public AsyncRelayCommand LedTestOffCommand { get; }

    public string SelectedPort
    {
        get => selectedPort;
        set
        {
            // Null becomes empty, so CanUsePort treats it as no port. Commands are re-evaluated
            // only when SetProperty reports a change.
            if (SetProperty(ref selectedPort, value ?? string.Empty))
            {
                UpdateCommandStates();
            }
        }
    }

    public string CustomPackageName => customPackage is null ? "No package chosen" : Path.GetFileName(customPackage.SourceZipPath);

    protected override void RefreshPorts()
    {
        var previous = SelectedPort;
        AvailablePorts.Clear();
        foreach (var port in EspToolService.GetAvailablePorts())
        {
            AvailablePorts.Add(port);
        }

        // The earlier port is kept if it is still listed, otherwise the first one is used. For
        // example, previous COM5 and a new list COM3, COM7 selects COM3. An empty list gives an
        // empty port, which disables every port command.
        SelectedPort = AvailablePorts.Contains(previous) ? previous : AvailablePorts.FirstOrDefault() ?? string.Empty;
    }

    protected override void AddExtraModels()
    {
        Models.Add(CustomModel);
    }

    /// <summary>
    /// Server models need only a port and a selection; the custom entry also needs a successfully
    /// unpacked package.
    /// </summary>
    protected override bool CanStart() => CanUsePort()
        && SelectedModel is not null
        && (!SelectedModel.IsCustom || customPackage is not null);

    protected override async Task RunAsync(FlashModelOption model, CancellationToken cancellationToken)
    {
        // The package is passed only for the custom entry, so one left over from an earlier choice
        // does not affect a server-firmware run. With no prompt service there is no mismatch
        // callback.
        var result = await Steps.RunAsync(
            SelectedPort,
            model,
            model.IsCustom ? customPackage : null,
            userPromptService is null ? null : ResolveModelMismatch,
            AddMiniLog,
            CreateProgress(),
            cancellationToken);
        StatusText = result is null ? "Not flashed" : "Flashed: " + result.SoftwareVersion;
    }

    protected override void UpdateCommandStates()
    {
        base.UpdateCommandStates();
        // The ?. covers calls made before the constructor body has assigned these commands.
        ChooseCustomPackageCommand?.RaiseCanExecuteChanged();
        LedTestOnCommand?.RaiseCanExecuteChanged();
        LedTestOffCommand?.RaiseCanExecuteChanged();
    }

    private bool CanUsePort() => !IsOperationInProgress && !string.IsNullOrWhiteSpace(SelectedPort);

    /// <summary>
    /// UseSuggestedModel also moves the model list to the suggested model.
    /// </summary>
    private ModelMismatchDecision ResolveModelMismatch(FlashModelOption suggested, FlashModelOption selected)
    {
        // Only reached with a prompt service, because RunAsync passes this callback only when one
        // is set.
        var decision = userPromptService!.ResolveModelMismatch(suggested.Name, selected.Name);
        if (decision == ModelMismatchDecision.UseSuggestedModel)
        {
            // The match is by ApplicationId. If the suggested model is not in the list, the
            // current selection stays.
            SelectedModel = Models.FirstOrDefault(model => model.ApplicationId == suggested.ApplicationId) ?? SelectedModel;
        }

        return decision;
    }

    private Task SetLedTestAsync(bool enabled)
    {
        // The port is captured first, so changing the selection during the test does not redirect
        // it.
        var port = SelectedPort;
        return RunGuardedAsync("LED test", async cancellationToken =>
        {
            var sent = await EspToolService.SendLedTestAsync(port, enabled, cancellationToken);
            AddMiniLog(sent ? FlashMiniLogLevel.Success : FlashMiniLogLevel.Error, $"[{port}] LED test {(enabled ? "on" : "off")}: {(sent ? "OK" : "no answer")}.");
            StatusText = sent ? "Ready" : "Failed";
        });
    }

    private void ChooseCustomPackage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a custom flash package",
            Filter = "Flash package (*.zip)|*.zip"
        };
        // A cancelled dialog leaves any earlier package in place.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            customPackage = UnpackCustomPackage(dialog.FileName);
            AddMiniLog(FlashMiniLogLevel.Info, "Custom package ready: " + dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A failed unpack drops any earlier package, so the custom entry cannot start with a
            // stale one.
            customPackage = null;
            AddMiniLog(FlashMiniLogLevel.Error, "Custom package unusable: " + ex.Message);
        }

        // The name and command states are refreshed after both success and failure.
        OnPropertyChanged(nameof(CustomPackageName));
        UpdateCommandStates();
    }

    /// <summary>
    /// The .zip holds bootloader.bin, partition-table.bin, ota_data_initial.bin, factory.bin and
    /// ota_0.bin, in any folder; each is found by its name.
    /// </summary>
    private static CustomFlashPackage UnpackCustomPackage(string zipPath)
    {
        // A new GUID folder for each choice means unpacking the same .zip again does not clash
        // with files from an earlier extraction.
        var workingDirectory = Path.Combine(Path.GetTempPath(), "zalvevo-toolhub-flash", "custom-" + Guid.NewGuid().ToString("N"));
        ZipFile.ExtractToDirectory(zipPath, workingDirectory);
        var files = Directory.GetFiles(workingDirectory, "*.bin", SearchOption.AllDirectories);
        // Names are matched case-insensitively across all subfolders, and the first match wins. A
        // missing file throws InvalidDataException, which ChooseCustomPackage catches and logs.
        string Find(string name) => files.FirstOrDefault(file => string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"{Path.GetFileName(zipPath)} has no {name}.");
        return new CustomFlashPackage(
            zipPath,
            workingDirectory,
            Find("bootloader.bin"),
            Find("partition-table.bin"),
            Find("ota_data_initial.bin"),
            Find("factory.bin"),
            Find("ota_0.bin"));
    }
}
