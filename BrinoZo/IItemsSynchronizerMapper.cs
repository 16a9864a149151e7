/*
 * Two-way mapping between source and target items: pairs are added singly or as parallel
 * collections, removed from either side, looked up in either direction, or all cleared.
 */
using System.Collections.Generic;

namespace BrinoZo
{
    public interface IItemsSynchronizerMapper<S, T>
    {
        void AddSourceToTarget(S sourceItem, T targetItem);
        void AddSourceToTargetRange(ICollection<S> sourceItems, ICollection<T> targetItems);
        void RemoveSource(S removedItem);
        void RemoveTarget(T removedItem);

        S GetSourceFromTarget(T targetItem);
        T GetTargetFromSource(S sourceItem);
        void Clear();
    }
}
