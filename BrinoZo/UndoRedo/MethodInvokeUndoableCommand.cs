/*
 * Undoable command built from two invokers, one run on Execute and one on Undo. Its description is
 * empty, so UndoManager logs fall back to the type name; dirtiness defaults to true.
 */
namespace BrinoZo.UndoRedo
{
	public class MethodInvokeUndoableCommand : BaseUndoableCommand
	{
		private readonly IInvoker _executeMethod;
		private readonly IInvoker _undoMethod;
		private readonly bool _makesDirty;

		public MethodInvokeUndoableCommand(IInvoker executeMethod, IInvoker undoMethod, bool makesDirty = true)
		{
			_executeMethod = executeMethod;
			_undoMethod = undoMethod;
			_makesDirty = makesDirty;
		}

		public override string CommandDescription
		{
			get { return ""; }
		}

		public override bool MakesDirty
		{
			get { return _makesDirty; }
		}

		public override void Execute()
		{
			_executeMethod.Invoke();
		}

		public override void Undo()
		{
			_undoMethod.Invoke();
		}
	}
}
