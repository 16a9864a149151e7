using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using Autofac;
namespace BrinoZo
{
    /// <summary>
    /// An <see cref="ICommand"/> whose delegate can be executed asynchronously.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        private bool _isExecuting;

        /// <summary>
        /// Initializes a new instance of <see cref="AsyncCommand"/>.
        /// </summary>
        public AsyncCommand(Func<Task> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Resolved once per instance when the field initializer runs, before either constructor
        /// body.
        /// </summary>
        private readonly TraceSource _logger = BrinoZoModule.Resolve<TraceSource>();
        /// <summary>
        /// Initializes a new instance of <see cref="AsyncCommand"/>.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="execute"/> is <see langword="null" />.</exception>
        public AsyncCommand(Func<Task> execute, Func<bool> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute()
        {
            return _canExecute == null || _canExecute();
        }

        /// <summary>
        /// Executes the wrapped command.
        /// </summary>
        public async Task ExecuteAsync()
        {
            // The reflected type and method name identify which delegate ran, since the command
            // itself carries no name.
            _logger.TraceInformation("Executing command {0}.{1}", _execute.Method.ReflectedType, _execute.Method.Name);

            // Set before awaiting so listeners see the busy state for the whole run, and cleared
            // in finally so a faulted task never leaves it stuck true.
            IsExecuting = true;
            try
            {
				await _execute();
            }
            finally
            {
                IsExecuting = false;
            }
        }

        /// <summary>
        /// Raises <see cref="ICommand.CanExecuteChanged"/> so every command invoker
        /// can requery to check if the command can execute.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler CanExecuteChanged;

        protected virtual void OnCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute();
        }

        /// <summary>
        /// ICommand.Execute must return void, so exceptions from the task surface on the captured
        /// context rather than to the caller; ConfigureAwait(false) only affects the empty
        /// continuation.
        /// </summary>
        async void ICommand.Execute(object parameter)
        {
            await ExecuteAsync().ConfigureAwait(false);
		}

		public event EventHandler IsExecutingChanged;

		/// <summary>
		/// Gets a value indicating whether the command is currently executing.
		/// </summary>
		public bool IsExecuting
		{
			get { return _isExecuting; }
			// Raises IsExecutingChanged only on a real transition, so repeated sets are silent.
			private set
			{
				if (_isExecuting != value)
				{
					_isExecuting = value;
					OnIsExecutingChanged();
				}
			}
		}
		protected virtual void OnIsExecutingChanged()
		{
			var handler = IsExecutingChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// An <see cref="ICommand"/> whose delegate can be executed asynchronously.
	/// </summary>
	public class AsyncCommand<T> : ICommand
	{
		private readonly Func<T, Task> _execute;
		private readonly Func<T, bool> _canExecute;
		private bool _isExecuting;

		/// <summary>
		/// Initializes a new instance of <see cref="AsyncCommand"/>.
		/// </summary>
		public AsyncCommand(Func<T, Task> execute)
			: this(execute, null)
		{
		}

		private readonly TraceSource _logger = BrinoZoModule.Resolve<TraceSource>();
		/// <summary>
		/// Initializes a new instance of <see cref="AsyncCommand"/>.
		/// </summary>
		/// <exception cref="ArgumentNullException"><paramref name="execute"/> is <see langword="null" />.</exception>
		public AsyncCommand(Func<T, Task> execute, Func<T, bool> canExecute)
		{
			if (execute == null)
			{
				throw new ArgumentNullException("execute");
			}

			_execute = execute;
			_canExecute = canExecute;
		}

		public bool CanExecute(T parameter)
		{
			return _canExecute == null || _canExecute(parameter);
		}

		/// <summary>
		/// Executes the wrapped command.
		/// </summary>
		public async Task ExecuteAsync(T parameter)
		{
			_logger.TraceInformation("Executing command {0}.{1}", _execute.Method.ReflectedType, _execute.Method.Name);

			// Same busy-state rule as the non-generic command: true for the whole await, reset in
			// finally.
			IsExecuting = true;
			try
			{
				await _execute(parameter);
			}
			finally
			{
				IsExecuting = false;
			}
		}

		/// <summary>
		/// Raises <see cref="ICommand.CanExecuteChanged"/> so every command invoker
		/// can requery to check if the command can execute.
		/// </summary>
		public void RaiseCanExecuteChanged()
		{
			var handler = CanExecuteChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public event EventHandler CanExecuteChanged;

		protected virtual void OnCanExecuteChanged()
		{
			var handler = CanExecuteChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		bool ICommand.CanExecute(object parameter)
		{
			// A parameter of another type, or null, becomes default(T) instead of throwing an
			// invalid cast.
			var parameterValue = parameter is T ? (T)parameter : default(T);
			return CanExecute(parameterValue);
		}

		async void ICommand.Execute(object parameter)
		{
			// Same fallback as CanExecute: a mismatched parameter runs the delegate with
			// default(T).
			var parameterValue = parameter is T ? (T)parameter : default(T);
			await ExecuteAsync(parameterValue).ConfigureAwait(false);
		}

		public event EventHandler IsExecutingChanged;

		/// <summary>
		/// Gets a value indicating whether the command is currently executing.
		/// </summary>
		public bool IsExecuting
		{
			get { return _isExecuting; }
			private set
			{
				if (_isExecuting != value)
				{
					_isExecuting = value;
					OnIsExecutingChanged();
				}
			}
		}

		protected virtual void OnIsExecutingChanged()
		{
			var handler = IsExecutingChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
