/*
 * Minimal contract for an object that performs one parameterless action.
 */
namespace BrinoZo.UndoRedo
{
    public interface IInvoker
    {
        void Invoke();
    }
}
