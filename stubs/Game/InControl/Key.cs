// Stand-in for the input library's keyboard key names.
namespace InControl
{
    public enum Key
    {
        None,
        Shift,
        Alt,
        Command,
        Control,
        LeftShift,
        LeftAlt,
        LeftCommand,
        LeftControl,
        RightShift,
        RightAlt,
        RightCommand,
        RightControl,
        Escape,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Backquote,
        Minus,
        Equals,
        Backspace,
        Tab,
        LeftBracket,
        RightBracket,
        Backslash,
        Semicolon,
        Quote,
        Return,
        Comma,
        Period,
        /// <summary>
        /// The enum stops at Slash in this stub, while the input library's Key goes on with Space,
        /// the arrow keys, the keypad keys and more.
        /// </summary>
        Slash
    }
}
