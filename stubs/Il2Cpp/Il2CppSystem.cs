// Stand-in for the Il2Cpp corlib proxies (Il2CppSystem.*) that the interop layer generates
// (the interop runtime is not available here). Plain managed holders.
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        /// <summary>The runtime type of the object (its class name).</summary>
        public Type GetIl2CppType() => new Type(GetType());
    }

    public class Type : Object
    {
        private readonly System.Type _type;
        internal Type(System.Type type) { _type = type; }

        public string Name => _type.Name;
        public override string ToString() => _type.FullName;
    }

    /// <summary>Il2Cpp's Nullable (a boxed class there); new Nullable&lt;T&gt;() has no value.</summary>
    public class Nullable<T> : Object where T : struct
    {
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Il2Cpp's List&lt;T&gt;: a managed list inside.</summary>
    public class List<T> : Il2CppSystem.Object, ICopyWith
    {
        internal System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public List() { }

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool Contains(T item) => _items.Contains(item);

        object ICopyWith.CopyWith(Func<object, object> copyItem)
        {
            var c = (List<T>)MemberwiseClone();
            c.AssignNewPointer();
            c._items = new System.Collections.Generic.List<T>();
            foreach (T item in _items) c._items.Add((T)copyItem(item));
            return c;
        }
    }
}
