// Stand-in for NANDFixes' shipyard text wrap, with the fault the plugin's wrap guard stops: it calls itself on its own text.
using System.Text;

namespace NANDFixes.Patches
{
    public static partial class ShipyardTextWrap
    {
        public static partial class OrderTextPatch
        {
            // Stand-in only: how many times Prefix ran.
            public static int Calls;

            private static int _depth;

            // Wraps the lines of a shipyard text at 40 characters, then runs again on the
            // text it made (once: here the nesting is bounded, in the mod it was not).
            public static bool Prefix(ref string text)
            {
                Calls++;
                if (text == null) return true;
                StringBuilder sb = new StringBuilder();
                foreach (string line in text.Split('\n'))
                {
                    string rest = line;
                    while (rest.Length > 40)
                    {
                        int cut = rest.LastIndexOf(' ', 40);
                        if (cut <= 0) cut = 40;
                        sb.Append(rest.Substring(0, cut).TrimEnd()).Append('\n');
                        rest = rest.Substring(cut).TrimStart();
                    }
                    sb.Append(rest).Append('\n');
                }
                text = sb.ToString().TrimEnd('\n');
                if (_depth == 0)
                {
                    _depth++;
                    try { Prefix(ref text); }
                    finally { _depth--; }
                }
                return true;
            }
        }
    }
}
