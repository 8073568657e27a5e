/*
 * Code-behind for the provisioning view that forwards UI events to the view model's commands and
 * adds header sorting and wheel scrolling to the discovered-targets list. Sorting works on the
 * collection's default view. The last clicked header and its direction are kept, so a second click
 * on the same header reverses the order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;

namespace ZALVEVO.ToolHub.Modules.Provisioning;

public partial class ProvisioningView : UserControl
{
    /// <summary>
    /// Maps header text to the row property to sort by; a header whose text is not a key here is
    /// not sortable.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SortPropertyMap = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Use"] = nameof(ProvisioningScanTargetItem.IsSelected),
        ["MAC"] = nameof(ProvisioningScanTargetItem.Mac),
        ["Serial"] = nameof(ProvisioningScanTargetItem.Serial),
        ["Result"] = nameof(ProvisioningScanTargetItem.Status),
        ["RSSI"] = nameof(ProvisioningScanTargetItem.Rssi),
        ["CH"] = nameof(ProvisioningScanTargetItem.Channel),
        ["Configured"] = nameof(ProvisioningScanTargetItem.WifiConfigured),
        ["IP"] = nameof(ProvisioningScanTargetItem.IpAddress),
        ["Connected"] = nameof(ProvisioningScanTargetItem.WifiConnected)
    };

    private GridViewColumnHeader? lastSortHeader;
    private ListSortDirection lastSortDirection;

    public ProvisioningView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Refreshes the port list each time the drop-down opens, unless the refresh command is
    /// currently disabled.
    /// </summary>
    private void OnPortDropDownOpened(object? sender, EventArgs e)
    {
        if (DataContext is not ProvisioningViewModel viewModel)
        {
            return;
        }

        if (viewModel.RefreshPortsCommand.CanExecute(null))
        {
            viewModel.RefreshPortsCommand.Execute(null);
        }
    }

    private void OnWifiPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not ProvisioningViewModel viewModel)
        {
            return;
        }

        // Enter applies the Wi-Fi settings; the key is marked handled only when the command
        // actually ran.
        if (viewModel.WifiApplyCommand.CanExecute(null))
        {
            viewModel.WifiApplyCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnDiscoveredTargetHeaderClick(object sender, RoutedEventArgs e)
    {
        if (sender is not GridViewColumnHeader header ||
            header.Role == GridViewColumnHeaderRole.Padding ||
            header.Column is null ||
            header.Content is not string headerText ||
            !SortPropertyMap.TryGetValue(headerText, out var propertyName))
        {
            return;
        }

        if (DataContext is not ProvisioningViewModel viewModel)
        {
            return;
        }

        // The default view is shared by every binding to this collection, so the sort applies to
        // all of them.
        var view = CollectionViewSource.GetDefaultView(viewModel.DiscoveredTargets);
        if (view is null)
        {
            return;
        }

        // Only a repeat click on a column that is sorted ascending flips it to descending; any
        // other click, including one on a new column, starts ascending.
        var direction = ReferenceEquals(header, lastSortHeader) && lastSortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(new SortDescription(propertyName, direction));
        view.Refresh();

        lastSortHeader = header;
        lastSortDirection = direction;
    }

    private void OnDiscoveredTargetsPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not DependencyObject source)
        {
            return;
        }

        // The search starts above the sender, so it finds an ancestor ScrollViewer rather than one
        // inside the list. Each wheel event scrolls one line, whatever the size of the delta.
        var scrollViewer = FindVisualParent<ScrollViewer>(source);
        if (scrollViewer is null)
        {
            return;
        }

        if (e.Delta < 0)
        {
            scrollViewer.LineDown();
        }
        else if (e.Delta > 0)
        {
            scrollViewer.LineUp();
        }

        // The event is marked handled even for a zero delta, so the list never processes the wheel
        // itself.
        e.Handled = true;
    }

    /// <summary>
    /// Returns null when the root is reached without a match; the child itself is never tested.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child)
        where T : DependencyObject
    {
        var current = VisualTreeHelper.GetParent(child);
        while (current is not null and not T)
        {
            current = VisualTreeHelper.GetParent(current);
        }

        return current as T;
    }
}
