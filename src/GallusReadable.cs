using System;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;

namespace GallusHoldFix
{
    // Replaces the Gallus ship file of the Old Chronian mod with the readable
    // copy this plugin keeps, so that her hull can be measured.
    //
    // Only the stock file, known by its md5, is replaced; a file of the same
    // size as ours is taken as already in place. The file is never written in
    // place: it may be open and locked by the game. The original is kept as
    // gallus.orig.bak. Everything is logged; faults are logged and swallowed.
    internal static class GallusReadable
    {
        private const string OldChronianGuid =
            "com.Exampler.OldChronian";
        private const string Folder = "OldChronianReadable";
        private const string Ship = "gallus";
        private const string StockMd5 = "D2D8261B3337DC9C89AF79BBA6F5B0CB";
        private const string OursMd5 = "DE935B0A8665BE1C4DA1165ED30B7D50";

        /// <summary>
        /// Every step either ends in a log line or returns early. No exception leaves this method.
        /// </summary>
        internal static void Apply(BepInEx.Logging.ManualLogSource log,
                                   string ourDir, bool enabled)
        {
            try
            {
                // 1. Where the Old Chronian folder is: its real location from the
                //    chainloader, and only if that is not it, the default folder.
                string dir = null;
                PluginInfo info;
                // installed is true only when the chainloader has a PluginInfo for that GUID.
                bool installed = Chainloader.PluginInfos.TryGetValue(OldChronianGuid, out info)
                    && info != null;
                if (installed && !string.IsNullOrEmpty(info.Location))
                    dir = Path.GetDirectoryName(info.Location);
                // This also falls back when the plugin's own folder no longer exists.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    dir = Path.Combine(Paths.PluginPath, "OldChronian");

                string oldChronian = Path.Combine(dir, Ship);
                // If the plugin is not loaded but the file exists, the file is still handled;
                // loaded with no file is only reported.
                if (!installed && !File.Exists(oldChronian))
                {
                    log.LogWarning("[Readable Gallus] the Old Chronian ship mod (by "
                                   + "Exampler) is not installed - this plugin is an "
                                   + "add-on to it and does nothing without it.");
                    return;
                }
                if (!File.Exists(oldChronian))
                {
                    log.LogInfo("[Readable Gallus] no '" + Ship + "' file in the Old "
                                + "Chronian folder at '" + dir + "' - nothing to do.");
                    return;
                }

                // 2. The readable copy, normally in a subfolder beside this plugin.
                //    If it lies directly beside this plugin, and this plugin is not
                //    in the Old Chronian folder, use that.
                string ours = Path.Combine(Path.Combine(ourDir, Folder), Ship);
                string alt = Path.Combine(ourDir, Ship);
                // alt is used only when ourDir is not the Old Chronian folder. There, alt would be
                // the very file being replaced.
                if (!File.Exists(ours) && !SamePath(ourDir, dir) && File.Exists(alt))
                    ours = alt;

                // The stock length is read before anything is touched; it is compared with our
                // copy and logged.
                long stockLen = new FileInfo(oldChronian).Length;

                if (!File.Exists(ours))
                {
                    // no copy of ours: nothing to put in, but say the truth about it
                    string have = Md5(oldChronian);
                    // Without a copy of ours, the file is still hashed so the log says whether the
                    // readable one is already there.
                    if (string.Equals(have, OursMd5, StringComparison.OrdinalIgnoreCase))
                        log.LogInfo("[Readable Gallus] the Gallus in the Old "
                                    + "Chronian folder is already the readable one.");
                    else
                        log.LogWarning("[Readable Gallus] no '" + Folder + "\\" + Ship
                                       + "' beside this plugin, and the Gallus in the "
                                       + "Old Chronian folder is not the readable one "
                                       + "(md5 " + have.Substring(0, 8) + ") - her hull "
                                       + "cannot be read and most fittings will not "
                                       + "be built. Unzip the whole package again, "
                                       + Folder + " included.");
                    return;
                }

                if (!enabled)
                {
                    log.LogInfo("[Readable Gallus] switched off in the settings - the "
                                + "Old Chronian ship file is left as it is.");
                    return;
                }

                // size first: a file of the same size as ours is taken as ours
                // without hashing it
                string state = new FileInfo(ours).Length == stockLen
                    ? OursMd5 : Md5(oldChronian);

                if (string.Equals(state, OursMd5, StringComparison.OrdinalIgnoreCase))
                {
                    log.LogInfo("[Readable Gallus] already in place.");
                    return;
                }
                // Only a file whose hash matches the stock one is ever replaced.
                if (!string.Equals(state, StockMd5, StringComparison.OrdinalIgnoreCase))
                {
                    // not the file we know. Do not write over a stranger.
                    log.LogWarning("[Readable Gallus] the '" + Ship + "' in the Old "
                                   + "Chronian folder is a version this plugin does "
                                   + "not know (" + stockLen + " bytes, md5 "
                                   + state.Substring(0, 8) + ") - left as it is. If "
                                   + "her hull cannot be read, most fittings will not "
                                   + "be built.");
                    return;
                }

                // 3. Swap it. Keep the original as gallus.orig.bak (one copy, never
                //    overwritten), and do the same for the manifest if ours has one.
                try
                {
                    // Opening the file with FileShare.None and closing it straight away throws an
                    // IOException if another process holds it. This happens before anything is
                    // moved.
                    using (new FileStream(oldChronian, FileMode.Open,
                                          FileAccess.ReadWrite, FileShare.None))
                    { }
                    string bak = oldChronian + ".orig.bak";
                    // If a backup already exists, it is kept and the current file is deleted, so
                    // the first backup is never overwritten.
                    if (File.Exists(bak)) File.Delete(oldChronian);
                    else File.Move(oldChronian, bak);
                    // This is a copy, not a move, so our file stays where it is for later starts.
                    File.Copy(ours, oldChronian);

                    string ourMan = ours + ".manifest";
                    string dstMan = oldChronian + ".manifest";
                    if (File.Exists(ourMan))
                    {
                        if (File.Exists(dstMan))
                        {
                            string man = dstMan + ".orig.bak";
                            if (File.Exists(man)) File.Delete(dstMan);
                            else File.Move(dstMan, man);
                        }
                        File.Copy(ourMan, dstMan);
                    }
                    log.LogInfo("[Readable Gallus] the stock Old Chronian '" + Ship
                                + "' is backed up as " + Ship + ".orig.bak and the "
                                + "readable one is in its place. She looks and sails "
                                + "exactly as before; her hull can now be measured.");
                }
                catch (IOException e)
                {
                    // the stock file back in its place if it was moved away, so the next start tries again
                    if (!File.Exists(oldChronian) && File.Exists(oldChronian + ".orig.bak"))
                        File.Copy(oldChronian + ".orig.bak", oldChronian);
                    log.LogWarning("[Readable Gallus] the '" + Ship + "' file could not "
                                   + "be replaced (" + e.Message + ") - something holds "
                                   + "it. Restart the game once and it will be done.");
                }
            }
            catch (Exception e)
            {
                log.LogWarning("[Readable Gallus] failed: " + e.Message);
            }
        }

        /// <summary>
        /// The paths are compared as full paths with any trailing separator removed, ignoring case,
        /// so "X\" and "x" count as the same folder.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This returns 32 upper-case hex digits with no dashes. Callers compare them ignoring case
        /// and log only the first 8.
        /// </summary>
        private static string Md5(string path)
        {
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
        }
    }
}
