/*
 * Immutable data for one home-screen tool card: its title, its description text and the command
 * run when the card is chosen.
 */
using System.Windows.Input;

namespace ZALVEVO.ToolHub.App.ViewModels;

public sealed class HomeToolCardViewModel
{
    public HomeToolCardViewModel(string title, string description, ICommand command)
    {
        Title = title;
        Description = description;
        Command = command;
    }

    public string Title { get; }
    public string Description { get; }
    public ICommand Command { get; }
}
