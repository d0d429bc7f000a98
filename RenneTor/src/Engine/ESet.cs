using System.Collections.Generic;

namespace RenneTor
{
    /// <summary>
    /// A set that keeps the order in which its items were added.
    /// </summary>
    public class ESet<T> : IEnumerable<T>
    {
        readonly List<T> list = new List<T>();
        readonly HashSet<T> set = new HashSet<T>();

        public int Count => list.Count;

        public void AddWithCheckAlreadyContained(T item)
        {
            if (set.Add(item))
                list.Add(item);
        }

        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => list.GetEnumerator();
    }
}
