/*
 * Wraps two delegates as a WPF ICommand. A null availability check makes the command always
 * executable. CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so bound controls
 * re-query availability whenever WPF suggests a requery rather than on an explicit notification.
 */
using System;
using System.Windows.Input;

namespace MelvaTo.Common
{
    /// <summary>
    ///     Команда из двух делегатов: проверки доступности и выполнения.
    /// </summary>
    public class SimpleCommand : ICommand
    {
        private Func<object, bool> _canExecute { get; }
        private Action<object> _execute { get; }

        public SimpleCommand(Func<object, bool> canExecute, Action<object> execute)
        {
            _canExecute = canExecute;
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
