// Stands in for Telerik UI for WPF's DelegateCommand: an ICommand over two delegates.
using System;
using System.Windows;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute?.Invoke(parameter);

        /// <summary>
        /// Tells bound controls to ask CanExecute again; from another thread the notice is passed
        /// to the UI thread.
        /// </summary>
        public void InvalidateCanExecute()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(InvalidateCanExecute));
                return;
            }

            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
