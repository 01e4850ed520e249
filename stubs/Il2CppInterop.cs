// Stand-in for Il2CppInterop, the runtime that wraps the game's IL2CPP objects for managed code.
// Only the members the plug-in uses: objects with a pointer of their own, checked casts, fixed-length
// arrays and the type registration that AddComponent needs.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long last;

        public Il2CppObjectBase() : this(NewPointer()) { }
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        /// <summary>Stands for the native object; no two objects share one.</summary>
        public IntPtr Pointer { get; }

        internal static IntPtr NewPointer() { return (IntPtr)Interlocked.Increment(ref last); }

        /// <summary>Views the same object as T, and throws when it is not one.</summary>
        public T Cast<T>() where T : Il2CppObjectBase
        {
            return this as T ?? throw new InvalidCastException(GetType().Name + " is not a " + typeof(T).Name);
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T>
    {
        readonly T[] items;
        protected Il2CppArrayBase(long length) { items = new T[length]; }
        public int Length { get { return items.Length; } }
        public T this[int index] { get { return items[index]; } set { items[index] = value; } }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long length) : base(length) { }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long length) : base(length) { }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class { Registered.Add(typeof(T)); }
    }
}
