// Stand-in for BepInEx's accepted-value limits: a range that clamps and a list that rejects other values.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.ToText(MinValue, typeof(T))
                + " to " + ConfigEntryBase.ToText(MaxValue, typeof(T));
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            // A null list throws ArgumentException here, where BepInEx throws
            // ArgumentNullException.
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("The list of acceptable values is empty.");
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value)
        {
            // Returns the value unchanged, so the entry's setter drops an unlisted value;
            // BepInEx's list instead clamps it to its first acceptable value.
            return value;
        }

        public override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Any(a => a.Equals(v));
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigEntryBase.ToText(a, typeof(T))));
        }
    }
}
