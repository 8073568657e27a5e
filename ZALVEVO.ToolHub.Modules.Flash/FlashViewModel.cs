/*
 * Combines two flash tab view models, built in the constructor from the same services, and
 * republishes their property changes as its own tab-lock and mini-log properties. Auto and Bulk
 * each report whether an operation is in progress and each hold a mini-log text. While either is
 * busy, tab switching and module navigation are both refused. Navigating away disposes this
 * object, which unsubscribes from both children and disposes them once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Modules;

namespace ZALVEVO.ToolHub.Modules.Flash;

internal sealed class FlashViewModel : IDisposable, IModuleNavigationGuard, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private bool isDisposed;
    private int selectedTabIndex;

    public FlashViewModel(
        FlashEspToolService espToolService,
        FlashOtaClient otaClient,
        PmSoftwareVersionClient pmSoftwareVersionClient,
        ILogService? logService,
        IUserPromptService? userPromptService)
    {
        Auto = new FlashAutoViewModel(
            espToolService,
            otaClient,
            pmSoftwareVersionClient,
            logService,
            userPromptService);
        Bulk = new FlashBulkViewModel(
            espToolService,
            otaClient,
            pmSoftwareVersionClient,
            logService);
        // Both children share one handler, which tells them apart by sender reference when it
        // routes mini-log changes.
        Auto.PropertyChanged += OnChildPropertyChanged;
        Bulk.PropertyChanged += OnChildPropertyChanged;
    }

    public FlashAutoViewModel Auto { get; }

    public FlashBulkViewModel Bulk { get; }

    public int SelectedTabIndex
    {
        get => selectedTabIndex;
        set
        {
            // While either tab is busy a request to change tab is dropped without a notification;
            // assigning the current index still passes through, and SetProperty then reports no
            // change.
            if (!IsTabSelectionEnabled && selectedTabIndex != value)
            {
                return;
            }

            if (!SetProperty(ref selectedTabIndex, value))
            {
                return;
            }

            // The shown log depends on the index, so bindings must re-read it after every switch.
            OnPropertyChanged(nameof(CurrentMiniLogText));
        }
    }

    public bool IsTabSelectionEnabled => !Auto.IsOperationInProgress && !Bulk.IsOperationInProgress;

    /// <summary>
    /// Index 0 shows the Auto log and any other value, such as 1 or -1, shows the Bulk log.
    /// </summary>
    public string CurrentMiniLogText => SelectedTabIndex == 0
        ? Auto.MiniLogText
        : Bulk.MiniLogText;

    public bool CanNavigateAway(out string reason)
    {
        if (Auto.IsOperationInProgress || Bulk.IsOperationInProgress)
        {
            reason = "Flash task is running. Stop or wait before switching module.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    public void OnNavigatingFrom()
    {
        // Disposal is tied to leaving the module, so this instance can't be used again after
        // navigation.
        Dispose();
    }

    public void Dispose()
    {
        // A second call returns at once, so the children are unsubscribed and disposed only once.
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;
        Auto.PropertyChanged -= OnChildPropertyChanged;
        Bulk.PropertyChanged -= OnChildPropertyChanged;
        Auto.Dispose();
        Bulk.Dispose();
    }

    private void OnChildPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A busy-state change in either child only changes whether tabs can be switched.
        if (string.Equals(e.PropertyName, nameof(FlashTabViewModel.IsOperationInProgress), StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(IsTabSelectionEnabled));
            return;
        }

        if (!string.Equals(e.PropertyName, nameof(FlashTabViewModel.MiniLogText), StringComparison.Ordinal))
        {
            return;
        }

        // Only the visible tab's log changes are forwarded; with index 0, a Bulk log change raises
        // nothing.
        if ((SelectedTabIndex == 0 && ReferenceEquals(sender, Auto))
            || (SelectedTabIndex != 0 && ReferenceEquals(sender, Bulk)))
        {
            OnPropertyChanged(nameof(CurrentMiniLogText));
        }
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returning false lets callers skip dependent notifications when the value is unchanged.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
