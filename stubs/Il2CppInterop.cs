// Stand-in for Il2CppInterop's managed side: the object wrapper, type lookup and class injection.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        public IntPtr Pointer { get; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    // The native class behind a managed type, set when the game registers it or a plug-in injects it.
    public static class Il2CppClassPointerStore<T>
    {
        public static nint NativeClassPtr;
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>()
        {
            if (Il2CppClassPointerStore<T>.NativeClassPtr == 0)
                Il2CppClassPointerStore<T>.NativeClassPtr = IL2CPP.Class(IL2CPP.stub_image("InjectedMonoTypes"), typeof(T).Namespace, typeof(T).Name);
        }
    }
}

namespace Il2CppSystem
{
    public sealed class Type
    {
        public Type(System.Type managed)
        {
            Managed = managed;
        }

        public System.Type Managed { get; }
    }
}
