/*
 * Exercises the cabin layouts and their fittings through session commands. The tests check which
 * objects are active under a named layout and how far each hinge has turned. Every layout has a
 * seen object and a matching "_WALK" object, and the tests check both, so what is drawn and what
 * is walked on stay paired. Part searches by name under the first transform carrying the layout's
 * name, inactive ones included. Turned gives a hinge's local rotation away from identity in
 * degrees. Stored fitting positions are read back from the config file.
 */
using System.IO;
using System.Linq;
using GallusHost;
using UnityEngine;
using Xunit;

namespace GallusTests
{
    // Job 11: the shipyard parts Platforms, Interior Bulkheads, Chart Desk, Built-in Shelves and Deck Lockers,
    // and the clicks on the cabin's fittings.
    [Collection("Gallus")]
    public class PlatformsTests
    {
        /// <summary>
        /// An entry's index is the option number passed to "buy Platforms", so buying k should show
        /// Layouts[k] alone.
        /// </summary>
        private static readonly string[] Layouts = { "GALLUS_PLATFORMS_NONE", "GALLUS_BENCHES", "GALLUS_BEDS", "GALLUS_BED_FWD", "GALLUS_BED_AFT",
            "GALLUS_CABINDECK", "GALLUS_CABINDECK_BARE", "GALLUS_FULLDECK", "GALLUS_CABINDECK_BERTH" };

        private readonly Session _s;

        public PlatformsTests(GallusFixture fixture)
        {
            _s = fixture.Session;
        }

        private Transform Part(string name, string under = "GALLUS_CABINDECK")
        {
            // Searches under the first transform with the layout's name. First throws if the
            // layout or the part is missing.
            Transform layout = _s.Boat.GetComponentsInChildren<Transform>(true).First(t => t.name == under);
            return layout.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        }

        private bool Shown(string name, string under = "GALLUS_CABINDECK")
        {
            // Uses activeInHierarchy, so a part under a hidden layout counts as hidden.
            return Part(name, under).gameObject.activeInHierarchy;
        }

        private float Turned(string hinge)
        {
            // The angle ignores the axis, so a hinge turned 90 degrees either way reads 90.
            return Quaternion.Angle(Quaternion.identity, Part(hinge).localRotation);
        }

        // The cabin deck with its bulkhead, and the desk when asked, bought.
        private void Cabin(bool desk)
        {
            _s.Run("load");
            // The deck is bought before the bulkhead because, as a later test shows, the bulkhead
            // is refused without a deck to carry it.
            _s.Run("buy Platforms \"Raised Aft-Cabin Deck\"");
            _s.Run("buy \"Interior Bulkheads\" 1");
            if (desk) _s.Run("buy \"Chart Desk\" 1");
            _s.Run("frames 1");
        }

