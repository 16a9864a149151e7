/*
 * A non-generic IList that can also add or remove several items per call.
 */
using System.Collections;
using System.Collections.Generic;

namespace BrinoZo
{
    public interface IRangeList : IList
    {
        void Add(IEnumerable items);
        void Remove(IEnumerable items);
    }
}
