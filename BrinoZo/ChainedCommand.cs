/*
 * Builds commands that run a previous command and then a follow-up action as one DelegateCommand
 * step. CanExecuteChanged subscriptions are reference-counted, so the previous command's
 * notifications are forwarded only while this command has listeners.
 */
using System;
using System.Windows.Input;

namespace BrinoZo
{
    public class ChainedCommand : DelegateCommand
    {
        private readonly ICommand _previousCommandInChain;

        public ChainedCommand(Action postAction, ICommand previousCommandInChain)
            : this(postAction, null, previousCommandInChain)
        {
        }

        public ChainedCommand(Action postAction, Func<bool> canExecute, ICommand previousCommandInChain)
            : base(() =>
            {
                // The previous command runs first with a null parameter; if it throws, postAction
                // is skipped.
                previousCommandInChain.Execute(null);
                postAction();
            },
            () => (canExecute == null || canExecute()) && previousCommandInChain.CanExecute(null))
        {
            _previousCommandInChain = previousCommandInChain;
        }

        private int _registerCount;

        public override event EventHandler CanExecuteChanged
        {
            add
            {
                base.CanExecuteChanged += value;
                // Post-increment: only the first subscriber (count going from 0 to 1) hooks the
                // previous command, so several subscriptions don't forward the same notification
                // several times.
                if (_registerCount++ == 0)
                {
                    _previousCommandInChain.CanExecuteChanged += OnPreviousCommandInChainOnCanExecuteChanged;
                }
            }
            remove
            {
                base.CanExecuteChanged -= value;
                // Pre-decrement: the hook is removed when the last subscriber leaves (count going
                // from 1 to 0), so the previous command stops holding a reference to this one.
                if (--_registerCount == 0)
                {
                    _previousCommandInChain.CanExecuteChanged -= OnPreviousCommandInChainOnCanExecuteChanged;
                }
            }
        }

        private void OnPreviousCommandInChainOnCanExecuteChanged(object sender, EventArgs args)
        {
            // Relays the previous command's change so callers requery the combined condition.
            RaiseCanExecuteChanged();
        }
    }

    public class ChainedCommand<T> : DelegateCommand
    {
        private readonly ICommand _previousCommandInChain;

        public ChainedCommand(ICommandWithReturn<T> previousCommandInChain, Action<T> postAction)
            : base(() =>
            {
                // The previous command's return value goes straight into postAction, so the action
                // receives whatever that Execute produced.
                var param = previousCommandInChain.Execute();
                postAction(param);
            },
            () => previousCommandInChain.CanExecute(null))
        {
            _previousCommandInChain = previousCommandInChain;
        }

        private int _registerCount;

        public override event EventHandler CanExecuteChanged
        {
            add
            {
                base.CanExecuteChanged += value;
                if (_registerCount++ == 0)
                {
                    _previousCommandInChain.CanExecuteChanged += OnPreviousCommandInChainOnCanExecuteChanged;
                }
            }
            remove
            {
                base.CanExecuteChanged -= value;
                if (--_registerCount == 0)
                {
                    _previousCommandInChain.CanExecuteChanged -= OnPreviousCommandInChainOnCanExecuteChanged;
                }
            }
        }

        private void OnPreviousCommandInChainOnCanExecuteChanged(object sender, EventArgs args)
        {
            RaiseCanExecuteChanged();
        }
    }
}
