/*
 * Backs the start page. It shows the host's home cards and, when the tool search is first
 * activated, loads the hub-compatible catalog into ToolLibraryItemViewModel entries filtered by
 * the search text. Install, remove and open on those entries follow the same path as the Tool
 * Library page: an access code check for a first install, then the install service, then a reload
 * of the host's installed modules. SidebarToolItemViewModel describes one sidebar entry, which is
 * either a module or the library action.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ZALVEVO.ToolHub.Core.Ui;
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Tools;

namespace ZALVEVO.ToolHub.App.ViewModels;

public sealed class StartViewModel : INotifyPropertyChanged
{
    private readonly MainWindowViewModel host;
    private readonly IToolCatalogService catalogService;
    private readonly IToolInstallService installService;
    private readonly IAppVersionProvider appVersionProvider;
    private readonly ILogService logService;
    private bool isHomeToolSearchActive;
    private string homeToolSearchText = string.Empty;
    private string homeToolSearchStatusText = "Search optional tools";

    public StartViewModel(
        MainWindowViewModel host,
        IToolCatalogService catalogService,
        IToolInstallService installService,
        IAppVersionProvider appVersionProvider,
        ILogService logService)
    {
        this.host = host;
        this.catalogService = catalogService;
        this.installService = installService;
        this.appVersionProvider = appVersionProvider;
        this.logService = logService;
        // This is the host's own collection, not a copy, so rebuilds after installs show here at
        // once.
        HomeCards = host.HomeCards;
        OpenToolLibraryCommand = host.OpenToolLibraryCommand;
        HomeToolItems = new ObservableCollection<ToolLibraryItemViewModel>();
        HomeToolItemsView = CollectionViewSource.GetDefaultView(HomeToolItems);
        // The filter is attached before any items exist; RefreshHomeToolSearchAsync fills the list
        // later.
        HomeToolItemsView.Filter = FilterHomeTool;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<HomeToolCardViewModel> HomeCards { get; }

    public ObservableCollection<ToolLibraryItemViewModel> HomeToolItems { get; }

    public ICollectionView HomeToolItemsView { get; }

    public ICommand OpenToolLibraryCommand { get; }

    public string HomeToolSearchText
    {
        get => homeToolSearchText;
        set
        {
            if (!SetProperty(ref homeToolSearchText, value ?? string.Empty)) return;
            HomeToolItemsView.Refresh();
        }
    }

    public string HomeToolSearchStatusText
    {
        get => homeToolSearchStatusText;
        private set => SetProperty(ref homeToolSearchStatusText, value);
    }

    public Visibility HomeToolSearchResultsVisibility => isHomeToolSearchActive ? Visibility.Visible : Visibility.Collapsed;

    public void ActivateHomeToolSearch()
    {
        // Loads the catalog only on the first activation. The flag is never reset, but the host
        // creates a new StartViewModel each time the start page opens, so coming back loads it
        // again.
        if (isHomeToolSearchActive) return;
        isHomeToolSearchActive = true;
        OnPropertyChanged(nameof(HomeToolSearchResultsVisibility));
        // Not awaited; failures are caught inside and shown in the search status text.
        _ = RefreshHomeToolSearchAsync();
    }

    private async Task RefreshHomeToolSearchAsync()
    {
        try
        {
            HomeToolSearchStatusText = "Loading tools...";
            var catalog = await catalogService.GetToolsAsync().ConfigureAwait(true);
            // A duplicate id, ignoring case, makes ToDictionary throw, and that is reported as a
            // load failure.
            var installedById = (await installService.GetInstalledToolsAsync().ConfigureAwait(true))
                .ToDictionary(tool => tool.Id, StringComparer.OrdinalIgnoreCase);

            // Cleared only after both reads succeed, so a failed load keeps the earlier results.
            HomeToolItems.Clear();
            foreach (var tool in catalog
                         .Where(IsCompatibleWithCurrentHub)
                         .OrderBy(tool => tool.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                // Built-ins get a synthetic installed record and are created with canRemove false.
                var isBuiltIn = host.IsBuiltInModuleId(tool.Id);
                var installed = ResolveInstalledTool(tool, installedById, isBuiltIn);
                HomeToolItems.Add(new ToolLibraryItemViewModel(
                    tool,
                    installed,
                    InstallAsync,
                    RemoveAsync,
                    OpenAsync,
                    !isBuiltIn));
            }

            HomeToolSearchStatusText = HomeToolItems.Count == 0 ? "No tools available" : $"{HomeToolItems.Count} tools available";
            // Re-applies the filter to the rebuilt list so any text typed while loading takes
            // effect.
            HomeToolItemsView.Refresh();
        }
        catch (Exception ex)
        {
            HomeToolSearchStatusText = "Load failed: " + ex.Message;
            logService.Warning("Home tool search failed: " + ex.Message);
        }
    }

    private async Task InstallAsync(ToolLibraryItemViewModel item)
    {
        // The access code is asked only when the tool is not installed yet.
        if (!item.IsInstalled && !host.EnsureToolInstallAccess(item.CatalogItem))
        {
            item.StatusText = "Access code required.";
            return;
        }

        try
        {
            item.IsBusy = true;
            item.Progress = 0;
            item.StatusText = "Installing...";
            var progress = new Progress<int>(value =>
            {
                item.Progress = value;
                item.StatusText = $"Installing... {value}%";
            });
            var installed = await installService.InstallAsync(item.CatalogItem, progress).ConfigureAwait(true);
            // Setting the record resets the status and the commands; the lines below then set the
            // final progress and text.
            item.InstalledTool = installed;
            item.Progress = 100;
            item.StatusText = "Installed " + installed.Version;
            // Reloads the host's modules, so the shared home cards and the sidebar include the new
            // tool.
            await host.RefreshInstalledToolModulesAsync().ConfigureAwait(true);
            logService.Info($"Tool installed from home search: {installed.DisplayName} ({installed.Version})");
        }
        catch (Exception ex)
        {
            item.StatusText = "Install failed: " + ex.Message;
            logService.Warning("Home tool install failed: " + item.Id + ". " + ex.Message);
        }
        finally
        {
            // Runs after both success and failure, so the item becomes usable again.
            item.IsBusy = false;
        }
    }

    private async Task RemoveAsync(ToolLibraryItemViewModel item)
    {
        try
        {
            item.IsBusy = true;
            item.StatusText = "Removing...";
            await installService.RemoveAsync(item.Id).ConfigureAwait(true);
            item.InstalledTool = null;
            item.Progress = 0;
            item.StatusText = "Available " + item.AvailableVersion;
            // Reloads the host's modules so the removed tool leaves the sidebar and the home
            // cards.
            await host.RefreshInstalledToolModulesAsync().ConfigureAwait(true);
            logService.Info("Tool removed from home search: " + item.DisplayName);
        }
        catch (Exception ex)
        {
            item.StatusText = "Remove failed: " + ex.Message;
            logService.Warning("Home tool remove failed: " + item.Id + ". " + ex.Message);
        }
        finally
        {
            item.IsBusy = false;
        }
    }

    private async Task OpenAsync(ToolLibraryItemViewModel item)
    {
        if (!item.IsInstalled) return;
        // The host reloads its installed modules if the id is not known yet.
        await host.OpenModuleFromStartAsync(item.Id, item.DisplayName).ConfigureAwait(true);
    }

    private bool IsCompatibleWithCurrentHub(ToolCatalogItem tool)
    {
        if (string.IsNullOrWhiteSpace(tool.MinHubVersion)) return true;
        // A missing minimum admits the tool; a minimum or hub version that does not parse hides
        // it.
        return System.Version.TryParse(tool.MinHubVersion, out var minHubVersion)
            && System.Version.TryParse(appVersionProvider.CurrentVersion, out var currentHubVersion)
            && currentHubVersion >= minHubVersion;
    }

    private InstalledToolRecord? ResolveInstalledTool(
        ToolCatalogItem tool,
        Dictionary<string, InstalledToolRecord> installedById,
        bool isBuiltIn)
    {
        if (installedById.TryGetValue(tool.Id, out var installed))
        {
            return installed;
        }

        if (!isBuiltIn)
        {
            return null;
        }

        // Carrying the hub's version marks the built-in as installed; it gets an empty install
        // path and MinValue as its install time.
        return new InstalledToolRecord
        {
            Id = tool.Id,
            DisplayName = tool.DisplayName,
            Description = tool.Description,
            Version = host.BuiltInModuleVersion,
            EntryAssembly = tool.EntryAssembly,
            EntryType = tool.EntryType,
            InstallPath = string.Empty,
            InstalledAt = DateTimeOffset.MinValue
        };
    }

    private bool FilterHomeTool(object? value)
    {
        if (value is not ToolLibraryItemViewModel item) return false;
        if (string.IsNullOrWhiteSpace(HomeToolSearchText)) return true;
        // Case-insensitive substring match on the name, the description or the id; a blank search
        // shows every item.
        return item.DisplayName.Contains(HomeToolSearchText, StringComparison.OrdinalIgnoreCase)
            || item.Description.Contains(HomeToolSearchText, StringComparison.OrdinalIgnoreCase)
            || item.Id.Contains(HomeToolSearchText, StringComparison.OrdinalIgnoreCase);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// An entry is either a module, with Command null, or the library action, with Module null. The
/// main view model's selection setter chooses the behavior from IsLibraryAction.
/// </summary>
public sealed class SidebarToolItemViewModel
{
    public SidebarToolItemViewModel(ZALVEVO.ToolHub.Core.Modules.IModule module)
    {
        Module = module;
        DisplayName = module.DisplayName;
        IsLibraryAction = false;
    }

    public SidebarToolItemViewModel(string displayName, ICommand command)
    {
        DisplayName = displayName;
        Command = command;
        IsLibraryAction = true;
    }

    public string DisplayName { get; }

    public ZALVEVO.ToolHub.Core.Modules.IModule? Module { get; }

    public ICommand? Command { get; }

    public bool IsLibraryAction { get; }
}
