/*
 * The two commands the window binds: a relay for plain actions and one for an awaited action.
 * Refresh re-raises CanExecuteChanged so a bound button re-reads its enabled state.
 */
using System.Windows.Input;

namespace OfficePdfTool.Gui;

public sealed class RelayCommand(Action execute, Func<bool> canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => canExecute();
    public void Execute(object? parameter) => execute();
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// The action handles its own failures (MainViewModel.CreateAsync catches every exception), so
/// the awaited task is not observed again here.
/// </summary>
public sealed class AsyncCommand(Func<Task> execute, Func<bool> canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => canExecute();
    public async void Execute(object? parameter) => await execute();
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
