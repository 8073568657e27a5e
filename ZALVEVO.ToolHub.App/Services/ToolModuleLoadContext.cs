/*
 * Loads a tool's main assembly and its private dependencies into a separate, non-collectible
 * context, resolving paths from the main assembly's location. Returning null for
 * ZALVEVO.ToolHub.Core or for anything unresolved defers to the default context, so tools and host
 * share one copy of the Core types.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace ZALVEVO.ToolHub.App.Services;

internal sealed class ToolModuleLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver resolver;

    public ToolModuleLoadContext(string mainAssemblyPath)
        : base(isCollectible: false)
    {
        resolver = new AssemblyDependencyResolver(mainAssemblyPath);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        if (string.Equals(assemblyName.Name, "ZALVEVO.ToolHub.Core", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var assemblyPath = resolver.ResolveAssemblyToPath(assemblyName);
        return assemblyPath is null ? null : LoadFromAssemblyPath(assemblyPath);
    }
}
