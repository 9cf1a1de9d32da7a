/*
 * Drives the hold-fix plugin through a session shared by the whole "Gallus" collection. Most tests
 * send text commands through Run and check the text it returns. Two tests reach into the plugin's
 * own types through Call, which uses reflection. The session carries over from test to test, so a
 * test that changes a setting puts it back in a finally block. To read only one call's log lines,
 * a test notes the log's count first and joins only the lines added after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GallusHost;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GallusTests
{
    // The jobs whole in the first commit that act as she loads: the readable swap, the trimmed
    // opening, the ramp, the interior box, rain, ladders, the dump, the bilge, the anchor rope,
    // the calm launch and her dress.
    [Collection("Gallus")]
    public class HoldFixTests
    {
        /// <summary>
        /// The collection's one session, so the boat, settings and log carry over between tests in
        /// every class that uses it.
        /// </summary>
        private readonly Session _s;

        public HoldFixTests(GallusFixture fixture)
        {
            _s = fixture.Session;
        }

        /// <summary>
        /// Finds the type by name in the plugin's namespace through AccessTools, so the tests need
        /// no compile-time reference to it. It then invokes the named method on target, which is
        /// null for a static method. Any exception the method throws reaches the test wrapped in a
        /// TargetInvocationException.
        /// </summary>
        internal static object Call(string type, string method, object target, params object[] args)
        {
            MethodInfo m = AccessTools.Method(AccessTools.TypeByName("GallusHoldFix." + type), method);
            return m.Invoke(target, args);
        }

        [Fact]
        public void LoadTrimsLaysTheRampAndLetsTheInteriorBoxPass()
        {
            // One load gives the trim report for both walk meshes and the ramp line, and each trim
            // is expected to cut exactly two faces.
            string load = _s.Run("load");
            Assert.Contains("walk mesh 'GAL_deck_tender' - 2 face(s) removed at the forward edge of the aft hatch opening", load);
            Assert.Contains("walk mesh 'GAL_aft_hatchbase' - 2 face(s) removed", load);
            Assert.Contains("ladder-foot ramp laid in walk space", load);
            // The ramp must sit under the 'SETUP pleasure' object, as its show output reports.
            Assert.Contains("under 'SETUP pleasure'", _s.Run("show GALLUS_HOLDFIX_RAMP"));
            Assert.Contains("BoxCollider(trigger", _s.Run("show interior_trigger"));
        }

        // Only faces on the edge plane (3.5 cm), 0.30 to 0.60 m up and within 0.60 m of the centreline go;
        // a mesh with none is left as it was.
        [Fact]
        public void TrimTakesOnlyTheBand()
        {
            // The root's name begins "BOAT GALLUS", and the trim quotes it in its message about
            // the hatchbase mesh.
            GameObject root = new GameObject("BOAT GALLUS trim test"), walk = new GameObject("walk");
            walk.transform.SetParent(root.transform, false);
            // Builds one triangle per face array, listing its three vertices in order, so the
            // triangles are just 0 to 3n-1.
            Func<string, float[][], MeshCollider> collider = (name, faces) =>
            {
                Mesh m = new Mesh { name = name };
                // For f = {x, z, a, r, y} the corners are (x, -0.1, z), (x, 0.1, z + r) and (x +
                // a, y, z + 0.1). For onBand all three lie on x = -2.5, with y from -0.1 to 0.1
                // and z from 0.35 to 0.45.
                m.vertices = faces.SelectMany(f => new[] { new Vector3(f[0], -0.1f, f[1]), new Vector3(f[0], 0.1f, f[1] + f[3]), new Vector3(f[0] + f[2], f[4], f[1] + 0.1f) }).ToArray();
                m.triangles = Enumerable.Range(0, faces.Length * 3).ToArray();
                GameObject go = new GameObject(name);
                go.transform.SetParent(walk.transform, false);
                MeshCollider mc = go.AddComponent<MeshCollider>();
                mc.sharedMesh = m;
                return mc;
            };
            // x, z, the third corner's x offset, the second corner's rise, the third corner's y
            float[] onBand = { -2.5f, 0.35f, 0f, 0f, 0f }, near = { -2.47f, 0.35f, 0f, 0f, 0f }, offPlane = { -2.5f, 0.35f, 0.04f, 0f, 0f };
            // high (z 0.62 up) is above the 0.60 top, low (z 0.15 to 0.25) is below 0.30, and
            // wide's third corner is 2.2 m out, so all three are kept.
            float[] high = { -2.5f, 0.62f, 0f, 0f, 0f }, low = { -2.5f, 0.15f, 0f, 0f, 0f }, wide = { -2.5f, 0.35f, 0f, 0f, 2.2f };
            MeshCollider tender = collider("GAL_deck_tender", new[] { onBand, near, offPlane, high, low, wide });
            // The hatchbase gets only faces that miss the band, so the trim finds none and must
            // leave its mesh object itself in place, as the later Assert.Same checks.
            MeshCollider hatchbase = collider("GAL_aft_hatchbase", new[] { offPlane, high, low, wide });
            Mesh untouched = hatchbase.sharedMesh;
            int before = _s.Log.Count;
            Call("GallusHoldFixPlugin", "Trim", _s.Plugin, root.transform, walk.transform);
            string said = string.Join("\n", _s.Log.Skip(before));
            Assert.Contains("'GAL_deck_tender' - 2 face(s) removed at the forward edge of the aft hatch opening (6 -> 4)", said);
            // Six faces less the two cut leave 4, which is 12 triangle indices.
            Assert.Equal(12, tender.sharedMesh.triangles.Length);
            Assert.Contains("'GAL_aft_hatchbase' on 'BOAT GALLUS trim test' - 0 faces found at x=-2.50; left as it was.", said);
            Assert.Same(untouched, hatchbase.sharedMesh);
            // Removes the objects this test built so they do not linger in the shared scene.
            UnityEngine.Object.DestroyImmediate(root);
        }

        // Each case of the readable swap, from the plugin's own Apply.
        [Fact]
        public void ReadableSwapCases()
        {
            // A fresh temporary root for each run, so leftover files from an earlier run cannot
            // change a case.
            string dir = Path.Combine(Path.GetTempPath(), "gallus-readable-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // oc is the Old Chronian plugin folder under the temporary root, ours stands for this
            // plugin's folder, and copy is where the readable ship file is looked for.
            string oc = Path.Combine(dir, "plugins", "OldChronian"), ours = Path.Combine(dir, "ours"), copy = Path.Combine(ours, "OldChronianReadable");
            Directory.CreateDirectory(copy);
            ManualLogSource log = new ManualLogSource("Gallus Hold Fix");
            Func<bool, string> apply = on =>
            {
                int before = _s.Log.Count;
                // Apply is static, so the target is null; it takes the log source, this plugin's
                // folder and whether the swap is switched on.
                Call("GallusReadable", "Apply", null, log, ours, on);
                return string.Join("\n", _s.Log.Skip(before));
            };
            try
            {
                // Points the BepInEx paths at the temporary root, so the plugins folder resolves
                // under it until the finally block puts the session's root back.
                Paths.SetRoot(dir);
                // With no Old Chronian entry registered and no folder, Apply reports it as not
                // installed.
                Assert.Contains("is not installed", apply(true));

                PluginInfo info = new PluginInfo();
                typeof(PluginInfo).GetProperty("Location").SetValue(info, Path.Combine(dir, "installed", "OldChronian.dll"));
                Directory.CreateDirectory(Path.Combine(dir, "installed"));
                // Registering an entry whose location is an empty folder reaches the next case,
                // where there is no 'gallus' file to swap.
                Chainloader.PluginInfos["com.Exampler.OldChronian"] = info;
                Assert.Contains("no 'gallus' file in the Old Chronian folder", apply(true));
                Chainloader.PluginInfos.Remove("com.Exampler.OldChronian");

                // Each later case adds one more file than the one before it.
                Directory.CreateDirectory(oc);
                File.WriteAllText(Path.Combine(oc, "gallus"), "a ship file of the stock size");
                Assert.Contains("no 'OldChronianReadable\\gallus' beside this plugin", apply(true));
                File.WriteAllText(Path.Combine(copy, "gallus"), "a readable copy, other size");
                // With the swap switched off, that is reported before the file sizes come into it.
                Assert.Contains("switched off in the settings", apply(false));
                // The strings are ASCII, so their byte counts are their lengths: 29 for the stock
                // file and 27 for this copy. This mismatch gives the unknown-version message.
                Assert.Contains("a version this plugin does not know", apply(true));
                // The unknown-version case leaves the stock file untouched.
                Assert.Equal("a ship file of the stock size", File.ReadAllText(Path.Combine(oc, "gallus")));
                // This copy is 29 bytes, the same length as the stock file.
                File.WriteAllText(Path.Combine(copy, "gallus"), "a readable copy of stock size");
                Assert.Contains("[Readable Gallus] already in place.", apply(true));
            }
            finally
            {
                // Runs even when an assertion fails, so the registered entry, the BepInEx root and
                // the temporary tree do not leak into other tests.
                Chainloader.PluginInfos.Remove("com.Exampler.OldChronian");
                Paths.SetRoot(_s.BepInExRoot);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RainSplashesInsideHerAreTakenOutsideKept()
        {
            _s.Run("load");
            // inside is half a metre below the boat's origin, and outside is 40 m forward of that
            // point.
            Vector3 inside = _s.Boat.position + Vector3.up * -0.5f, outside = inside + Vector3.forward * 40f;
            // A splash inside her is removed, leaving 0. The same rain 40 m away keeps its one
            // particle.
            Assert.Contains("0 splash particle(s) left", _s.Run("rain " + inside.x + " " + inside.y + " " + inside.z));
            Assert.Contains("1 splash particle(s) left", _s.Run("rain " + outside.x + " " + outside.y + " " + outside.z));
            _s.Run("wait 2");
        }

        [Fact]
        public void LoftLadderComesDownWithItsHatch()
        {
            string load = _s.Run("load");
            Assert.Contains("SETUP pleasure stern hatch - 6 treads, stows under the hatch and works with it, walkable.", load);
            Assert.Contains("her stock stern stairs and the foot ramp put away", load);
            // The bow ladder exists under the setup but is inactive.
            Assert.Contains("GALLUS_LOFT_LADDER_BOW: inactive", _s.Run("show \"WALK GALLUS/SETUP pleasure/GALLUS_LOFT_LADDER_BOW\""));
            // Keeps just the "world:" line of the show output, so comparing strings compares the
            // ladder's world pose.
            Func<string> pose = () => _s.Run("show GALLUS_LOFT_LADDER_STERN_UPPER").Split('\n').First(l => l.Contains("world:"));
            string stowed = pose();
            _s.Run("click GAL_P_aft_hatch");
            _s.Run("wait 1");
            // After a click on the hatch and a second's wait, the upper ladder has moved with it.
            Assert.NotEqual(stowed, pose());
            _s.Run("click GALLUS_LOFT_LADDER_STERN_UPPER");
            _s.Run("wait 1");
            // Clicking the ladder puts it back into exactly its stowed pose.
            Assert.Equal(stowed, pose());
        }

        [Fact]
        public void MeshDumpWritesObjFiles()
        {
            // The dump folder sits in this plugin's own folder under plugins.
            string dump = Path.Combine(_s.BepInExRoot, "plugins", "GallusHoldFix", "GallusDump");
            // With the dump setting on, a load writes the meshes. The finally block switches it
            // off so later loads write nothing.
            _s.Run("set Fittings \"Dump her meshes\" true");
            try
            {
                Assert.Contains("Gallus dump: 9 mesh(es) written as .obj", _s.Run("load"));
                Assert.True(File.Exists(Path.Combine(dump, "hull_seen.obj")));
                // Each .obj file opens with a comment naming the source mesh.
                Assert.StartsWith("# GAL_hull", File.ReadAllText(Path.Combine(dump, "hull_walk.obj")));
            }
            finally { _s.Run("set Fittings \"Dump her meshes\" false"); }
        }

        [Fact]
        public void BilgeIsSunkAndCappedByItsDepth()
        {
            // At the depth setting of -1 that the finally block restores, the flat is sunk to 3 cm
            // inside her outer skin, which gives 0.21 m.
            Assert.Contains("Gallus bilge: her flat (0.64 m wide) sunk down to 3 cm inside her outer skin - 0.21 m deep", _s.Run("load"));
            _s.Run("set Fittings \"Bilge depth (m)\" 0.1");
            try
            {
                // At 0.1 the depth is capped to 0.10 m at the centreline and at both stations 2 m
                // aft and forward.
                Assert.Contains("- 0.10 m deep at the centreline amidships (0.10 m 2 m aft, 0.10 m 2 m forward), capped at 0.10 m by F1", _s.Run("load"));
            }
            finally { _s.Run("set Fittings \"Bilge depth (m)\" -1"); }
        }

        [Fact]
        public void AnchorRopeIsLengthened()
        {
            // At the 100 m setting the finally block restores, the rope goes from 50 to 100 m. At
            // 0 the rope is left alone and nothing is logged.
            Assert.Contains("Gallus anchor: rope 50 -> 100 m on 'RopeControllerAnchor'.", _s.Run("load"));
            _s.Run("set Fittings \"Anchor rope length (m)\" 0");
            try { Assert.DoesNotContain("Gallus anchor", _s.Run("load")); }
            finally { _s.Run("set Fittings \"Anchor rope length (m)\" 100"); }
        }

        // Heavy drag and a 1 m/s rise for 8 s after she is placed or jumps more than 5 m, then all put back.
        [Fact]
        public void CalmLaunchCapsTheRiseAndEnds()
        {
            Assert.Contains("Gallus calm launch: she has just been placed", _s.Run("load"));
            Rigidbody rb = _s.Boat.GetComponent<Rigidbody>();
            // A rise of 5 m/s, well over the 1 m/s cap.
            rb.velocity = new Vector3(0f, 5f, 0f);
            // One frame clamps the rise to 1.00 and raises the drag to 3 while the window lasts.
            Assert.Contains("rising 5.00 m/s (capped to 1.00)", _s.Run("frames 1"));
            Assert.Equal(1f, rb.velocity.y, 3);
            Assert.Equal(3f, rb.drag, 3);
            // 8.1 s passes the 8 s window, so the drag returns to its earlier 0.50.
            Assert.Contains("Gallus calm launch: done - settled at height 0.00 m, drag back to 0.50.", _s.Run("wait 8.1"));
            Assert.Equal(0.5f, rb.drag, 3);
            // A 4 m move stays under the 5 m threshold and starts nothing. A 6 m move trips it.
            Assert.DoesNotContain("she jumped", _s.Run("moveboat 4 0 0"));
            Assert.Contains("Gallus calm launch: she jumped 6 m", _s.Run("moveboat 6 0 0"));
        }

        [Fact]
        public void WhiteAshDeckAndCedarLining()
        {
            string load = _s.Run("load");
            Assert.Contains("Gallus dress: white ash on ", load);
            Assert.Contains("Gallus dress: oiled cedar lining over ", load);
            // The lining renderer carries the cedar lining material with a texture of its own.
            Assert.Contains("GAL_lining_cedar (_MainTex gallus_lining", _s.Run("show GALLUS_LINING"));
        }
    }
}
