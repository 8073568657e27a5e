/*
 * Drives the hub's main window and its Tool Library page. MainWindowViewModel owns the sidebar and
 * home-card collections. It rebuilds them from the registry's built-in modules plus the modules
 * loaded from installed-tool records, and it swaps CurrentView between the start page, the library
 * page and module views, asking the current view's navigation guard before each switch.
 * ToolLibraryViewModel reads the catalog and the install store, wraps each compatible tool in a
 * ToolLibraryItemViewModel, and runs install, remove and open through the host, which reloads
 * installed modules after each change. Awaits use ConfigureAwait(true), so continuations that
 * touch bound collections resume on the UI context.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ZALVEVO.ToolHub.App.Views;
using ZALVEVO.ToolHub.Core.Ui;
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Modules;
using ZALVEVO.ToolHub.Core.Tools;

namespace ZALVEVO.ToolHub.App.ViewModels;

/// <summary>
/// Backs the main window: the sidebar (built-in modules, installed tools, then the Tool Library
/// action), the home cards, the page shown in the content area and the hub's self-update.
/// </summary>
public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    private readonly IServiceProvider serviceProvider;
    private readonly IModuleRegistry moduleRegistry;
    private readonly IDynamicModuleLoader moduleLoader;
    private readonly IToolCatalogService catalogService;
    private readonly IToolInstallService installService;
    private readonly IAppVersionProvider appVersionProvider;
    private readonly IUpdateService updateService;
    private readonly ILogService logService;
    /// <summary>
    /// One instance lives as long as the window and is re-added at the end of every rebuild, so
    /// reference comparisons against it keep working.
    /// </summary>
    private readonly SidebarToolItemViewModel toolLibraryItem;
    /// <summary>
    /// Modules loaded from installed-tool records. The list is empty until the first refresh, and
    /// FindModule and the rebuild search it after the registry's built-ins.
    /// </summary>
    private IReadOnlyList<IModule> installedModules = [];
    /// <summary>
    /// Changed only through Select, after a page has actually opened; the binding's setter never
    /// writes it.
    /// </summary>
    private SidebarToolItemViewModel? selectedSidebarItem;
    private object? currentView;

    public MainWindowViewModel(
        IServiceProvider serviceProvider,
        IModuleRegistry moduleRegistry,
        IDynamicModuleLoader moduleLoader,
        IToolCatalogService catalogService,
        IToolInstallService installService,
        IAppVersionProvider appVersionProvider,
        IUpdateService updateService,
        ILogService logService)
    {
        this.serviceProvider = serviceProvider;
        this.moduleRegistry = moduleRegistry;
        this.moduleLoader = moduleLoader;
        this.catalogService = catalogService;
        this.installService = installService;
        this.appVersionProvider = appVersionProvider;
        this.updateService = updateService;
        this.logService = logService;
        // The commands must exist before the library sidebar item is created, because that item
        // holds the library command.
        OpenToolLibraryCommand = new RelayCommand(OpenToolLibrary);
        OpenStartCommand = new RelayCommand(OpenStart);
        toolLibraryItem = new SidebarToolItemViewModel("Tool Library", OpenToolLibraryCommand);
        SidebarItems = new ObservableCollection<SidebarToolItemViewModel>();
        HomeCards = new ObservableCollection<HomeToolCardViewModel>();
        // Installed tools join once OnShellLoaded has read the store.
        RebuildModuleLists(new Dictionary<string, InstalledToolRecord>());
        // Assigned to the field rather than the property, since nothing can be subscribed to
        // PropertyChanged while the constructor runs.
        currentView = new StartView { DataContext = new StartViewModel(this, catalogService, installService, appVersionProvider, logService) };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<SidebarToolItemViewModel> SidebarItems { get; }

    public ObservableCollection<HomeToolCardViewModel> HomeCards { get; }

    public ICommand OpenToolLibraryCommand { get; }

    public ICommand OpenStartCommand { get; }

    /// <summary>
    /// Built-in modules ship with the hub, so their version is the hub's own.
    /// </summary>
    public string BuiltInModuleVersion => appVersionProvider.CurrentVersion;

    public object? CurrentView
    {
        get => currentView;
        private set
        {
            currentView = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Choosing a sidebar entry opens it; the selection follows the page actually shown, so a
    /// refused change falls back to the current entry.
    /// </summary>
    public SidebarToolItemViewModel? SelectedSidebarItem
    {
        get => selectedSidebarItem;
        set
        {
            // Nothing is stored here. The open methods call Select only on success, so a refused
            // navigation leaves the field on the page still shown. Picking the entry that is
            // already selected is ignored, so its page is not rebuilt.
            if (value is null || ReferenceEquals(value, selectedSidebarItem)) return;
            if (value.IsLibraryAction) value.Command?.Execute(null);
            else if (value.Module is not null) OpenModule(value.Module);
        }
    }

    public bool IsBuiltInModuleId(string id)
    {
        // Checks only the registry's built-ins, ignoring case, and never the installed modules.
        return moduleRegistry.Modules.Any(module => string.Equals(module.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A tool without an access code installs freely; otherwise the technician must enter it.
    /// </summary>
    public bool EnsureToolInstallAccess(ToolCatalogItem tool)
    {
        // A null, empty or whitespace-only hash means the tool is unrestricted.
        if (string.IsNullOrWhiteSpace(tool.AccessCodeSha256)) return true;
        var dialog = new ToolAccessCodeDialog(tool.DisplayName, tool.AccessCodeSha256) { Owner = Application.Current.MainWindow };
        // ShowDialog blocks until the dialog closes; the result is whatever IsAuthorized holds at
        // that point.
        dialog.ShowDialog();
        return dialog.IsAuthorized;
    }

    public async Task RefreshInstalledToolModulesAsync()
    {
        // The continuation stays on the UI thread, which the collection rebuild below requires.
        // ToDictionary throws if two records share an id ignoring case, and that exception goes to
        // the caller.
        var records = await installService.GetInstalledToolsAsync().ConfigureAwait(true);
        installedModules = moduleLoader.LoadInstalledModules(records);
        RebuildModuleLists(records.ToDictionary(record => record.Id, StringComparer.OrdinalIgnoreCase));
    }

    public async Task OpenModuleFromStartAsync(string id, string displayName)
    {
        // Looks first in the modules already known to the shell.
        var module = FindModule(id);
        if (module is null)
        {
            // A tool installed elsewhere in this session may not be loaded yet.
            await RefreshInstalledToolModulesAsync().ConfigureAwait(true);
            module = FindModule(id);
        }

        if (module is null)
        {
            // Reached only if the id is still unknown after a fresh reload.
            logService.Warning($"Module could not be opened: {displayName} ({id})");
            ShowMessage(displayName + " could not be loaded. See the hub log.");
            return;
        }

        OpenModule(module);
    }

    /// <summary>
    /// Returns void, so exceptions must not leave it: a refresh failure is logged here so that the
    /// update check still runs, and CheckForHubUpdateAsync catches its own failures.
    /// </summary>
    public async void OnShellLoaded()
    {
        try
        {
            await RefreshInstalledToolModulesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            logService.Warning("Installed tools could not be loaded: " + ex.Message);
        }

        await CheckForHubUpdateAsync().ConfigureAwait(true);
    }

    public void LogUiInteraction(string action, string element, string value)
    {
        logService.Info($"UI {action}: {element} = {value}");
    }

    private async Task CheckForHubUpdateAsync()
    {
        UpdatePromptDialog? dialog = null;
        try
        {
            var version = await updateService.CheckForUpdateAsync().ConfigureAwait(true);
            // A null version means no update was found.
            if (version is null) return;
            logService.Info("Hub update available: " + version);

            // Shown modeless: the dialog stays open after Update now and reports the download.
            dialog = new UpdatePromptDialog(version) { Owner = Application.Current.MainWindow };
            dialog.Show();
            // The method continues only when the dialog reports that the user chose to install.
            if (!await dialog.WaitForDecisionAsync().ConfigureAwait(true)) return;

            dialog.BeginInstall();
            // The Progress is created on the UI thread, so each report is posted back there before
            // it touches the dialog. For example, a report of 42 shows the percentage as 42%.
            var progress = new Progress<int>(percent => dialog.UpdateBusyMessage($"Downloading update {version}... {percent}%"));
            await updateService.DownloadUpdateAsync(progress).ConfigureAwait(true);
            dialog.ShowRestarting();
            logService.Info("Hub update downloaded, restarting into " + version);
            // Runs only after the download finished and the dialog has switched to its restarting
            // state.
            updateService.ApplyUpdateAndRestart();
        }
        catch (Exception ex)
        {
            logService.Error("Hub update failed: " + ex.Message);
            // The dialog is still null if the check itself failed, so only a dialog that was
            // actually shown is closed.
            dialog?.CloseAfterBusy();
        }
    }

    private void OpenStart()
    {
        // If leaving is refused, the current page and its selection stay as they are.
        if (!TryLeaveCurrentView()) return;
        CurrentView = new StartView { DataContext = new StartViewModel(this, catalogService, installService, appVersionProvider, logService) };
        // The start page has no sidebar entry, so the selection is cleared.
        Select(null);
    }

    private void OpenToolLibrary()
    {
        if (!TryLeaveCurrentView()) return;
        CurrentView = new ToolLibraryView { DataContext = new ToolLibraryViewModel(this, catalogService, installService, appVersionProvider, logService) };
        // The library entry is the shared toolLibraryItem, so the sidebar highlights that same
        // instance.
        Select(toolLibraryItem);
    }

    private void OpenModule(IModule module)
    {
        if (!TryLeaveCurrentView()) return;
        // Each visit gets a fresh view: a module's view model ends itself in OnNavigatingFrom.
        CurrentView = module.CreateView(serviceProvider);
        // Matched by module reference; if no entry matches, the sidebar shows no selection.
        Select(SidebarItems.FirstOrDefault(item => item.Module == module));
        logService.Info("Module opened: " + module.DisplayName);
    }

    private bool TryLeaveCurrentView()
    {
        // A view whose DataContext is not a guard, such as the start page or the library page, can
        // always be left.
        if ((CurrentView as FrameworkElement)?.DataContext is not IModuleNavigationGuard guard) return true;
        if (!guard.CanNavigateAway(out var reason))
        {
            ShowMessage(reason);
            // The sidebar may already show the refused entry; put it back once its change is done.
            Application.Current.Dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SelectedSidebarItem)));
            return false;
        }

        // Called only once leaving is allowed and before CurrentView changes, so the old view
        // model is told while it is still shown.
        guard.OnNavigatingFrom();
        return true;
    }

    private void Select(SidebarToolItemViewModel? item)
    {
        // Writes the field directly to bypass the setter's navigation logic, then notifies so the
        // bound sidebar highlights the entry.
        selectedSidebarItem = item;
        OnPropertyChanged(nameof(SelectedSidebarItem));
    }

    private IModule? FindModule(string id)
    {
        // Built-ins come first, so a built-in shadows an installed module with the same id,
        // ignoring case.
        return moduleRegistry.Modules.Concat(installedModules)
            .FirstOrDefault(module => string.Equals(module.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private void RebuildModuleLists(IReadOnlyDictionary<string, InstalledToolRecord> recordsById)
    {
        // Captured before Clear, because the old sidebar items are discarded and the entry is
        // found again by module reference below.
        var selectedModule = selectedSidebarItem?.Module;
        SidebarItems.Clear();
        HomeCards.Clear();
        foreach (var module in moduleRegistry.Modules.Concat(installedModules))
        {
            SidebarItems.Add(new SidebarToolItemViewModel(module));
            // A module whose id has no install record gets the fixed built-in description.
            var description = recordsById.TryGetValue(module.Id, out var record) ? record.Description : "Built-in module";
            // foreach gives each iteration its own module variable, so every card's command opens
            // its own module.
            HomeCards.Add(new HomeToolCardViewModel(module.DisplayName, description, new RelayCommand(() => OpenModule(module))));
        }

        // Always added last, after every module entry.
        SidebarItems.Add(toolLibraryItem);
        // Clearing the list dropped the sidebar's selection; the page shown has not changed.
        if (selectedSidebarItem is not null)
        {
            // For example, while the library page is shown the selection goes back to the same
            // library item. If the shown module was just removed, nothing matches, so the
            // selection becomes null while its view stays on screen.
            Select(selectedSidebarItem.IsLibraryAction
                ? toolLibraryItem
                : SidebarItems.FirstOrDefault(item => item.Module == selectedModule));
        }
    }

    private static void ShowMessage(string message)
    {
        // Owned by the main window so the message box stays in front of it.
        MessageBox.Show(Application.Current.MainWindow, message, "ZALVEVO ToolHub", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Lists the catalog tools that this hub version supports, filtered by search text, and forwards
/// item actions so that installs and removals also reload the shell's modules.
/// </summary>
public sealed class ToolLibraryViewModel : INotifyPropertyChanged
{
    private readonly MainWindowViewModel host;
    private readonly IToolCatalogService catalogService;
    private readonly IToolInstallService installService;
    private readonly IAppVersionProvider appVersionProvider;
    private readonly ILogService logService;
    /// <summary>
    /// Kept as the concrete type so that IsBusy can raise its can-execute change.
    /// </summary>
    private readonly AsyncRelayCommand refreshCommand;
    private bool isBusy;
    private string searchText = string.Empty;
    private string statusText = "Loading tools...";

    public ToolLibraryViewModel(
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
        Tools = new ObservableCollection<ToolLibraryItemViewModel>();
        // The default view of this instance's own collection, so the filter set here applies only
        // to this page.
        ToolsView = CollectionViewSource.GetDefaultView(Tools);
        ToolsView.Filter = FilterTool;
        refreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
        RefreshCommand = refreshCommand;
        // Started without awaiting; RefreshAsync catches its own exceptions and reports them in
        // StatusText.
        _ = RefreshAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<ToolLibraryItemViewModel> Tools { get; }

    public ICollectionView ToolsView { get; }

    public ICommand RefreshCommand { get; }

    public string SearchText
    {
        get => searchText;
        set
        {
            if (!SetProperty(ref searchText, value ?? string.Empty)) return;
            // Re-runs FilterTool over every item; the setter returns early if the text did not
            // change.
            ToolsView.Refresh();
        }
    }

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!SetProperty(ref isBusy, value)) return;
            // Re-evaluates RefreshCommand, which is disabled while busy, so two loads never
            // overlap through it.
            refreshCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            IsBusy = true;
            StatusText = "Loading tool catalog...";

            var catalog = await catalogService.GetToolsAsync().ConfigureAwait(true);
            // A duplicate id, ignoring case, makes ToDictionary throw; the catch below then
            // reports a failed load.
            var installedById = (await installService.GetInstalledToolsAsync().ConfigureAwait(true))
                .ToDictionary(tool => tool.Id, StringComparer.OrdinalIgnoreCase);

            // Cleared only after both reads succeed, so a failed load leaves the previous list in
            // place.
            Tools.Clear();
            foreach (var tool in catalog
                         .Where(IsCompatibleWithCurrentHub)
                         .OrderBy(tool => tool.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                // Built-in tools count as installed through a synthetic record and get canRemove
                // false, so Remove stays disabled for them.
                var isBuiltIn = host.IsBuiltInModuleId(tool.Id);
                var installed = ResolveInstalledTool(tool, installedById, isBuiltIn);
                Tools.Add(new ToolLibraryItemViewModel(
                    tool,
                    installed,
                    InstallAsync,
                    RemoveAsync,
                    OpenAsync,
                    !isBuiltIn));
            }

            // Counts every listed item, not only those that pass the search filter.
            StatusText = Tools.Count == 0 ? "No tools available." : $"{Tools.Count} tools available.";
            logService.Info($"Tool catalog loaded. Count={Tools.Count}");
        }
        catch (Exception ex)
        {
            StatusText = "Tool catalog failed: " + ex.Message;
            logService.Warning("Tool catalog failed: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task InstallAsync(ToolLibraryItemViewModel item)
    {
        // The access code is asked only for a first install; updating a tool that is already
        // installed skips it.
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
            // Created on the UI thread, so each report is posted there before it sets the item's
            // bound properties.
            var progress = new Progress<int>(value =>
            {
                item.Progress = value;
                item.StatusText = $"Installing... {value}%";
            });
            var installed = await installService.InstallAsync(item.CatalogItem, progress).ConfigureAwait(true);
            // Setting InstalledTool also resets the status and the command states; the explicit
            // status below then replaces that text.
            item.InstalledTool = installed;
            item.Progress = 100;
            item.StatusText = "Installed " + installed.Version;
            // Reloads the shell's modules so the new tool appears in the sidebar and the home
            // cards.
            await host.RefreshInstalledToolModulesAsync().ConfigureAwait(true);
            logService.Info($"Tool installed: {installed.DisplayName} ({installed.Version})");
        }
        catch (Exception ex)
        {
            item.StatusText = "Install failed: " + ex.Message;
            logService.Warning("Tool install failed: " + item.Id + ". " + ex.Message);
        }
        finally
        {
            // Runs after both success and failure, so the item's commands are enabled again.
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
            // Clearing the record turns the primary action back into Install and disables Open and
            // Remove.
            item.InstalledTool = null;
            item.Progress = 0;
            item.StatusText = "Available " + item.AvailableVersion;
            await host.RefreshInstalledToolModulesAsync().ConfigureAwait(true);
            logService.Info("Tool removed: " + item.DisplayName);
        }
        catch (Exception ex)
        {
            item.StatusText = "Remove failed: " + ex.Message;
            logService.Warning("Tool remove failed: " + item.Id + ". " + ex.Message);
        }
        finally
        {
            item.IsBusy = false;
        }
    }

    private async Task OpenAsync(ToolLibraryItemViewModel item)
    {
        // Returns early when the tool is not installed, matching OpenCommand's can-execute rule.
        if (!item.IsInstalled) return;
        await host.OpenModuleFromStartAsync(item.Id, item.DisplayName).ConfigureAwait(true);
    }

    private bool IsCompatibleWithCurrentHub(ToolCatalogItem tool)
    {
        // For example, a minimum of 2.1 with a hub of 2.0.5 fails, because 2.0.5 < 2.1. A minimum
        // or hub version that does not parse hides the tool.
        if (string.IsNullOrWhiteSpace(tool.MinHubVersion)) return true;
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

        // Built-ins have no install record, so one is built from the catalog entry with the hub's
        // own version. Because of that version, HasUpdate is true whenever the catalog lists a
        // different one.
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

    private bool FilterTool(object? value)
    {
        // Values that are not items are hidden, and a blank search shows everything.
        if (value is not ToolLibraryItemViewModel item) return false;
        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        // Case-insensitive substring match on the name, the description or the id.
        return item.DisplayName.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
            || item.Description.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
            || item.Id.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false and raises nothing when the value is unchanged, so callers can skip their
        // follow-up work.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// Holds one catalog tool's install state for a list page. The action delegates come from the
/// owning page, and each state change re-raises the derived properties and command states bound to
/// it.
/// </summary>
public sealed class ToolLibraryItemViewModel : INotifyPropertyChanged
{
    private readonly Func<ToolLibraryItemViewModel, Task> installAsync;
    private readonly Func<ToolLibraryItemViewModel, Task> removeAsync;
    private readonly Func<ToolLibraryItemViewModel, Task> openAsync;
    private readonly bool canRemove;
    private bool isBusy;
    private int progress;
    private InstalledToolRecord? installedTool;
    private string statusText = string.Empty;

    public ToolLibraryItemViewModel(
        ToolCatalogItem catalogItem,
        InstalledToolRecord? installedTool,
        Func<ToolLibraryItemViewModel, Task> installAsync,
        Func<ToolLibraryItemViewModel, Task> removeAsync,
        Func<ToolLibraryItemViewModel, Task> openAsync,
        bool canRemove = true)
    {
        CatalogItem = catalogItem;
        this.installedTool = installedTool;
        this.installAsync = installAsync;
        this.removeAsync = removeAsync;
        this.openAsync = openAsync;
        this.canRemove = canRemove;
        // Each command passes this item to the page's delegate. The can-execute lambdas read the
        // current state, so RefreshCommandStates must run after every state change.
        InstallCommand = new AsyncRelayCommand(() => this.installAsync(this), () => !IsBusy);
        RemoveCommand = new AsyncRelayCommand(() => this.removeAsync(this), () => !IsBusy && IsInstalled && CanRemove);
        OpenCommand = new AsyncRelayCommand(() => this.openAsync(this), () => IsInstalled && !IsBusy);
        RefreshStatus();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ToolCatalogItem CatalogItem { get; }

    public ICommand InstallCommand { get; }

    public ICommand RemoveCommand { get; }

    public ICommand OpenCommand { get; }

    public string Id => CatalogItem.Id;

    public string DisplayName => CatalogItem.DisplayName;

    public string Description => CatalogItem.Description;

    public string AvailableVersion => CatalogItem.Version;

    public bool IsInstalled => InstalledTool is not null;

    public bool CanRemove => canRemove;

    public bool IsRestricted => !string.IsNullOrWhiteSpace(CatalogItem.AccessCodeSha256);

    /// <summary>
    /// Any case-insensitive difference counts, not only a newer catalog version. For example,
    /// installed 1.2.0 with catalog 1.3.0 gives true, and so would catalog 1.1.0.
    /// </summary>
    public bool HasUpdate => IsInstalled && !string.Equals(InstalledTool!.Version, CatalogItem.Version, StringComparison.OrdinalIgnoreCase);

    public InstalledToolRecord? InstalledTool
    {
        get => installedTool;
        set
        {
            if (installedTool == value) return;
            installedTool = value;
            OnPropertyChanged();
            // IsInstalled, HasUpdate and the primary action all derive from this record, so each
            // one is raised again.
            OnPropertyChanged(nameof(IsInstalled));
            OnPropertyChanged(nameof(HasUpdate));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(PrimaryCommand));
            RefreshStatus();
            // Resets the status to the install state; callers that want other text must set it
            // afterwards.
            RefreshCommandStates();
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        set
        {
            if (!SetProperty(ref isBusy, value)) return;
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(PrimaryCommand));
            // Every command's can-execute checks IsBusy, so all three are re-evaluated.
            RefreshCommandStates();
        }
    }

    public int Progress
    {
        get => progress;
        set
        {
            if (!SetProperty(ref progress, value)) return;
            // While busy, the button text shows the progress.
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(PrimaryCommand));
        }
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    public string PrimaryActionText
    {
        get
        {
            // For example, busy at 0 shows Working and busy at 45 shows 45%. When not busy, the
            // text is Install, Update or Open, depending on the install state.
            if (IsBusy) return Progress > 0 ? $"{Progress}%" : "Working";
            if (!IsInstalled) return "Install";
            if (HasUpdate) return "Update";
            return "Open";
        }
    }

    /// <summary>
    /// Update reuses InstallCommand, so when the versions differ the primary button installs over
    /// the old version.
    /// </summary>
    public ICommand? PrimaryCommand => IsInstalled && !HasUpdate ? OpenCommand : InstallCommand;

    public void RefreshStatus()
    {
        StatusText = InstalledTool is null
            ? "Available " + AvailableVersion
            : "Installed " + InstalledTool.Version;
    }

    public void RefreshCommandStates()
    {
        (InstallCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RemoveCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (OpenCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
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
