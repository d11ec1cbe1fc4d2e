/*
 * An ICommand that passes the command parameter to its delegate. CanExecute always returns true,
 * and this class never raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace FenraNor.Windows
{
    public class ParameterCommand : ICommand
    {
        private readonly Action<object?> _execute;

        public ParameterCommand(Action<object?> execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            _execute(parameter);
        }
    }
}
