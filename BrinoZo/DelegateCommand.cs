/*
 * Wraps delegates as commands. Execute logs the declaring type and method name of the delegate
 * through a TraceSource resolved from BrinoZoModule, then invokes it. CanExecute returns true when
 * no predicate was given, and otherwise returns the predicate's result. The generic form passes a
 * typed parameter through to both delegates. The non-generic form can also take a boolean property
 * wrapper: it reads the wrapper's Value as the predicate and forwards its ValueChanged to
 * CanExecuteChanged only while a handler is subscribed.
 */
using System;
using System.Diagnostics;
using BrinoZo.PropertyWrapper;

namespace BrinoZo
{
    public class DelegateCommand<T> : BaseCommand<T>
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;
        private readonly TraceSource _logger = BrinoZoModule.Resolve<TraceSource>();

        public DelegateCommand(Action<T> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            // execute is required because Execute reads its Method and calls it without further
            // checks, while a null canExecute is allowed and means the command is always enabled.
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        public void RaiseCanExecuteChanged()
        {
            OnCanExecuteChanged();
        }

        [DebuggerStepThrough]
        public override bool CanExecute(T parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public override void Execute(T parameter)
        {
            _logger.TraceEvent(TraceEventType.Information, 2000, "Executing command {0}.{1}", _execute.Method.ReflectedType, _execute.Method.Name);
            _execute(parameter);
        }
    }

    public class DelegateCommand : BaseCommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        private readonly TraceSource _logger = BrinoZoModule.Resolve<TraceSource>();

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// The lambda reads canExecute.Value on every CanExecute call, so the result follows the
        /// wrapper's current value rather than the value at construction.
        /// </summary>
        public DelegateCommand(Action execute, IReadOnlyPropertyWrapper<bool> canExecute)
        : this(execute, () => canExecute.Value)
        {
            _canExecutePropertyWrapper = canExecute;
        }

        public void RaiseCanExecuteChanged()
        {
            OnCanExecuteChanged();
        }

        [DebuggerStepThrough]
        public override bool CanExecute()
        {
            return _canExecute == null || _canExecute();
        }

        public override void Execute()
        {
            _logger.TraceEvent(TraceEventType.Information, 2000, "Executing command {0}.{1}", _execute.Method.ReflectedType, _execute.Method.Name);
            _execute();
        }

        /// <summary>
        /// Counts CanExecuteChanged subscribers so the wrapper is hooked on the first add and
        /// unhooked on the last remove. For example, with two adds and then two removes, the count
        /// goes 0→1 (hook), 1→2, 2→1, then 1→0 (unhook).
        /// </summary>
        private int _registerCount;
        private readonly IReadOnlyPropertyWrapper<bool> _canExecutePropertyWrapper;

        public override event EventHandler CanExecuteChanged
        {
            add
            {
                base.CanExecuteChanged += value;

                if (_registerCount++ == 0 && _canExecutePropertyWrapper != null)
                    _canExecutePropertyWrapper.ValueChanged += OnCanExecutePropertyWrapperOnValueChanged;
            }
            remove
            {
                base.CanExecuteChanged -= value;

                if (--_registerCount == 0 && _canExecutePropertyWrapper != null)
                    _canExecutePropertyWrapper.ValueChanged -= OnCanExecutePropertyWrapperOnValueChanged;
            }
        }

        private void OnCanExecutePropertyWrapperOnValueChanged(object sender, EventArgs args)
        {
            RaiseCanExecuteChanged();
        }
    }
}
