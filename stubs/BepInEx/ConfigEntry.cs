// Stand-in for BepInEx.Configuration's entries and acceptable values (BepInEx.dll). Own code.
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            // A null description throws here, unlike BepInEx, which uses an empty description
            // instead.
            var acceptable = description.AcceptableValues;
            if (acceptable != null && !acceptable.ValueType.IsAssignableFrom(settingType))
                throw new ArgumentException("The acceptable values of " + definition + " are " + acceptable.ValueType.Name + ", the setting is " + settingType.Name);
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }

        /// <summary>Sets the value from its text form; text that does not parse is logged and
        /// leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception ex) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {ex.Message}; Value: {value}"); }
        }

        protected object ClampBoxed(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        // Takes a value read from the file without raising events; true when it changed.
        internal bool Load(string serialized)
        {
            // Unlike BepInEx, where reloading the file sets each value through the setter and so
            // raises SettingChanged.
            try { return Assign(ClampBoxed(TomlTypeConverter.ConvertToValue(serialized, SettingType))); }
            catch (Exception ex)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be read and the default is kept. Reason: {ex.Message}; Value: {serialized}");
                return false;
            }
        }

        internal abstract bool Assign(object value);
        internal abstract EventHandler SettingChangedHandlers();

        internal void WriteTo(StringBuilder text)
        {
            foreach (string line in Description.Description.Split('\n').Where(l => l.Trim().Length > 0))
                text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            // A [Flags] enum gets no note here that several values may be set at once, unlike
            // BepInEx, which writes one after its acceptable values.
            if (Description.AcceptableValues != null)
                text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            text.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append("\n\n");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        /// <summary>Raised after Value changed (sender: this entry).</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampBoxed(defaultValue);
        }

        /// <summary>Set values are clamped to the acceptable values; an equal value changes nothing.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                if (Assign(ClampBoxed(value)))
                    ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        internal override bool Assign(object value)
        {
            T v = (T)value;
            if (Equals(v, _value))
                return false;
            _value = v;
            return true;
        }

        internal override EventHandler SettingChangedHandlers() { return SettingChanged; }

        public override string ToString() { return Definition + " = " + GetSerializedValue(); }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0)
                throw new ArgumentException("minValue is above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }

        public override string ToDescriptionString()
        {
            return string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
        }
    }

    /// <summary>A value outside the list is replaced by the list's first value.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) { return IsValid(value) ? value : AcceptableValues[0]; }
        public override bool IsValid(object value) { return value is T t && AcceptableValues.Any(a => a.Equals(t)); }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)));
        }
    }
}
