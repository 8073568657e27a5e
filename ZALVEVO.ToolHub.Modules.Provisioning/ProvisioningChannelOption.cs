/*
 * Selectable channel entry for a bound list; only IsSelected can change after construction, and it
 * notifies bindings just when the value actually flips.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZALVEVO.ToolHub.Modules.Provisioning;

internal sealed class ProvisioningChannelOption : INotifyPropertyChanged
{
    private bool isSelected;

    public ProvisioningChannelOption(int channelNumber, bool isSelected)
    {
        ChannelNumber = channelNumber;
        this.isSelected = isSelected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int ChannelNumber { get; }

    /// <summary>
    /// Channel 6 displays as "CH 6".
    /// </summary>
    public string Label => $"CH {ChannelNumber}";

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
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the IsSelected setter raises a
    /// change for "IsSelected" without passing it explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
