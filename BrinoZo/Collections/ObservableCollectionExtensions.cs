using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace BrinoZo.Collections
{
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        ///     Sorts the entire collection based on a lambda function that takes an instance of the item type and return a result of type IComparable
        /// </summary>
        /// <param name="observable">The collection to sort</param>
        /// <param name="func">A function that takes an instance of the item type and returns a viable key to sort on</param>
        /// <exception cref="ArgumentNullException">
        ///     The collection and the lambda function must not be null.
        /// </exception>
        /// <example>
        ///     myCollection.Sort(item => item.Foo)
        /// </example>
        public static void Sort<T>(this ObservableCollection<T> observable, Func<T, IComparable> func)
        {
            if (observable == null)
                throw new ArgumentNullException("observable");
            if (func == null)
                throw new ArgumentNullException("func");

            // OrderBy is stable, so items with equal keys keep their relative order; the sorted
            // copy is the target layout.
            var orderBy = observable.OrderBy(func).ToList();
            var index = 0;

            // Items are moved in place with Move rather than cleared and re-added, so bound views
            // get move notifications instead of a reset.
            while (index < orderBy.Count)
            {
                // Keys are compared, not items, so a slot holding a different item with an equal
                // key counts as already sorted.
                var comp = observable[index];
                var obj1 = func(comp);
                var obj2 = func(orderBy[index]);

                // Without a move, index stays put and the item now at this slot is checked again;
                // the loop only advances past slots whose key matches the target.
                if (!Equals(obj1, obj2))
                    observable.Move(index, orderBy.IndexOf(comp));
                else
                    index++;
            }
        }

        /// <summary>
        ///     Returns a readonly wrapper around the collection
        /// </summary>
        /// <typeparam name="T">The type of collection items</typeparam>
        /// <param name="observableCollection">The source collection</param>
        /// <returns>
        ///     Return type of <see cref="RangeObservableCollection{T}" /> will be
        ///     <see cref="ReadOnlyRangeObservableCollection{T}" />. If the source is NOT an instance of
        ///     <see cref="RangeObservableCollection{T}" /> the return will be
        ///     <see cref="ReadOnlyObservableCollection{T}" />.
        /// </returns>
        public static ReadOnlyObservableCollection<T> ToReadOnly<T>(this ObservableCollection<T> observableCollection)
        {
            // A range collection gets its own read-only wrapper type, so callers can test the
            // result for it.
            var rangeObservableCollection = observableCollection as RangeObservableCollection<T>;
            if (rangeObservableCollection != null)
            {
                return new ReadOnlyRangeObservableCollection<T>(rangeObservableCollection);    
            }
            return new ReadOnlyObservableCollection<T>(observableCollection);
        }
    }
}
