namespace ZALVEVO.ToolHub.Core.Modules;

/// <summary>
/// Implemented by a module's view model that may refuse to be left, for example while it runs.
/// </summary>
public interface IModuleNavigationGuard
{
    bool CanNavigateAway(out string reason);

    void OnNavigatingFrom();
}
