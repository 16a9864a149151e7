/*
 * Both ICommand<T> instances receive the same parameter: the first is executed before the second,
 * and CanExecute is true only when both accept it. Registrations on CanExecuteChanged are counted,
 * so the inner commands are subscribed once on the first registration and released after the last
 * removal. Their notifications are passed on through OnCanExecuteChanged.
 */
using System;

namespace BrinoZo
{
    public class GroupCommand<T> : BaseCommand<T>
    {
        private readonly ICommand<T> _firstCommand;

        private readonly ICommand<T> _secondCommand;

        /// <summary>
        /// Handlers currently added to CanExecuteChanged; the inner subscriptions exist only while
        /// this is above zero.
        /// </summary>
        private int _registerCount = 0;

        public GroupCommand(ICommand<T> firstCommand, ICommand<T> secondCommand)
        {
            if (firstCommand == null)
                throw new ArgumentNullException("firstCommand");
            if (secondCommand == null)
                throw new ArgumentNullException("secondCommand");

            _firstCommand = firstCommand;
            _secondCommand = secondCommand;
        }

        public override void Execute(T parameter)
        {
            _firstCommand.Execute(parameter);
            _secondCommand.Execute(parameter);
        }

        public override bool CanExecute(T parameter)
        {
            // && short-circuits, so the second command's CanExecute is not called when the first
            // returns false.
            return _firstCommand.CanExecute(parameter) && _secondCommand.CanExecute(parameter);
        }

        public override event EventHandler CanExecuteChanged
        {
            add
            {
                base.CanExecuteChanged += value;
                // Post-increment is true only for the first handler, so the inner commands are
                // subscribed exactly once.
                if (_registerCount++ == 0)
                {
                    _firstCommand.CanExecuteChanged += OnCommandOnCanExecuteChanged;
                    _secondCommand.CanExecuteChanged += OnCommandOnCanExecuteChanged;
                }
            }

            remove
            {
                base.CanExecuteChanged -= value;
                if (--_registerCount == 0)
                {
                    _firstCommand.CanExecuteChanged -= OnCommandOnCanExecuteChanged;
                    _secondCommand.CanExecuteChanged -= OnCommandOnCanExecuteChanged;
                }
            }
        }

        private void OnCommandOnCanExecuteChanged(object sender, EventArgs args)
        {
            OnCanExecuteChanged();
        }
    }
}
