/*
 * Loads installed tools as IModule instances from their entry assemblies, each in its own
 * ToolModuleLoadContext, and caches them by tool id so repeated loads return the same instance.
 * LoadInstalledModules runs LoadInstalledModule on every record and keeps only the successes,
 * while failures are logged as warnings and yield null instead of throwing.
 */
using System.IO;
using ZALVEVO.ToolHub.Core.Logging;
using ZALVEVO.ToolHub.Core.Modules;
using ZALVEVO.ToolHub.Core.Tools;

namespace ZALVEVO.ToolHub.App.Services;

internal sealed class DynamicModuleLoader : IDynamicModuleLoader
{
    /// <summary>
    /// Keyed by tool id, ignoring case. The stored install path lets a tool that now has a
    /// different install path be loaded again.
    /// </summary>
    private readonly Dictionary<string, LoadedToolModule> loadedModules = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogService logService;

    public DynamicModuleLoader(ILogService logService)
    {
        this.logService = logService;
    }

    public IReadOnlyList<IModule> LoadInstalledModules(IReadOnlyList<InstalledToolRecord> tools)
    {
        var modules = new List<IModule>();
        foreach (var tool in tools)
        {
            var module = LoadInstalledModule(tool);
            if (module is not null)
            {
                modules.Add(module);
            }
        }

        return modules;
    }

    private IModule? LoadInstalledModule(InstalledToolRecord tool)
    {
        // The cached module is reused only when both the id and the install path match, ignoring
        // case. Otherwise a fresh load replaces the entry.
        if (loadedModules.TryGetValue(tool.Id, out var loaded)
            && string.Equals(loaded.InstallPath, tool.InstallPath, StringComparison.OrdinalIgnoreCase))
        {
            return loaded.Module;
        }

        try
        {
            var assemblyPath = Path.Combine(tool.InstallPath, tool.EntryAssembly);
            if (!File.Exists(assemblyPath))
            {
                logService.Warning($"Installed tool assembly not found: {tool.Id}");
                return null;
            }

            var loadContext = new ToolModuleLoadContext(assemblyPath);
            var assembly = loadContext.LoadFromAssemblyPath(assemblyPath);
            // With throwOnError, a missing type throws, and the catch below turns that into a
            // logged warning and a null result.
            var type = assembly.GetType(tool.EntryType, throwOnError: true)!;
            // A type without a public parameterless constructor throws and is caught below. A type
            // that does not implement IModule yields null here.
            var module = Activator.CreateInstance(type) as IModule;
            if (module is null)
            {
                logService.Warning($"Installed tool entry type does not implement IModule: {tool.Id}");
                return null;
            }

            loadedModules[tool.Id] = new LoadedToolModule(tool.InstallPath, module);
            logService.Info($"Installed tool loaded: {module.DisplayName} ({tool.Version})");
            return module;
        }
        catch (Exception ex)
        {
            logService.Warning($"Installed tool load failed: {tool.Id}. {ex.Message}");
            return null;
        }
    }

    private sealed record LoadedToolModule(string InstallPath, IModule Module);
}
