// Stand-in for Mirror's SyncList<T> (networking library, replaced by a small working one): a list;
// there is no wire sync in the one-process host.
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    /// <summary>
    /// Unlike Mirror's SyncList, a SyncObject that records each change for syncing and raises
    /// change callbacks, this one only wraps a List&lt;T&gt;. Edits are not recorded or announced,
    /// and IsReadOnly is always false.
    /// </summary>
    public class SyncList<T> : IList<T>, IReadOnlyList<T>
    {
        private readonly List<T> objects;
        private readonly IEqualityComparer<T> comparer;

        public SyncList() : this(EqualityComparer<T>.Default)
        {
        }

        public SyncList(IEqualityComparer<T> comparer)
        {
            this.comparer = comparer ?? EqualityComparer<T>.Default;
            objects = new List<T>();
        }

        public int Count => objects.Count;

        public bool IsReadOnly => false;

        public T this[int i]
        {
            get { return objects[i]; }
            set
            {
                objects[i] = value;
            }
        }

        public void Add(T item)
        {
            objects.Add(item);
        }

        public void Clear()
        {
            objects.Clear();
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);

        public int IndexOf(T item)
        {
            for (int i = 0; i < objects.Count; i++)
            {
                if (comparer.Equals(item, objects[i])) return i;
            }
            return -1;
        }

        public void Insert(int index, T item)
        {
            objects.Insert(index, item);
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            objects.RemoveAt(index);
        }

        public List<T>.Enumerator GetEnumerator() => objects.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }
}
