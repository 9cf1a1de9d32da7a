// Stand-in for BepInEx's TomlTypeConverter: settings to and from their text in the .cfg file.
using System;
using System.Globalization;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static partial class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return "";
            if (valueType == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (valueType == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
            if (valueType == typeof(Color))
            {
                Color c = (Color)value;
                return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
            }
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(string)) return value.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\\\", "\\");
            if (valueType == typeof(Color))
            {
                string h = value.Trim().TrimStart('#');
                // Only six or eight hex digits are accepted here. BepInEx parses through Unity's
                // ColorUtility, which also takes short forms and colour names.
                if (h.Length != 6 && h.Length != 8) throw new FormatException("'" + value + "' is not a colour RRGGBB or RRGGBBAA.");
                Func<int, float> at = i => i < h.Length ? int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f : 1f;
                return new Color(at(0), at(2), at(4), at(6));
            }
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            // Any other type goes through Convert.ChangeType here. BepInEx throws
            // InvalidOperationException for a type it has no converter for.
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Hex(float v)
        {
            return ((int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f)).ToString("X2");
        }
    }
}
