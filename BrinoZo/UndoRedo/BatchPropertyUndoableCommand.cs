/*
 * Records a value read through an expression at StartBatchOperation. At FinishBatchOperation it
 * reads the value again, and only if it changed does it hand a single property command, carrying
 * the first and last values, to the undo manager.
 */
using System;
using System.Linq.Expressions;

namespace BrinoZo.UndoRedo
{
    public class BatchPropertyUndoableCommand<T>
    {
        private readonly object _target;
        private readonly Expression<Func<T>> _actionExpression;
        private readonly string _description;

        private readonly T _initialValue;
        private readonly Func<T> _action;
        
        private BatchPropertyUndoableCommand(object target, Expression<Func<T>> actionExpression, string description)
        {
            _target = target;
            _actionExpression = actionExpression;
            _description = description;
            // The expression is compiled once and reused to read the value at both start and
            // finish.
            _action = actionExpression.Compile();

            // The starting value is captured at construction, so callers must create the batch
            // before making any changes.
            _initialValue = _action();
        }

        public static BatchPropertyUndoableCommand<T> StartBatchOperation(object target, Expression<Func<T>> action, string description)
        {
            return new BatchPropertyUndoableCommand<T>(target, action, description);
        }

        public void FinishBatchOperation()
        {
            var finalValue = _action();
            // Uses object.Equals, so null on both sides or equal values mean no change and no
            // command is recorded.
            if (Equals(finalValue, _initialValue))
                return;

            var setCommand = PropertyUndoableCommand.CreatePropertyUndoableCommandWithDefinedInitialValue<object, T>(_target, _actionExpression, (object)_initialValue, (object)_action(), _description, true);
            UndoManager.Instance.AddCommandAndExecute(setCommand);
        }
    }
}
