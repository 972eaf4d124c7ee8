/*
 * Stand-in for Il2CppInterop's object base and Il2CppSystem's Object, Type and List: every game
 * object has a native pointer (here a unique number), casts with TryCast and names its Il2Cpp type.
 */
namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _pointers = 0x1000;

        public nint Pointer { get; } = (nint)Interlocked.Add(ref _pointers, 0x10);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new(GetType().Name);
    }

    public sealed class Type
    {
        public string Name { get; }
        internal Type(string name) => Name = name;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
