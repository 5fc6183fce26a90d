// Stand-in for Il2CppInterop (Il2CppInterop.Runtime.InteropTypes.Arrays), used because there is no IL2CPP runtime
// here; it works over managed reflection: an interop array is a fixed-size view over a plain managed T[].

using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Gives non-generic access to the managed array behind an interop array.</summary>
    internal interface IManagedArray
    {
        System.Array ManagedArray { get; }
    }

    /// <summary>Fixed-size interop array over a managed T[]; Add, Insert, Remove and Clear throw NotSupportedException.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IList<T>, IManagedArray
    {
        private readonly T[] array;

        protected Il2CppArrayBase(T[] array)
        {
            this.array = array;
        }

        System.Array IManagedArray.ManagedArray => array;

        public int Length => array.Length;

        public int Count => array.Length;

        bool ICollection<T>.IsReadOnly => true;

        public T this[int index]
        {
            get => array[index];
            set => array[index] = value;
        }

        public int IndexOf(T item)
        {
            return System.Array.IndexOf(array, item);
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }

        public void CopyTo(T[] destination, int arrayIndex)
        {
            array.CopyTo(destination, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)array).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void ICollection<T>.Add(T item) => throw FixedSize();

        void ICollection<T>.Clear() => throw FixedSize();

        bool ICollection<T>.Remove(T item) => throw FixedSize();

        void IList<T>.Insert(int index, T item) => throw FixedSize();

        void IList<T>.RemoveAt(int index) => throw FixedSize();

        private static System.NotSupportedException FixedSize()
        {
            return new System.NotSupportedException("Il2Cpp arrays have a fixed size.");
        }

        /// <summary>The backing managed array (null for null).</summary>
        public static implicit operator T[](Il2CppArrayBase<T> array)
        {
            return array?.array;
        }
    }
}
