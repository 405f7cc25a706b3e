using System.Windows.Input;

namespace SesliAsistan.Client.ViewModels;

/// <summary>
/// Görünüm modelinin komutu; durumu değişince <see cref="RaiseCanExecuteChanged"/> ile bildirilir.
/// </summary>
public sealed class RelayCommand(Action execute, Func<bool> canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute();

    public void Execute(object? parameter)
    {
        if (canExecute()) execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
