/*
 * Shell window that binds to MainWindowViewModel and logs user interactions through it.
 * Window-level handlers catch routed button clicks and selection changes from any descendant
 * control, including events another control already marked handled. Each handler turns the source
 * into a short element description and a value text and passes them to LogUiInteraction. Logging
 * stays off until Loaded fires, so selections made while the window builds its content are not
 * recorded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZALVEVO.ToolHub.App.ViewModels;

namespace ZALVEVO.ToolHub.App;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel viewModel;
    private bool interactionLoggingReady;

    public MainWindow(MainWindowViewModel viewModel)
    {
        this.InitializeComponent();
        this.viewModel = viewModel;
        this.DataContext = viewModel;

        this.Loaded += this.OnLoaded;
        // The trailing true subscribes even to events already marked handled; without it, clicks
        // consumed by a control would go unlogged.
        this.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(this.OnAnyButtonClick), true);
        this.AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new SelectionChangedEventHandler(this.OnAnySelectionChanged), true);
        // Both SelectionChanged handlers fire for every selection: the first logs combo boxes and
        // the sidebar list, and this one logs only tab controls.
        this.AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new SelectionChangedEventHandler(this.OnAnyTabSelectionChanged), true);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The flag is set before OnShellLoaded runs, so selection changes caused by that call are
        // already logged.
        this.interactionLoggingReady = true;
        this.viewModel.OnShellLoaded();
    }

    private void OnAnyButtonClick(object sender, RoutedEventArgs e)
    {
        if (!this.interactionLoggingReady)
        {
            return;
        }

        // OriginalSource is often an inner element, such as the text inside a button, so the
        // visual tree is walked upward to reach the button itself.
        var button = FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject);
        if (button is null)
        {
            return;
        }

        var elementName = DescribeElement(button);
        var valueText = GetContentText(button);
        this.viewModel.LogUiInteraction("button_click", elementName, valueText);
    }

    private void OnAnySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!this.interactionLoggingReady)
        {
            return;
        }

        if (e.OriginalSource is ComboBox comboBox)
        {
            var valueText = comboBox.SelectedItem?.ToString() ?? comboBox.Text;
            this.viewModel.LogUiInteraction("dropdown_select", DescribeElement(comboBox), valueText);
            return;
        }

        // Only the list whose ItemsSource is the sidebar collection is logged; other list boxes
        // are ignored.
        if (e.OriginalSource is ListBox listBox && listBox.ItemsSource == this.viewModel.SidebarItems)
        {
            var selectedText = listBox.SelectedItem is SidebarToolItemViewModel toolItem
                ? toolItem.DisplayName
                : listBox.SelectedItem?.ToString() ?? string.Empty;

            this.viewModel.LogUiInteraction("module_select", "ModulesList", selectedText);
        }
    }

    private void OnAnyTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!this.interactionLoggingReady)
        {
            return;
        }

        if (e.OriginalSource is not TabControl tabControl)
        {
            return;
        }

        if (tabControl.SelectedItem is not TabItem selectedTab)
        {
            return;
        }

        // A header that is not a string logs its ToString result, and a missing header logs
        // "(null)".
        var selectedHeader = selectedTab.Header?.ToString() ?? "(null)";
        this.viewModel.LogUiInteraction("tab_select", DescribeElement(tabControl), selectedHeader);
    }

    private static string DescribeElement(FrameworkElement element)
    {
        if (!string.IsNullOrWhiteSpace(element.Name))
        {
            // For example, a Button named SaveButton gives "Button#SaveButton", while an unnamed
            // one gives just "Button".
            return $"{element.GetType().Name}#{element.Name}";
        }

        return element.GetType().Name;
    }

    private static T? FindAncestor<T>(DependencyObject? element)
        where T : DependencyObject
    {
        // Returns the element itself when it is already a T, and null if the root is reached
        // without a match.
        while (element is not null && element is not T)
        {
            element = VisualTreeHelper.GetParent(element);
        }

        return element as T;
    }

    private static string GetContentText(System.Windows.Controls.Primitives.ButtonBase button)
    {
        if (button is ContentControl content && content.Content is not null)
        {
            // Content that is not text, such as an image, logs whatever its ToString returns.
            return content.Content.ToString() ?? string.Empty;
        }

        return string.Empty;
    }
}
