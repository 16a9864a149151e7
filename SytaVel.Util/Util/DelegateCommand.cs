/*
 * Implements ICommand by forwarding to delegates: Execute calls the action, and CanExecute calls
 * the predicate or returns true when none was given.
 */
using System;
using System.Windows.Input;

namespace SytaVel.Util.Util
{
    public class DelegateCommand : ICommand
    {
        private readonly Predicate<object> _canExecute;
        private readonly Action<object> _execute;

   
        /// <summary>
        /// Raised only by RaiseCanExecuteChanged; call it after any state the predicate reads
        /// changes, or bound controls keep their old enabled state.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            if (_canExecute == null)
            {
                return true;
            }
            return _canExecute(parameter);
        }

        /// <summary>
        /// Does not check CanExecute first; a null action is accepted by the constructor and throws
        /// here.
        /// </summary>
        public void Execute(object parameter)
        {
            _execute(parameter);
        }


        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, EventArgs.Empty);
        }
    }
}
