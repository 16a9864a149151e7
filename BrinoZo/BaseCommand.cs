/*
 * Abstract command bases that route the untyped ICommand members to abstract Execute and
 * CanExecute methods. Subclasses supply the logic and call OnCanExecuteChanged to notify
 * listeners.
 */
using System;
using System.Windows.Input;

namespace BrinoZo
{
    public abstract class BaseCommand : ICommand
    {
        public abstract void Execute();

        public abstract bool CanExecute();

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute();
        }

        void ICommand.Execute(object parameter)
        {
            Execute();
        }

        /// <summary>
        /// Virtual so derived commands can add or redirect subscription logic.
        /// </summary>
        public virtual event EventHandler CanExecuteChanged;

        protected virtual void OnCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    public abstract class BaseCommand<T> : ICommand<T>
    {
        public abstract void Execute(T parameter);

        public abstract bool CanExecute(T parameter);

        bool ICommand.CanExecute(object parameter)
        {
            // A parameter of another type, or null, becomes default(T) instead of throwing; for
            // example, an int command given a string receives 0.
            var typedParameter = parameter is T ? (T)parameter : default(T);
            return CanExecute(typedParameter);
        }

        void ICommand.Execute(object parameter)
        {
            // Uses the same fallback as CanExecute, so both members see the same converted value
            // for a given argument.
            var typedParameter = parameter is T ? (T)parameter : default(T);
            Execute(typedParameter);
        }

        public virtual event EventHandler CanExecuteChanged;

        protected virtual void OnCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
