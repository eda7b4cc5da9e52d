// Stand-in for UnityEngine.Input and KeyCode (the engine is not available here). Stand-in only:
// the host sets the key state with Press / Hold / Release; the state is read in the frames that
// follow.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();      // pressed this frame
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> PressOnly = new HashSet<KeyCode>(); // let go after one frame

        /// <summary>True while the key is held (or in the frame of a Press).</summary>
        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>True only in the frame in which the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>Mouse button 0 left, 1 right, 2 middle: true while held.</summary>
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);

        /// <summary>Stand-in only: the key is down and held during the next frame only.</summary>
        public static void Press(KeyCode k)
        {
            Down.Add(k);
            if (Held.Add(k)) PressOnly.Add(k);
        }

        /// <summary>Stand-in only: the key goes down in the next frame and stays held until Release.</summary>
        public static void Hold(KeyCode k)
        {
            if (!Held.Contains(k)) Down.Add(k);
            Held.Add(k);
            PressOnly.Remove(k);
        }

        /// <summary>Stand-in only: the key is let go.</summary>
        public static void Release(KeyCode k)
        {
            Held.Remove(k);
            PressOnly.Remove(k);
        }

        // End of a frame: the edges are over, pressed keys are let go.
        internal static void EndFrame()
        {
            Down.Clear();
            foreach (KeyCode k in PressOnly) Held.Remove(k);
            PressOnly.Clear();
        }
    }
}
