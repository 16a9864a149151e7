/*
 * Holds one point's name, value and nullable selection state for binding; each setter stores the
 * value and raises a change notification with the property's name only when the new value differs.
 */
using System;
using SytaVel.Util.Util;

namespace SytaVel.Util.SampleData.AnalysisTreeSample
{
    /// <summary>
    /// Analysis-tree leaf for one point of a run: a name, a value and a tri-state selection.
    /// </summary>
    public class PointViewModel : ViewModelBase
    {
        private string name;
        public string Name
        {
            get { return name; }
            set
            {
                // String comparison is by content, so assigning equal text raises nothing.
                if (value != name)
                {
                    name = value;
                    this.OnPropertyChanged("Name");
                }
            }
        }

        private int value;
        public int Value
        {
            get { return value; }
            set
            {
                if (value != this.value)
                {
                    this.value = value;
                    this.OnPropertyChanged("Value");
                }
            }
        }

        private bool? state;
        public bool? State
        {
            get { return state; }
            set
            {
                // Null, true and false are three distinct states here, so moving to or from null
                // also notifies.
                if (value != state)
                {
                    state = value;
                    this.OnPropertyChanged("State");
                }
            }
        }

        public PointViewModel() { }
    }
}
