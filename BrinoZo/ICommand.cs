/*
 * Extends the WPF ICommand with a variant whose Execute returns a value and one with typed
 * CanExecute and Execute parameters.
 */
using System.Windows.Input;

namespace BrinoZo
{
    public interface ICommandWithReturn<out T> : ICommand
    {
        T Execute();
    }

    public interface ICommand<in T> : ICommand
    {
        bool CanExecute(T parameter);
        void Execute(T parameter);
    }
}
