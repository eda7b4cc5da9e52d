// Stand-in for Il2CppInterop's array wrappers (the interop runtime is not available here).
// A plain managed array inside. (Il2CppStructArray is not needed: the engine stand-ins take plain
// float[].)
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>, ICopyWith
    {
        internal T[] _items;

        internal Il2CppArrayBase(T[] items) { _items = items ?? Array.Empty<T>(); }

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        object ICopyWith.CopyWith(Func<object, object> copyItem)
        {
            var c = (Il2CppArrayBase<T>)MemberwiseClone();
            c._items = new T[_items.Length];
            for (int i = 0; i < _items.Length; i++) c._items[i] = (T)copyItem(_items[i]);
            return c;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] arr) : base((T[])arr?.Clone()) { }
    }
}
