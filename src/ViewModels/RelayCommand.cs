/*
 * Adapts delegates to WPF's ICommand. A missing predicate means the command is always enabled, and
 * CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so WPF re-queries state on
 * its own triggers.
 */
using System;
using System.Windows.Input;

namespace FolderRegistryScanner.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;
        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        { _execute = execute; _canExecute = canExecute; }
        /// <summary>
        /// Wraps parameterless delegates so that they ignore the command parameter.
        /// </summary>
        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        { _execute = _ => execute(); _canExecute = canExecute == null ? null : _ => canExecute(); }
        public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
        public bool CanExecute(object? p) => _canExecute?.Invoke(p) ?? true;
        public void Execute(object? p) => _execute(p);
        /// <summary>
        /// Asks WPF to re-query every command, not only this one.
        /// </summary>
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
