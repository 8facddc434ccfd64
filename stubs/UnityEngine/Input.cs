// Stand-in for Unity's legacy Input: key states that the host or tests set with SetKey; a press or release shows for one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Space = 32,
        BackQuote = 96,
        E = 101,
        I = 105,
        R = 114,
        X = 120,
        Z = 122,
        KeypadEnter = 271,
        F1 = 282,
        F2 = 283,
        F3 = 284
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> released = new HashSet<KeyCode>();

        public static void SetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key))
            {
                pressed.Add(key);
            }
            else if (!down && held.Remove(key))
            {
                released.Add(key);
            }
        }

        internal static void EndFrame()
        {
            pressed.Clear();
            released.Clear();
        }

        public static bool GetKey(KeyCode key)
        {
            return held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return pressed.Contains(key);
        }
    }
}