        [Fact]
        public void EachBoughtOptionShowsOnlyItsLayoutSeenAndWalked()
        {
            _s.Run("load");
            // Every option is checked, not only the starting one, and the order runs from the last
            // option to the first.
            for (int k = Layouts.Length - 1; k >= 0; k--)
            {
                Assert.Contains("Fitted", _s.Run("buy Platforms " + k));
                for (int i = 0; i < Layouts.Length; i++)
                {
                    // activeSelf is used because the whole clone is searched and each layout's own
                    // flag is what the purchase sets.
                    Assert.Equal(i == k, Part(Layouts[i], "BOAT GALLUS (Clone)").gameObject.activeSelf);
                    Assert.Equal(i == k, Part(Layouts[i] + "_WALK", "BOAT GALLUS (Clone)").gameObject.activeSelf);
                }
            }
            _s.Run("buy Platforms \"Raised Aft-Cabin Deck\"");
            // The bulkhead is hidden, both seen and walked, until it is bought.
            Assert.False(Shown("GALLUS_COCKPIT_BULKHEAD") || Shown("gallus_cockpit_bulkhead", "GALLUS_CABINDECK_WALK"));
            _s.Run("buy \"Interior Bulkheads\" 1");
            Assert.True(Shown("GALLUS_COCKPIT_BULKHEAD") && Shown("gallus_cockpit_bulkhead", "GALLUS_CABINDECK_WALK"));
            Assert.False(Shown("GALLUS_CHARTDESK_GROUP"));
            _s.Run("buy \"Chart Desk\" 1");
            _s.Run("buy \"Built-in Shelves\" Shelves");
            Assert.True(Shown("GALLUS_CHARTDESK_GROUP") && Shown("chartdesk", "GALLUS_CABINDECK_WALK"));
            Assert.True(Shown("GALLUS_MAHOGANY_SHELVES") && Shown("mahogany_shelves", "GALLUS_CABINDECK_WALK"));
            Assert.False(Shown("GALLUS_MAHOGANY_CUBBIES"));
            // the bulkhead, desk and shelves follow her onto another cabin deck
            _s.Run("buy Platforms \"Aft-Cabin Deck, Bare Forepeak\"");
            // The first cabin deck's bulkhead is hidden once another deck is bought. The desk and
            // shelves show under the bare deck.
            Assert.False(Shown("GALLUS_COCKPIT_BULKHEAD"));
            Assert.True(Shown("GALLUS_CHARTDESK_GROUP", "GALLUS_CABINDECK_BARE") && Shown("GALLUS_MAHOGANY_SHELVES", "GALLUS_CABINDECK_BARE"));
        }

        [Fact]
        public void TheDeskNeedsTheBulkheadAndTheyAndTheShelvesNeedADeckThatCarriesThem()
        {
            _s.Run("load");
            // With no deck, the desk, bulkhead and shelves are all refused.
            Assert.StartsWith("Refused", _s.Run("buy \"Chart Desk\" 1"));
            Assert.StartsWith("Refused", _s.Run("buy \"Interior Bulkheads\" 1"));
            Assert.StartsWith("Refused", _s.Run("buy \"Built-in Shelves\" 1"));
            _s.Run("buy Platforms \"Fully Raised Deck\"");
            // The fully raised deck refuses the bulkhead but takes the cubbies.
            Assert.StartsWith("Refused", _s.Run("buy \"Interior Bulkheads\" 1"));
            Assert.Contains("Fitted", _s.Run("buy \"Built-in Shelves\" Cubbies"));
            Assert.True(Shown("GALLUS_MAHOGANY_CUBBIES", "GALLUS_FULLDECK"));
            _s.Run("buy Platforms \"Cargo Benches\"");
            // The cargo benches refuse shelves.
            Assert.StartsWith("Refused", _s.Run("buy \"Built-in Shelves\" 2"));
            _s.Run("buy Platforms \"Aft-Cabin Deck with Berth\"");
            // The berth deck takes the bulkhead, and then the desk.
            Assert.Contains("Fitted", _s.Run("buy \"Interior Bulkheads\" 1"));
            Assert.Contains("Fitted", _s.Run("buy \"Chart Desk\" 1"));
        }

