using System.Windows.Input;

namespace TaldaTra.Helpers;

/// <summary>
/// The agent's RelayCommand without WPF's CommandManager, for its view models linked into the tests.
/// </summary>
public class RelayCommand(Action execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute();
}
