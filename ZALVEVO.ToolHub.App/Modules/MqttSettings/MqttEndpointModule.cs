/*
 * Builds the MQTT settings page and runs its save flow. CreateView takes the app paths and an
 * optional log service from the service provider, gives the view model a store rooted at the data
 * folder, and sets that model as the view's DataContext. The view model loads the saved endpoint
 * once, when it is built. The Save command passes the Host and Port text to the store, which
 * checks them and writes them. The status then shows the store's refusal or "Saved.", and only a
 * successful save is logged.
 */
using System.ComponentModel;
using System.Windows.Input;
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Modules;
using ZALVEVO.ToolHub.Core.Ui;

namespace ZALVEVO.ToolHub.Modules.MqttSettings;

public sealed class MqttEndpointModule : IModule
{
    public string Id => "mqtt";

    public string DisplayName => "MQTT settings";

    public object? CreateView(IServiceProvider serviceProvider)
    {
        // With no IAppPaths registered, this cast yields null and reading RootDirectory below
        // throws.
        var appPaths = (IAppPaths)serviceProvider.GetService(typeof(IAppPaths))!;
        // Logging is optional: `as` leaves null here and the view model then skips its log line.
        var logService = serviceProvider.GetService(typeof(ILogService)) as ILogService;
        return new MqttEndpointView
        {
            DataContext = new MqttEndpointViewModel(new MqttEndpointStore(appPaths.RootDirectory), logService)
        };
    }
}

public sealed class MqttEndpointViewModel : INotifyPropertyChanged
{
    private readonly MqttEndpointStore store;
    private readonly ILogService? logService;
    private string statusText = string.Empty;

    internal MqttEndpointViewModel(MqttEndpointStore store, ILogService? logService)
    {
        this.store = store;
        this.logService = logService;
        var endpoint = store.Load();
        Host = endpoint.Host;
        // Kept as text so a port that is not a number reaches Save and is refused there.
        Port = endpoint.Port.ToString();
        SaveCommand = new RelayCommand(Save);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Host { get; set; }

    public string Port { get; set; }

    public ICommand SaveCommand { get; }

    public string StatusText
    {
        get => statusText;
        private set
        {
            statusText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
        }
    }

    private void Save()
    {
        var error = store.Save(Host, Port);
        // A null result from Save means the file was written.
        StatusText = error ?? "Saved.";
        if (error is null)
        {
            // The host is trimmed the same way the store trims it before writing.
            logService?.Info($"MQTT endpoint saved: {Host.Trim()}:{Port}");
        }
    }
}
