// Stand-in for Il2CppInterop's object base (the interop runtime is not available here).
// Every engine and game object derives from it. Pointer is a made-up native address, unique per
// object; it is the identity the mod keys dictionaries on.
using System;
using System.Reflection;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>
    /// Stand-in-only: marks a class as implementing Il2Cpp "interfaces" (which the interop layer
    /// shows as classes deriving from Il2CppSystem.Object), so that Cast/TryCast to such a class
    /// succeed. The cast gives a wrapper of the same Pointer, made with the interface class's
    /// (IntPtr) constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class Il2CppImplementsAttribute : Attribute
    {
        public Type[] Interfaces { get; }
        public Il2CppImplementsAttribute(params Type[] interfaces) { Interfaces = interfaces; }
    }

    // Stand-in only: containers (Il2Cpp arrays and lists) that Object.Instantiate copies item by item.
    internal interface ICopyWith
    {
        object CopyWith(Func<object, object> copyItem);
    }

    public abstract class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        private IntPtr _pointer;

        protected Il2CppObjectBase() { _pointer = NewPointer(); }

        /// <summary>A wrapper of an existing native object (same Pointer).</summary>
        protected Il2CppObjectBase(IntPtr pointer) { _pointer = pointer == IntPtr.Zero ? NewPointer() : pointer; }

        private static IntPtr NewPointer() => (IntPtr)(Interlocked.Add(ref _next, 16));

        /// <summary>Stand-in-only: gives a copied object its own identity.</summary>
        internal void AssignNewPointer() { _pointer = NewPointer(); }

        public IntPtr Pointer => _pointer;

        /// <summary>The object as a T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            if (this is T t) return t;
            Type want = typeof(T);
            for (Type k = GetType(); k != null; k = k.BaseType)
            {
                foreach (Il2CppImplementsAttribute a in k.GetCustomAttributes<Il2CppImplementsAttribute>(false))
                {
                    foreach (Type i in a.Interfaces)
                    {
                        if (!want.IsAssignableFrom(i)) continue;
                        ConstructorInfo ctor = want.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                                                                   null, new[] { typeof(IntPtr) }, null);
                        if (ctor != null) return (T)ctor.Invoke(new object[] { _pointer });
                    }
                }
            }
            return null;
        }

        /// <summary>The object as a T; throws InvalidCastException when it is not one.</summary>
        public T Cast<T>() where T : Il2CppObjectBase
            => TryCast<T>() ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
    }
}
