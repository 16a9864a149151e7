/*
 * Base class for a workflow step. The subclass supplies the name, while the base keeps the step's
 * position, completion, enabled and visible flags. Each flag raises a property-change notification
 * only when its value really changes. Steps start enabled and visible, not done, at index zero.
 */
using BrinoZo;

namespace AffinityAnalysis.ViewModel
{
    public abstract class BaseWorkflowStepViewModel : ObservableObject, IWorkflowViewModel
    {
        private int _Index;
        private bool _Enabled = true;
        private bool _Visible = true;
        private bool _IsDone;

        public abstract string Name { get; }

        /// <summary>
        /// Assigning the value it already holds raises nothing, so bindings are refreshed only on
        /// real changes.
        /// </summary>
        public int Index
        {
            get { return _Index; }
            set
            {
                if (_Index != value)
                {
                    _Index = value;
                    RaisePropertyChanged(() => Index);
                }
            }
        }
        
        public bool IsDone
        {
            get { return _IsDone; }
            set
            {
                if (value != _IsDone)
                {
                    _IsDone = value;
                    RaisePropertyChanged(() => IsDone);
                }
            }
        }

        /// <summary>
        /// Defaults to true from the field initializer, like Visible.
        /// </summary>
        public bool Enabled
        {
            get { return _Enabled; }
            set
            {
                if (_Enabled != value)
                {
                    _Enabled = value;
                    RaisePropertyChanged(() => Enabled);
                }
            }
        }

        public bool Visible
        {
            get { return _Visible; }
            set
            {
                if (_Visible != value)
                {
                    _Visible = value;
                    RaisePropertyChanged(() => Visible);
                }
            }
        }
    }
}
