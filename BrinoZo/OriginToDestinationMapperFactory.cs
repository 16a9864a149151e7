using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace BrinoZo
{
    /// <summary>
    /// Creates an IOriginToDestinationMapper instance from the specified IItemsSynchronizerMapper instance.
    /// </summary>
    /// <typeparam name="S">Source element class.</typeparam>
    /// <typeparam name="T">Target element class.</typeparam>
    public static class OriginToDestinationMapperFactory<S, T>
    {
        /// <summary>
        /// Gets a mapper instance used for mapping elements S to T.
        /// </summary>
        /// <param name="mapper">An IItemsSynchronizerMapper instance that provides the methods used by this Mapper instance.</param>
        /// <param name="factoryMethod">A factory method that create the new S instances.</param>
        /// <returns>An IOriginToDestinationMapper{S, T} instance that uses {!mapper} to map S to T (left to right mapping).</returns>
        public static IOriginToDestinationMapper<S, T> GetSourceToDestinationMapper(
            IItemsSynchronizerMapper<S, T> mapper, System.Func<S, T> factoryMethod)
        {
            // The adapter returned here and one from GetDestinationToSourceMapper can share a
            // single mapper, so pairs recorded in either direction are visible to both.
            return new SourceToTargetMapper(mapper, factoryMethod);
        }

        /// <summary>
        /// Gets a mapper instance used for mapping elements T to S.
        /// </summary>
        /// <param name="mapper">An IItemsSynchronizerMapper instance that provides the methods used by this Mapper instance.</param>
        /// <param name="factoryMethod">A factory method that create the new T instances.</param>
        /// <returns>An IOriginToDestinationMapper{T, S} instance that uses {!mapper} to map T to S (right to left mapping).</returns>
        public static IOriginToDestinationMapper<T, S> GetDestinationToSourceMapper(
            IItemsSynchronizerMapper<S, T> mapper, System.Func<T, S> factoryMethod)
        {
            return new TargetToSourceMapper(mapper, factoryMethod);
        }

        #region Private classes

        /// <summary>
        /// Left-to-right adapter: the origin is S and the destination is T. Every call passes
        /// straight through to the mapper in the same argument order.
        /// </summary>
        private class SourceToTargetMapper : IOriginToDestinationMapper<S, T>
        {
            private readonly IItemsSynchronizerMapper<S, T> _mapper;
            private readonly System.Func<S, T> _factoryMethod;

            public SourceToTargetMapper(IItemsSynchronizerMapper<S, T> mapper, System.Func<S, T> factoryMethod)
            {
                _mapper = mapper;
                _factoryMethod = factoryMethod;
            }

            public void AddOriginToDestination(S originItem, T destinationItem)
            {
                _mapper.AddSourceToTarget(originItem, destinationItem);
            }

            public void AddOriginToDestinationRange(ICollection<S> originItems, ICollection<T> destinationItem)
            {
                _mapper.AddSourceToTargetRange(originItems, destinationItem);
            }

            public void RemoveOrigin(S removedItem)
            {
                _mapper.RemoveSource(removedItem);
            }

            public System.Func<S, T> FactoryDelegate
            {
                get { return _factoryMethod; }
            }

            public T GetDestinationFromOrigin(S originItem)
            {
                return _mapper.GetTargetFromSource(originItem);
            }

            public void Clear()
            {
                _mapper.Clear();
            }
        }

        /// <summary>
        /// Right-to-left adapter over the same S-to-T mapper. Arguments are swapped on the way in,
        /// so the mapper always stores pairs as (S, T) whichever side added them.
        /// </summary>
        private class TargetToSourceMapper : IOriginToDestinationMapper<T, S>
        {
            private readonly IItemsSynchronizerMapper<S, T> _mapper;
            private readonly System.Func<T, S> _factoryMethod;

            public TargetToSourceMapper(IItemsSynchronizerMapper<S, T> mapper, System.Func<T, S> factoryMethod)
            {
                _mapper = mapper;
                _factoryMethod = factoryMethod;
            }

            public void AddOriginToDestination(T originItem, S destinationItem)
            {
                _mapper.AddSourceToTarget(destinationItem, originItem);
            }

            public void AddOriginToDestinationRange(ICollection<T> originItems, ICollection<S> destinationItem)
            {
                // The destination items go first because the mapper's first parameter is always
                // the S side.
                _mapper.AddSourceToTargetRange(destinationItem, originItems);
            }

            public void RemoveOrigin(T removedItem)
            {
                // The origin here is a T, so removal goes through RemoveTarget rather than
                // RemoveSource.
                _mapper.RemoveTarget(removedItem);
            }

            public System.Func<T, S> FactoryDelegate
            {
                get { return _factoryMethod; }
            }

            public S GetDestinationFromOrigin(T originItem)
            {
                return _mapper.GetSourceFromTarget(originItem);
            }

            public void Clear()
            {
                _mapper.Clear();
            }
        }

        #endregion
    }

    /// <summary>
    /// A trivial implementation of an IItemsSynchronizerMapper.
    /// Don't implement anything of what is required. Only Clear(), AddSourceToTarget(), AddSourceToTargetRange(), RemoveSource() and RemoveTarget() are implemented, as no-ops.
    /// </summary>
    /// <typeparam name="S">The type of the source elements.</typeparam>
    /// <typeparam name="T">The type of the target elements.</typeparam>
    public class DummyMapper<S, T> : IItemsSynchronizerMapper<S, T>
    {
        public void AddSourceToTarget(S sourceItem, T targetItem)
        {
        }

        public void AddSourceToTargetRange(ICollection<S> sourceItems, ICollection<T> targetItems)
        {
        }

        public void RemoveSource(S removedItem)
        {
        }

        public void RemoveTarget(T removedItem)
        {
        }

        /// <summary>
        /// Both lookups throw, so this mapper only suits callers that never ask for the paired
        /// item.
        /// </summary>
        public S GetSourceFromTarget(T targetItem)
        {
            throw new System.NotImplementedException();
        }

        public T GetTargetFromSource(S sourceItem)
        {
            throw new System.NotImplementedException();
        }

        public void Clear()
        {
        }
    }

    /// <summary>
    /// A mapper that is based on dictionary lookups in both directions.
    /// </summary>
    /// <typeparam name="S">The type of the source elements.</typeparam>
    /// <typeparam name="T">The type of the target elements.</typeparam>
    public class IndexedItemsSynchronizerMapper<S, T> : IItemsSynchronizerMapper<S, T>
    {
        #region IItemsSynchronizerMapper<S,T>

        /// <summary>
        /// Both keys are checked before either map is written. A rejected pair therefore leaves the
        /// two maps unchanged and still exact inverses of each other. A null item throws from the
        /// dictionary.
        /// </summary>
        public void AddSourceToTarget(S sourceItem, T targetItem)
        {
            if(_sourceToTargetMap.ContainsKey(sourceItem))
                throw new ItemsNotUniqueException();
            if(_targetToSourceMap.ContainsKey(targetItem))
                throw new ItemsNotUniqueException();
            _sourceToTargetMap[sourceItem] = targetItem;
            _targetToSourceMap[targetItem] = sourceItem;
        }

        /// <summary>
        /// Pairs items by enumeration position: the first source with the first target, and so on.
        /// Unequal counts throw before anything is added. A duplicate found part way through throws
        /// after the earlier pairs have already been added.
        /// </summary>
        public void AddSourceToTargetRange(ICollection<S> sourceItems, ICollection<T> targetItems)
        {
            if(sourceItems.Count!=targetItems.Count)
                throw new System.ArgumentException();
            using (var si = sourceItems.GetEnumerator())
            using (var ti = targetItems.GetEnumerator())
            {
                while (si.MoveNext() && ti.MoveNext())
                    AddSourceToTarget(si.Current, ti.Current);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the item is not mapped. The assertion checks that the
        /// reverse map still holds its partner.
        /// </summary>
        public void RemoveSource(S sourceItemToRemove)
        {
            var targetElement = _sourceToTargetMap[sourceItemToRemove];
            _sourceToTargetMap.Remove(sourceItemToRemove);
            Trace.Assert(_targetToSourceMap.ContainsKey(targetElement));
            _targetToSourceMap.Remove(targetElement);
        }

        public void RemoveTarget(T targetItemToRemove)
        {
            var sourceElement=_targetToSourceMap[targetItemToRemove];
            Trace.Assert(_sourceToTargetMap.ContainsKey(sourceElement));
            _targetToSourceMap.Remove(targetItemToRemove);
            _sourceToTargetMap.Remove(sourceElement);
        }

        public S GetSourceFromTarget(T targetItem)
        {
            return _targetToSourceMap[targetItem];
        }

        public T GetTargetFromSource(S sourceItem)
        {
            return _sourceToTargetMap[sourceItem];
        }

        public void Clear()
        {
            _targetToSourceMap.Clear();
            _sourceToTargetMap.Clear();
        }
        #endregion

        #region data members
        /// <summary>
        /// The two dictionaries are kept as exact inverses: every add and removal touches both.
        /// Items are compared with the Equals and GetHashCode of S and T.
        /// </summary>
        readonly Dictionary<S, T> _sourceToTargetMap = new Dictionary<S, T>();
        readonly Dictionary<T, S> _targetToSourceMap = new Dictionary<T, S>();
        #endregion
    }

    /// <summary>
    /// Exception raised when adding to a mapper {!S} and/or {!T} elements that are already in the mapper.
    /// </summary>
    public class ItemsNotUniqueException : System.Exception
    {
        public ItemsNotUniqueException() : base()
        {
        }
    }
}
