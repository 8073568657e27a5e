/*
 * Update prompt window that reports the user's choice as a task and then shows progress while the
 * update is prepared. A caller awaits WaitForDecisionAsync: Later or closing the window completes
 * it with false, and Update now completes it with true but leaves the window open. The caller can
 * then call BeginInstall to swap the buttons for a busy message, refresh that message with
 * UpdateBusyMessage or ShowRestarting, and finish with CloseAfterBusy. Bindings follow these
 * changes through INotifyPropertyChanged.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows;

namespace ZALVEVO.ToolHub.App.Views;

public partial class UpdatePromptDialog : Window, INotifyPropertyChanged
{
    private readonly string busyMessage;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting the decision does not run inline inside
    /// the click handler that completes it.
    /// </summary>
    private readonly TaskCompletionSource<bool> decisionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool isBusy;
    private string message;

    public UpdatePromptDialog(string version)
        : this(
            version,
            "Update Available",
            $"Version {version} is available.\nUpdate now to download and restart automatically, or choose Not now to continue this session.",
            $"Preparing update {version}. This may take a moment depending on network speed.\nPlease wait while setup gets ready.")
    {
    }

    public UpdatePromptDialog(string version, string dialogTitle, string message, string busyMessage)
    {
        this.VersionText = version;
        this.DialogTitle = dialogTitle;
        // The message is assigned to the field before DataContext is set, so no change
        // notification is needed.
        this.message = message;
        this.busyMessage = busyMessage;
        this.InitializeComponent();
        this.DataContext = this;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string VersionText { get; }
    public string DialogTitle { get; }
    public string Message
    {
        get => this.message;
        private set => this.SetProperty(ref this.message, value);
    }

    public bool IsBusy
    {
        get => this.isBusy;
        private set
        {
            // SetProperty returns false when the value is unchanged, which also skips the two
            // dependent visibility notifications.
            if (!this.SetProperty(ref this.isBusy, value))
            {
                return;
            }

            this.OnPropertyChanged(nameof(this.DecisionVisibility));
            this.OnPropertyChanged(nameof(this.BusyVisibility));
        }
    }

    public Visibility DecisionVisibility => this.IsBusy ? Visibility.Collapsed : Visibility.Visible;
    public Visibility BusyVisibility => this.IsBusy ? Visibility.Visible : Visibility.Collapsed;
    public bool ShouldInstallUpdate { get; private set; }

    public Task<bool> WaitForDecisionAsync()
    {
        return this.decisionSource.Task;
    }

    public void BeginInstall()
    {
        this.IsBusy = true;
        this.Message = this.busyMessage;
    }

    public void UpdateBusyMessage(string value)
    {
        // Updates are ignored unless BeginInstall has put the dialog in its busy state.
        if (!this.IsBusy)
        {
            return;
        }

        this.Message = value;
    }

    public void CloseAfterBusy()
    {
        // IsBusy must be cleared first, otherwise OnClosing would cancel this close.
        this.IsBusy = false;
        this.Close();
    }

    public void ShowRestarting()
    {
        this.Message = "Download complete. Restarting now to apply the update...";
    }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        this.ShouldInstallUpdate = false;
        this.decisionSource.TrySetResult(false);
        this.Close();
    }

    private void OnUpdateNowClick(object sender, RoutedEventArgs e)
    {
        this.ShouldInstallUpdate = true;
        // The window does not close here, so it stays up to show install progress.
        this.decisionSource.TrySetResult(true);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (this.IsBusy)
        {
            // While an install is being prepared, every close is blocked, including the title-bar
            // button.
            e.Cancel = true;
            return;
        }

        // TrySetResult leaves an earlier true result in place, so a close after Update now still
        // reports install.
        this.decisionSource.TrySetResult(false);
        base.OnClosing(e);
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        this.OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