        [Fact]
        public void TheChartDeskStepsThroughItsFourStagesAndIsKeptInTheSettings()
        {
            // Starts from stage 0, folded up, so the first click gives stage 1.
            _s.Run("set Fittings \"Chart desk position\" 0");
            Cabin(true);
            string[] said = { "chart desk down (stage 1 of 4)", "chart desk down with its leaf out (stage 2 of 4)", "chart desk with its two aft leaves out (stage 3 of 4)", "chart desk folding up (stage 0 of 4)" };
            // Angles of the main hinge and of leaf hinges 0 and 2 at each stage. Stage 2, for
            // example, reads 90, 180, 0.
            float[][] turned = { new[] { 90f, 0f, 0f }, new[] { 90f, 180f, 0f }, new[] { 90f, 180f, 180f }, new[] { 0f, 0f, 0f } };
            for (int k = 0; k < 4; k++)
            {
                Assert.Contains(said[k], _s.Run("click GALLUS_CHARTDESK"));
                Assert.Equal(turned[k][0], Turned("GALLUS_CHARTDESK_HINGE"), 1);
                Assert.Equal(turned[k][1], Turned("GALLUS_CHARTDESK_LEAF_HINGE_0"), 1);
                Assert.Equal(turned[k][2], Turned("GALLUS_CHARTDESK_LEAF_HINGE_2"), 1);
                // The walk part chartdesk_up is shown only at stage 0, when the desk is folded up.
                Assert.Equal(k == 3, Shown("chartdesk_up", "GALLUS_CABINDECK_WALK"));
            }
            _s.Run("click GALLUS_CHARTDESK_LEAF_0");
            _s.Run("click GALLUS_CHARTDESK_LEAF_0");
            // Two clicks on leaf 0 leave the desk at stage 2, and that stage is written to the
            // config file.
            Assert.Contains("Chart desk position = 2", File.ReadAllLines(_s.ConfigFile));
            // its top follows the F1 height at once
            float z = Part("GALLUS_CHARTDESK_HINGE").localPosition.z;
            _s.Run("set Fittings \"Chart desk height (m)\" 0.85");
            _s.Run("frames 1");
            // Raising the desk height to 0.85 m moves the hinge 0.125 m along its local z at once.
            Assert.Equal(0.125f, Part("GALLUS_CHARTDESK_HINGE").localPosition.z - z, 3);
            _s.Run("set Fittings \"Chart desk height (m)\" 0.7");
            Cabin(true);
            // Rebuilding the cabin restores the stored stage 2 and turns leaf 0 back out to 180.
            Assert.Contains(_s.Log, l => l.EndsWith("Gallus platforms: chart desk as it was left (stage 2 of 4)."));
            Assert.Equal(180f, Turned("GALLUS_CHARTDESK_LEAF_HINGE_0"), 1);
            // folded up on another cabin deck, this one's desk stands folded up too when it is shown again
            _s.Run("buy Platforms \"Aft-Cabin Deck, Bare Forepeak\"");
            _s.Run("click GALLUS_CHARTDESK");
            _s.Run("click GALLUS_CHARTDESK");
            _s.Run("buy Platforms \"Raised Aft-Cabin Deck\"");
            _s.Run("frames 2");
            // The desk was folded on the bare-forepeak deck, and this deck's desk is folded up too
            // when it is shown again.
            Assert.Equal(0f, Turned("GALLUS_CHARTDESK_HINGE"), 1);
            // Puts the stored desk stage back to 0 for later tests.
            _s.Run("set Fittings \"Chart desk position\" 0");
        }

