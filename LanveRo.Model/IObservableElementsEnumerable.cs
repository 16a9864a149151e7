namespace LanveRo.Model
{
    using System.Collections.Generic;
    using System.Collections.Specialized;

    /// <summary>
    /// A read-only sequence of elements that reports additions and removals through
    /// <see cref="INotifyCollectionChanged.CollectionChanged"/> (the wrappers of <see cref="AnalysisElementsAggregator"/>).
    /// </summary>
    public interface IObservableElementsEnumerable<out T> : IEnumerable<T>, INotifyCollectionChanged
    {
    }
}
