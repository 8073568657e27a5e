/*
 * Row model for one discovered device in the scan list. MAC, serial, RSSI and channel are fixed at
 * construction, while the configured and connected flags, IP, status and selection are mutable and
 * each raise PropertyChanged, so the row updates in place. All values are held as strings, so
 * sorting in the view compares them as text rather than as numbers.
 */
using System.ComponentModel;

namespace ZALVEVO.ToolHub.Modules.Provisioning;

internal sealed class ProvisioningScanTargetItem : INotifyPropertyChanged
{
    private bool isSelected;
    private string wifiConfigured;
    private string wifiConnected;
    private string ipAddress;
    private string status;

    public ProvisioningScanTargetItem(
        string mac,
        string serial,
        string rssi,
        string channel,
        string wifiConfigured,
        string wifiConnected,
        string ipAddress,
        string status,
        bool isSelected)
    {
        Mac = mac;
        Serial = serial;
        Rssi = rssi;
        Channel = channel;
        this.wifiConfigured = wifiConfigured;
        this.wifiConnected = wifiConnected;
        this.ipAddress = ipAddress;
        this.status = status;
        this.isSelected = isSelected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Read-only after construction, so these values never change on a bound row.
    /// </summary>
    public string Mac { get; }

    public string Serial { get; }

    public string Rssi { get; }

    public string Channel { get; }

    /// <summary>
    /// Each setter below compares with == (ordinal for strings) and returns early on equal values,
    /// so reassigning the same text raises no event, while a change in letter case does.
    /// </summary>
    public string WifiConfigured
    {
        get => wifiConfigured;
        set
        {
            if (wifiConfigured == value)
            {
                return;
            }

            wifiConfigured = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WifiConfigured)));
        }
    }

    public string WifiConnected
    {
        get => wifiConnected;
        set
        {
            if (wifiConnected == value)
            {
                return;
            }

            wifiConnected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WifiConnected)));
        }
    }

    public string IpAddress
    {
        get => ipAddress;
        set
        {
            if (ipAddress == value)
            {
                return;
            }

            ipAddress = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IpAddress)));
        }
    }

    public string Status
    {
        get => status;
        set
        {
            if (status == value)
            {
                return;
            }

            status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
    }

    /// <summary>
    /// Backs the sortable "Use" column in the view; assigning true when it is already true raises
    /// nothing.
    /// </summary>
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
