// Stand-in for Mirror's SyncList<T> (networking library, replaced by a small working one): a list
// whose changes raise Callback; there is no wire sync in the one-process host.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public class SyncList<T> : IList<T>, IReadOnlyList<T>
    {
        public enum Operation : byte
        {
            OP_ADD,
            OP_CLEAR,
            OP_INSERT,
            OP_REMOVEAT,
            OP_SET
        }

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

        public SyncList(IList<T> objects, IEqualityComparer<T> comparer = null)
        {
            this.comparer = comparer ?? EqualityComparer<T>.Default;
            this.objects = new List<T>(objects);
        }

        public event Action<Operation, int, T, T> Callback;

        public int Count => objects.Count;

        public bool IsReadOnly => false;

        public T this[int i]
        {
            get { return objects[i]; }
            set
            {
                if (comparer.Equals(objects[i], value)) return;
                T oldItem = objects[i];
                objects[i] = value;
                Callback?.Invoke(Operation.OP_SET, i, oldItem, value);
            }
        }

        public void Add(T item)
        {
            objects.Add(item);
            Callback?.Invoke(Operation.OP_ADD, objects.Count - 1, default, item);
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (T item in range) Add(item);
        }

        public void Clear()
        {
            objects.Clear();
            Callback?.Invoke(Operation.OP_CLEAR, 0, default, default);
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

        public int FindIndex(Predicate<T> match) => objects.FindIndex(match);

        public T Find(Predicate<T> match) => objects.Find(match);

        public List<T> FindAll(Predicate<T> match) => objects.FindAll(match);

        public void Insert(int index, T item)
        {
            objects.Insert(index, item);
            Callback?.Invoke(Operation.OP_INSERT, index, default, item);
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
            T oldItem = objects[index];
            objects.RemoveAt(index);
            Callback?.Invoke(Operation.OP_REMOVEAT, index, oldItem, default);
        }

        public int RemoveAll(Predicate<T> match)
        {
            int removed = 0;
            for (int i = objects.Count - 1; i >= 0; i--)
            {
                if (!match(objects[i])) continue;
                RemoveAt(i);
                removed++;
            }
            return removed;
        }

        public List<T>.Enumerator GetEnumerator() => objects.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }
}
