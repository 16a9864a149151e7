using System.Collections.Generic;

namespace BrinoZo.Collections
{
    public static class CollectionsHelper
    {
        /// <summary>
        /// Makes target hold the items of source, in source's order, without replacing the target
        /// instance.
        /// </summary>
        public static void SynchronizeCollection<T>(ICollection<T> target, IEnumerable<T> source)
        {
            if (ReferenceEquals(target, source))
            {
                return;
            }

            target.Clear();
            foreach (var item in source)
            {
                target.Add(item);
            }
        }
    }
}
