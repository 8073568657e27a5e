namespace ZALVEVO.ToolHub.Core.Modules;

/// <summary>
/// A page of the hub: built in, or loaded from an installed tool package.
/// </summary>
public interface IModule
{
    string Id { get; }

    string DisplayName { get; }

    object? CreateView(IServiceProvider serviceProvider);
}
