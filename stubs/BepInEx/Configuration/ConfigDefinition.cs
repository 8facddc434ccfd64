// Stand-in for BepInEx's ConfigDefinition: the section and key that name a setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("Section is empty.", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Key is empty.", nameof(key));
            // Trims the names and accepts characters such as '=' or brackets, which BepInEx
            // rejects by throwing.
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other is object && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }
}
