/*
 * Combines two ICommand instances into one BaseCommand. Execute runs the first and then the
 * second, both with a null parameter, and CanExecute is true only when both report true.
 * CanExecuteChanged handlers are counted so the inner commands are hooked when the first handler
 * is added and unhooked when the count falls back to zero. Their change notifications are passed
 * to the base class's OnCanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace BrinoZo
{
    /// <summary>
    /// Groups two commands, i.e. executes both and can only execute if both can execute
    /// </summary>
    public class  GroupCommand : BaseCommand
    {
        private readonly ICommand _firstCommand;
        private readonly ICommand _secondCommand;

        /// <summary>
        /// Number of handlers added to CanExecuteChanged; only its moves between 0 and 1 touch the
        /// inner commands.
        /// </summary>
        private int _registerCount = 0;

        public GroupCommand(ICommand firstCommand, ICommand secondCommand)
        {
            if (firstCommand == null)
                throw new ArgumentNullException("firstCommand");
            if (secondCommand == null)
                throw new ArgumentNullException("secondCommand");

            _firstCommand = firstCommand;
            _secondCommand = secondCommand;
        }

        public override void Execute()
        {
            // If the first command throws, the second does not run; CanExecute is not checked
            // here.
            _firstCommand.Execute(null);
            _secondCommand.Execute(null);
        }

        public override bool CanExecute()
        {
            return _firstCommand.CanExecute(null) && _secondCommand.CanExecute(null);
        }

        public override event EventHandler CanExecuteChanged
        {
            add
            {
                base.CanExecuteChanged += value;
                // Post-increment is true only for the first handler, so each inner command gets a
                // single subscription however many handlers are added.
                if (_registerCount++ == 0)
                {
                    _firstCommand.CanExecuteChanged += OnCommandOnCanExecuteChanged;
                    _secondCommand.CanExecuteChanged += OnCommandOnCanExecuteChanged;
                }
            }

            remove
            {
                base.CanExecuteChanged -= value;
                // Unhooking at zero leaves the inner commands holding no reference to this
                // instance's handler.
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
