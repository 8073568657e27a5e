using System.Windows.Controls;

namespace ZALVEVO.ToolHub.Modules.Flash;

public partial class FlashView : UserControl
{
    public FlashView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The newest line is at the bottom, so the log follows it.
    /// </summary>
    private void OnMiniLogTextChanged(object sender, TextChangedEventArgs e)
    {
        MiniLogTextBox.ScrollToEnd();
    }
}
