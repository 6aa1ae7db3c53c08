// Stand-in for the MVVM helper library: the relay command that menu items run, and the UI dispatcher.
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace MVVM
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _Execute;

        public RelayCommand(Action<T> execute)
        {
            _Execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _Execute((T)parameter);
        }
    }

    public class ObservableObject
    {
        private static readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

        public static Dispatcher Dispatcher
        {
            get { return _Dispatcher; }
        }
    }
}
