// Stand-in for the game's Il2CppSystem classes as the interop layer exposes them: the root object
// that knows its runtime type, its string and the generic list.
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        /// <summary>The runtime type, named after the object's own class.</summary>
        public Type GetIl2CppType() { return new Type(GetType().Name); }
    }

    public sealed class String : Object { }

    public class Type : Reflection.MemberInfo
    {
        internal Type(string name) : base(name) { }
    }
}

namespace Il2CppSystem.Reflection
{
    public class MemberInfo
    {
        internal MemberInfo(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        readonly System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();
        public int Count { get { return items.Count; } }
        public T this[int index] { get { return items[index]; } set { items[index] = value; } }
        public void Add(T item) { items.Add(item); }
    }
}
