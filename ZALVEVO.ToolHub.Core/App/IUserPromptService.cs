namespace ZALVEVO.ToolHub.Core.App;

public enum ModelMismatchDecision
{
    Cancel,
    UseSuggestedModel,
    KeepSelectedModel
}

/// <summary>
/// Questions a module asks the technician through the hub's own dialogs.
/// </summary>
public interface IUserPromptService
{
    bool ConfirmDriverInstallation(string message);

    ModelMismatchDecision ResolveModelMismatch(string suggestedModel, string selectedModel);
}
