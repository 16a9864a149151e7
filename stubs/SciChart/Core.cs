// Stand-in for SciChart (not served here): suspending updates, bindable base, moving average, extensions.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace SciChart.Core.Framework
{
    public interface IUpdateSuspender : IDisposable
    {
        bool IsSuspended { get; }
        bool ResumeTargetOnDispose { get; set; }
        object Tag { get; }
    }

    public interface ISuspendable
    {
        IUpdateSuspender SuspendUpdates();
        void ResumeUpdates(IUpdateSuspender suspender);
        void DecrementSuspend();
        bool IsSuspended { get; }
    }

    /// <summary>Counts nested suspensions of a target; disposing resumes it once.</summary>
    public class UpdateSuspender : IUpdateSuspender
    {
        private readonly SuspendCounter _counter;
        private readonly ISuspendable _target;
        private bool _disposed;

        public UpdateSuspender(ISuspendable target, SuspendCounter counter, object tag = null)
        {
            _target = target;
            _counter = counter;
            Tag = tag;
            ResumeTargetOnDispose = true;
            _counter.Count++;
        }

        public bool IsSuspended => _counter.Count > 0;
        public bool ResumeTargetOnDispose { get; set; }
        public object Tag { get; }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (ResumeTargetOnDispose) _target.ResumeUpdates(this);
            else _target.DecrementSuspend();
        }
    }

    public class SuspendCounter
    {
        public int Count;
    }
}

namespace SciChart.Data.Model
{
    public class BindableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace SciChart.Charting.Visuals
{
    /// <summary>Average of the last <c>length</c> values pushed.</summary>
    public class MovingAverage
    {
        private readonly double[] _window;
        private int _count;
        private int _next;
        private double _sum;

        public MovingAverage(int length)
        {
            _window = new double[length];
            Current = double.NaN;
        }

        public double Current { get; private set; }

        public MovingAverage Push(double value)
        {
            if (_count == _window.Length) _sum -= _window[_next];
            else _count++;
            _window[_next] = value;
            _sum += value;
            _next = (_next + 1) % _window.Length;
            Current = _sum / _count;
            return this;
        }
    }
}

namespace SciChart.Charting.Common.Extensions
{
    public static class DependencyObjectExtensions
    {
        /// <summary>Depth-first search of the visual tree for the first child of type T.</summary>
        public static T FindVisualChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                var inner = child.FindVisualChild<T>();
                if (inner != null) return inner;
            }
            return null;
        }
    }
}

namespace SciChart.Core.Extensions
{
    public static class ComparableExtensions
    {
        /// <summary>A TimeSpan as is; a number as a count of TimeSpan ticks.</summary>
        public static TimeSpan ToTimeSpan(this IComparable value)
        {
            return value is TimeSpan timeSpan ? timeSpan : TimeSpan.FromTicks(Convert.ToInt64(value));
        }
    }
}
