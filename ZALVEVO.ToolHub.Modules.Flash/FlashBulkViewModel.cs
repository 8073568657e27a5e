/*
 * Runs the Bulk tab: every available serial port becomes a tickable row, and Start flashes the
 * ticked rows one after another with the chosen model through the shared per-device steps. Each
 * row carries its own MAC and status, updated as its device is handled, while the tab's status
 * line shows the position and the final tally.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZALVEVO.ToolHub.Core.Logging;

namespace ZALVEVO.ToolHub.Modules.Flash;

/// <summary>
/// The Bulk tab: the selected ports are flashed one after another with one model's firmware,
/// without questions.
/// </summary>
internal sealed class FlashBulkViewModel : FlashTabViewModel
{
    public FlashBulkViewModel(
        FlashEspToolService espToolService,
        FlashOtaClient otaClient,
        PmSoftwareVersionClient pmSoftwareVersionClient,
        ILogService? logService)
        : base(espToolService, otaClient, pmSoftwareVersionClient, logService)
    {
        RefreshCommand.Execute(null);
    }

    public ObservableCollection<FlashBulkDeviceItem> Devices { get; } = new();

    protected override void RefreshPorts()
    {
        // Clearing drops the earlier rows, so their ticks and statuses are lost; each port comes
        // back ticked, 'Ready' and with MAC '-'.
        Devices.Clear();
        foreach (var port in EspToolService.GetAvailablePorts())
        {
            Devices.Add(new FlashBulkDeviceItem(port));
        }
    }

    protected override bool CanStart() => Devices.Count > 0 && SelectedModel is not null;

    /// <summary>
    /// A device that fails is marked and the next one goes on; Stop ends the whole run.
    /// </summary>
    protected override async Task RunAsync(FlashModelOption model, CancellationToken cancellationToken)
    {
        // Copied once, so changing ticks during the run changes neither the targets nor the total
        // shown in the counter.
        var targets = Devices.Where(device => device.IsSelected).ToArray();
        var flashed = 0;
        foreach (var device in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            StatusText = $"Flashing {device.Port} ({Array.IndexOf(targets, device) + 1}/{targets.Length})";
            device.Status = "Flashing";
            try
            {
                // Without a mismatch callback, a serial that belongs to another model is still
                // flashed with the selected model.
                var result = await Steps.RunAsync(device.Port, model, null, null, AddMiniLog, CreateProgress(), cancellationToken);
                device.Mac = result?.Mac ?? device.Mac;
                device.Status = result is null ? "Failed" : "Flashed " + result.SoftwareVersion;
                flashed += result is null ? 0 : 1;
            }
            catch (OperationCanceledException)
            {
                device.Status = "Stopped";
                // Rethrown so Stop ends the whole run; the final tally below is then never
                // written.
                throw;
            }
            catch (Exception ex)
            {
                device.Status = "Failed";
                AddMiniLog(FlashMiniLogLevel.Error, $"[{device.Port}] {ex.Message}");
            }
        }

        // Three ticked devices with one failure end with '2 of 3 flashed'.
        StatusText = $"{flashed} of {targets.Length} flashed";
    }
}

internal sealed class FlashBulkDeviceItem : INotifyPropertyChanged
{
    private string mac = "-";
    private string status = "Ready";
    private bool isSelected = true;

    public FlashBulkDeviceItem(string port)
    {
        Port = port;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Port { get; }

    public string Mac
    {
        get => mac;
        set => Set(ref mac, value);
    }

    public string Status
    {
        get => status;
        set => Set(ref status, value);
    }

    public bool IsSelected
    {
        get => isSelected;
        set => Set(ref isSelected, value);
    }

    /// <summary>
    /// Raises PropertyChanged only when the value really changes, naming the property that called
    /// it.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
