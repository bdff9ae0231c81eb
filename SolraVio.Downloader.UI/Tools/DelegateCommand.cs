using System;
using System.Windows.Input;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.UI.Tools
{
    /// <summary>
    /// A command over delegates. It raises CanExecuteChanged itself, when RaiseCanExecuteChanged is
    /// called, since the WPF CommandManager is not used.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        #region Fields

        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        #endregion

        #region Constructors

        /// <summary>
        /// A command that can always execute.
        /// </summary>
        public DelegateCommand(Action execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// A command that can execute while canExecute returns true; a null canExecute means always.
        /// </summary>
        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion

        #region ICommand Members

        /// <summary>
        /// Raised by RaiseCanExecuteChanged.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Asks the canExecute delegate; the parameter is not used.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        /// <summary>
        /// Runs the action when the command can execute, and does nothing otherwise.
        /// </summary>
        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                _execute();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Tells the bound controls to ask CanExecute again.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            EventsHelper.Raise(CanExecuteChanged, this, EventArgs.Empty);
        }

        #endregion
    }

    /// <summary>
    /// A command over a delegate that takes the command parameter as a T.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        #region Fields

        private readonly Action<T> _execute;

        #endregion

        #region Constructors

        /// <summary>
        /// A command that can always execute.
        /// </summary>
        public DelegateCommand(Action<T> execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
        }

        #endregion

        #region ICommand Members

        /// <summary>
        /// Never raised: the command can always execute.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Always true.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Runs the action with the parameter; a null parameter is passed as the default T.
        /// </summary>
        public void Execute(object parameter)
        {
            _execute(parameter == null ? default(T) : (T)parameter);
        }

        #endregion
    }
}
