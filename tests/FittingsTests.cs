/*
 * Each test sets settings, loads a Gallus, reads counts out of the load log with regular
 * expressions, and checks her parts by name. Settings changed for a test are set back by `Reset`,
 * mostly straight after the load. Later tests in the shared session start from those values.
 * `Number` fails the test and prints the whole text when its pattern is missing. Some tests buy
 * shipyard options and check which objects are shown, or which mesh object the hull holds. One
 * test takes a plugin out of the loader's list and puts it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using GallusHost;
using UnityEngine;
using Xunit;

namespace GallusTests
{
    // Jobs 10 and 13-17: her frames, keelson and ballast, and the shipyard parts Deck Rail, Bowsprit
    // Netting, Ratlines, Name Plaque and Bilge Pump, with her hammocks lifted.
    [Collection("Gallus")]
    public class FittingsTests
    {
        private readonly Session _s;

        public FittingsTests(GallusFixture fixture)
        {
            _s = fixture.Session;
        }

        private Transform Part(string name)
        {
            // Unlike the cargo hatch tests, there is no preference for shown parts: the first
            // match in hierarchy order is returned, and `First` throws when there is none.
            return _s.Boat.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        }

        private static int Number(string text, string pattern)
        {
            Match m = Regex.Match(text, pattern);
            Assert.True(m.Success, "no '" + pattern + "' in:\n" + text);
            // `Groups[1]` is the pattern's first capture, so each pattern must capture the digits
            // it wants.
            return int.Parse(m.Groups[1].Value);
        }

        // Loads a Gallus with the settings given (section, key, value), then puts them back.
        private string LoadWith(params string[] settings)
        {
            // The settings go in before the load because the load reads them. `LoadWith` itself
            // leaves them set, so each caller follows it with `Reset`.
            Reset(settings);
            return _s.Run("load");
        }

        private void Reset(params string[] settings)
        {
            // Settings come in triples of section, key and value. The key is quoted because keys
            // hold spaces, and a value with spaces must bring its own quotes. A count that is not
            // a multiple of 3 indexes past the end.
            for (int i = 0; i < settings.Length; i += 3)
                _s.Run("set " + settings[i] + " \"" + settings[i + 1] + "\" " + settings[i + 2]);
        }

        private TextMesh Letters()
        {
            return Part("GALLUS_PLAQUE_BOW_NAME").GetComponent<TextMesh>();
        }

        [Fact]
        public void SheLoadsWithFramesKeelsonAndStones()
        {
            // The storage ladder's foot stands on the keelson when the frames' stations are known.
            string log = LoadWith("Fittings", "Storage ladder", "true");
            // The setting is reset before any assert, so a failing assert cannot leave it on for
            // later tests.
            Reset("Fittings", "Storage ladder", "false");
            Assert.True(Number(log, @"Gallus ribs: .* (\d+) frame\(s\) under her \d+ deck beams") > 5);
            Assert.Matches(@"the keelson \d+\.\d\d m on her keel, walkable", log);
            Assert.Contains("foot on the keelson", log);
            Assert.True(Number(log, @"Gallus ballast: .* (\d+) stones") > 0);
            Assert.True(Part("GALLUS_FRAMES").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            Assert.NotEmpty(Part("GALLUS_KEELSON_WALK").GetComponentsInChildren<BoxCollider>());
        }

        [Fact]
        public void StonesFollowTheRows()
        {
            int all = Number(LoadWith("Fittings", "Stone ballast rows each side", "0"), @"(\d+) stones");
            int one = Number(LoadWith("Fittings", "Stone ballast rows each side", "1"), @"(\d+) stones");
            int three = Number(LoadWith("Fittings", "Stone ballast rows each side", "3"), @"(\d+) stones");
            Reset("Fittings", "Stone ballast rows each side", "0");
            // Rows 0 gives the most stones, equal to four single rows. For example, one row of 10
            // stones gives 40 in all, and three rows give 30, with 30 * 4 / 3 = 40 in integer
            // arithmetic.
            Assert.Equal(all, one * 4);
            Assert.Equal(all, three * 4 / 3);
        }

        [Fact]
        public void FramesStandPerBayOrAtSpacing()
        {
            int one = Number(LoadWith("Fittings", "Frames per beam bay", "1"), @"(\d+) frame\(s\) under her \d+ deck beams \(1 a bay\)");
            int two = Number(LoadWith("Fittings", "Frames per beam bay", "2"), @"(\d+) frame\(s\) under her \d+ deck beams \(2 a bay\)");
            string spaced = LoadWith("Fittings", "Frames per beam bay", "0", "Fittings", "Rib spacing (m)", "0.3");
            Reset("Fittings", "Frames per beam bay", "1", "Fittings", "Rib spacing (m)", "0.45");
            // Two frames a bay may fall up to two short of double. For example, 20 frames at one a
            // bay allows 38 to 40.
            Assert.InRange(two, 2 * one - 2, 2 * one);
            // Spacing at 0.3 m must give more frames than two a bay.
            Assert.True(Number(spaced, @"(\d+) frame\(s\) at 0\.30 m") > two);
        }

        [Fact]
        public void TheTopgallantRailCutsHerScuppersAndTheToerailGivesHerHullBack()
        {
            _s.Run("load");
            Assert.Contains("Deck Rail: Toerail *", _s.Run("parts"));
            MeshFilter hull = Part("GAL_hull").GetComponent<MeshFilter>();
            Mesh asBuilt = hull.sharedMesh;
            Assert.Contains("Fitted", _s.Run("buy \"Deck Rail\" \"Topgallant Rail\""));
            Assert.True(Part("GALLUS_TOPGALLANT_RAIL").gameObject.activeSelf);
            Assert.True(Part("GALLUS_TOPGALLANT_RAIL_WALK").gameObject.activeSelf);
            // Cutting the scuppers swaps in a new mesh whose name ends in `_scuppers` and which
            // holds more triangles.
            Assert.EndsWith("_scuppers", hull.sharedMesh.name);
            Assert.True(hull.sharedMesh.triangles.Length > asBuilt.triangles.Length);
            // a livery bought meanwhile is charted from her uncut hull and cut in its turn
            _s.Run("buy \"Wood and Paint\" 1");
            Assert.Equal("GAL_hull_bilge_livery_scuppers", hull.sharedMesh.name);
            _s.Run("buy \"Deck Rail\" 0");
            Assert.False(Part("GALLUS_TOPGALLANT_RAIL").gameObject.activeSelf);
            Assert.False(Part("GALLUS_TOPGALLANT_RAIL_WALK").gameObject.activeSelf);
            // Taking the rail off removes only the `_scuppers` step and keeps the livery mesh.
            Assert.Equal("GAL_hull_bilge_livery", hull.sharedMesh.name);
            _s.Run("buy \"Wood and Paint\" 0");
            // Removing both puts back the very mesh object she loaded with.
            Assert.Same(asBuilt, hull.sharedMesh);
        }

        [Fact]
        public void TheNettingIsWalkableOutToTheReach()
        {
            LoadWith("Fittings", "Bowsprit net reach (m)", "1.5");
            Reset("Fittings", "Bowsprit net reach (m)", "0.8");
            Assert.Contains("Fitted", _s.Run("buy \"Bowsprit Netting\" 1"));
            Assert.True(Part("GALLUS_BOWSPRIT_NETTING").gameObject.activeInHierarchy);
            MeshCollider net = Part("GALLUS_BOWSPRIT_NETTING_WALK").GetComponent<MeshCollider>();
            Assert.True(net.gameObject.activeInHierarchy);
            Bounds b = net.sharedMesh.bounds;
            // The walk mesh must reach beyond 1.5 m along -y, stay at or below 0 in y, and be flat
            // in z.
            Assert.True(b.min.y < -1.5f && b.max.y <= 0.001f && b.size.z < 0.001f);
            Assert.False(Part("GALLUS_RATLINES").gameObject.activeSelf);
        }

        [Fact]
        public void RatlinesAreClimbableRungsOnHerShrouds()
        {
            string log = _s.Run("load");
            int rungs = Number(log, @"Gallus ratlines: .* (\d+) rungs across her \d+ shrouds");
            Assert.Contains("Fitted", _s.Run("buy Ratlines 1"));
            Assert.True(Part("GALLUS_RATLINES").gameObject.activeInHierarchy);
            // The walk holds one box collider per rung the load log reports.
            Assert.Equal(rungs, Part("GALLUS_RATLINES_WALK").GetComponentsInChildren<BoxCollider>().Length);
            Assert.True(Part("GALLUS_RATLINES_WALK").gameObject.activeInHierarchy);
        }

        [Fact]
        public void ThePlaqueShowsEachChangeAtOnce()
        {
            _s.Run("load");
            _s.Run("buy \"Name Plaque\" \"Starboard Bow\"");
            Assert.True(Part("GALLUS_PLAQUE_BOW").gameObject.activeInHierarchy);
            Assert.False(Part("GALLUS_PLAQUE_TRANSOM").gameObject.activeSelf);
            Assert.Equal("GALLUS", Letters().text);
            float size = Letters().characterSize;
            try
            {
                _s.Run("set Name \"Ship name\" ARIEL");
                _s.Run("set Name \"Name colour\" FF000080");
                _s.Run("set Name \"Name in bold\" false");
                _s.Run("set Name \"Name letter height\" 0.31");
                Assert.Contains("not installed - Arial", _s.Run("set Name \"Name font\" \"No Such Font\""));
                TextMesh tm = Letters();
                Assert.Equal("ARIEL", tm.text);
                // The hex value is read as RGBA, so alpha 0x80 is 128/255.
                Assert.Equal(new Color(1f, 0f, 0f, 128 / 255f), tm.color);
                Assert.Equal(FontStyle.Normal, tm.fontStyle);
                Assert.Equal("Arial", tm.font.name);
                // A letter height of 0.31, half the 0.62 the test puts back, gives half the
                // character size.
                Assert.Equal(size * 0.5f, tm.characterSize, 4);
            }
            finally
            {
                Reset("Name", "Ship name", "GALLUS", "Name", "Name colour", "DBB857FF", "Name", "Name in bold", "true",
                    "Name", "Name letter height", "0.62", "Name", "Name font", "Georgia");
            }
        }

        [Fact]
        public void ALongNameShrinksToFit()
        {
            _s.Run("load");
            float size = Letters().characterSize;
            try
            {
                _s.Run("set Name \"Ship name\" \"THE GALLANT LADY OF THE WESTERN ISLES\"");
                // The long name must shrink below the size that half the letter height gives.
                Assert.True(Letters().characterSize < size * 0.5f);
            }
            finally
            {
                Reset("Name", "Ship name", "GALLUS");
            }
            // Putting the short name back restores the first size to four decimal places.
            Assert.Equal(size, Letters().characterSize, 4);
        }

        [Fact]
        public void ThePumpStandsAtItsSpotWithItsPipe()
        {
            string log = LoadWith("Fittings", "Bilge pump size", "0.6", "Fittings", "Bilge pipe run (m)", "2");
            Reset("Fittings", "Bilge pump size", "0.45", "Fittings", "Bilge pipe run (m)", "4");
            Assert.Contains("2.00 m forward beside the keelson", log);
            Assert.Contains("Fitted", _s.Run("buy \"Bilge Pump\" 1"));
            Transform pump = Part("GALLUS_BILGE_PUMP");
            Assert.True(pump.gameObject.activeInHierarchy);
            // The pump's scale follows the size setting directly.
            Assert.Equal(0.6f, pump.Find("pump").localScale.x, 4);
            Assert.NotNull(pump.Find("GALLUS_BILGE_PIPE"));
            // -0.1 m along and 0.16 m to starboard of her rudder stock, on her deck.
            Assert.Equal(Part("GAL_rudder").GetComponent<MeshRenderer>().bounds.max.z - 0.1f, pump.position.z, 3);
            Assert.Equal(0.16f, pump.position.x, 3);
        }

        [Fact]
        public void WithoutOldChronianFixesThePumpIsNotOffered()
        {
            // The plugin is found by its metadata name. `First` throws if it was never loaded.
            KeyValuePair<string, PluginInfo> fixes = Chainloader.PluginInfos.First(p => p.Value.Metadata.Name == "Old Chronian Fixes");
            Chainloader.PluginInfos.Remove(fixes.Key);
            try
            {
                Assert.Contains("Gallus pump: Old Chronian Fixes is not loaded - no Bilge Pump", _s.Run("load"));
                Assert.DoesNotContain("Bilge Pump", _s.Run("parts"));
            }
            finally { Chainloader.PluginInfos[fixes.Key] = fixes.Value; }
        }

        [Fact]
        public void HerHammocksAreLiftedAndStretchedByTheSettings()
        {
            LoadWith("Fittings", "Hammock lift (m)", "0");
            Transform flat = Part("GAL_hammock_0");
            Vector3 at = flat.position, scale = flat.localScale;
            LoadWith("Fittings", "Hammock lift (m)", "0.5", "Fittings", "Hammock stretch", "0.1");
            Reset("Fittings", "Hammock lift (m)", "0.22", "Fittings", "Hammock stretch", "0.03");
            Transform hung = Part("GAL_hammock_0");
            // Raising the lift from 0 to 0.5 raises the hammock by 0.5 in world y.
            Assert.Equal(0.5f, (hung.position - at).y, 3);
            // A stretch of 0.1 multiplies the x scale by 1.1.
            Assert.Equal(scale.x * 1.1f, hung.localScale.x, 4);
        }
    }
}
