// Stand-in for the MVVM helper library's RelayCommand: an ICommand that runs a delegate.
using System;
using System.Windows.Input;

namespace Microsoft.TeamFoundation.MVVM
{
    /// <summary>
    /// Command that runs the given delegate with the command parameter; it can always execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;

        public RelayCommand(Action<object> execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }
            this.execute = execute;
        }

        /// <summary>
        /// Forwarded to CommandManager.RequerySuggested, so WPF re-queries CanExecute as usual.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            this.execute(parameter);
        }
    }
}
