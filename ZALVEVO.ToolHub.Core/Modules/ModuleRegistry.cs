namespace ZALVEVO.ToolHub.Core.Modules;

public interface IModuleRegistry
{
    IReadOnlyList<IModule> Modules { get; }
}

/// <summary>
/// The built-in modules in their registration order.
/// </summary>
public sealed class ModuleRegistry : IModuleRegistry
{
    public ModuleRegistry(IEnumerable<IModule> modules)
    {
        Modules = modules.ToList();
    }

    public IReadOnlyList<IModule> Modules { get; }
}
