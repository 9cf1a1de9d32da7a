using System;
using HarmonyLib;
using BepInEx.Logging;

namespace GallusHoldFix
{
    // Stops NANDFixes' own shipyard text wrap from calling itself: while a run of its
    // OrderTextPatch.Prefix is in progress, any nested run is skipped.
    internal static class GallusWrapGuard
    {
        private static int _depth;

        // Whether there was nothing more to do: either the guard is patched in, or NANDFixes
        // is loaded without a shipyard text wrap to guard.
        internal static bool Installed;

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            try
            {
                if (harmony == null) harmony = new Harmony("com.alsatra.sailwind.gallusholdfix.wrapguard");
                // "+" separates a nested type from the type that holds it in reflection names.
                Type orderTextType = AccessTools.TypeByName("NANDFixes.Patches.ShipyardTextWrap+OrderTextPatch");
                if (orderTextType == null)
                {
                    foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        string name;
                        // Some assemblies can throw when asked for their name; they are skipped.
                        try { name = asm.GetName().Name; } catch { continue; }
                        if (name != "NANDFixes") continue;
                        orderTextType = asm.GetType("NANDFixes.Patches.ShipyardTextWrap+OrderTextPatch", false);
                        break;
                    }
                }
                var prefix = orderTextType != null ? AccessTools.Method(orderTextType, "Prefix") : null;
                if (prefix == null)
                {
                    // NANDFixes may simply not be there yet; a loaded NANDFixes without the
                    // type leaves nothing to do.
                    bool loaded = false;
                    foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try
                        {
                            if (asm.GetName().Name != "NANDFixes") continue;
                            loaded = true;
                        }
                        catch { }
                    }
                    // Installed stays false here so a later call can try again.
                    if (!loaded)
                    {
                        log.LogInfo("Gallus wrap guard: NANDFixes not loaded yet - will look again once every plugin is up.");
                    }
                    else
                    {
                        Installed = true;
                        log.LogInfo("Gallus wrap guard: NANDFixes is loaded but has no shipyard text wrap to guard - nothing to do.");
                    }
                    return;
                }
                harmony.Patch(prefix,
                    prefix: new HarmonyMethod(typeof(GallusWrapGuard), "Before"),
                    postfix: new HarmonyMethod(typeof(GallusWrapGuard), "After"));
                Installed = true;
                log.LogInfo("Gallus wrap guard: NANDFixes' shipyard text wrap can no longer call itself (the Dragon Cliffs livery crash).");
            }
            catch (Exception e)
            {
                // A failure only logs, leaving Installed false.
                log.LogWarning("Gallus wrap guard: " + e.Message);
            }
        }

        /// <summary>
        /// Returning false skips NANDFixes' Prefix for a nested run, and __state false keeps After
        /// from undoing a depth it never added.
        /// </summary>
        private static bool Before(ref bool __state)
        {
            if (_depth > 0)
            {
                __state = false;
                return false;
            }
            _depth++;
            __state = true;
            return true;
        }

        private static void After(bool __state)
        {
            // Only the outermost run, which set __state, lowers the depth, so 1 goes back to 0 and
            // the count never drops below zero.
            if (__state && _depth > 0) _depth--;
        }
    }
}
