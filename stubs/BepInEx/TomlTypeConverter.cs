// Stand-in for BepInEx.Configuration's TomlTypeConverter and KeyboardShortcut (BepInEx.dll):
// the text forms of setting values in the .cfg file, and key combos read through Unity's Input. Own code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        static readonly Dictionary<Type, (Func<object, string> write, Func<string, object> read)> Converters =
            new Dictionary<Type, (Func<object, string>, Func<string, object>)>
            {
                [typeof(string)] = (v => Escape((string)v), s => Unescape(s)),
                [typeof(bool)] = (v => (bool)v ? "true" : "false", s => bool.Parse(s.Trim())),
                [typeof(int)] = (v => ((int)v).ToString(CultureInfo.InvariantCulture), s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)),
                [typeof(float)] = (v => ((float)v).ToString(CultureInfo.InvariantCulture), s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
                [typeof(double)] = (v => ((double)v).ToString(CultureInfo.InvariantCulture), s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
                [typeof(KeyboardShortcut)] = (v => ((KeyboardShortcut)v).Serialize(), s => KeyboardShortcut.Deserialize(s)),
            };

        public static bool CanConvert(Type type) { return type.IsEnum || Converters.ContainsKey(type); }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType.IsEnum)
                return value.ToString();
            return Converters.TryGetValue(valueType, out var c) ? c.write(value) : throw new InvalidOperationException("No text form for " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum)
                return Enum.Parse(valueType, value.Trim(), true);
            return Converters.TryGetValue(valueType, out var c) ? c.read(value ?? "") : throw new InvalidOperationException("No text form for " + valueType);
        }

        // Strings stay on one line: backslash, line breaks, tabs and other control characters
        // are written as escapes.
        static string Escape(string s)
        {
            if (s == null)
                return "";
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (char.IsControl(c)) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            return b.ToString();
        }

        // An unknown escape is kept as written, so a Windows path typed by hand survives.
        static string Unescape(string s)
        {
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { b.Append(c); continue; }
                char n = s[i + 1];
                if (n == '\\') b.Append('\\');
                else if (n == 'n') b.Append('\n');
                else if (n == 'r') b.Append('\r');
                else if (n == 't') b.Append('\t');
                else if (n == 'u' && i + 5 < s.Length && int.TryParse(s.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                {
                    b.Append((char)code);
                    i += 4;
                }
                else { b.Append(c); continue; }
                i++;
            }
            return b.ToString();
        }
    }

    /// <summary>A main key with modifier keys, written "P + LeftAlt".</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? Enumerable.Empty<KeyCode>(); } }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        bool ModifiersHeld() { return Modifiers.All(Input.GetKey); }

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld(); }
        public bool IsPressed() { return MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld(); }
        public bool IsUp() { return MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld(); }

        public string Serialize()
        {
            return MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        /// <summary>Parses "P + LeftAlt" (names of KeyCode, any case); text that does not parse
        /// gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = (str ?? "").Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException)
            {
                return Empty;
            }
        }

        public override string ToString() { return Serialize(); }

        public bool Equals(KeyboardShortcut other) { return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers); }
        public override bool Equals(object obj) { return obj is KeyboardShortcut k && Equals(k); }
        public override int GetHashCode() { return Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k); }
    }
}
