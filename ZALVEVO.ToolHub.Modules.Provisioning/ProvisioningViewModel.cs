/*
 * Runs a provisioning page that talks to a device over a serial port. Each user action builds an
 * XKUC+ text command and sends it through the UART client on a fixed or auto-detected port.
 * Key:value and indexed reply lines are parsed back into bound properties and collections.
 * ExecuteCommandAsync is the shared path for single commands: it sets IsBusy, resolves the port,
 * sends, merges results chosen by operation name, then checks the reply for ERROR or WAIT; an
 * exception can lead to the driver-install prompt, and a refusal there blocks the rest of that
 * action through a flag that each action resets first. Peer commands need a token, which a scan
 * parses along with the discovered device rows, and their replies are merged back into those rows
 * by MAC. Scan channels are kept both as pipe-separated text and as thirteen checkbox options,
 * synced in both directions under a guard flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Modules;
using ZALVEVO.ToolHub.Core.Serial;
using ZALVEVO.ToolHub.Core.Ui;

namespace ZALVEVO.ToolHub.Modules.Provisioning;

internal sealed partial class ProvisioningViewModel : INotifyPropertyChanged, IModuleNavigationGuard
{
    private const int MaxLogEntries = 300;
    /// <summary>
    /// Display text of the auto entry, always listed first in AvailablePorts; NormalizeSelectedPort
    /// turns it into an empty port, which makes ResolveSelectedPortAsync probe the listed ports at
    /// send time.
    /// </summary>
    private const string AutoPortOption = "<Auto Scan>";
    /// <summary>
    /// Per-channel wait sent to the device in both scan command forms; the host-side response
    /// timeout is derived from it in CalculateEspNowScanTimeout.
    /// </summary>
    private const int EspNowScanWaitMs = 3000;
    private const int EspNowScanRepeatCount = 3;
    private const int EspNowScanIntervalMs = 250;
    /// <summary>
    /// Added once per scanned channel in the scan timeout, so it grows with the number of channels
    /// selected.
    /// </summary>
    private const int EspNowChannelSettleMs = 40;
    /// <summary>
    /// This and the two margins below are added once per scan, whatever the channel count.
    /// </summary>
    private const int EspNowScanSessionTailMs = 1000;
    private const int EspNowScanHostMarginMs = 2500;
    /// <summary>
    /// Also used on its own as the whole timeout of the Wi-Fi apply command, and added to every
    /// peer command timeout.
    /// </summary>
    private const int EspNowMultiChannelStaReconnectMarginMs = 6000;
    /// <summary>
    /// These four waits are sent to the device as the wait argument of their peer commands and are
    /// also the base of the host timeout in GetEspNowCommandResponseTimeout.
    /// </summary>
    private const int EspNowApplyWaitMs = 8000;
    private const int EspNowStatusWaitMs = 5000;
    private const int EspNowRebootWaitMs = 5000;
    private const int EspNowResetWifiWaitMs = 5000;
    private const int BroadcastLoopDelayMs = 500;
    /// <summary>
    /// Short timeout for each port tried during auto scan, so a silent port costs at most this long
    /// before the next one is tried.
    /// </summary>
    private const int AutoDetectProbeTimeoutMs = 2000;
    /// <summary>
    /// Initial scan channel text; InitializeScanChannelOptions turns it into the starting checkbox
    /// state of channels 1, 6 and 11.
    /// </summary>
    private const string DefaultMultiChannelScanText = "1|6|11";
    /// <summary>
    /// Raised both when a fixed port is no longer listed and when auto scan finds no answering
    /// port, so the user sees one message for both cases.
    /// </summary>
    private const string DeviceNotDetectedMessage = "Device not detected. Please check that the device is connected to your PC with a USB cable.";
    /// <summary>
    /// Stored in LastResponse and the status whenever a driver prompt was refused in the current
    /// action.
    /// </summary>
    private const string DriverInstallRequiredMessage = "CP210x driver installation is required. Please install the driver and try again.";
    /// <summary>
    /// Passed to the driver assistant's prompt gate so the install question appears at most once in
    /// this window.
    /// </summary>
    private static readonly TimeSpan DriverPromptCooldown = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Takes exactly eight hex digits after "token" and a colon, with spaces allowed around the
    /// colon; ExecuteCommandAsync upper-cases the match.
    /// </summary>
    private static readonly Regex TokenRegex =
        new("token\\s*:\\s*([0-9A-Fa-f]{8})", RegexOptions.Compiled);

    /// <summary>
    /// Scan rows arrive as indexed fields such as dev0_mac and dev0_rssi; the MAC pattern only
    /// checks for 17 hex or colon characters, so the grouping is not verified here.
    /// </summary>
    private static readonly Regex TargetMacRegex =
        new("dev(\\d+)_mac:([0-9A-Fa-f:]{17})", RegexOptions.Compiled);

    /// <summary>
    /// Captures to the end of the line, since a dot does not match a newline; the parsers trim the
    /// value afterwards.
    /// </summary>
    private static readonly Regex TargetSerialRegex =
        new("dev(\\d+)_serial:(.+)", RegexOptions.Compiled);

    private static readonly Regex TargetRssiRegex =
        new("dev(\\d+)_rssi:(-?\\d+)", RegexOptions.Compiled);

    private static readonly Regex TargetChannelRegex =
        new("dev(\\d+)_channel:(\\d+)", RegexOptions.Compiled);

    private static readonly Regex TargetWifiConfiguredRegex =
        new("dev(\\d+)_wifi_configured:(\\d+)", RegexOptions.Compiled);

    /// <summary>
    /// The result families below share one layout, a prefix plus index plus mac, result and status
    /// fields: res for apply, rb for reboot and wr for Wi-Fi reset; each triple is handed to
    /// ParsePeerResult.
    /// </summary>
    private static readonly Regex ApplyResultMacRegex =
        new("res(\\d+)_mac:([0-9A-Fa-f:]{17})", RegexOptions.Compiled);

    private static readonly Regex ApplyResultCodeRegex =
        new("res(\\d+)_result:(-?\\d+)", RegexOptions.Compiled);

    private static readonly Regex ApplyResultStatusRegex =
        new("res(\\d+)_status:(.+)", RegexOptions.Compiled);

    private static readonly Regex RebootResultMacRegex =
        new("rb(\\d+)_mac:([0-9A-Fa-f:]{17})", RegexOptions.Compiled);

    private static readonly Regex RebootResultCodeRegex =
        new("rb(\\d+)_result:(-?\\d+)", RegexOptions.Compiled);

    private static readonly Regex RebootResultStatusRegex =
        new("rb(\\d+)_status:(.+)", RegexOptions.Compiled);

    private static readonly Regex ResetWifiResultMacRegex =
        new("wr(\\d+)_mac:([0-9A-Fa-f:]{17})", RegexOptions.Compiled);

    private static readonly Regex ResetWifiResultCodeRegex =
        new("wr(\\d+)_result:(-?\\d+)", RegexOptions.Compiled);

    private static readonly Regex ResetWifiResultStatusRegex =
        new("wr(\\d+)_status:(.+)", RegexOptions.Compiled);

    /// <summary>
    /// Status replies use the st prefix and are parsed by ParseTargetStatus into connection state,
    /// IP and status text per MAC.
    /// </summary>
    private static readonly Regex StatusMacRegex =
        new("st(\\d+)_mac:([0-9A-Fa-f:]{17})", RegexOptions.Compiled);

    private static readonly Regex StatusWifiConnectedRegex =
        new("st(\\d+)_wifi_connected:(\\d+)", RegexOptions.Compiled);

    private static readonly Regex StatusIpRegex =
        new("st(\\d+)_ip:(.+)", RegexOptions.Compiled);

    private static readonly Regex StatusTextRegex =
        new("st(\\d+)_status:(.+)", RegexOptions.Compiled);

    /// <summary>
    /// Anchored full match of six colon-separated hex pairs, so a dash-separated or partial address
    /// is treated as a serial in ParseBroadcastTargets.
    /// </summary>
    private static readonly Regex MacAddressRegex =
        new("^[0-9A-Fa-f]{2}(:[0-9A-Fa-f]{2}){5}$", RegexOptions.Compiled);

    /// <summary>
    /// Keys are looked up ignoring case; FormatWifiStatusLabel uses this table first and only
    /// builds a label from the key parts when the key is not listed.
    /// </summary>
    private static readonly Dictionary<string, string> WifiStatusLabelMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["user_cfg"] = "User Config",
        ["ap_ssid"] = "AP SSID",
        ["ap_pass"] = "AP Password",
        ["sta_ssid"] = "STA SSID",
        ["sta_pass"] = "STA Password",
        ["public_ip"] = "Public IP",
        ["local_ip"] = "Local IP",
        ["rssi"] = "RSSI",
        ["written_ssid"] = "Written SSID",
        ["written_pass"] = "Written Password",
    };

    /// <summary>
    /// One brush per log level, shared by status text and every log item; CreateBrush freezes them.
    /// </summary>
    private static readonly Brush InfoBrush = CreateBrush(46, 74, 99);
    private static readonly Brush WarningBrush = CreateBrush(178, 106, 0);
    private static readonly Brush ErrorBrush = CreateBrush(194, 55, 47);
    private static readonly Brush SuccessBrush = CreateBrush(10, 122, 85);

    private readonly ProvisioningUartClient uartClient;
    private readonly ILogService? logService;
    private readonly IUserPromptService? userPromptService;
    /// <summary>
    /// Taken from the current application at construction; when there is none it stays null and
    /// RunOnUi runs every action inline.
    /// </summary>
    private readonly Dispatcher? dispatcher;

    /// <summary>
    /// Each command except the three presets is re-queried through RaiseCommandStates; the preset
    /// commands have no CanExecute condition.
    /// </summary>
    private readonly RelayCommand refreshPortsCommand;
    private readonly AsyncRelayCommand wifiApplyCommand;
    private readonly AsyncRelayCommand wifiReadCommand;
    private readonly AsyncRelayCommand wifiResetCommand;
    private readonly AsyncRelayCommand espNowScanCommand;
    private readonly AsyncRelayCommand espNowApplyCommand;
    private readonly AsyncRelayCommand espNowStatusCommand;
    private readonly AsyncRelayCommand espNowRebootCommand;
    private readonly AsyncRelayCommand espNowResetWifiCommand;
    private readonly RelayCommand applyCommonScanPresetCommand;
    private readonly RelayCommand applyWideScanPresetCommand;
    private readonly RelayCommand applyAllScanPresetCommand;
    private readonly RelayCommand selectAllTargetsCommand;
    private readonly RelayCommand clearTargetSelectionCommand;
    private readonly AsyncRelayCommand broadcastStartCommand;
    private readonly RelayCommand broadcastStopCommand;
    private readonly RelayCommand clearBroadcastTargetsCommand;

    private bool isBusy;
    private bool wifiHiddenSsid;
    private bool wifiOpenNetwork;
    private bool espNowHiddenSsid;
    private bool espNowUseMultiChannelScan;
    private bool broadcastHiddenSsid;
    private bool isBroadcastRunning;
    /// <summary>
    /// Hidden-network state last read from the device, compared with WifiHiddenSsid in
    /// WifiApplyAsync to decide whether the hidden argument must be sent.
    /// </summary>
    private bool currentWifiHiddenNetwork;
    /// <summary>
    /// Set while code writes the channel text or the checkboxes itself, so the change handlers on
    /// the other side do not write back and loop.
    /// </summary>
    private bool isUpdatingScanChannels;
    /// <summary>
    /// Set when a driver install was refused or cancelled; ExecuteCommandAsync then fails every
    /// later command without sending until BeginDriverPromptSession clears it.
    /// </summary>
    private bool driverPromptRejectedInCurrentAction;
    /// <summary>
    /// Created per broadcast run and disposed in its finally block; StopBroadcast only cancels it.
    /// </summary>
    private CancellationTokenSource? broadcastCancellationSource;

    private string selectedPort = string.Empty;
    private string portError = string.Empty;

    private string wifiSsid = string.Empty;
    private string wifiPassword = string.Empty;

    private string espNowSsid = string.Empty;
    private string espNowPassword = string.Empty;
    private string espNowToken = string.Empty;
    /// <summary>
    /// Starts as the default text so the checkboxes and the text agree from the first sync.
    /// </summary>
    private string espNowScanChannels = DefaultMultiChannelScanText;
    private string espNowLastScanMode = "Single channel";
    private string espNowLastScanChannels = "-";

    private string currentDeviceSerial = "-";
    private string currentDeviceMac = "-";
    private string lastResponse = "-";
    private string currentWifiStatus = "-";
    private string logsText = string.Empty;
    private string statusMessage = "Ready";

    private string broadcastTargetsInput = string.Empty;
    private string broadcastSsid = string.Empty;
    private string broadcastPassword = string.Empty;
    private string broadcastLastScanAt = "-";

    /// <summary>
    /// Starts with the info brush to match the initial Ready status.
    /// </summary>
    private Brush statusBrush = InfoBrush;

    public ProvisioningViewModel(
        ProvisioningUartClient uartClient,
        ILogService? logService,
        IUserPromptService? userPromptService = null)
    {
        this.uartClient = uartClient;
        this.logService = logService;
        this.userPromptService = userPromptService;
        // Captured before any collection work so the RunOnUi calls made during construction
        // already know which thread owns the UI.
        dispatcher = System.Windows.Application.Current?.Dispatcher;

        AvailablePorts = new ObservableCollection<string>();
        Logs = new ObservableCollection<ProvisioningLogItem>();
        DiscoveredTargets = new ObservableCollection<ProvisioningScanTargetItem>();
        WifiStatusFields = new ObservableCollection<ProvisioningStatusFieldItem>();
        BroadcastTargets = new ObservableCollection<ProvisioningBroadcastTargetItem>();
        EspNowScanChannelOptions = new ObservableCollection<ProvisioningChannelOption>();

        // Refreshing ports only needs the page to be idle; it does not depend on a valid port.
        refreshPortsCommand = new RelayCommand(RefreshPorts, () => !IsBusy);
        wifiApplyCommand = new AsyncRelayCommand(WifiApplyAsync, CanRunProvisioningCommand);
        wifiReadCommand = new AsyncRelayCommand(WifiReadAsync, CanRunProvisioningCommand);
        wifiResetCommand = new AsyncRelayCommand(WifiResetAsync, CanRunProvisioningCommand);
        espNowScanCommand = new AsyncRelayCommand(EspNowScanAsync, CanRunProvisioningCommand);
        // The four peer commands additionally need at least one checked row in the scan results.
        espNowApplyCommand = new AsyncRelayCommand(EspNowApplyAsync, CanRunSelectedTargetCommand);
        espNowStatusCommand = new AsyncRelayCommand(EspNowStatusAsync, CanRunSelectedTargetCommand);
        espNowRebootCommand = new AsyncRelayCommand(EspNowRebootAsync, CanRunSelectedTargetCommand);
        espNowResetWifiCommand = new AsyncRelayCommand(EspNowResetWifiAsync, CanRunSelectedTargetCommand);
        // The presets pass fixed channel sets; ApplyScanPreset drops any value outside 1 to 13.
        applyCommonScanPresetCommand = new RelayCommand(() => ApplyScanPreset(new[] { 1, 6, 11 }));
        applyWideScanPresetCommand = new RelayCommand(() => ApplyScanPreset(new[] { 1, 5, 9, 13 }));
        applyAllScanPresetCommand = new RelayCommand(() => ApplyScanPreset(Enumerable.Range(1, 13)));
        selectAllTargetsCommand = new RelayCommand(SelectAllTargets, CanSelectAllTargets);
        clearTargetSelectionCommand = new RelayCommand(ClearTargetSelection, CanClearTargetSelection);
        broadcastStartCommand = new AsyncRelayCommand(StartBroadcastAsync, CanRunBroadcastStartCommand);
        broadcastStopCommand = new RelayCommand(StopBroadcast, CanStopBroadcast);
        clearBroadcastTargetsCommand = new RelayCommand(ClearBroadcastTargets, CanClearBroadcastTargets);
        // The channel options must exist before the first sync from text, and before anything
        // reads the preset flags.
        InitializeScanChannelOptions();

        // Fills the Wi-Fi field list with placeholders before any read, since the placeholder text
        // parses to dashes.
        UpdateWifiStatusFields(CurrentWifiStatus);
        // RefreshPorts sets SelectedPort, whose setter clears the token and targets and logs the
        // choice, so those log lines appear before the initialized line.
        RefreshPorts();
        AddLog("Provisioning page initialized.", ProvisioningLogLevel.Info);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<string> AvailablePorts { get; }

    public ObservableCollection<ProvisioningLogItem> Logs { get; }

    public ObservableCollection<ProvisioningScanTargetItem> DiscoveredTargets { get; }

    public ObservableCollection<ProvisioningStatusFieldItem> WifiStatusFields { get; }

    public ObservableCollection<ProvisioningBroadcastTargetItem> BroadcastTargets { get; }

    public ObservableCollection<ProvisioningChannelOption> EspNowScanChannelOptions { get; }

    public ICommand RefreshPortsCommand => refreshPortsCommand;

    public ICommand WifiApplyCommand => wifiApplyCommand;

    public ICommand WifiReadCommand => wifiReadCommand;

    public ICommand WifiResetCommand => wifiResetCommand;

    public ICommand EspNowScanCommand => espNowScanCommand;

    public ICommand EspNowApplyCommand => espNowApplyCommand;

    public ICommand EspNowStatusCommand => espNowStatusCommand;

    public ICommand EspNowRebootCommand => espNowRebootCommand;

    public ICommand EspNowResetWifiCommand => espNowResetWifiCommand;

    public ICommand ApplyCommonScanPresetCommand => applyCommonScanPresetCommand;

    public ICommand ApplyWideScanPresetCommand => applyWideScanPresetCommand;

    public ICommand ApplyAllScanPresetCommand => applyAllScanPresetCommand;

    public ICommand SelectAllTargetsCommand => selectAllTargetsCommand;

    public ICommand ClearTargetSelectionCommand => clearTargetSelectionCommand;

    public ICommand BroadcastStartCommand => broadcastStartCommand;

    public ICommand BroadcastStopCommand => broadcastStopCommand;

    public ICommand ClearBroadcastTargetsCommand => clearBroadcastTargetsCommand;

    /// <summary>
    /// Counts are computed on each read, so the change notifications for them are raised by hand
    /// wherever selection or the collection changes.
    /// </summary>
    public int SelectedTargetCount => DiscoveredTargets.Count(target => target.IsSelected);

    public int DiscoveredTargetCount => DiscoveredTargets.Count;

    public bool HasDiscoveredTargets => DiscoveredTargets.Count > 0;

    public bool HasSelectedTargets => SelectedTargetCount > 0;

    public int BroadcastTargetCount => BroadcastTargets.Count;

    /// <summary>
    /// Completed and pending always add up to the target count, since each target is either
    /// completed or not.
    /// </summary>
    public int BroadcastCompletedCount => BroadcastTargets.Count(target => target.IsCompleted);

    public int BroadcastPendingCount => BroadcastTargets.Count(target => !target.IsCompleted);

    public bool HasBroadcastTargets => BroadcastTargets.Count > 0;

    public string SelectedPort
    {
        get => selectedPort;
        set
        {
            // A new port invalidates the token and the scanned targets, since both belong to the
            // device on the old port.
            if (SetProperty(ref selectedPort, value ?? string.Empty))
            {
                ValidateSelectedPort(allowAuto: true);
                // Raised after validation so CanRunProvisioningCommand sees the new PortError.
                RaiseCommandStates();
                EspNowToken = string.Empty;
                ClearDiscoveredTargets();
                // Device details are reset in both branches; only the log line depends on the port
                // being valid.
                if (string.IsNullOrWhiteSpace(PortError) && !string.IsNullOrWhiteSpace(selectedPort))
                {
                    AddLog(IsAutoPortSelection(selectedPort) ? "COM selection: Auto Scan" : $"COM selected: {selectedPort}");
                    CurrentDeviceSerial = "-";
                    CurrentDeviceMac = "-";
                    CurrentWifiStatus = "-";
                }
                else
                {
                    CurrentDeviceSerial = "-";
                    CurrentDeviceMac = "-";
                    CurrentWifiStatus = "-";
                }
            }
        }
    }

    public string PortError
    {
        get => portError;
        private set => SetProperty(ref portError, value);
    }

    public string WifiSsid
    {
        get => wifiSsid;
        set
        {
            if (!SetProperty(ref wifiSsid, value ?? string.Empty))
            {
                return;
            }

            // The pulse flags depend on SSID, password, open network and busy state, so each of
            // those setters raises them together.
            NotifyWifiGuidanceStateChanged();
        }
    }

    public string WifiPassword
    {
        get => wifiPassword;
        set
        {
            if (!SetProperty(ref wifiPassword, value ?? string.Empty))
            {
                return;
            }

            NotifyWifiGuidanceStateChanged();
        }
    }

    public string EspNowSsid
    {
        get => espNowSsid;
        set => SetProperty(ref espNowSsid, value ?? string.Empty);
    }

    public string EspNowPassword
    {
        get => espNowPassword;
        set => SetProperty(ref espNowPassword, value ?? string.Empty);
    }

    public bool WifiHiddenSsid
    {
        get => wifiHiddenSsid;
        set => SetProperty(ref wifiHiddenSsid, value);
    }

    public bool WifiOpenNetwork
    {
        get => wifiOpenNetwork;
        set
        {
            if (!SetProperty(ref wifiOpenNetwork, value))
            {
                return;
            }

            // Only raised when open network changes, since visibility depends on nothing else.
            OnPropertyChanged(nameof(WifiPasswordVisibility));
            NotifyWifiGuidanceStateChanged();
        }
    }

    public Visibility WifiPasswordVisibility => WifiOpenNetwork ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The SSID input pulses while it is empty, the password input only once an SSID exists and the
    /// network is not open, and the apply button once both needed inputs are filled.
    /// </summary>
    public bool ShouldPulseWifiSsidInput => !IsBusy && string.IsNullOrWhiteSpace(WifiSsid);

    public bool ShouldPulseWifiPasswordInput => !IsBusy
        && !WifiOpenNetwork
        && !string.IsNullOrWhiteSpace(WifiSsid)
        && string.IsNullOrWhiteSpace(WifiPassword);

    public bool ShouldPulseWifiApplyButton => !IsBusy
        && !string.IsNullOrWhiteSpace(WifiSsid)
        && (WifiOpenNetwork || !string.IsNullOrWhiteSpace(WifiPassword));

    /// <summary>
    /// Cleared on port change, at scan start and after a failed scan, so a token is only reused for
    /// the device it came from.
    /// </summary>
    public string EspNowToken
    {
        get => espNowToken;
        set => SetProperty(ref espNowToken, value ?? string.Empty);
    }

    public bool EspNowUseMultiChannelScan
    {
        get => espNowUseMultiChannelScan;
        set => SetProperty(ref espNowUseMultiChannelScan, value);
    }

    public string EspNowScanChannels
    {
        get => espNowScanChannels;
        set
        {
            if (!SetProperty(ref espNowScanChannels, value ?? string.Empty))
            {
                return;
            }

            // Text typed by the user updates the checkboxes; text written by the checkbox sync
            // skips this to avoid a round trip.
            if (!isUpdatingScanChannels)
            {
                SyncSelectedChannelsFromText(espNowScanChannels);
            }

            OnPropertyChanged(nameof(EspNowSelectedChannelsDisplay));
        }
    }

    public string EspNowSelectedChannelsDisplay
    {
        get
        {
            // Reads the checkboxes rather than the text, so an invalid typed list shows as no
            // channels selected once the sync has cleared them.
            var channels = EspNowScanChannelOptions
                .Where(option => option.IsSelected)
                .Select(option => option.ChannelNumber)
                .OrderBy(channel => channel)
                .ToArray();

            return channels.Length == 0
                ? "No channels selected"
                : string.Join(", ", channels);
        }
    }

    /// <summary>
    /// Each preset flag is true only for an exact match of the checked set, for example 1, 6 and 11
    /// with nothing else checked.
    /// </summary>
    public bool IsCommonScanPresetSelected => IsSelectedChannelSet(1, 6, 11);

    public bool IsWideScanPresetSelected => IsSelectedChannelSet(1, 5, 9, 13);

    public bool IsAllScanPresetSelected => IsSelectedChannelSet(Enumerable.Range(1, 13).ToArray());

    public string EspNowLastScanMode
    {
        get => espNowLastScanMode;
        private set => SetProperty(ref espNowLastScanMode, value);
    }

    public string EspNowLastScanChannels
    {
        get => espNowLastScanChannels;
        private set => SetProperty(ref espNowLastScanChannels, value);
    }

    /// <summary>
    /// The serial and MAC head the Wi-Fi field list, so a change to either rebuilds it from the
    /// current status text.
    /// </summary>
    public string CurrentDeviceSerial
    {
        get => currentDeviceSerial;
        private set
        {
            if (SetProperty(ref currentDeviceSerial, value))
            {
                UpdateWifiStatusFields(CurrentWifiStatus);
            }
        }
    }

    public string CurrentDeviceMac
    {
        get => currentDeviceMac;
        private set
        {
            if (SetProperty(ref currentDeviceMac, value))
            {
                UpdateWifiStatusFields(CurrentWifiStatus);
            }
        }
    }

    public string LastResponse
    {
        get => lastResponse;
        private set => SetProperty(ref lastResponse, value);
    }

    /// <summary>
    /// The whole field list is rebuilt from the new text; an unchanged value triggers nothing
    /// because SetProperty returns false.
    /// </summary>
    public string CurrentWifiStatus
    {
        get => currentWifiStatus;
        private set
        {
            if (SetProperty(ref currentWifiStatus, value))
            {
                UpdateWifiStatusFields(value);
            }
        }
    }

    public string LogsText
    {
        get => logsText;
        private set => SetProperty(ref logsText, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public string BroadcastTargetsInput
    {
        get => broadcastTargetsInput;
        set => SetProperty(ref broadcastTargetsInput, value ?? string.Empty);
    }

    public string BroadcastSsid
    {
        get => broadcastSsid;
        set => SetProperty(ref broadcastSsid, value ?? string.Empty);
    }

    public string BroadcastPassword
    {
        get => broadcastPassword;
        set => SetProperty(ref broadcastPassword, value ?? string.Empty);
    }

    public bool BroadcastHiddenSsid
    {
        get => broadcastHiddenSsid;
        set => SetProperty(ref broadcastHiddenSsid, value);
    }

    public string BroadcastLastScanAt
    {
        get => broadcastLastScanAt;
        private set => SetProperty(ref broadcastLastScanAt, value);
    }

    public Brush StatusBrush
    {
        get => statusBrush;
        private set => SetProperty(ref statusBrush, value);
    }

    /// <summary>
    /// Busy gates the port picker, tab changes, scan option editing, the pulse hints and every
    /// command, so all of them are re-raised here.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!SetProperty(ref isBusy, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanSelectPort));
            OnPropertyChanged(nameof(CanChangeTabs));
            OnPropertyChanged(nameof(CanEditEspNowScanOptions));
            NotifyWifiGuidanceStateChanged();
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// A running broadcast also locks the port and tabs, even though IsBusy is cleared with it in
    /// the same finally block.
    /// </summary>
    public bool CanSelectPort => !IsBusy && !IsBroadcastRunning;

    public bool CanChangeTabs => !IsBusy && !IsBroadcastRunning;

    public bool CanEditEspNowScanOptions => !IsBusy;

    public bool EspNowHiddenSsid
    {
        get => espNowHiddenSsid;
        set => SetProperty(ref espNowHiddenSsid, value);
    }

    /// <summary>
    /// Only a running task blocks leaving; a running broadcast is stopped through OnNavigatingFrom.
    /// </summary>
    public bool CanNavigateAway(out string reason)
    {
        if (IsBusy)
        {
            reason = "Provisioning task is running. Stop or wait before switching module.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    public void OnNavigatingFrom()
    {
        // Returns as soon as cancellation is requested; the broadcast's own finally block resets
        // the state later.
        StopBroadcast();
    }

    /// <summary>
    /// The auto entry passes this check because its text is not blank and validation leaves no
    /// error for it; only an empty port or a port marked unavailable blocks.
    /// </summary>
    private bool CanRunProvisioningCommand()
    {
        return !IsBusy && !string.IsNullOrWhiteSpace(SelectedPort) && string.IsNullOrWhiteSpace(PortError);
    }

    private void NotifyWifiGuidanceStateChanged()
    {
        OnPropertyChanged(nameof(ShouldPulseWifiSsidInput));
        OnPropertyChanged(nameof(ShouldPulseWifiPasswordInput));
        OnPropertyChanged(nameof(ShouldPulseWifiApplyButton));
    }

    /// <summary>
    /// With no scan rows the count is zero, so these commands stay disabled until a scan fills the
    /// list and a row is checked.
    /// </summary>
    private bool CanRunSelectedTargetCommand()
    {
        return CanRunProvisioningCommand() && SelectedTargetCount > 0;
    }

    /// <summary>
    /// A second start is refused while a run is active, on top of the busy check.
    /// </summary>
    private bool CanRunBroadcastStartCommand()
    {
        return CanRunProvisioningCommand() && !IsBroadcastRunning;
    }

    private bool CanStopBroadcast()
    {
        return IsBroadcastRunning;
    }

    /// <summary>
    /// The list can only be cleared when no run is active, so a running loop never sees its targets
    /// vanish.
    /// </summary>
    private bool CanClearBroadcastTargets()
    {
        return !IsBroadcastRunning && BroadcastTargets.Count > 0;
    }

    /// <summary>
    /// Like IsBusy, this raises the port and tab flags and the command states, since both gate the
    /// same controls.
    /// </summary>
    public bool IsBroadcastRunning
    {
        get => isBroadcastRunning;
        private set
        {
            if (!SetProperty(ref isBroadcastRunning, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanSelectPort));
            OnPropertyChanged(nameof(CanChangeTabs));
            RaiseCommandStates();
        }
    }

    private async Task WifiApplyAsync()
    {
        // Clears any driver refusal from an earlier action before any check, so this action may
        // prompt again.
        BeginDriverPromptSession();

        if (string.IsNullOrWhiteSpace(WifiSsid))
        {
            SetStatus("Wi-Fi name (SSID) is required", ProvisioningLogLevel.Error);
            return;
        }

        if (!WifiOpenNetwork && string.IsNullOrWhiteSpace(WifiPassword))
        {
            SetStatus("Password is required", ProvisioningLogLevel.Error);
            return;
        }

        // The hidden argument is sent when hiding is requested or when the user turned hiding off
        // on a device last read as hidden; a plain visible network keeps the short form without
        // the argument.
        var requiresExplicitHiddenArgument = WifiHiddenSsid || currentWifiHiddenNetwork != WifiHiddenSsid;
        // An open network sends an empty password field. Examples: SSID Lab, password pw, hidden
        // on gives XKUC+CHANGESSID,Lab,pw,hidden=1; hidden off on a device last read as hidden
        // gives hidden=0; hidden off on a visible device gives XKUC+CHANGESSID,Lab,pw.
        var password = WifiOpenNetwork ? string.Empty : WifiPassword;
        var command = requiresExplicitHiddenArgument
            ? $"XKUC+CHANGESSID,{WifiSsid},{password},hidden={(WifiHiddenSsid ? 1 : 0)}"
            : $"XKUC+CHANGESSID,{WifiSsid},{password}";
        // Apply uses the reconnect margin as its whole timeout because the device may drop and
        // rejoin its station link while answering.
        var success = await ExecuteCommandAsync("Wi-Fi apply", command, EspNowMultiChannelStaReconnectMarginMs, updateCurrentWifiStatus: true);
        // A failure with the hidden argument present is logged separately, since firmware that
        // does not know the argument rejects the whole command.
        if (!success && requiresExplicitHiddenArgument)
        {
            AddLog("The current UART firmware rejected the hidden SSID argument for Wi-Fi apply.", ProvisioningLogLevel.Warning);
        }
        // After a successful apply the full read runs, which refreshes the hidden flag, the
        // written values and the device identity in one step.
        if (success)
        {
            await LoadCurrentWifiStatusAsync(
                "Wi-Fi settings applied successfully",
                "Wi-Fi settings applied. Current status was only partially refreshed");
        }
    }

    private async Task WifiReadAsync()
    {
        // Read goes straight to the shared loader with its default messages.
        BeginDriverPromptSession();
        await LoadCurrentWifiStatusAsync(
            "Read current completed",
            "Read current completed with partial data");
    }

    private async Task WifiResetAsync()
    {
        BeginDriverPromptSession();

        // Uses the five second reset wait as the host timeout and sends no arguments.
        var success = await ExecuteCommandAsync("Wi-Fi reset", "XKUC+RSTWIFI", EspNowResetWifiWaitMs);
        if (!success)
        {
            return;
        }

        // After a reset the device is taken as not hidden, so the next apply with hiding off uses
        // the short command form.
        currentWifiHiddenNetwork = false;
        WifiHiddenSsid = false;
        // The identity and status are set to placeholders rather than re-read, so the page shows
        // dashes until the next read.
        CurrentDeviceSerial = "-";
        CurrentDeviceMac = "-";
        CurrentWifiStatus = "-";
        SetStatus("Wi-Fi reset requested", ProvisioningLogLevel.Success);
    }

    private async Task LoadCurrentWifiStatusAsync(
        string successMessage = "Read current completed",
        string partialSuccessMessage = "Read current completed with partial data")
    {
        // Clears the refusal flag again, which matters when this is called on its own from Read.
        BeginDriverPromptSession();

        // Returns without a status message when no command can run, which leaves the previous
        // status in place.
        if (!CanRunProvisioningCommand())
        {
            return;
        }

        // The Wi-Fi read also replaces CurrentWifiStatus with the reply, which rebuilds the field
        // list.
        var wifiReadSuccess = await ExecuteCommandAsync("Read Wi-Fi status", "XKUC+WIFI?", 5000, updateCurrentWifiStatus: true);
        if (wifiReadSuccess)
        {
            // The hidden flag is taken from the last response only when the read succeeded, so a
            // failed read keeps the previous hidden state for the next apply.
            currentWifiHiddenNetwork = ExtractBoolResponseValue(LastResponse, "hidden_network");
            WifiHiddenSsid = currentWifiHiddenNetwork;
        }

        // A dismissed or cancelled driver install stops the chain here so the identity reads do
        // not prompt or fail again in the same action.
        if (driverPromptRejectedInCurrentAction)
        {
            return;
        }

        var identitySuccess = await ReadDeviceIdentityAsync();

        // Both reads good gives success, one good gives the partial warning, none gives the
        // failure status.
        if (wifiReadSuccess && identitySuccess)
        {
            SetStatus(successMessage, ProvisioningLogLevel.Success);
        }
        else if (wifiReadSuccess || identitySuccess)
        {
            SetStatus(partialSuccessMessage, ProvisioningLogLevel.Warning);
        }
        else
        {
            SetStatus("Read current failed", ProvisioningLogLevel.Error);
        }
    }

    /// <summary>
    /// Sends INFO? then PSERIAL?; each send overwrites LastResponse, so each value is read from
    /// LastResponse right after its own command.
    /// </summary>
    private async Task<bool> ReadDeviceIdentityAsync()
    {
        var resolvedMac = "-";
        var resolvedSerial = "-";
        var hasAny = false;

        var infoSuccess = await ExecuteCommandAsync("Read device info", "XKUC+INFO?", 5000);
        if (infoSuccess)
        {
            var mac = ExtractResponseValue(LastResponse, "mac");
            if (!string.IsNullOrWhiteSpace(mac))
            {
                resolvedMac = mac;
                // hasAny becomes true only when a value was found, so a command that succeeds but
                // lacks the key still counts as nothing read.
                hasAny = true;
            }
        }

        // After a driver refusal the serial read is skipped; the MAC already found is kept and the
        // result counts as failure.
        if (driverPromptRejectedInCurrentAction)
        {
            CurrentDeviceMac = string.IsNullOrWhiteSpace(resolvedMac) ? "-" : resolvedMac;
            CurrentDeviceSerial = "-";
            return false;
        }

        var serialSuccess = await ExecuteCommandAsync("Read product serial", "XKUC+PSERIAL?", 5000);
        if (serialSuccess)
        {
            var serial = ExtractResponseValue(LastResponse, "p_serial");
            if (!string.IsNullOrWhiteSpace(serial))
            {
                resolvedSerial = serial;
                hasAny = true;
            }
        }

        CurrentDeviceMac = string.IsNullOrWhiteSpace(resolvedMac) ? "-" : resolvedMac;
        CurrentDeviceSerial = string.IsNullOrWhiteSpace(resolvedSerial) ? "-" : resolvedSerial;
        return hasAny;
    }

    private async Task EspNowScanAsync()
    {
        BeginDriverPromptSession();
        // Token and rows are cleared before the channel list is checked, so an invalid list also
        // leaves an empty result.
        EspNowToken = string.Empty;
        ClearDiscoveredTargets();
        if (!TryBuildEspNowScanCommand(EspNowScanWaitMs, out var command, out var scanLabel))
        {
            SetStatus("Invalid scan channel list. Use 1-13 with | separator", ProvisioningLogLevel.Error);
            return;
        }

        // Example for a single-channel scan: (3000 + 750 + 40) * 1 + 1000 + 2500 + 6000 gives
        // 13290 ms.
        var responseTimeout = GetEspNowScanResponseTimeout(EspNowScanWaitMs);
        var success = await ExecuteCommandAsync("ESP-NOW scan", command, responseTimeout, updateToken: true);
        if (!success)
        {
            // Cleared again on failure because ExecuteCommandAsync parses the token and rows
            // before it checks for ERROR or WAIT.
            EspNowToken = string.Empty;
            ClearDiscoveredTargets();
        }
        else
        {
            AddLog($"ESP-NOW scan mode: {scanLabel}", ProvisioningLogLevel.Info);
        }
    }

    private async Task EspNowApplyAsync()
    {
        BeginDriverPromptSession();
        if (string.IsNullOrWhiteSpace(EspNowSsid))
        {
            SetStatus("Wi-Fi name (SSID) is required", ProvisioningLogLevel.Error);
            return;
        }

        // The target argument is built before the token check, so if that check runs a scan and
        // replaces the rows, the command still carries the earlier selection.
        var targets = BuildTargetsArgument();
        if (string.IsNullOrWhiteSpace(targets))
        {
            SetStatus("Select one or more targets from scan result", ProvisioningLogLevel.Error);
            return;
        }

        // Runs before the token check, so the selected rows show dashes even when the command ends
        // up not being sent.
        ResetSelectedTargetStatusValues();

        if (!await EnsureEspNowTokenAsync())
        {
            return;
        }

        var hiddenSuffix = EspNowHiddenSsid ? ",hidden=1" : string.Empty;
        // Layout is token, SSID, password, device wait, optional hidden suffix, then the target
        // list, for example XKUC+ESPNOWAPPLY,<token>,Lab,pw,8000,hidden=1,all.
        var command = $"XKUC+ESPNOWAPPLY,{EspNowToken},{EspNowSsid},{EspNowPassword},{EspNowApplyWaitMs}{hiddenSuffix},{targets}";
        await ExecuteCommandAsync("ESP-NOW apply", command, GetEspNowCommandResponseTimeout(EspNowApplyWaitMs));
    }

    private async Task EspNowStatusAsync()
    {
        BeginDriverPromptSession();
        var targets = BuildTargetsArgument();
        if (string.IsNullOrWhiteSpace(targets))
        {
            SetStatus("Select one or more targets from scan result", ProvisioningLogLevel.Error);
            return;
        }

        ResetSelectedTargetStatusValues();

        if (!await EnsureEspNowTokenAsync())
        {
            return;
        }

        // Timeout is 5000 + 4000 + 6000 = 15000 ms; the reboot and Wi-Fi reset commands below use
        // the same sum.
        var command = $"XKUC+ESPNOWSTATUS,{EspNowToken},{EspNowStatusWaitMs},{targets}";
        await ExecuteCommandAsync("ESP-NOW status", command, GetEspNowCommandResponseTimeout(EspNowStatusWaitMs));
    }

    private async Task EspNowRebootAsync()
    {
        BeginDriverPromptSession();
        var targets = BuildTargetsArgument();
        if (string.IsNullOrWhiteSpace(targets))
        {
            SetStatus("Select one or more targets from scan result", ProvisioningLogLevel.Error);
            return;
        }

        ResetSelectedTargetStatusValues();

        if (!await EnsureEspNowTokenAsync())
        {
            return;
        }

        var command = $"XKUC+ESPNOWREBOOT,{EspNowToken},{EspNowRebootWaitMs},{targets}";
        await ExecuteCommandAsync("ESP-NOW reboot", command, GetEspNowCommandResponseTimeout(EspNowRebootWaitMs));
    }

    private async Task EspNowResetWifiAsync()
    {
        BeginDriverPromptSession();
        var targets = BuildTargetsArgument();
        if (string.IsNullOrWhiteSpace(targets))
        {
            SetStatus("Select one or more targets from scan result", ProvisioningLogLevel.Error);
            return;
        }

        ResetSelectedTargetStatusValues();

        if (!await EnsureEspNowTokenAsync())
        {
            return;
        }

        var command = $"XKUC+ESPNOWRSTWIFI,{EspNowToken},{EspNowResetWifiWaitMs},{targets}";
        await ExecuteCommandAsync("ESP-NOW reset Wi-Fi", command, GetEspNowCommandResponseTimeout(EspNowResetWifiWaitMs));
    }

    private async Task StartBroadcastAsync()
    {
        // Unlike the single-device apply, broadcast has no open-network option, so a password is
        // always required.
        if (string.IsNullOrWhiteSpace(BroadcastSsid))
        {
            SetStatus("Broadcast Wi-Fi name (SSID) is required", ProvisioningLogLevel.Error);
            return;
        }

        if (string.IsNullOrWhiteSpace(BroadcastPassword))
        {
            SetStatus("Broadcast password is required", ProvisioningLogLevel.Error);
            return;
        }

        // Parsing happens before any state change, so an empty target list leaves the old list and
        // flags untouched.
        var targets = ParseBroadcastTargets(BroadcastTargetsInput);
        if (targets.Count == 0)
        {
            SetStatus("Add one or more target serials or MAC addresses", ProvisioningLogLevel.Error);
            return;
        }

        // The new list replaces the old one, so completed states from an earlier run are dropped.
        ReplaceBroadcastTargets(targets);
        // The previous source is disposed before a new one is made so a restart never leaves the
        // old one alive.
        broadcastCancellationSource?.Dispose();
        broadcastCancellationSource = new CancellationTokenSource();
        var cancellationToken = broadcastCancellationSource.Token;

        // IsBusy is set along with the running flag, so single commands and port changes stay
        // blocked until the loop ends.
        IsBroadcastRunning = true;
        IsBusy = true;
        // The last-scan time is reset to a dash at each start.
        BroadcastLastScanAt = "-";
        AddLog("Broadcast provisioning started.");
        SetStatus("Broadcast provisioning started");

        try
        {
            // Awaits the whole run; cancellation surfaces as OperationCanceledException and is
            // reported as a user stop rather than an error.
            await RunBroadcastLoopAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            AddLog("Broadcast provisioning stopped by user.", ProvisioningLogLevel.Warning);
            SetStatus("Broadcast provisioning stopped", ProvisioningLogLevel.Warning);
        }
        catch (Exception exception)
        {
            AddLog($"Broadcast provisioning error: {exception.Message}", ProvisioningLogLevel.Error);
            SetStatus($"Broadcast provisioning error: {exception.Message}", ProvisioningLogLevel.Error);
        }
        finally
        {
            // The finally resets both flags and disposes the source even when the loop throws, so
            // Stop has nothing left to cancel.
            IsBroadcastRunning = false;
            IsBusy = false;
            broadcastCancellationSource?.Dispose();
            broadcastCancellationSource = null;
            RefreshBroadcastCounters();
        }
    }

    private void StopBroadcast()
    {
        if (!IsBroadcastRunning)
        {
            return;
        }

        // Stop only cancels; the start method does the cleanup when its loop leaves.
        broadcastCancellationSource?.Cancel();
    }

    private void ClearBroadcastTargets()
    {
        // The clear runs through RunOnUi, while the counters are raised afterwards from the
        // calling thread.
        RunOnUi(() => BroadcastTargets.Clear());
        RefreshBroadcastCounters();
        BroadcastLastScanAt = "-";
    }

    /// <summary>
    /// Unlike ExecuteCommandAsync, this neither sets IsBusy nor updates LastResponse, and it passes
    /// the caller's token on to port resolution and the send.
    /// </summary>
    private async Task<string> SendRawCommandAsync(
        string operation,
        string command,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        AddLog($"> {RedactCommandSecrets(command)}");
        // The port is resolved on every call, so with auto selected each send probes the ports
        // again.
        var resolvedPort = await ResolveSelectedPortAsync(cancellationToken);
        var response = await uartClient.SendCommandAsync(resolvedPort, command, timeoutMs, cancellationToken);
        // An empty reply becomes a placeholder text, so the ERROR and WAIT checks below never see
        // an empty string.
        var normalizedResponse = string.IsNullOrWhiteSpace(response) ? "(empty response)" : response;
        AddLog(normalizedResponse, ProvisioningLogLevel.Success);

        // Same ERROR and WAIT rules as ExecuteCommandAsync, but raised as exceptions so the
        // broadcast loop can stop or retry; the response is logged first so it is kept even on
        // failure.
        if (normalizedResponse.Contains("\nERROR\n", StringComparison.OrdinalIgnoreCase)
            || normalizedResponse.EndsWith("ERROR", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{operation} returned ERROR");
        }

        if (normalizedResponse.Contains("\nWAIT\n", StringComparison.OrdinalIgnoreCase)
            || normalizedResponse.EndsWith("WAIT", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{operation} returned WAIT");
        }

        return normalizedResponse;
    }

    /// <summary>
    /// Example: XKUC+CHANGESSID,Lab,secret is logged as XKUC+CHANGESSID,Lab,********, and
    /// XKUC+ESPNOWAPPLY,&lt;token&gt;,Lab,secret,8000,all masks field 3, the password.
    /// </summary>
    private static string RedactCommandSecrets(string command)
    {
        // Only these two commands carry a password, at comma field 2 for CHANGESSID and field 3
        // for ESPNOWAPPLY; every other command is logged unchanged.
        var passwordIndex = command.StartsWith("XKUC+CHANGESSID,", StringComparison.OrdinalIgnoreCase) ? 2
            : command.StartsWith("XKUC+ESPNOWAPPLY,", StringComparison.OrdinalIgnoreCase) ? 3
            : -1;
        var parts = command.Split(',');
        // An empty password field is left as is, so an open-network apply shows no mask. A comma
        // inside the SSID shifts the fields, so the masked field may not be the password.
        if (passwordIndex < 0 || parts.Length <= passwordIndex || parts[passwordIndex].Length == 0)
        {
            return command;
        }

        parts[passwordIndex] = "********";
        return string.Join(",", parts);
    }

    /// <summary>
    /// Example: the input "aa:bb:cc:00:11:22; AA:BB:CC:00:11:22, SN-1" gives two items, the MAC
    /// AA:BB:CC:00:11:22 of type MAC and SN-1 of type Serial.
    /// </summary>
    private List<ProvisioningBroadcastTargetItem> ParseBroadcastTargets(string input)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<ProvisioningBroadcastTargetItem>();
        // Commas, semicolons and newlines all separate targets.
        var tokens = (input ?? string.Empty)
            .Replace(",", "\n", StringComparison.Ordinal)
            .Replace(";", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        foreach (var token in tokens)
        {
            // Trimming also strips a trailing carriage return left by Windows line endings, since
            // only newlines are split on.
            var trimmed = token.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                continue;
            }

            // MACs are upper-cased so duplicates differing only by case are removed; serials keep
            // their case but are also deduplicated ignoring case.
            var normalized = MacAddressRegex.IsMatch(trimmed)
                ? trimmed.ToUpperInvariant()
                : trimmed;

            // The set compares ignoring case, so sn-1 after SN-1 is dropped and the first spelling
            // is kept.
            if (!seen.Add(normalized))
            {
                continue;
            }

            items.Add(new ProvisioningBroadcastTargetItem(
                normalized,
                MacAddressRegex.IsMatch(normalized) ? "MAC" : "Serial"));
        }

        return items;
    }

    private void ReplaceBroadcastTargets(IEnumerable<ProvisioningBroadcastTargetItem> items)
    {
        RunOnUi(() =>
        {
            // Old items are unsubscribed so their later changes no longer refresh this page's
            // counters.
            foreach (var existing in BroadcastTargets)
            {
                existing.PropertyChanged -= OnBroadcastTargetChanged;
            }

            BroadcastTargets.Clear();
            foreach (var item in items)
            {
                item.PropertyChanged += OnBroadcastTargetChanged;
                BroadcastTargets.Add(item);
            }
        });

        RefreshBroadcastCounters();
    }

    /// <summary>
    /// Matches requested IDs against one scan's rows, MAC targets by MAC and serial targets by
    /// serial, both ignoring case.
    /// </summary>
    private void UpdateBroadcastMatches(IEnumerable<ProvisioningScanTargetItem> discovered)
    {
        // Duplicate MACs or serials in one scan make ToDictionary throw.
        var byMac = discovered.Where(item => !string.IsNullOrWhiteSpace(item.Mac)).ToDictionary(item => item.Mac, StringComparer.OrdinalIgnoreCase);
        var bySerial = discovered.Where(item => !string.IsNullOrWhiteSpace(item.Serial)).ToDictionary(item => item.Serial, StringComparer.OrdinalIgnoreCase);

        RunOnUi(() =>
        {
            foreach (var target in BroadcastTargets)
            {
                ProvisioningScanTargetItem? matched = null;
                // The requested type was fixed at parse time by the MAC pattern, so a serial that
                // looks like a MAC is looked up as a MAC.
                if (string.Equals(target.RequestedType, "MAC", StringComparison.Ordinal))
                {
                    byMac.TryGetValue(target.RequestedId, out matched);
                }
                else
                {
                    bySerial.TryGetValue(target.RequestedId, out matched);
                }

                if (matched is not null)
                {
                    target.MatchedMac = string.IsNullOrWhiteSpace(matched.Mac) ? "-" : matched.Mac;
                    target.MatchedSerial = string.IsNullOrWhiteSpace(matched.Serial) ? "-" : matched.Serial;
                    // LastSeen is local wall-clock time of the match, formatted with the invariant
                    // culture.
                    target.LastSeen = DateTimeOffset.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                    // A target already applied or being applied keeps its state; only pending ones
                    // are marked Found.
                    if (!target.IsCompleted && target.State != "Applying")
                    {
                        target.State = "Found";
                        target.LastResult = "Matched in unconfigured scan";
                    }
                }
            }
        });

        RefreshBroadcastCounters();
    }

    private List<ProvisioningBroadcastTargetItem> GetBroadcastTargetsToApply()
    {
        // Only targets matched to a MAC in a scan are applied, since results are keyed by MAC.
        return BroadcastTargets
            .Where(item => !item.IsCompleted
                           && item.State != "Applying"
                           && !string.IsNullOrWhiteSpace(item.MatchedMac)
                           && item.MatchedMac != "-")
            .ToList();
    }

    private void UpdateBroadcastApplyResult(ProvisioningBroadcastTargetItem target, string response)
    {
        // Results are keyed by MAC ignoring case, so the matched MAC from the scan finds its entry
        // whatever the case in the reply.
        var results = ParseApplyResult(response);
        // A missing entry or any code other than 1 leaves the target for retry; only code 1
        // completes it.
        if (results.TryGetValue(target.MatchedMac, out var result))
        {
            target.LastResult = result.StatusText;
            if (result.ResultCode == 1)
            {
                target.State = "Applied";
                target.IsCompleted = true;
            }
            else
            {
                target.State = "Retry";
            }
        }
        else
        {
            target.State = "Retry";
            target.LastResult = "No result entry returned";
        }

        RefreshBroadcastCounters();
    }

    /// <summary>
    /// With no token a scan runs first; a scan that succeeds but gives no token still counts as
    /// failure.
    /// </summary>
    private async Task<bool> EnsureEspNowTokenAsync()
    {
        if (!string.IsNullOrWhiteSpace(EspNowToken))
        {
            return true;
        }

        SetStatus("ESP-NOW token missing. Running scan...", ProvisioningLogLevel.Info);
        // This uses the same channel settings as the Scan button, so an invalid channel list
        // blocks every peer command that needs a token.
        if (!TryBuildEspNowScanCommand(EspNowScanWaitMs, out var command, out _))
        {
            SetStatus("Invalid scan channel list. Use 1-13 with | separator", ProvisioningLogLevel.Error);
            return false;
        }

        var responseTimeout = GetEspNowScanResponseTimeout(EspNowScanWaitMs);
        // This scan also replaces the discovered rows and the last-scan details, just as the Scan
        // button does.
        var success = await ExecuteCommandAsync("ESP-NOW scan", command, responseTimeout, updateToken: true);
        if (!success || string.IsNullOrWhiteSpace(EspNowToken))
        {
            SetStatus("ESP-NOW token unavailable. Run Scan once and retry.", ProvisioningLogLevel.Error);
            return false;
        }

        return true;
    }

    private async Task<bool> ExecuteCommandAsync(
        string operation,
        string command,
        int timeoutMs,
        bool updateToken = false,
        bool updateCurrentWifiStatus = false)
    {
        // While the driver prompt was refused in this action every later command fails at once
        // with the install message, without touching the port.
        if (driverPromptRejectedInCurrentAction)
        {
            // The Wi-Fi status is only overwritten for reads, matching the success path below.
            LastResponse = DriverInstallRequiredMessage;
            if (updateCurrentWifiStatus)
            {
                CurrentWifiStatus = DriverInstallRequiredMessage;
            }

            SetStatus(DriverInstallRequiredMessage, ProvisioningLogLevel.Error);
            return false;
        }

        if (!CanRunProvisioningCommand())
        {
            SetStatus("Select an available COM port", ProvisioningLogLevel.Error);
            return false;
        }

        // IsBusy is set before the port is resolved so that auto scan probing also blocks all
        // commands and tab changes; finally always clears it.
        IsBusy = true;
        // Status and log are set only after busy, so the UI shows the operation while the port is
        // being resolved.
        SetStatus($"{operation} in progress...");
        AddLog($"> {RedactCommandSecrets(command)}");

        try
        {
            var resolvedPort = await ResolveSelectedPortAsync();
            // These commands are not cancellable; only the broadcast path passes a token.
            var response = await uartClient.SendCommandAsync(resolvedPort, command, timeoutMs, CancellationToken.None);
            // The placeholder only goes into LastResponse; the checks and parsing below still use
            // the raw reply.
            LastResponse = string.IsNullOrWhiteSpace(response) ? "(empty response)" : response;
            if (updateCurrentWifiStatus)
            {
                CurrentWifiStatus = LastResponse;
            }

            // Token and target parsing run before the ERROR and WAIT checks, so a response that
            // ends in ERROR can still update the token and the target list.
            if (updateToken)
            {
                var tokenMatch = TokenRegex.Match(response);
                if (tokenMatch.Success)
                {
                    EspNowToken = tokenMatch.Groups[1].Value.ToUpperInvariant();
                    AddLog($"Parsed token: {EspNowToken}", ProvisioningLogLevel.Success);
                }

                UpdateScanMetadata(response);
                UpdateDiscoveredTargets(response);
            }
            else if (string.Equals(operation, "ESP-NOW apply", StringComparison.Ordinal))
            {
                MergeApplyResults(response);
            }
            else if (string.Equals(operation, "ESP-NOW status", StringComparison.Ordinal))
            {
                MergeTargetStatus(response);
            }
            else if (string.Equals(operation, "ESP-NOW reboot", StringComparison.Ordinal))
            {
                MergePeerCommandResults(response, PeerCommandResultType.Reboot);
            }
            else if (string.Equals(operation, "ESP-NOW reset Wi-Fi", StringComparison.Ordinal))
            {
                MergePeerCommandResults(response, PeerCommandResultType.ResetWifi);
            }

            // A reply counts as ERROR when the word is a line of its own in the middle or the
            // reply ends with it, so any text ending in ERROR also counts.
            if (response.Contains("\nERROR\n", StringComparison.OrdinalIgnoreCase)
                || response.EndsWith("ERROR", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus($"{operation} failed", ProvisioningLogLevel.Error);
                AddLog(response, ProvisioningLogLevel.Error);
                return false;
            }

            if (response.Contains("\nWAIT\n", StringComparison.OrdinalIgnoreCase)
                || response.EndsWith("WAIT", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus($"{operation} returned WAIT", ProvisioningLogLevel.Warning);
                AddLog(response, ProvisioningLogLevel.Warning);
                return false;
            }

            // Only a reply with neither marker counts as success and is logged in the success
            // colour.
            SetStatus($"{operation} done", ProvisioningLogLevel.Success);
            AddLog(response, ProvisioningLogLevel.Success);
            return true;
        }
        catch (Exception exception)
        {
            // The driver prompt runs inside the catch; when it handles the error the status it set
            // is kept and the raw exception text is not shown.
            var driverPromptHandled = await TryPromptCp210xDriverInstallAsync(exception, operation);
            // When the prompt handled the error the install message replaces the raw exception
            // text in LastResponse.
            LastResponse = driverPromptHandled ? DriverInstallRequiredMessage : exception.Message;
            if (updateCurrentWifiStatus)
            {
                CurrentWifiStatus = driverPromptHandled
                    ? DriverInstallRequiredMessage
                    : $"Read failed: {exception.Message}";
            }

            if (!driverPromptHandled)
            {
                SetStatus($"{operation} error: {exception.Message}", ProvisioningLogLevel.Error);
            }

            return false;
        }
        finally
        {
            // Clearing busy here re-enables every command even when the driver prompt or installer
            // ran in the catch.
            IsBusy = false;
        }
    }

    private async Task<bool> TryPromptCp210xDriverInstallAsync(Exception exception, string operation)
    {
        // Prompting only happens for COM detection failures and at most once per cooldown window,
        // so repeated failures within a minute fall through to the plain error.
        if (!Cp210xDriverAssistant.IsComDetectionFailure(exception.Message)
            || !Cp210xDriverAssistant.TryAcquirePromptGate(DriverPromptCooldown))
        {
            return false;
        }

        // Detection runs only after the gate was taken, so a quiet detection still uses up the
        // prompt window.
        var detection = await Cp210xDriverAssistant.DetectMissingDriverAsync();
        // When the check is unsupported or the driver seems present, false lets the caller show
        // the plain exception message.
        if (!detection.IsCheckSupported || !detection.IsMissingDriverLikely)
        {
            return false;
        }

        // The prompt service is preferred; without one a message box asks instead, and only Yes
        // counts as consent.
        var shouldInstall = userPromptService?.ConfirmDriverInstallation(
            "A CP210x USB device was detected, but the COM driver appears missing.\n\nInstall the bundled CP210x Windows driver now?")
            ?? MessageBox.Show(
                "A CP210x USB device was detected, but the COM driver appears missing.\n\nInstall the bundled CP210x Windows driver now?",
                "CP210x Driver Required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes;
        // A refusal returns true so the caller shows the install message, and it blocks all
        // further commands until the next user action resets the flag.
        if (!shouldInstall)
        {
            AddLog($"[{operation}] CP210x driver install prompt dismissed.", ProvisioningLogLevel.Warning);
            driverPromptRejectedInCurrentAction = true;
            SetStatus(DriverInstallRequiredMessage, ProvisioningLogLevel.Error);
            return true;
        }

        // A missing installer path returns true, so the caller keeps this status instead of the
        // raw error.
        if (string.IsNullOrWhiteSpace(detection.InstallerPath))
        {
            SetStatus("Bundled CP210x installer not found.", ProvisioningLogLevel.Error);
            return true;
        }

        SetStatus("Launching CP210x driver installer...", ProvisioningLogLevel.Info);
        var installResult = await Cp210xDriverAssistant.RunInstallerAsync(detection.InstallerPath);
        switch (installResult.State)
        {
            // A completed install refreshes the port list but does not retry the command; this
            // action still ends as failed.
            case Cp210xDriverInstallState.Completed:
                SetStatus("CP210x driver installation completed. Refreshing COM list.", ProvisioningLogLevel.Success);
                RefreshPorts();
                break;
            // A cancelled installer is treated like a refusal and blocks the rest of the action.
            case Cp210xDriverInstallState.Cancelled:
                driverPromptRejectedInCurrentAction = true;
                SetStatus(DriverInstallRequiredMessage, ProvisioningLogLevel.Error);
                break;
            case Cp210xDriverInstallState.InstallerMissing:
                SetStatus("Bundled CP210x installer not found.", ProvisioningLogLevel.Error);
                break;
            // Any other install state shows the installer's own message.
            default:
                SetStatus($"CP210x driver installation failed: {installResult.Message}", ProvisioningLogLevel.Error);
                break;
        }

        return true;
    }

    /// <summary>
    /// Each user-started action calls this first so a refusal only blocks the action it happened
    /// in.
    /// </summary>
    private void BeginDriverPromptSession()
    {
        driverPromptRejectedInCurrentAction = false;
    }

    private void UpdateWifiStatusFields(string response)
    {
        // Example: five fields result, serial, MAC, written SSID, written password and hidden
        // network, in that order.
        var parsedFields = ParseWifiStatusFields(response);
        // Serial and MAC always head the list, ahead of the three parsed fields.
        parsedFields.Insert(0, new ProvisioningStatusFieldItem("Device Serial", string.IsNullOrWhiteSpace(CurrentDeviceSerial) ? "-" : CurrentDeviceSerial));
        parsedFields.Insert(1, new ProvisioningStatusFieldItem("MAC Address", string.IsNullOrWhiteSpace(CurrentDeviceMac) ? "-" : CurrentDeviceMac));

        // The list is cleared and refilled on each call instead of being updated in place.
        RunOnUi(() =>
        {
            WifiStatusFields.Clear();
            foreach (var field in parsedFields)
            {
                WifiStatusFields.Add(field);
            }
        });
    }

    private static List<ProvisioningStatusFieldItem> ParseWifiStatusFields(string response)
    {
        // Only written SSID, written password and hidden flag are shown; other keys in the reply
        // are parsed and dropped.
        var normalized = (response ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The placeholder dash and blank text skip parsing, so every parsed field shows a dash.
        if (!string.IsNullOrWhiteSpace(normalized) && !string.Equals(normalized, "-", StringComparison.Ordinal))
        {
            var lines = normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var lineRaw in lines)
            {
                var line = lineRaw.Trim();
                // Marker lines and an echoed XKUC+ command line are skipped because they carry no
                // key.
                if (string.IsNullOrWhiteSpace(line) ||
                    line.Equals("OK", StringComparison.OrdinalIgnoreCase) ||
                    line.Equals("ERROR", StringComparison.OrdinalIgnoreCase) ||
                    line.Equals("WAIT", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("XKUC+", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the first colon splits, so a value that itself holds colons stays whole; a
                // line starting with a colon has no key and is skipped.
                var separatorIndex = line.IndexOf(':');
                if (separatorIndex <= 0)
                {
                    continue;
                }

                var key = line[..separatorIndex].Trim();
                var value = line[(separatorIndex + 1)..].Trim();
                if (!string.IsNullOrWhiteSpace(key))
                {
                    // A later line with the same key wins; empty values show as a dash.
                    map[key] = string.IsNullOrWhiteSpace(value) ? "-" : value;
                }
            }
        }

        // Example: the reply "written_ssid:Lab", "hidden_network:1", "OK" gives Written SSID Lab,
        // Written Password -, Hidden Network Yes.
        var writtenSsid = map.TryGetValue("written_ssid", out var ssidValue) ? ssidValue : "-";
        var writtenPassword = map.TryGetValue("written_pass", out var passwordValue) ? passwordValue : "-";
        // Only the exact text 1 reads as Yes here, while ExtractBoolResponseValue also accepts
        // true and yes.
        var hiddenSsid = map.TryGetValue("hidden_network", out var hiddenValue)
            ? (hiddenValue == "1" ? "Yes" : "No")
            : "-";

        return new List<ProvisioningStatusFieldItem>(3)
        {
            new("Written SSID", writtenSsid),
            new("Written Password", writtenPassword),
            new("Hidden Network", hiddenSsid)
        };
    }

    /// <summary>
    /// Returns the first line that starts with key and a colon, ignoring case; a longer key with
    /// the same start would match too.
    /// </summary>
    private static string ExtractResponseValue(string response, string key)
    {
        if (string.IsNullOrWhiteSpace(response) || string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        // Windows line endings are normalized, then each line is trimmed before the prefix test.
        var normalized = response.Replace("\r\n", "\n", StringComparison.Ordinal);
        var prefix = key + ":";
        foreach (var lineRaw in normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = lineRaw.Trim();
            if (!line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return line[prefix.Length..].Trim();
        }

        return string.Empty;
    }

    private static bool ExtractBoolResponseValue(string response, string key)
    {
        // A missing key gives an empty string and so false, the same as an explicit 0.
        var value = ExtractResponseValue(response, key);
        return value == "1"
               || value.Equals("true", StringComparison.OrdinalIgnoreCase)
               || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Known keys come from the table; unknown keys are split on underscores and dashes, for
    /// example local_gateway gives Local Gateway and sta-mode gives STA Mode.
    /// </summary>
    private static string FormatWifiStatusLabel(string key)
    {
        if (WifiStatusLabelMap.TryGetValue(key, out var humanized))
        {
            return humanized;
        }

        var tokens = key.Replace("-", "_", StringComparison.Ordinal)
            .Split('_', StringSplitOptions.RemoveEmptyEntries);
        // A key of only separators gives no parts and is returned unchanged.
        if (tokens.Length == 0)
        {
            return key;
        }

        var textInfo = CultureInfo.InvariantCulture.TextInfo;
        return string.Join(" ", tokens.Select(token =>
        {
            // Short all-letter parts are taken as acronyms and upper-cased, for example ap_ssid
            // not in the map would be AP Ssid.
            if (token.Length <= 3 && token.All(char.IsLetter))
            {
                return token.ToUpperInvariant();
            }

            return textInfo.ToTitleCase(token.ToLowerInvariant());
        }));
    }

    /// <summary>
    /// With no scan results the target is all peers; an empty return means targets exist but none
    /// is chosen, and callers treat that as an error.
    /// </summary>
    private string BuildTargetsArgument()
    {
        if (DiscoveredTargets.Count == 0)
        {
            return "all";
        }

        // Distinct counts a MAC found in two rows once, so with such rows the all case below
        // compares fewer MACs than rows and sends a list instead.
        var selectedTargets = DiscoveredTargets
            .Where(target => target.IsSelected)
            .Select(target => target.Mac)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (selectedTargets.Count == 0)
        {
            return string.Empty;
        }

        // Choosing every discovered MAC sends all instead of a list, which also reaches peers the
        // last scan missed.
        if (selectedTargets.Count == DiscoveredTargets.Count)
        {
            return "all";
        }

        // Several MACs are joined with a pipe, so the list stays one comma field of the command.
        return string.Join("|", selectedTargets);
    }

    private void UpdateDiscoveredTargets(string response)
    {
        var parsed = ParseDiscoveredTargets(response);
        // A scan reply with no dev entries keeps the old list; callers clear it before scanning,
        // so this only matters for an old list.
        if (parsed.Count == 0)
        {
            return;
        }

        RunOnUi(() =>
        {
            // Handlers are detached before the clear so items that were replaced stop raising
            // selection events into this model.
            foreach (var existing in DiscoveredTargets)
            {
                // Without this, old rows would keep re-raising selection counts and command states
                // on this model.
                existing.PropertyChanged -= OnTargetSelectionChanged;
            }

            DiscoveredTargets.Clear();
            foreach (var target in parsed)
            {
                // New rows are subscribed so a checkbox change updates the counts and command
                // states.
                target.PropertyChanged += OnTargetSelectionChanged;
                DiscoveredTargets.Add(target);
            }
        });

        // The counts are computed properties, so their notifications are raised by hand after the
        // list changes.
        OnPropertyChanged(nameof(SelectedTargetCount));
        OnPropertyChanged(nameof(DiscoveredTargetCount));
        OnPropertyChanged(nameof(HasDiscoveredTargets));
        OnPropertyChanged(nameof(HasSelectedTargets));
        RaiseCommandStates();
    }

    private void ClearDiscoveredTargets()
    {
        // Handlers are removed before clearing so removed rows cannot raise events into this
        // model.
        RunOnUi(() =>
        {
            foreach (var target in DiscoveredTargets)
            {
                target.PropertyChanged -= OnTargetSelectionChanged;
            }

            DiscoveredTargets.Clear();
        });

        OnPropertyChanged(nameof(SelectedTargetCount));
        OnPropertyChanged(nameof(DiscoveredTargetCount));
        OnPropertyChanged(nameof(HasDiscoveredTargets));
        OnPropertyChanged(nameof(HasSelectedTargets));
        RaiseCommandStates();
    }

    private void OnTargetSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Status, IP and other row changes from merges are ignored; only checkbox changes affect
        // counts and commands.
        if (!string.Equals(e.PropertyName, nameof(ProvisioningScanTargetItem.IsSelected), StringComparison.Ordinal))
        {
            return;
        }

        OnPropertyChanged(nameof(SelectedTargetCount));
        OnPropertyChanged(nameof(HasSelectedTargets));
        RaiseCommandStates();
    }

    private bool CanSelectAllTargets()
    {
        // Select all is enabled only while some row is still unchecked, and clear only while some
        // row is checked.
        return !IsBusy && DiscoveredTargets.Any(target => !target.IsSelected);
    }

    private bool CanClearTargetSelection()
    {
        return !IsBusy && DiscoveredTargets.Any(target => target.IsSelected);
    }

    private void SelectAllTargets()
    {
        RunOnUi(() =>
        {
            foreach (var target in DiscoveredTargets)
            {
                // Each change also fires OnTargetSelectionChanged per row; the notifications after
                // the loop cover lists where no row changed.
                target.IsSelected = true;
            }
        });

        OnPropertyChanged(nameof(SelectedTargetCount));
        OnPropertyChanged(nameof(HasSelectedTargets));
        RaiseCommandStates();
    }

    private void ClearTargetSelection()
    {
        RunOnUi(() =>
        {
            foreach (var target in DiscoveredTargets)
            {
                target.IsSelected = false;
            }
        });

        OnPropertyChanged(nameof(SelectedTargetCount));
        OnPropertyChanged(nameof(HasSelectedTargets));
        RaiseCommandStates();
    }

    /// <summary>
    /// Example: dev0_mac:aa:bb:cc:00:11:22, dev0_rssi:-61 and dev1_serial:X give one row for index
    /// 0 with MAC AA:BB:CC:00:11:22; index 1 is dropped because it has no MAC.
    /// </summary>
    private static List<ProvisioningScanTargetItem> ParseDiscoveredTargets(string response)
    {
        var builders = new Dictionary<int, ProvisioningScanTargetBuilder>();
        var normalized = response.Replace("\r\n", "\n", StringComparison.Ordinal);

        // Each field is gathered by its own regex and joined by the number after dev, so field
        // order and gaps in the reply do not matter.
        foreach (Match match in TargetMacRegex.Matches(normalized))
        {
            // NumberStyles.None takes digits only; an index too large for int is skipped.
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            // A repeated index overwrites the earlier value, so the last matching line for a field
            // wins.
            GetScanTargetBuilder(builders, index).Mac = match.Groups[2].Value.Trim().ToUpperInvariant();
        }

        foreach (Match match in TargetSerialRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            GetScanTargetBuilder(builders, index).Serial = match.Groups[2].Value.Trim();
        }

        foreach (Match match in TargetRssiRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            // RSSI and channel stay as text, so a missing value shows as an empty string rather
            // than a dash.
            GetScanTargetBuilder(builders, index).Rssi = match.Groups[2].Value.Trim();
        }

        foreach (Match match in TargetChannelRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            GetScanTargetBuilder(builders, index).Channel = match.Groups[2].Value.Trim();
        }

        foreach (Match match in TargetWifiConfiguredRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            // Any value other than 1 reads as No, including a value that cannot be parsed.
            GetScanTargetBuilder(builders, index).WifiConfigured = match.Groups[2].Value.Trim() == "1" ? "Yes" : "No";
        }

        // Entries are ordered by device index from the reply, and entries without a MAC are
        // dropped because all later merges key on MAC.
        return builders
            .OrderBy(pair => pair.Key)
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value.Mac))
            .Select(pair => new ProvisioningScanTargetItem(
                pair.Value.Mac,
                pair.Value.Serial,
                pair.Value.Rssi,
                pair.Value.Channel,
                string.IsNullOrWhiteSpace(pair.Value.WifiConfigured) ? "-" : pair.Value.WifiConfigured,
                "-",
                "-",
                "-",
                false))
            .ToList();
    }

    private void MergeTargetStatus(string response)
    {
        // Rows not named in the reply keep the dashes that ResetSelectedTargetStatusValues set
        // before the command.
        var statusMap = ParseTargetStatus(response);
        if (statusMap.Count == 0)
        {
            return;
        }

        RunOnUi(() =>
        {
            foreach (var target in DiscoveredTargets)
            {
                // Lookup is by MAC ignoring case, matching the upper-cased MACs stored by the scan
                // parser.
                if (statusMap.TryGetValue(target.Mac, out var status))
                {
                    target.WifiConnected = status.WifiConnected;
                    target.IpAddress = status.IpAddress;
                    target.Status = status.Status;
                }
            }
        });
    }

    /// <summary>
    /// The selected rows are cleared before the command so stale values from an earlier run are not
    /// mistaken for the new result.
    /// </summary>
    private void ResetSelectedTargetStatusValues()
    {
        // Only checked rows are cleared; unchecked rows keep the results of earlier commands.
        RunOnUi(() =>
        {
            foreach (var target in DiscoveredTargets.Where(item => item.IsSelected))
            {
                target.Status = "-";
                target.IpAddress = "-";
                target.WifiConnected = "-";
            }
        });
    }

    private void MergeApplyResults(string response)
    {
        // Apply results use the res family; an empty map means nothing to merge and no row is
        // touched.
        var resultMap = ParseApplyResult(response);
        if (resultMap.Count == 0)
        {
            return;
        }

        RunOnUi(() =>
        {
            foreach (var target in DiscoveredTargets)
            {
                if (resultMap.TryGetValue(target.Mac, out var result))
                {
                    // ParsePeerResult already turns missing text into UNKNOWN, so the dash here
                    // only covers blank text.
                    target.Status = string.IsNullOrWhiteSpace(result.StatusText) ? "-" : result.StatusText;
                    // A failed apply leaves WifiConfigured as it was.
                    if (result.ResultCode == 1)
                    {
                        target.WifiConfigured = "Yes";
                    }
                }
            }
        });
    }

    private void MergePeerCommandResults(string response, PeerCommandResultType resultType)
    {
        // The result type picks the regex family; the default branch gives an empty map, which
        // returns early below.
        var resultMap = resultType switch
        {
            PeerCommandResultType.Reboot => ParsePeerResult(response, RebootResultMacRegex, RebootResultCodeRegex, RebootResultStatusRegex),
            PeerCommandResultType.ResetWifi => ParsePeerResult(response, ResetWifiResultMacRegex, ResetWifiResultCodeRegex, ResetWifiResultStatusRegex),
            _ => new Dictionary<string, BroadcastApplyResultData>(StringComparer.OrdinalIgnoreCase)
        };
        if (resultMap.Count == 0)
        {
            return;
        }

        RunOnUi(() =>
        {
            foreach (var target in DiscoveredTargets)
            {
                if (resultMap.TryGetValue(target.Mac, out var result))
                {
                    target.Status = string.IsNullOrWhiteSpace(result.StatusText) ? "-" : result.StatusText;
                    // Only a successful Wi-Fi reset clears the stored Wi-Fi state of the peer; a
                    // reboot only updates the status text.
                    if (resultType == PeerCommandResultType.ResetWifi && result.ResultCode == 1)
                    {
                        target.WifiConfigured = "No";
                        target.WifiConnected = "No";
                        target.IpAddress = "-";
                    }
                }
            }
        });
    }

    private static Dictionary<string, ProvisioningStatusTargetData> ParseTargetStatus(string response)
    {
        var builders = new Dictionary<int, ProvisioningStatusTargetBuilder>();
        var normalized = response.Replace("\r\n", "\n", StringComparison.Ordinal);

        foreach (Match match in StatusMacRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            // MACs are upper-cased so later lookups against scan rows match the same spelling.
            GetStatusTargetBuilder(builders, index).Mac = match.Groups[2].Value.Trim().ToUpperInvariant();
        }

        foreach (Match match in StatusWifiConnectedRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            // Only the text 1 counts as connected; any other value, including a malformed one,
            // reads as No.
            GetStatusTargetBuilder(builders, index).WifiConnected = match.Groups[2].Value.Trim() == "1" ? "Yes" : "No";
        }

        foreach (Match match in StatusIpRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            var value = match.Groups[2].Value.Trim();
            GetStatusTargetBuilder(builders, index).IpAddress = string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        foreach (Match match in StatusTextRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            var value = match.Groups[2].Value.Trim();
            GetStatusTargetBuilder(builders, index).Status = string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        // Keys are MACs compared without case; two entries with the same MAC make ToDictionary
        // throw, which ExecuteCommandAsync reports as a failure.
        return builders
            .Values
            .Where(item => !string.IsNullOrWhiteSpace(item.Mac))
            .ToDictionary(
                item => item.Mac,
                item => new ProvisioningStatusTargetData(
                    string.IsNullOrWhiteSpace(item.WifiConnected) ? "-" : item.WifiConnected,
                    string.IsNullOrWhiteSpace(item.IpAddress) ? "-" : item.IpAddress,
                    string.IsNullOrWhiteSpace(item.Status) ? "-" : item.Status),
                StringComparer.OrdinalIgnoreCase);
    }

    private static Dictionary<string, BroadcastApplyResultData> ParseApplyResult(string response)
    {
        // Apply results share the generic parser with reboot and reset, differing only in the res
        // prefix.
        return ParsePeerResult(
            response,
            ApplyResultMacRegex,
            ApplyResultCodeRegex,
            ApplyResultStatusRegex);
    }

    /// <summary>
    /// Example: res0_mac:aa:bb:cc:00:11:22, res0_result:1 and res0_status:OK give one entry, key
    /// AA:BB:CC:00:11:22, code 1, text OK.
    /// </summary>
    private static Dictionary<string, BroadcastApplyResultData> ParsePeerResult(
        string response,
        Regex macRegex,
        Regex resultCodeRegex,
        Regex statusRegex)
    {
        var builders = new Dictionary<int, BroadcastApplyResultBuilder>();
        var normalized = response.Replace("\r\n", "\n", StringComparison.Ordinal);

        foreach (Match match in macRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            GetApplyResultBuilder(builders, index).Mac = match.Groups[2].Value.Trim().ToUpperInvariant();
        }

        foreach (Match match in resultCodeRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            // NumberStyles.Integer allows a sign, so a code such as -2 parses; a code too large
            // for int is skipped and the entry keeps 0.
            if (!int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var resultCode))
            {
                continue;
            }

            GetApplyResultBuilder(builders, index).ResultCode = resultCode;
        }

        foreach (Match match in statusRegex.Matches(normalized))
        {
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            GetApplyResultBuilder(builders, index).StatusText = match.Groups[2].Value.Trim();
        }

        // A result without a code keeps 0, which never counts as success; only code 1 does.
        // Missing status text becomes UNKNOWN.
        return builders
            .Values
            .Where(item => !string.IsNullOrWhiteSpace(item.Mac))
            .ToDictionary(
                item => item.Mac,
                item => new BroadcastApplyResultData(
                    item.ResultCode,
                    string.IsNullOrWhiteSpace(item.StatusText) ? "UNKNOWN" : item.StatusText),
                StringComparer.OrdinalIgnoreCase);
    }

    private static ProvisioningScanTargetBuilder GetScanTargetBuilder(
        IDictionary<int, ProvisioningScanTargetBuilder> map,
        int index)
    {
        // Get-or-create by device index, so fields from different lines of one index fill the same
        // builder.
        if (!map.TryGetValue(index, out var builder))
        {
            builder = new ProvisioningScanTargetBuilder();
            map[index] = builder;
        }

        return builder;
    }

    private static ProvisioningStatusTargetBuilder GetStatusTargetBuilder(
        IDictionary<int, ProvisioningStatusTargetBuilder> map,
        int index)
    {
        if (!map.TryGetValue(index, out var builder))
        {
            builder = new ProvisioningStatusTargetBuilder();
            map[index] = builder;
        }

        return builder;
    }

    private static BroadcastApplyResultBuilder GetApplyResultBuilder(
        IDictionary<int, BroadcastApplyResultBuilder> map,
        int index)
    {
        if (!map.TryGetValue(index, out var builder))
        {
            builder = new BroadcastApplyResultBuilder();
            map[index] = builder;
        }

        return builder;
    }

    private void OnBroadcastTargetChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any property change of a broadcast target refreshes the counters, since completion may
        // have changed.
        if (sender is not ProvisioningBroadcastTargetItem)
        {
            return;
        }

        RefreshBroadcastCounters();
    }

    private void RefreshBroadcastCounters()
    {
        // Also re-raises command states, so clear and start follow the list and completion
        // changes.
        OnPropertyChanged(nameof(BroadcastTargetCount));
        OnPropertyChanged(nameof(BroadcastCompletedCount));
        OnPropertyChanged(nameof(BroadcastPendingCount));
        OnPropertyChanged(nameof(HasBroadcastTargets));
        RaiseCommandStates();
    }

    /// <summary>
    /// Examples: single channel gives XKUC+ESPNOWSCAN,3000; multi-channel with the text 11;6|6
    /// gives XKUC+ESPNOWSCANMC,6|11,3000.
    /// </summary>
    private bool TryBuildEspNowScanCommand(int waitPerChannelMs, out string command, out string scanLabel)
    {
        if (!EspNowUseMultiChannelScan)
        {
            command = $"XKUC+ESPNOWSCAN,{waitPerChannelMs}";
            scanLabel = "single-channel";
            return true;
        }

        if (!TryNormalizeChannelList(EspNowScanChannels, out var normalizedChannels))
        {
            command = string.Empty;
            scanLabel = string.Empty;
            return false;
        }

        // The normalized list is sent as one comma field, with pipes between channels.
        command = $"XKUC+ESPNOWSCANMC,{normalizedChannels},{waitPerChannelMs}";
        scanLabel = $"multi-channel ({normalizedChannels})";
        return true;
    }

    private int GetEspNowScanResponseTimeout(int waitPerChannelMs)
    {
        if (!EspNowUseMultiChannelScan)
        {
            // Single-channel mode always uses a one-channel timeout, whatever channels are
            // checked.
            return CalculateEspNowScanTimeout(waitPerChannelMs, 1);
        }

        // An invalid list falls back to a one-channel timeout; the scan command itself refuses
        // such a list.
        if (!TryNormalizeChannelList(EspNowScanChannels, out var normalizedChannels))
        {
            return CalculateEspNowScanTimeout(waitPerChannelMs, 1);
        }

        // The timeout counts distinct channels after normalizing, so 1|1|6 counts as two.
        var parsedChannelCount = normalizedChannels.Split('|', StringSplitOptions.RemoveEmptyEntries).Length;
        if (parsedChannelCount <= 0)
        {
            parsedChannelCount = 1;
        }

        // Example with all thirteen channels: (3000 + 750 + 40) * 13 = 49270, plus 9500 gives
        // 58770 ms.
        return CalculateEspNowScanTimeout(waitPerChannelMs, parsedChannelCount);
    }

    private void UpdateScanMetadata(string response)
    {
        // A reply without scan_mode or with any other mode counts as single channel.
        var scanMode = ExtractResponseValue(response, "scan_mode");
        if (string.IsNullOrWhiteSpace(scanMode))
        {
            EspNowLastScanMode = "Single channel";
            EspNowLastScanChannels = "-";
            return;
        }

        // Example: scan_mode:multichannel with scan_channel0:1 and scan_channel1:6 shows
        // Multi-channel and 1, 6.
        if (string.Equals(scanMode, "multichannel", StringComparison.OrdinalIgnoreCase))
        {
            EspNowLastScanMode = "Multi-channel";
            var configuredChannels = new List<string>();
            var normalized = response.Replace("\r\n", "\n", StringComparison.Ordinal);
            foreach (var lineRaw in normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var line = lineRaw.Trim();
                if (!line.StartsWith("scan_channel", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var separator = line.IndexOf(':');
                if (separator <= 0)
                {
                    continue;
                }

                var key = line[..separator];
                if (!key.StartsWith("scan_channel", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only keys of scan_channel followed by digits count; the 12 skips the length of
                // scan_channel.
                var suffix = key[12..];
                // An empty suffix passes All, so a bare scan_channel key is also counted; a key
                // such as scan_channels is not.
                if (!suffix.All(char.IsDigit))
                {
                    continue;
                }

                var value = line[(separator + 1)..].Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    configuredChannels.Add(value);
                }
            }

            // Channels are shown in reply order, not sorted.
            EspNowLastScanChannels = configuredChannels.Count == 0
                ? "-"
                : string.Join(", ", configuredChannels);
            return;
        }

        EspNowLastScanMode = "Single channel";
        EspNowLastScanChannels = "-";
    }

    private static int CalculateEspNowScanTimeout(int waitPerChannelMs, int channelCount)
    {
        // A channel count below one is raised to one, so the timeout never drops below the
        // one-channel value.
        var normalizedChannelCount = Math.Max(channelCount, 1);
        // Scan timeout grows per channel: each channel costs its wait plus 750 ms plus the settle
        // time, then fixed tail, host margin and reconnect margin are added once. Example with
        // 3000 ms wait and channels 1|6|11: (3000 + 750 + 40) * 3 = 11370, plus 1000 + 2500 + 6000
        // gives 20870 ms.
        return ((waitPerChannelMs + 750 + EspNowChannelSettleMs) * normalizedChannelCount)
               + EspNowScanSessionTailMs
               + EspNowScanHostMarginMs
               + EspNowMultiChannelStaReconnectMarginMs;
    }

    private static int GetEspNowCommandResponseTimeout(int commandWaitMs)
    {
        // Peer command timeout is the device-side wait plus 4000 ms plus the reconnect margin.
        // Example for apply with 8000 ms wait: 8000 + 4000 + 6000 = 18000 ms.
        return commandWaitMs + 4000 + EspNowMultiChannelStaReconnectMarginMs;
    }

    private static bool TryNormalizeChannelList(string value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // A set removes duplicates, so the channel count used by the timeout is the distinct
        // count.
        var channels = new HashSet<int>();
        // Pipe and semicolon both separate channels; any token that is not a whole number from 1
        // to 13 rejects the whole list.
        var tokens = value.Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var token in tokens)
        {
            // A comma is not a separator and does not parse as a number, so 1,6 rejects the whole
            // list.
            if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var channel))
            {
                return false;
            }

            if (channel is < 1 or > 13)
            {
                return false;
            }

            channels.Add(channel);
        }

        // Text of only separators, such as |||, leaves no tokens and is rejected here.
        if (channels.Count == 0)
        {
            return false;
        }

        // The result is sorted with duplicates removed, for example 11;6|6 becomes 6|11.
        normalized = string.Join("|", channels.OrderBy(item => item));
        return true;
    }

    private void InitializeScanChannelOptions()
    {
        for (var channel = 1; channel <= 13; channel++)
        {
            // Options start unchecked; the sync at the end checks the default channels.
            var option = new ProvisioningChannelOption(channel, false);
            // The handler is attached before the first sync, which relies on the guard flag to
            // keep the sync from writing the text back.
            option.PropertyChanged += OnScanChannelOptionChanged;
            EspNowScanChannelOptions.Add(option);
        }

        SyncSelectedChannelsFromText(EspNowScanChannels);
    }

    private void ApplyScanPreset(IEnumerable<int> channels)
    {
        // Duplicate and out-of-range values are dropped before the checkboxes are set.
        var selected = channels
            .Where(channel => channel is >= 1 and <= 13)
            .ToHashSet();

        // The guard stops each checkbox change from writing the text back while the preset is
        // being set; the text is synced once afterwards.
        isUpdatingScanChannels = true;
        try
        {
            foreach (var option in EspNowScanChannelOptions)
            {
                option.IsSelected = selected.Contains(option.ChannelNumber);
            }
        }
        finally
        {
            isUpdatingScanChannels = false;
        }

        // The text is rebuilt from the checkboxes, so it ends up sorted with pipe separators.
        SyncScanChannelsFromSelection();
        AddLog($"ESP-NOW scan preset selected: {EspNowSelectedChannelsDisplay}");
    }

    private void SyncSelectedChannelsFromText(string value)
    {
        // Starting from an empty set means channels missing from the text are unchecked.
        var selected = new HashSet<int>();
        // Invalid text clears every checkbox instead of keeping the old selection.
        if (TryNormalizeChannelList(value, out var normalized))
        {
            foreach (var token in normalized.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var channel))
                {
                    selected.Add(channel);
                }
            }
        }

        isUpdatingScanChannels = true;
        try
        {
            foreach (var option in EspNowScanChannelOptions)
            {
                option.IsSelected = selected.Contains(option.ChannelNumber);
            }
        }
        finally
        {
            isUpdatingScanChannels = false;
        }

        // The display and preset flags are raised here because the guard kept the option handler
        // from doing it.
        OnPropertyChanged(nameof(EspNowSelectedChannelsDisplay));
        OnPropertyChanged(nameof(IsCommonScanPresetSelected));
        OnPropertyChanged(nameof(IsWideScanPresetSelected));
        OnPropertyChanged(nameof(IsAllScanPresetSelected));
    }

    private void OnScanChannelOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes made while syncing are ignored to avoid a loop between the text and the
        // checkboxes.
        if (isUpdatingScanChannels
            || !string.Equals(e.PropertyName, nameof(ProvisioningChannelOption.IsSelected), StringComparison.Ordinal)
            || sender is not ProvisioningChannelOption option)
        {
            return;
        }

        // A user click rewrites the text from all checkboxes, so the text stays sorted and
        // normalized.
        SyncScanChannelsFromSelection();
        AddLog($"ESP-NOW scan channel {(option.IsSelected ? "enabled" : "disabled")}: CH {option.ChannelNumber}");
    }

    private void SyncScanChannelsFromSelection()
    {
        // With nothing checked the text becomes empty, which TryNormalizeChannelList rejects, so a
        // multi-channel scan then fails with the invalid list status.
        var normalized = string.Join(
            "|",
            EspNowScanChannelOptions
                .Where(option => option.IsSelected)
                .Select(option => option.ChannelNumber)
                .OrderBy(channel => channel));

        // Setting the text would sync the checkboxes back from it; the guard skips that since they
        // already match.
        isUpdatingScanChannels = true;
        try
        {
            EspNowScanChannels = normalized;
        }
        finally
        {
            isUpdatingScanChannels = false;
        }

        OnPropertyChanged(nameof(EspNowSelectedChannelsDisplay));
        OnPropertyChanged(nameof(IsCommonScanPresetSelected));
        OnPropertyChanged(nameof(IsWideScanPresetSelected));
        OnPropertyChanged(nameof(IsAllScanPresetSelected));
    }

    /// <summary>
    /// Presets match only on an exact set, so adding one channel to a preset clears its highlight.
    /// </summary>
    private bool IsSelectedChannelSet(params int[] expectedChannels)
    {
        var actual = EspNowScanChannelOptions
            .Where(option => option.IsSelected)
            .Select(option => option.ChannelNumber)
            .OrderBy(channel => channel)
            .ToArray();

        // The expected list is deduplicated and sorted the same way as the actual one, so argument
        // order does not matter.
        var expected = expectedChannels
            .Distinct()
            .OrderBy(channel => channel)
            .ToArray();

        return actual.SequenceEqual(expected);
    }

    /// <summary>
    /// The auto option is always listed first; a previous choice that vanished falls back to auto.
    /// </summary>
    private void RefreshPorts()
    {
        var previous = SelectedPort;
        // The port list is read before the UI update, so the log count below matches what was
        // shown.
        var ports = uartClient.GetAvailablePorts();

        RunOnUi(() =>
        {
            AvailablePorts.Clear();
            AvailablePorts.Add(AutoPortOption);
            foreach (var port in ports)
            {
                AvailablePorts.Add(port);
            }

            if (!string.IsNullOrWhiteSpace(previous) && AvailablePorts.Contains(previous))
            {
                // Setting the same value changes nothing; a different value runs the setter, which
                // clears the token, rows and device details.
                SelectedPort = previous;
            }
            else
            {
                // A vanished port falls back to auto, whose setter run logs Auto Scan.
                SelectedPort = AutoPortOption;
            }
        });

        // Checked again after the UI update because the setter only validates when the value
        // changed.
        ValidateSelectedPort(allowAuto: true);
        AddLog($"COM list refreshed ({ports.Count})");
    }

    private void ValidateSelectedPort(bool allowAuto)
    {
        // Auto and blank both normalize to empty here, so neither is checked against the port
        // list.
        var normalized = NormalizeSelectedPort(SelectedPort);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // An empty or auto choice is not an error when auto is allowed, since the port is
            // resolved at send time.
            PortError = allowAuto ? string.Empty : "Select a COM port";
            return;
        }

        var exists = uartClient.IsPortAvailable(normalized);
        // Only presence in the client's port list is checked; nothing is sent to the port.
        PortError = exists ? string.Empty : "Port unavailable";
    }

    private async Task<string> ResolveSelectedPortAsync(CancellationToken cancellationToken = default)
    {
        // A fixed port that is not listed fails at once without probing other ports.
        var normalized = NormalizeSelectedPort(SelectedPort);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            if (!uartClient.IsPortAvailable(normalized))
            {
                throw new InvalidOperationException(DeviceNotDetectedMessage);
            }

            return normalized;
        }

        // Auto scan tries the highest COM number first; names that are not COM plus a number sort
        // last through int.MinValue, then by name descending.
        var candidates = uartClient.GetAvailablePorts()
            .OrderByDescending(GetComPortNumber)
            .ThenByDescending(candidate => candidate, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var candidate in candidates)
        {
            // Cancellation is checked before each candidate, so a stop cannot start another probe.
            cancellationToken.ThrowIfCancellationRequested();
            AddLog($"Auto scan probing {candidate} (INFO?)...");
            AddLog($"> [{candidate}] XKUC+INFO?");

            try
            {
                // The probe sends the bare INFO? text with a short timeout, though the log line
                // shows the prefixed form; any non-empty reply counts as the device.
                var response = await uartClient.SendCommandAsync(
                    candidate,
                    "INFO?",
                    AutoDetectProbeTimeoutMs,
                    cancellationToken);

                // An empty reply is not a match, so the loop moves on to the next port.
                if (!string.IsNullOrWhiteSpace(response))
                {
                    AddLog($"[{candidate}] {response}");
                    AddLog($"Auto scan found device on {candidate}", ProvisioningLogLevel.Success);
                    return candidate;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so a stop is not taken as a failed port.
                throw;
            }
            catch
            {
                // Continue scanning other ports until one responds.
            }
        }

        // When no port answers, the same message as for a vanished fixed port is raised.
        throw new InvalidOperationException(DeviceNotDetectedMessage);
    }

    private static bool IsAutoPortSelection(string? port)
    {
        // Comparison trims and ignores case, so typed variants of the auto text also count as
        // auto.
        return string.Equals(port?.Trim(), AutoPortOption, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeSelectedPort(string? port)
    {
        // Example: " COM5 " gives COM5, and the auto text gives an empty string.
        return IsAutoPortSelection(port) ? string.Empty : port?.Trim() ?? string.Empty;
    }

    private static int GetComPortNumber(string port)
    {
        if (string.IsNullOrWhiteSpace(port) || !port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
        {
            return int.MinValue;
        }

        // Example: COM12 gives 12; a name such as COMX gives int.MinValue and sorts last.
        return int.TryParse(port[3..], out var value)
            ? value
            : int.MinValue;
    }

    private void SetStatus(string message, ProvisioningLogLevel level = ProvisioningLogLevel.Info)
    {
        // The status text and brush change together on the UI thread; the hub log is written from
        // the calling thread.
        RunOnUi(() =>
        {
            StatusMessage = message;
            StatusBrush = GetBrush(level);
        });

        WriteHubLog(level, message);
    }

    private void AddLog(string message, ProvisioningLogLevel level = ProvisioningLogLevel.Info)
    {
        // Blank messages are not logged to the page or to the hub log.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var normalized = message
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        RunOnUi(() =>
        {
            foreach (var line in normalized)
            {
                Logs.Add(new ProvisioningLogItem(DateTimeOffset.Now, level, line, GetBrush(level)));
            }

            // Logs keep only the newest 300 lines; a multi-line message counts one line each.
            while (Logs.Count > MaxLogEntries)
            {
                Logs.RemoveAt(0);
            }

            // The text view is rebuilt from all kept lines on every call, so it always matches the
            // trimmed collection.
            LogsText = string.Join(Environment.NewLine, Logs.Select(log => log.DisplayLine));
        });

        // The hub log gets the whole message once, while the page splits it into lines.
        WriteHubLog(level, message);
    }

    private void WriteHubLog(ProvisioningLogLevel level, string message)
    {
        if (logService is null)
        {
            return;
        }

        var text = $"[Provisioning] {message}";
        // Success has no separate hub level and is written as info, like info itself.
        switch (level)
        {
            case ProvisioningLogLevel.Warning:
                logService.Warning(text);
                break;
            case ProvisioningLogLevel.Error:
                logService.Error(text);
                break;
            default:
                logService.Info(text);
                break;
        }
    }

    private void RaiseCommandStates()
    {
        // The three preset commands are not listed here because they have no CanExecute condition.
        refreshPortsCommand.RaiseCanExecuteChanged();
        wifiApplyCommand.RaiseCanExecuteChanged();
        wifiReadCommand.RaiseCanExecuteChanged();
        wifiResetCommand.RaiseCanExecuteChanged();
        espNowScanCommand.RaiseCanExecuteChanged();
        espNowApplyCommand.RaiseCanExecuteChanged();
        espNowStatusCommand.RaiseCanExecuteChanged();
        espNowRebootCommand.RaiseCanExecuteChanged();
        espNowResetWifiCommand.RaiseCanExecuteChanged();
        selectAllTargetsCommand.RaiseCanExecuteChanged();
        clearTargetSelectionCommand.RaiseCanExecuteChanged();
        broadcastStartCommand.RaiseCanExecuteChanged();
        broadcastStopCommand.RaiseCanExecuteChanged();
        clearBroadcastTargetsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Runs in place on the UI thread or when there is no dispatcher; otherwise blocks until the UI
    /// thread has run it.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Invoke waits for the UI thread, so callers on a worker thread continue only after the
        // change is applied.
        dispatcher.Invoke(action);
    }

    private static Brush GetBrush(ProvisioningLogLevel level)
    {
        // Any level without its own brush, such as info, uses the info brush.
        return level switch
        {
            ProvisioningLogLevel.Warning => WarningBrush,
            ProvisioningLogLevel.Error => ErrorBrush,
            ProvisioningLogLevel.Success => SuccessBrush,
            _ => InfoBrush
        };
    }

    private static Brush CreateBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes can be shared across threads, which the static brushes need.
        brush.Freeze();
        return brush;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Raised on the calling thread, without a switch to the UI thread.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false and raises nothing when the value is the same, which the setters use to skip
    /// follow-up work.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// Builders hold parsed text per device index; an empty value means the field was not in the
    /// reply.
    /// </summary>
    private sealed class ProvisioningScanTargetBuilder
    {
        public string Mac { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public string Rssi { get; set; } = string.Empty;
        public string Channel { get; set; } = string.Empty;
        public string WifiConfigured { get; set; } = string.Empty;
    }

    private sealed class ProvisioningStatusTargetBuilder
    {
        public string Mac { get; set; } = string.Empty;
        public string WifiConnected { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }

    /// <summary>
    /// Values are already normalized to a dash when missing, so merges can copy them as they are.
    /// </summary>
    private sealed record ProvisioningStatusTargetData(
        string WifiConnected,
        string IpAddress,
        string Status);

    private sealed class BroadcastApplyResultBuilder
    {
        public string Mac { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 0 when no result line was parsed, so such an entry never counts as success.
        /// </summary>
        public int ResultCode { get; set; }
        public string StatusText { get; set; } = string.Empty;
    }

    /// <summary>
    /// Used by apply, reboot and reset results alike: the numeric code plus the status text,
    /// UNKNOWN when missing.
    /// </summary>
    private sealed record BroadcastApplyResultData(int ResultCode, string StatusText);

    /// <summary>
    /// Picks the reboot or reset regex family in MergePeerCommandResults, and whether a success
    /// also clears the row's Wi-Fi fields.
    /// </summary>
    private enum PeerCommandResultType
    {
        Reboot,
        ResetWifi
    }
}
