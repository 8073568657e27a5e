/*
 * Records which hub mode the app runs in; TechOs is the only mode defined.
 */
namespace ZALVEVO.ToolHub.Core.App;

public enum HubMode
{
    TechOs
}

public interface IAppRuntimeContext
{
    HubMode Mode { get; }
}

public sealed class AppRuntimeContext : IAppRuntimeContext
{
    public AppRuntimeContext(HubMode mode)
    {
        Mode = mode;
    }

    public HubMode Mode { get; }
}
