/*
 * Wraps an Action as an ICommand for key bindings. It is always executable, never raises
 * CanExecuteChanged and ignores the command parameter.
 */
using System;
using System.Windows.Input;

namespace Illustrator2BrisaRa.App
{
    internal sealed class RelayCommand : ICommand
    {
        private readonly Action _action;
        internal RelayCommand(Action action) { _action = action; }
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter) { _action(); }
    }
}
