/*
 * Code-behind that only loads the tool library view's XAML markup.
 */
using System.Windows.Controls;

namespace ZALVEVO.ToolHub.App.Views;

public partial class ToolLibraryView : UserControl
{
    public ToolLibraryView()
    {
        this.InitializeComponent();
    }
}
