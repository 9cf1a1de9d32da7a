// Stand-in for the NANDFixes mod: its plugin class, loaded by the chainloader.
using BepInEx;

namespace NANDFixes
{
    [BepInPlugin("com.nandbrew.nandfixes", "NANDFixes", "1.0.0")]
    public partial class NANDFixesPlugin : BaseUnityPlugin
    {
    }
}
