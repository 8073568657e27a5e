/*
 * Start screen code-behind: when the home tool search box gets focus, it asks the StartViewModel
 * to activate the search, but only if that view model is the DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using ZALVEVO.ToolHub.App.ViewModels;

namespace ZALVEVO.ToolHub.App.Views;

public partial class StartView : UserControl
{
    public StartView()
    {
        this.InitializeComponent();
    }

    private void OnHomeToolSearchFocus(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is StartViewModel viewModel)
        {
            viewModel.ActivateHomeToolSearch();
        }
    }
}
