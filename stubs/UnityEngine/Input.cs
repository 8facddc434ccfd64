// Stand-in for Unity's legacy Input: the key codes the mod reads; no keyboard is attached.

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

    // No keyboard is attached on this machine, so no key reads as held or pressed.
    public static class Input
    {
        public static bool GetKey(KeyCode key)
        {
            return false;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return false;
        }
    }
}
