/*
 * Modal prompt shown when a detected device model differs from the one the user picked, offering
 * to cancel, switch to the detected model or keep the selection.
 */
using System.Windows;
using ZALVEVO.ToolHub.Core.App;

namespace ZALVEVO.ToolHub.App.Views;

public partial class ModelMismatchPromptDialog : Window
{
    /// <summary>
    /// Decision defaults to Cancel, so closing from the title bar means cancel. Both continue
    /// choices set DialogResult to true, so callers must read Decision to tell them apart.
    /// </summary>
    public ModelMismatchDecision Decision { get; private set; } = ModelMismatchDecision.Cancel;
    public string Message { get; }

    public ModelMismatchPromptDialog(string suggestedModel, string selectedModel)
    {
        this.InitializeComponent();
        this.Message =
            $"Detected model appears to be '{suggestedModel}', but you selected '{selectedModel}'.\n\n"
            + "Choose how to continue.";
        this.DataContext = this;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        this.Decision = ModelMismatchDecision.Cancel;
        this.DialogResult = false;
        this.Close();
    }

    private void OnUseSuggestedClick(object sender, RoutedEventArgs e)
    {
        this.Decision = ModelMismatchDecision.UseSuggestedModel;
        this.DialogResult = true;
        this.Close();
    }

    private void OnKeepSelectedClick(object sender, RoutedEventArgs e)
    {
        this.Decision = ModelMismatchDecision.KeepSelectedModel;
        this.DialogResult = true;
        this.Close();
    }
}
