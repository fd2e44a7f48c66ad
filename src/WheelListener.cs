/*
 * Counts mouse-wheel movement and right clicks from Unity's IMGUI events. InstallLate registers
 * WheelListenerBehaviour with IL2CPP and puts it on a hidden game object that is kept across scene
 * loads. That behaviour's OnGUI passes each event to OnEvent, which adds to the two static
 * counters. Consume and ConsumeRightClicks each return their counter and reset it to zero.
 */
using System;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace InFalsusAdvVN
{
    /// <summary>
    /// Event-driven mouse input: an injected behaviour whose OnGUI collects wheel steps (wheel up
    /// positive, like Input.mouseScrollDelta) and right clicks until Plugin consumes them.
    /// </summary>
    internal static class WheelListener
    {
        private static Action<string> _log;
        private static float _delta;
        private static int _rightClicks;

        public static bool Installed { get; private set; }

        public static void SetLog(Action<string> log)
        {
            _log = log;
        }

        /// <summary>
        /// Installed becomes true only after registration, object creation and AddComponent all
        /// succeed; an exception leaves it false.
        /// </summary>
        public static void InstallLate()
        {
            try
            {
                ClassInjector.RegisterTypeInIl2Cpp<WheelListenerBehaviour>();
                var go = new GameObject("InFalsusAdvVN.Wheel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                go.AddComponent<WheelListenerBehaviour>();
                Installed = true;
                _log?.Invoke("Wheel listener injected.");
            }
            catch (Exception e)
            {
                _log?.Invoke($"Could not inject the wheel listener (will retry): {e.Message}");
            }
        }

        public static float Consume()
        {
            // Returns the sum since the previous call; two wheel-up events with a delta.y of -3
            // each give 6.
            float delta = _delta;
            _delta = 0f;
            return delta;
        }

        public static int ConsumeRightClicks()
        {
            int clicks = _rightClicks;
            _rightClicks = 0;
            return clicks;
        }

        internal static void OnEvent(Event e)
        {
            if (e.type == EventType.ScrollWheel)
                _delta += -e.delta.y;
            else if (e.type == EventType.MouseDown && e.button == 1)
                _rightClicks++;
        }
    }

    public sealed class WheelListenerBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Types injected with Il2CppInterop need this constructor, which wraps an existing native
        /// object.
        /// </summary>
        public WheelListenerBehaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Unity may call OnGUI several times in a frame, once for each event; OnEvent counts only
        /// scroll and right-button-down events.
        /// </summary>
        private void OnGUI()
        {
            var e = Event.current;
            if (e != null)
                WheelListener.OnEvent(e);
        }
    }
}
