// Stand-in for UnityEngine's clock, random numbers, input, logging, resources and system facts.
// The clock is moved on by Frames.Run; keys are pressed and released by the host through Input.Press.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        /// <summary>The frames' own clock: each frame takes its step, however long it ran.</summary>
        public static float realtimeSinceStartup { get; private set; }
        internal static void Step(float dt) { deltaTime = dt; time += dt; realtimeSinceStartup += dt; frameCount++; }
    }

    public static class Random
    {
        [Serializable]
        public struct State { internal uint s; }
        private static State s_state = new State { s = 0x9E3779B9u };
        public static State state { get => s_state; set => s_state = value; }
        public static void InitState(int seed) => s_state.s = (uint)seed * 2654435761u + 1u;
        private static uint Next()
        {
            uint x = s_state.s;
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            s_state.s = x == 0 ? 1u : x;
            return s_state.s;
        }
        public static float value => (Next() & 0xFFFFFF) / (float)0x1000000;
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        /// <summary>
        /// Writes the message just as Log does, where Unity files it as a warning.
        /// </summary>
        public static void LogWarning(object m) => Console.WriteLine(m);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        /// <summary>The host's hand on the keyboard: a key held down or let go.</summary>
        public static void Press(KeyCode k, bool down) { if (down) s_held.Add(k); else s_held.Remove(k); }
        public static bool GetKey(KeyCode k) => s_held.Contains(k);
        /// <summary>
        /// GetKeyDown is true on every frame the key stays held in this stub, unlike Unity, where
        /// it is true only in the frame the key went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode k) => s_held.Contains(k);
    }

    public static class Application
    {
        /// <summary>
        /// Gives a fixed string here, where Unity gives the version set in the project's player
        /// settings.
        /// </summary>
        public static string version => "0.0";
    }

    public static class SystemInfo
    {
        /// <summary>What draws: a host without a screen sets Null.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public static class ImageConversion
    {
        /// <summary>Takes a PNG's size from its header; the pixels stay blank (nothing is drawn here).</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            tex.Reinitialize(data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23]);
            return true;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
        /// <summary>
        /// Always gives null in this stub, unlike Unity, which returns the asset at the path under
        /// a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
