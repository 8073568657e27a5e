/*
 * Holds one requested target's display state as bindable properties. Each setter passes its value
 * to SetProperty, which stores it and raises PropertyChanged under the calling property's name, so
 * a bound view refreshes field by field.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZALVEVO.ToolHub.Modules.Provisioning;

/// <summary>
/// Tracks one requested target; the string fields start as "-" or "Pending" until a match is
/// recorded.
/// </summary>
internal sealed class ProvisioningBroadcastTargetItem : INotifyPropertyChanged
{
    /// <summary>
    /// Not initialized here, so Attempts starts at 0 and IsCompleted at false.
    /// </summary>
    private int attempts;
    private bool isCompleted;
    private string matchedSerial = "-";
    private string matchedMac = "-";
    private string state = "Pending";
    private string lastResult = "-";
    private string lastSeen = "-";

    public ProvisioningBroadcastTargetItem(string requestedId, string requestedType)
    {
        RequestedId = requestedId;
        RequestedType = requestedType;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Get-only and set once in the constructor, so these two never raise PropertyChanged.
    /// </summary>
    public string RequestedId { get; }

    public string RequestedType { get; }

    public string MatchedSerial
    {
        get => matchedSerial;
        set => SetProperty(ref matchedSerial, value);
    }

    public string MatchedMac
    {
        get => matchedMac;
        set => SetProperty(ref matchedMac, value);
    }

    public string State
    {
        get => state;
        set => SetProperty(ref state, value);
    }

    public string LastResult
    {
        get => lastResult;
        set => SetProperty(ref lastResult, value);
    }

    public string LastSeen
    {
        get => lastSeen;
        set => SetProperty(ref lastSeen, value);
    }

    public int Attempts
    {
        get => attempts;
        set => SetProperty(ref attempts, value);
    }

    public bool IsCompleted
    {
        get => isCompleted;
        set => SetProperty(ref isCompleted, value);
    }

    /// <summary>
    /// Raises PropertyChanged only when the value actually changes, so setting the same value again
    /// causes no refresh.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // For strings this is ordinal value equality, so assigning "-" to a field that already
        // holds "-" returns here without notifying.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // CallerMemberName fills propertyName from the calling setter, for example "State" when
        // called from State's setter.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
