// Stand-in for Unity's Input, KeyCode, LayerMask and Debug: keys are held by the host for one frame; the log goes to the console.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static partial class Input
    {
        private static HashSet<KeyCode> _next = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _now = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _before = new HashSet<KeyCode>();

        // Stand-in only: these keys are held down through the next frame, then let go.
        public static void Hold(params KeyCode[] keys)
        {
            foreach (KeyCode k in keys) _next.Add(k);
        }

        // Stand-in only: the frame runner calls this at the start of each frame.
        public static void BeginFrame()
        {
            _before = _now;
            _now = _next;
            _next = new HashSet<KeyCode>();
        }

        public static bool GetKey(KeyCode key) { return _now.Contains(key); }

        public static bool GetKeyDown(KeyCode key) { return _now.Contains(key) && !_before.Contains(key); }

        public static bool GetKeyUp(KeyCode key) { return _before.Contains(key) && !_now.Contains(key); }
    }

    public partial struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) { return mask.value; }

        public static implicit operator LayerMask(int intVal) { return new LayerMask { value = intVal }; }

        // Only the Default layer has a name here.
        public static string LayerToName(int layer) { return layer == 0 ? "Default" : ""; }

        /// <summary>
        /// Unity also names its other built-in layers, such as "Water" and "UI". Here those layers
        /// give "" from LayerToName, and those names give -1 from NameToLayer.
        /// </summary>
        public static int NameToLayer(string layerName) { return layerName == "Default" ? 0 : -1; }
    }

    public static partial class Debug
    {
        /// <summary>
        /// All four levels write to standard output with a text prefix. In Unity they go to its own
        /// log with a log type, and this stub does not carry that type.
        /// </summary>
        public static void Log(object message) { Console.Out.WriteLine("[Unity] " + message); }

        public static void LogWarning(object message) { Console.Out.WriteLine("[Unity] Warning: " + message); }

        public static void LogError(object message) { Console.Out.WriteLine("[Unity] Error: " + message); }

        public static void LogException(Exception exception) { Console.Out.WriteLine("[Unity] Exception: " + exception); }
    }
}
