/*
 * Starts the WPF desktop app from a custom Main and wires every service through one
 * dependency-injection container. Main lets Velopack handle its install and update hooks first,
 * then creates the App and runs the message loop. OnStartup builds the container and resolves the
 * main window from it, and OnExit disposes the container. All registrations are singletons, so
 * each service is created once and shared for the app's whole run.
 */
using System.Windows;
using ZALVEVO.ToolHub.App.Services;
using ZALVEVO.ToolHub.App.ViewModels;
using ZALVEVO.ToolHub.Core.Tools;
using CoreApp = ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using ZALVEVO.ToolHub.Modules.Flash;
using ZALVEVO.ToolHub.Modules.MqttSettings;
using ZALVEVO.ToolHub.Modules.Provisioning;
using ZALVEVO.ToolHub.Core.Modules;
using Velopack;
using ZALVEVO.ToolHub.Core.Work;

namespace ZALVEVO.ToolHub.App;

public partial class App : Application
{
    private ServiceProvider? serviceProvider;

    [STAThread]
    public static void Main(string[] args)
    {
        // This runs before any window is created, and each of the three hooks calls the same
        // app-data migration.
        VelopackApp
            .Build()
            .OnBeforeUpdateFastCallback(_ => CoreApp.AppDataMigration.MigrateFromLegacyLocation())
            .OnAfterUpdateFastCallback(_ => CoreApp.AppDataMigration.MigrateFromLegacyLocation())
            .OnAfterInstallFastCallback(_ => CoreApp.AppDataMigration.MigrateFromLegacyLocation())
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The provider is kept in a field so OnExit can dispose it together with the disposable
        // singletons it created.
        serviceProvider = BuildServiceProvider();

        // Resolving MainWindow also builds MainWindowViewModel and everything that view model
        // depends on.
        var mainWindow = serviceProvider.GetRequiredService<MainWindow>();
        this.MainWindow = mainWindow;
        mainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        serviceProvider?.Dispose();
        base.OnExit(e);
    }

    private static ServiceProvider BuildServiceProvider()
    {
        var services = new ServiceCollection();
        // The settings are read once here and registered as a ready-made instance, so changing the
        // environment later has no effect on this run.
        var updateSettings = UpdateSettings.LoadFromEnvironment();

        services.AddSingleton<CoreApp.IAppPaths, CoreApp.DefaultAppPaths>();
        services.AddSingleton<CoreApp.IAppVersionProvider, CoreApp.AssemblyAppVersionProvider>();
        services.AddSingleton<CoreApp.IAppRuntimeContext>(_ => new CoreApp.AppRuntimeContext(CoreApp.HubMode.TechOs));
        services.AddSingleton(updateSettings);
        services.AddSingleton<CoreApp.IUpdateService, VelopackUpdateService>();
        services.AddSingleton<CoreApp.IUserPromptService, UserPromptService>();

        services.AddSingleton<IWorkScheduler, InlineWorkScheduler>();
        services.AddSingleton<ZALVEVO.ToolHub.Core.Manifest.IFirmwareManifestParser, ZALVEVO.ToolHub.Core.Manifest.FirmwareManifestParser>();
        services.AddSingleton<IInstalledToolStore, InstalledToolStore>();
        services.AddSingleton<IToolCatalogService, ToolCatalogService>();
        services.AddSingleton<IToolInstallService, ToolInstallService>();
        services.AddSingleton<IDynamicModuleLoader, DynamicModuleLoader>();

        services.AddSingleton<ILogService, FileLogService>();
        // IModule registrations add to each other rather than replacing one another, so resolving
        // IEnumerable<IModule> yields all three in this order.
        services.AddSingleton<IModule, FlashModule>();
        services.AddSingleton<IModule, MqttEndpointModule>();
        services.AddSingleton<IModule, ProvisioningModule>();
        services.AddSingleton<IModuleRegistry, ModuleRegistry>();
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();

        return services.BuildServiceProvider();
    }
}
