/*
 * LINQ-style extension helpers over IEnumerable<T>: side-effect iteration, concatenation, tuple
 * pairing and flattening, grouping of consecutive values into ranges or key chunks, duplicate
 * detection, arg-max selection, background list materialisation and a debug string. Most are lazy
 * iterators that do no work until enumerated; SelectManyWithSource validates its arguments
 * eagerly. ChunkBy hands out Chunk groups that share one source enumerator and copy elements on
 * demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BrinoZo
{
  public static class EnumerableExtensions
  {
    public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
    {
      foreach (var item in enumerable)
        action(item);
    }

    public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T, int> action)
    {
      // Starts at -1 and pre-increments, so the first item receives index 0.
      var i = -1;
      foreach (var item in enumerable)
        action(item, ++i);
    }

    public static IEnumerable<T> Concat<T>(this IEnumerable<T> enumerable, params T[] items)
    {
      // The cast makes the call bind to Enumerable.Concat instead of recursing into this params
      // overload.
      return enumerable.Concat((IEnumerable<T>)items);
    }
    
    public static IEnumerable<T> ConcatNotNull<T>(this IEnumerable<T> enumerable, T item)
    {
      // For non-nullable value types this test is never true, so the item is always appended.
      if (item == null)
        return enumerable;
      return enumerable.Concat(item);
    }
    
    /// <summary>
    /// Projects each element of a sequence to an IEnumerable and iterates through each 
    /// enumerable element, producing a tuple of original element and enumerable element.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TResult">The type of the elements of the sequence returned by selector. </typeparam>
    /// <param name="source">A sequence of values to project.</param>
    /// <param name="selector">A transform function to apply to each element.</param>
    /// <returns>A sequence whose elements are tuples produced by iterating through the selector function applied to each element of the input sequence.</returns>
    public static IEnumerable<Tuple<TSource, TResult>> SelectManyWithSource<TSource, TResult>(this IEnumerable<TSource> source, 
      Func<TSource, IEnumerable<TResult>> selector)
    {
      if (source == null)
      {
        throw new ArgumentNullException("source");
      }
      if (selector == null)
      {
        throw new ArgumentNullException("selector");
      }
      // Split into a validating method and an iterator so null arguments throw at call time rather
      // than at first enumeration.
      return SelectManyWithSourceIterator<TSource, TResult>(source, selector);
    }

    private static IEnumerable<Tuple<TSource, TResult>> SelectManyWithSourceIterator<TSource, TResult>(IEnumerable<TSource> source,
      Func<TSource, IEnumerable<TResult>> selector)
    {
      foreach (TSource element in source)
      {
        foreach (TResult subElement in selector(element))
        {
          yield return new Tuple<TSource, TResult>(element, subElement);
        }
      }
    }

    /// <summary>
    /// Merges runs where each element equals next of the previous one, e.g. next = x+1 on
    /// [1,2,3,5,6,9] yields [1..3], [5..6], [9..9]. Order is taken as given, an empty sequence
    /// yields nothing, and a repeated value such as [1,1] starts a new range each time.
    /// </summary>
    public static IEnumerable<Range<T>> ToContiguousRanges<T>(this IEnumerable<T> sequence, Func<T, T> next)
    {
      using (var enumerator = sequence.GetEnumerator()) if (enumerator.MoveNext())
      {
        var lastRange = new Range<T>(enumerator.Current, enumerator.Current);

        while (enumerator.MoveNext())
        {
          if (Equals(next(lastRange.Max), enumerator.Current))
          {
            lastRange = new Range<T>(lastRange.Min, enumerator.Current);
          }
          else
          {
            yield return lastRange;
            lastRange = new Range<T>(enumerator.Current, enumerator.Current);
          }
        }
        yield return lastRange;
      }
    }

    /// <summary>
    /// Stops at the first repeated item; an empty sequence returns false.
    /// </summary>
    public static bool HasDuplicates<T>(this IEnumerable<T> subjects)
    {
      return subjects.HasDuplicates(EqualityComparer<T>.Default);
    }

    public static bool HasDuplicates<T>(this IEnumerable<T> subjects, IEqualityComparer<T> comparer)
    {
      if (subjects == null)
        throw new ArgumentNullException("subjects");
      if (comparer == null)
        throw new ArgumentNullException("comparer");

      var seen = new HashSet<T>(comparer);
      foreach (var item in subjects)
      {
        if (!seen.Add(item))
          return true;
      }
      return false;
    }

    /// <summary>
    /// One group of ChunkBy, holding its elements in a linked list that grows as the shared
    /// enumerator is advanced, so the group can be enumerated again from _head.
    /// </summary>
    private class Chunk<TKey, TSource> : IGrouping<TKey, TSource>, IDisposable
    {
      private class ChunkItem
      {
        public readonly TSource Value;
        public ChunkItem Next;

        public ChunkItem(TSource value)
        {
          Value = value;
        }
      }

      private readonly TKey _key;
      private IEnumerator<TSource> _enumerator;
      private Func<TSource, bool> _predicate;

      private readonly ChunkItem _head;
      private ChunkItem _tail;
      private bool _isLastSourceElement;
      private readonly object _mLock;
      public Chunk(TKey key, IEnumerator<TSource> enumerator, Func<TSource, bool> predicate)
      {
        _key = key;
        _enumerator = enumerator;
        _predicate = predicate;

        // The caller must have already moved the enumerator onto this chunk's first element.
        _head = new ChunkItem(enumerator.Current);
        _tail = _head;
        _mLock = new object();
      }

      bool DoneCopyingChunk
      {
        get { return _tail == null; }
      }

      /// <summary>
      /// Advancing past the chunk leaves the shared enumerator on the next chunk's first element,
      /// which ChunkBy reads as the next key; dropping the enumerator then marks this chunk
      /// complete, since _tail.Next is null and _tail becomes null.
      /// </summary>
      void CopyNextChunkElement()
      {
        _isLastSourceElement = !_enumerator.MoveNext();
        if (_isLastSourceElement || !_predicate(_enumerator.Current))
        {
          _enumerator = null;
          _predicate = null;
        }
        else
        {
          _tail.Next = new ChunkItem(_enumerator.Current);
        }
        _tail = _tail.Next;
      }

      /// <returns>true if all elements in chunk are copied from the source.</returns>
      internal bool CopyAllChunkElements()
      {
        while (true)
        {
          lock (_mLock)
          {
            if (DoneCopyingChunk)
              return _isLastSourceElement;
            CopyNextChunkElement();
          }
        }
      }


      public TKey Key
      {
        get { return _key; }
      }

      /// <summary>
      /// Yields buffered items and copies one more under the lock only when the reader reaches the
      /// tail.
      /// </summary>
      public IEnumerator<TSource> GetEnumerator()
      {
        var current = _head;
        while (current != null)
        {
          yield return current.Value;
          lock (_mLock)
          {
            if (current == _tail)
              CopyNextChunkElement();
          }
          current = current.Next;
        }
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
      public void Dispose()
      {
        if (_enumerator != null)
          _enumerator.Dispose();
      }
    }

    
    public static IEnumerable<IGrouping<TKey, TSource>> ChunkBy<TSource, TKey>(
      this IEnumerable<TSource> source,
      Func<TSource, TKey> keySelector)
    {
      return source.ChunkBy(keySelector, EqualityComparer<TKey>.Default);
    }

    /// <summary>
    /// Groups only consecutive elements with equal keys, so keys [a,a,b,a] give three chunks a(2),
    /// b(1), a(1); an empty source yields none.
    /// </summary>
    public static IEnumerable<IGrouping<TKey, TSource>> ChunkBy<TSource, TKey>(
      this IEnumerable<TSource> source,
      Func<TSource, TKey> keySelector,
      IEqualityComparer<TKey> comparer)
    {
      using (IEnumerator<TSource> enumerator =
        source.GetEnumerator())
      {
        if (enumerator.MoveNext())
        {
          while (true)
          {
            // Each iteration declares a fresh key, so every chunk's predicate compares against its
            // own key.
            TKey key = keySelector(enumerator.Current);
            var chunk = new Chunk<TKey, TSource>(key,
              enumerator,
              value => comparer.Equals(key, keySelector(value)));
            yield return chunk;
            // A true result means the source ended inside this chunk, so no further chunk is
            // started.
            if (chunk.CopyAllChunkElements())
              yield break;
          }
        }
      }
    }

    /// <summary>
    /// Stops at the shorter sequence, e.g. lengths 3 and 2 give 2 tuples; the first enumerator is
    /// advanced once more than the second when it runs out first.
    /// </summary>
    public static IEnumerable<Tuple<TFirst, TSecond>> MakeTupleEnumerable<TFirst, TSecond>(this IEnumerable<TFirst> firstEnumerable,
      IEnumerable<TSecond> secondEnumerable)
    {
      using (var firstEnumerator = firstEnumerable.GetEnumerator())
      using (var secondEnumerator = secondEnumerable.GetEnumerator())
        while (firstEnumerator.MoveNext() && secondEnumerator.MoveNext())
          yield return new Tuple<TFirst, TSecond>(firstEnumerator.Current, secondEnumerator.Current);
    }
    
    /// <summary>
    /// Throws on an empty sequence; a single item is returned without calling selectFunc. The
    /// strict comparison keeps the earliest item among equal maxima.
    /// </summary>
    public static TSource ArgMax<TSource>(this IEnumerable<TSource> items,
      Func<TSource, IComparable> selectFunc)
    {
      using (var enumerator = items.GetEnumerator())
      {
        if (!enumerator.MoveNext())
          throw new InvalidOperationException("Sequence has no elements.");

        var maxItem = enumerator.Current;
        if (!enumerator.MoveNext())
          return maxItem;

        var maxValue = selectFunc(maxItem);

        do
        {
          var nextValue = selectFunc(enumerator.Current);
          if (maxValue.CompareTo(nextValue) < 0)
          {
            maxItem = enumerator.Current;
            maxValue = nextValue;
          }
        } while (enumerator.MoveNext());
        return maxItem;
      }
    }

    public static Task<List<T>> ToListAsync<T>(this IEnumerable<T> enumerable)
    {
      // The whole enumeration runs on a thread-pool thread, so the source must tolerate being read
      // off the caller's thread.
      return Task.Run(() => enumerable.ToList());
    }
    
    /// <summary>
    /// Null gives an empty string, an empty sequence gives "{  }", and [1,2] gives "{ 1, 2 }".
    /// </summary>
    public static string ToDebugString<T>(this IEnumerable<T> enumerable)
    {
      if (enumerable == null)
        return "";
      var sb = new StringBuilder();
      foreach (var item in enumerable)
    {
        if (sb.Length > 0)
          sb.Append(", ");
        sb.Append(item);
      }
      return "{ " + sb + " }";
    }
  }
}
