using System.Windows;
using ZALVEVO.ToolHub.App.Views;
using ZALVEVO.ToolHub.Core.App;

namespace ZALVEVO.ToolHub.App.Services;

/// <summary>
/// Asks the modules' questions through the hub's dialogs, owned by the main window. Modules may
/// ask from a worker thread, so each dialog is shown on the UI thread.
/// </summary>
internal sealed class UserPromptService : IUserPromptService
{
    public bool ConfirmDriverInstallation(string message)
    {
        return ShowOnUiThread(() =>
        {
            var dialog = new DriverInstallPromptDialog(message) { Owner = Application.Current.MainWindow };
            dialog.ShowDialog();
            return dialog.ShouldInstallDriver;
        });
    }

    public ModelMismatchDecision ResolveModelMismatch(string suggestedModel, string selectedModel)
    {
        return ShowOnUiThread(() =>
        {
            var dialog = new ModelMismatchPromptDialog(suggestedModel, selectedModel) { Owner = Application.Current.MainWindow };
            dialog.ShowDialog();
            return dialog.Decision;
        });
    }

    private static T ShowOnUiThread<T>(Func<T> show)
    {
        var dispatcher = Application.Current.Dispatcher;
        return dispatcher.CheckAccess() ? show() : dispatcher.Invoke(show);
    }
}