        [Fact]
        public void TheDashShelfGangwayStorageHatchAndSternLockerOpenAndShutOnClicks()
        {
            _s.Run("set Fittings \"Dash shelf position\" 0");
            Cabin(true);
            // One click raises the shelf to 90 degrees and stores stage 1; a second click lowers
            // it back to 0.
            Assert.Contains("dash shelf level with the dash (stage 1 of 2)", _s.Run("click GALLUS_DASHSHELF"));
            Assert.Equal(90f, Turned("GALLUS_DASHSHELF_HINGE"), 1);
            Assert.Contains("Dash shelf position = 1", File.ReadAllLines(_s.ConfigFile));
            _s.Run("click GALLUS_DASHSHELF");
            Assert.Equal(0f, Turned("GALLUS_DASHSHELF_HINGE"), 1);

            _s.Run("click GALLUS_LOFT_LADDER_GANGWAY");
            // Flipping the gangway ladder swaps its walkable treads for a door across the walk
            // mesh.
            Assert.False(Shown("gangway_treads", "GALLUS_CABINDECK_WALK"));
            Assert.True(Shown("gangway_door", "GALLUS_CABINDECK_WALK"));
            // flipped up it stands in the doorway
            Assert.Equal(1f, (Part("GALLUS_GANGWAY_GALLUS_CABINDECK").localRotation * Part("GALLUS_LOFT_LADDER_GANGWAY").localRotation * Vector3.right).z, 2);
            _s.Run("click GALLUS_LOFT_LADDER_GANGWAY");
            Assert.True(Shown("gangway_treads", "GALLUS_CABINDECK_WALK"));
            Assert.False(Shown("gangway_door", "GALLUS_CABINDECK_WALK"));

            BoxCollider leaf = Part("GALLUS_STOREHATCH_LEAF_0").GetComponent<BoxCollider>();
            // The leaf's collider is off while the hatch is shut.
            Assert.False(leaf.enabled);
            _s.Run("click GALLUS_STOREHATCH_RING_0");
            // Pulling the ring opens the hinge to 110 degrees and enables the leaf's collider, so
            // the leaf can be clicked shut.
            Assert.Equal(110f, Turned("GALLUS_STOREHATCH_HINGE_0"), 1);
            Assert.True(leaf.enabled);
            _s.Run("click GALLUS_STOREHATCH_LEAF_0");
            Assert.Equal(0f, Turned("GALLUS_STOREHATCH_HINGE_0"), 1);
            Assert.False(leaf.enabled);
            // with shelves fitted its leaves stop upright against their face frame
            _s.Run("buy \"Built-in Shelves\" 1");
            _s.Run("click GALLUS_STOREHATCH_RING_1");
            // With shelves fitted, the second hatch's leaf stops at 90 degrees instead of 110.
            Assert.Equal(90f, Turned("GALLUS_STOREHATCH_HINGE_1"), 1);

            Assert.Contains("stern locker opening", _s.Run("click GALLUS_STERNLOCKER_LID_0"));
            Assert.Equal(110f, Turned("GALLUS_STERNLOCKER_HINGE_0"), 1);
            // One click opens both stern-locker hinges together to 110 degrees and hides the
            // walkable lid while it is open.
            Assert.Equal(110f, Turned("GALLUS_STERNLOCKER_HINGE_1"), 1);
            Assert.False(Shown("sternlocker_lid", "GALLUS_CABINDECK_WALK"));
            // Clicking the other lid shuts both again.
            Assert.Contains("stern locker shutting", _s.Run("click GALLUS_STERNLOCKER_LID_1"));
            Assert.Equal(0f, Turned("GALLUS_STERNLOCKER_HINGE_0"), 1);
            Assert.True(Shown("sternlocker_lid", "GALLUS_CABINDECK_WALK"));
        }

        [Fact]
        public void CutoutStepsAndStorageLadderChangeWhatIsBuilt()
        {
            _s.Run("set Fittings \"Cut-out steps\" true");
            _s.Run("set Fittings \"Storage ladder\" true");
            string load = _s.Run("load");
            // The walk mesh's triangle count with both features on, kept to compare after they are
            // switched off.
            int faces = Part("GALLUS_CABINDECK_WALK", "BOAT GALLUS (Clone)").GetComponent<MeshCollider>().sharedMesh.triangles.Length;
            // With the storage ladder on, the load reports a fixed ladder of 2 treads.
            Assert.Contains("F1 Storage ladder is on: a fixed ladder of 2 tread(s)", load);
            _s.Run("buy Platforms \"Raised Aft-Cabin Deck\"");
            Assert.True(Shown("GALLUS_CUTOUT_STEPS") && Shown("gallus_cutout_steps", "GALLUS_CABINDECK_WALK"));
            _s.Run("buy \"Interior Bulkheads\" 1");
            // Once the bulkhead is bought, the cut-out steps are hidden in both the seen and the
            // walked objects.
            Assert.False(Shown("GALLUS_CUTOUT_STEPS") || Shown("gallus_cutout_steps", "GALLUS_CABINDECK_WALK"));

            _s.Run("set Fittings \"Cut-out steps\" false");
            _s.Run("set Fittings \"Storage ladder\" false");
            Assert.Contains("no ladder under the storage hatch (F1 Storage ladder is off)", _s.Run("load"));
            Assert.True(Part("GALLUS_CABINDECK_WALK", "BOAT GALLUS (Clone)").GetComponent<MeshCollider>().sharedMesh.triangles.Length < faces);
            // With the steps off, the walk mesh has fewer faces and no steps object is built at
            // all.
            Assert.DoesNotContain(_s.Boat.GetComponentsInChildren<Transform>(true), t => t.name == "GALLUS_CUTOUT_STEPS");
        }
    }
}
