// Stand-in for Unity's TextMesh and Font (plain: nothing is drawn; a font is its name, read from the fonts the OS has).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }

    public partial class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public partial class Font : Object
    {
        public Material material { get; set; }
        public string[] fontNames { get; set; } = new string[0];

        // A font of that name: a material of its own for its letters.
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            // The size argument is ignored in this stub, so the font carries no size, unlike
            // Unity, which uses it as the font's default character size.
            return new Font { name = fontname, fontNames = new[] { fontname }, material = new Material("Font Material " + fontname) };
        }

        // The family names of the font files in the OS's font folders.
        public static string[] GetOSInstalledFontNames()
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] dirs =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
                Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts"), "/Library/Fonts", "/System/Library/Fonts"
            };
            foreach (string dir in dirs)
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                foreach (string file in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf") continue;
                    string family = null;
                    try { family = Family(File.ReadAllBytes(file)); }
                    catch (Exception) { }
                    names.Add(family ?? Path.GetFileNameWithoutExtension(file));
                }
            }
            return new List<string>(names).ToArray();
        }

        // The family name (name id 1) from a TrueType or OpenType file's name table.
        static string Family(byte[] f)
        {
            Func<int, int> u16 = i => ImageConversion.BigEndian(f, i, 2);
            Func<int, int> u32 = i => ImageConversion.BigEndian(f, i, 4);
            int tables = u16(4);
            for (int t = 0; t < tables; t++)
            {
                int rec = 12 + t * 16;
                if (Encoding.ASCII.GetString(f, rec, 4) != "name") continue;
                int table = u32(rec + 8), count = u16(table + 2), strings = table + u16(table + 4);
                for (int r = 0; r < count; r++)
                {
                    int n = table + 6 + r * 12;
                    if (u16(n + 6) != 1) continue;
                    int platform = u16(n), len = u16(n + 8), at = strings + u16(n + 10);
                    return platform == 1 ? Encoding.ASCII.GetString(f, at, len) : Encoding.BigEndianUnicode.GetString(f, at, len);
                }
            }
            return null;
        }
    }
}
