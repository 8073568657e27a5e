/*
 * Declares the contracts for tool packages. A store loads and saves lists of InstalledToolRecord
 * and changes a record by tool id. A catalog service lists ToolCatalogItem entries. An installer
 * turns a catalog item into an installed record, with optional integer progress, and removes tools
 * by id. A loader turns installed records into IModule pages.
 */
using ZALVEVO.ToolHub.Core.Modules;

namespace ZALVEVO.ToolHub.Core.Tools;

public interface IInstalledToolStore
{
    Task<IReadOnlyList<InstalledToolRecord>> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(IReadOnlyList<InstalledToolRecord> tools, CancellationToken cancellationToken = default);

    Task MarkRemovedAsync(string toolId, CancellationToken cancellationToken = default);

    Task ClearRemovedAsync(string toolId, CancellationToken cancellationToken = default);
}

public interface IToolCatalogService
{
    Task<IReadOnlyList<ToolCatalogItem>> GetToolsAsync(CancellationToken cancellationToken = default);
}

public interface IToolInstallService
{
    Task<IReadOnlyList<InstalledToolRecord>> GetInstalledToolsAsync(CancellationToken cancellationToken = default);

    Task<InstalledToolRecord> InstallAsync(ToolCatalogItem tool, IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    Task RemoveAsync(string toolId, CancellationToken cancellationToken = default);
}

public interface IDynamicModuleLoader
{
    IReadOnlyList<IModule> LoadInstalledModules(IReadOnlyList<InstalledToolRecord> tools);
}
