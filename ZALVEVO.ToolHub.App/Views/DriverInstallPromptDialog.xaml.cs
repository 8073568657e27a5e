/*
 * Modal prompt that asks whether to install a driver now or later. ShouldInstallDriver stays false
 * unless Install now is clicked, so closing the window any other way counts as Later.
 */
using System.Windows;

namespace ZALVEVO.ToolHub.App.Views;

public partial class DriverInstallPromptDialog : Window
{
    public string Message { get; }
    public bool ShouldInstallDriver { get; private set; }

    public DriverInstallPromptDialog(string message)
    {
        this.InitializeComponent();
        this.Message = message;
        this.DataContext = this;
    }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        this.ShouldInstallDriver = false;
        this.DialogResult = false;
        this.Close();
    }

    private void OnInstallNowClick(object sender, RoutedEventArgs e)
    {
        this.ShouldInstallDriver = true;
        this.DialogResult = true;
        this.Close();
    }
}
