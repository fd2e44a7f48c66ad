// Stand-in for the Unity engine: objects with native IL2CPP counterparts, game objects and
// behaviours, the legacy input axis, IMGUI events, and Engine, the host's side (frames, mouse).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new();

        public Object(IntPtr pointer) : base(pointer)
        {
            Live.Add(this);
        }

        // Like Unity, finds only objects whose game object is active.
        public static Object FindObjectOfType(Il2CppSystem.Type type)
            => Live.Find(o => type.Managed.IsInstanceOfType(o) && (o is not Component c || c.gameObject.activeSelf));

        // One scene is ever loaded here, so nothing is unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        // Stand-in only: the wrapper of a native object.
        public static T Find<T>(nint pointer) where T : Object => (T)Live.Find(o => o.Pointer == pointer);
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name) : base(IL2CPP.il2cpp_object_new(Il2CppClassPointerStore<GameObject>.NativeClassPtr))
        {
            this.name = name;
        }

        public string name { get; }
        public HideFlags hideFlags { get; set; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            nint klass = Il2CppClassPointerStore<T>.NativeClassPtr;
            if (klass == 0)
                throw new InvalidOperationException($"{typeof(T).FullName} is not registered in IL2CPP.");
            var component = (T)Activator.CreateInstance(typeof(T), (IntPtr)IL2CPP.il2cpp_object_new(klass));
            component.gameObject = this;
            return component;
        }
    }

    public class Component : Object
    {
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        public Behaviour(IntPtr pointer) : base(pointer) { }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public static class Input
    {
        public static Vector2 mouseScrollDelta { get; internal set; }
    }

    public enum EventType
    {
        MouseDown = 0,
        ScrollWheel = 6,
    }

    public sealed class Event
    {
        public EventType type;
        public int button;
        public Vector2 delta;

        public static Event current { get; internal set; }

        internal static readonly List<Event> Queue = new();
    }

    public static class Engine
    {
        // A fresh game process: no objects, no input.
        public static void Reset()
        {
            Object.Live.Clear();
            Keyboard.current.Clear();
        }

        // Update on every active behaviour, then LateUpdate, then OnGUI once per queued event.
        public static void Frame()
        {
            Call("Update");
            Call("LateUpdate");
            foreach (var e in Event.Queue)
            {
                Event.current = e;
                Call("OnGUI");
            }
            Event.current = null;
            Event.Queue.Clear();
            Input.mouseScrollDelta = default;
            Mouse.current.scroll.Value = default;
            Mouse.current.rightButton.wasPressedThisFrame = false;
        }

        private static void Call(string message)
        {
            foreach (var behaviour in Object.Live.OfType<Behaviour>().Where(b => b.gameObject.activeSelf).ToArray())
                behaviour.GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic)?.Invoke(behaviour, null);
        }

        // One wheel step for the next frame (up > 0), on every layer: Mouse, legacy axis, IMGUI event.
        public static void Wheel(float steps)
        {
            Mouse.current.scroll.Value = new Vector2(0, steps * 120);
            Input.mouseScrollDelta = new Vector2(0, steps);
            Event.Queue.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, -steps * 3) });
        }

        public static void RightClick()
        {
            Mouse.current.rightButton.wasPressedThisFrame = true;
            Event.Queue.Add(new Event { type = EventType.MouseDown, button = 1 });
        }
    }
}
