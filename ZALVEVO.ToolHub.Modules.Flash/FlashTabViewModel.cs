/*
 * Supplies the shared core of the flash tabs: Refresh refills ports and models, Start runs the
 * subclass's RunAsync inside RunGuardedAsync with a fresh cancellation source, and Stop cancels
 * that source and aborts esptool. The commands' CanExecute read the busy flag and the subclass's
 * CanStart, and UpdateCommandStates re-queries them when the flag or the selected model changes.
 * Log entries go both to the log service and to a capped list on the UI thread, and progress
 * reports reach Progress through Progress<int>.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Threading;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Ui;

namespace ZALVEVO.ToolHub.Modules.Flash;

/// <summary>
/// What the Auto and Bulk tabs share: the model list, Start and Stop, progress, status and the
/// mini log, and the per-device steps.
/// </summary>
internal abstract class FlashTabViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Beyond this count the oldest entries are dropped.
    /// </summary>
    private const int MaxMiniLogEntries = 300;
    private static readonly Brush InfoBrush = CreateBrush(46, 74, 99);
    private static readonly Brush WarningBrush = CreateBrush(178, 106, 0);
    private static readonly Brush ErrorBrush = CreateBrush(194, 55, 47);
    private static readonly Brush SuccessBrush = CreateBrush(10, 122, 85);

    private readonly ILogService? logService;
    /// <summary>
    /// Captured at construction; without a WPF application it is null and entries are appended on
    /// the calling thread.
    /// </summary>
    private readonly Dispatcher? dispatcher;
    /// <summary>
    /// Replaced by each guarded run; Stop cancels whichever is current, and before the first run
    /// there is nothing to cancel.
    /// </summary>
    private CancellationTokenSource? runCancellationSource;
    private FlashModelOption? selectedModel;
    private bool isOperationInProgress;
    private int progress;
    private string statusText = "Ready";
    private string miniLogText = string.Empty;

    protected FlashTabViewModel(
        FlashEspToolService espToolService,
        FlashOtaClient otaClient,
        PmSoftwareVersionClient pmSoftwareVersionClient,
        ILogService? logService)
    {
        EspToolService = espToolService;
        OtaClient = otaClient;
        Steps = new FlashDeviceSteps(espToolService, otaClient, pmSoftwareVersionClient);
        this.logService = logService;
        dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Refresh and Start are disabled while a run is busy and Stop is enabled only then; Start
        // also needs the subclass's CanStart.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsOperationInProgress);
        StartCommand = new AsyncRelayCommand(StartAsync, () => !IsOperationInProgress && CanStart());
        StopCommand = new RelayCommand(Stop, () => IsOperationInProgress);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<FlashModelOption> Models { get; } = new();

    public ObservableCollection<FlashMiniLogItem> MiniLogItems { get; } = new();

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand StartCommand { get; }

    public RelayCommand StopCommand { get; }

    public FlashModelOption? SelectedModel
    {
        get => selectedModel;
        set
        {
            // Commands are re-queried only on a real change, which matters because CanStart reads
            // the selection.
            if (SetProperty(ref selectedModel, value))
            {
                UpdateCommandStates();
            }
        }
    }

    public bool IsOperationInProgress
    {
        get => isOperationInProgress;
        private set
        {
            if (SetProperty(ref isOperationInProgress, value))
            {
                UpdateCommandStates();
            }
        }
    }

    public int Progress
    {
        get => progress;
        protected set => SetProperty(ref progress, value);
    }

    public string StatusText
    {
        get => statusText;
        protected set => SetProperty(ref statusText, value);
    }

    public string MiniLogText
    {
        get => miniLogText;
        private set => SetProperty(ref miniLogText, value);
    }

    protected FlashEspToolService EspToolService { get; }

    protected FlashOtaClient OtaClient { get; }

    protected FlashDeviceSteps Steps { get; }

    /// <summary>
    /// Cancels the run and kills esptool and closes the serial port it is waiting on.
    /// </summary>
    public void Stop()
    {
        runCancellationSource?.Cancel();
        EspToolService.AbortActiveOperations();
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Refills the ports, then the OTA models (plus whatever the tab adds), keeping the selection
    /// when the model is still listed.
    /// </summary>
    public async Task RefreshAsync()
    {
        RefreshPorts();
        // The id is kept because the list is rebuilt from new objects; reselection matches it with
        // an exact, case-sensitive compare.
        var selectedId = SelectedModel?.ApplicationId;
        Models.Clear();
        // Only the four failure kinds below are caught and logged; any other exception leaves
        // RefreshAsync.
        try
        {
            // Not tied to Stop, so the manifest fetch cannot be cancelled from the tab.
            foreach (var model in await OtaClient.GetModelsAsync(CancellationToken.None))
            {
                Models.Add(model);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or System.Text.Json.JsonException or TaskCanceledException)
        {
            AddMiniLog(FlashMiniLogLevel.Error, "Firmware list unavailable: " + ex.Message);
        }

        // Runs even after a failed download, so the list may then hold only the tab's extra
        // models.
        AddExtraModels();
        // If the old model is gone the first entry is taken; an empty list leaves the selection
        // null. The call below is still needed because the setter skips updates when nothing
        // changed.
        SelectedModel = Models.FirstOrDefault(model => model.ApplicationId == selectedId) ?? Models.FirstOrDefault();
        UpdateCommandStates();
    }

    protected abstract void RefreshPorts();

    protected virtual void AddExtraModels()
    {
    }

    protected abstract bool CanStart();

    protected abstract Task RunAsync(FlashModelOption model, CancellationToken cancellationToken);

    protected virtual void UpdateCommandStates()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        StartCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Runs a tab-specific guarded action (such as the LED test) with the same busy state, log and
    /// Stop as a flash.
    /// </summary>
    protected async Task RunGuardedAsync(string title, Func<CancellationToken, Task> action)
    {
        runCancellationSource = new CancellationTokenSource();
        // Busy is set before the action starts, disabling Refresh and Start for the run's
        // duration.
        IsOperationInProgress = true;
        Progress = 0;
        StatusText = title + "...";
        try
        {
            await action(runCancellationSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Stop surfaces here as OperationCanceledException, which includes
            // TaskCanceledException from cancelled awaits.
            AddMiniLog(FlashMiniLogLevel.Warning, title + " stopped.");
            StatusText = "Stopped";
        }
        catch (Exception ex)
        {
            AddMiniLog(FlashMiniLogLevel.Error, title + " failed: " + ex.Message);
            StatusText = "Failed";
        }
        finally
        {
            // Cleared on every outcome; the status text and progress keep their last values.
            IsOperationInProgress = false;
        }
    }

    protected void AddMiniLog(FlashMiniLogLevel level, string message)
    {
        // Success has no log service method of its own and is written as Info.
        switch (level)
        {
            case FlashMiniLogLevel.Error:
                logService?.Error(message);
                break;
            case FlashMiniLogLevel.Warning:
                logService?.Warning(message);
                break;
            default:
                logService?.Info(message);
                break;
        }

        // esptool output arrives on worker threads; the list is only touched on the UI thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Queued on the UI thread; this call returns before the entry is added.
            dispatcher.BeginInvoke(() => AppendMiniLogItem(level, message));
            return;
        }

        AppendMiniLogItem(level, message);
    }

    /// <summary>
    /// Progress&lt;int&gt; posts reports to the synchronization context present when it is created,
    /// so creating it on the UI thread sets Progress there.
    /// </summary>
    protected IProgress<int> CreateProgress() => new Progress<int>(value => Progress = value);

    private void AppendMiniLogItem(FlashMiniLogLevel level, string message)
    {
        var brush = level switch
        {
            FlashMiniLogLevel.Warning => WarningBrush,
            FlashMiniLogLevel.Error => ErrorBrush,
            FlashMiniLogLevel.Success => SuccessBrush,
            _ => InfoBrush
        };
        MiniLogItems.Add(new FlashMiniLogItem(DateTimeOffset.Now, level, message, brush));
        // Adding the 301st entry removes the first, keeping the list at 300.
        while (MiniLogItems.Count > MaxMiniLogEntries)
        {
            MiniLogItems.RemoveAt(0);
        }

        MiniLogText = string.Join(Environment.NewLine, MiniLogItems.Select(item => item.DisplayLine));
    }

    private Task StartAsync()
    {
        var model = SelectedModel;
        // With no selection nothing runs and nothing is logged.
        return model is null
            ? Task.CompletedTask
            : RunGuardedAsync("Flash", cancellationToken => RunAsync(model, cancellationToken));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private static Brush CreateBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
