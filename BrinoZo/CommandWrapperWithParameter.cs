/*
 * Wraps a typed command with a fixed parameter captured at construction. The wrapper forwards the
 * child's CanExecuteChanged. Its Execute and CanExecute ignore their own argument and pass the
 * stored Parameter instead.
 */
namespace BrinoZo
{
    public class CommandWrapperWithParameter<T> : BaseCommand<T>
    {
        private readonly ICommand<T> _childCommand;

        public CommandWrapperWithParameter(ICommand<T> childCommand, T parameter)
        {
            _childCommand = childCommand;
            _childCommand.CanExecuteChanged += (sender, args) => OnCanExecuteChanged();

            Parameter = parameter;
        }

        public T Parameter { get; private set; }

        public override void Execute(T parameter)
        {
            _childCommand.Execute(Parameter);
        }

        public override bool CanExecute(T parameter)
        {
            return _childCommand.CanExecute(Parameter);
        }
    }
}
