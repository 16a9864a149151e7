/*
 * Undoable command whose Execute returns a result, declared alongside the base interface's void
 * Execute.
 */
namespace BrinoZo.UndoRedo
{
    public interface IUndoableCommandWithReturn<out T>: IUndoableCommand
    {
        T Execute();
    }
}
