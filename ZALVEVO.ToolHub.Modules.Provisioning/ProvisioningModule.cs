/*
 * Registers the Wi-Fi setup screen as a module. CreateView resolves the log and prompt services,
 * which may be null because they are fetched with as casts. It hands them, with a new UART client,
 * to a fresh view model bound to a new view.
 */
using ZALVEVO.ToolHub.Core.App;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Modules;

namespace ZALVEVO.ToolHub.Modules.Provisioning;

public sealed class ProvisioningModule : IModule
{
    public string Id { get; } = "provisioning";

    public string DisplayName { get; } = "Wi-Fi Setup";

    public object CreateView(IServiceProvider serviceProvider)
    {
        var logService = serviceProvider.GetService(typeof(ILogService)) as ILogService;
        var userPromptService = serviceProvider.GetService(typeof(IUserPromptService)) as IUserPromptService;

        return new ProvisioningView
        {
            DataContext = new ProvisioningViewModel(
                new ProvisioningUartClient(),
                logService,
                userPromptService)
        };
    }
}
