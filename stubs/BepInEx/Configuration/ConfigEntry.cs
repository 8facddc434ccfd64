// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T>: one bound setting, its value and its text form.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return ToText(BoxedValue, SettingType);
        }

        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = FromText(value, SettingType);
            }
            catch (Exception)
            {
                // A value that fails to parse is dropped silently; BepInEx logs a warning naming
                // the setting.
                return;
            }
            BoxedValue = parsed;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        internal static string ToText(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is KeyboardShortcut shortcut) return shortcut.Serialize();
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            if (type == typeof(float)) return float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string text)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return typedValue; }
            set
            {
                AcceptableValueBase acceptable = Description.AcceptableValues;
                if (acceptable != null && !acceptable.IsValid(value))
                {
                    object clamped = acceptable.Clamp(value);
                    // BepInEx stores the clamped value without checking it again; here a value
                    // that clamping cannot make valid is dropped and the old one kept.
                    if (!acceptable.IsValid(clamped)) return;
                    value = (T)clamped;
                }
                if (Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
