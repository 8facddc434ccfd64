// Stand-in for BepInEx's KeyboardShortcut: a main key plus modifiers, read from the engine's Input and stored as "Main + Mod" text.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers != null
                ? modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray()
                : new KeyCode[0];
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return modifiers ?? new KeyCode[0]; }
        }

        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        }

        public bool IsPressed()
        {
            return MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        }

        private bool ModifiersHeld()
        {
            // Other held keys do not matter here, while BepInEx's shortcut fails while any key
            // outside it is held.
            return Modifiers.All(Input.GetKey);
        }

        public string Serialize()
        {
            if (MainKey == KeyCode.None) return KeyCode.None.ToString();
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty;
            // An unknown key name throws here; BepInEx logs an error and returns Empty.
            KeyCode[] keys = text.Split('+')
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true))
                .ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString()
        {
            return Serialize();
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && Equals(other);
        }

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (KeyCode modifier in Modifiers)
            {
                hash ^= (int)modifier * 397;
            }
            return hash;
        }
    }
}
