/*
 * Exposes a collection of Annotation-derived items as read-only. Count and enumeration go straight
 * to the inner collection, which this class never changes after construction.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PririVik.Renletia.DataModel.Types {
  public class ListOfReferences<T> : IReadOnlyCollection<T> where T : Annotation {
    private readonly ICollection<T> _references;

    public ListOfReferences() {
      _references = new Collection<T>();
    }

    /// <summary>
    /// Copies the source items into a new list, so later changes to the source are not seen.
    /// </summary>
    public ListOfReferences(IEnumerable<T> sourceCollection) {
      _references = new List<T>(sourceCollection);
    }

    public IEnumerator<T> GetEnumerator() => _references.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _references.GetEnumerator();
    public int Count => _references.Count;
  }
}
