/*
 * Each test drives the shared session with text commands (load, buy, click) and then checks the
 * boat's transforms and meshes by name. `Part` finds a transform among every child, hidden ones
 * included, and prefers a shown one. `Turned` reads how far a hinge has turned from the identity
 * rotation. `HasDeckAt` decides whether a deck mesh still covers a point by running a
 * two-dimensional barycentric test over its top faces. Each test calls load first, so it works on
 * a fresh Gallus, while settings and fitted parts can carry over from earlier tests in the same
 * session.
 */
using System.Linq;
using GallusHost;
using UnityEngine;
using Xunit;

namespace GallusTests
{
    // Job 12 (the shipyard part Cargo Hatch: its options, lids, canvas and companionway) and the stern deck
    // locker pit that jobs 11 and 23 cut through her deck.
    [Collection("Gallus")]
    public class CargoHatchTests
    {
        private readonly Session _s;

        public CargoHatchTests(GallusFixture fixture)
        {
            _s = fixture.Session;
        }

        // Her part of that name, a shown one first (the options' lids share their names).
        private Transform Part(string name)
        {
            // `GetComponentsInChildren(true)` includes inactive objects. `OrderBy` is stable, so
            // among the shown matches the first one in hierarchy order wins. `First` throws when
            // no part has the name, which fails the test.
            return _s.Boat.GetComponentsInChildren<Transform>(true).Where(t => t.name == name)
                .OrderBy(t => t.gameObject.activeInHierarchy ? 0 : 1).First();
        }

        // How far a hinge has turned from shut, in degrees.
        private float Turned(string hinge)
        {
            // `Quaternion.Angle` returns the unsigned smallest angle, so a hinge whose shut pose
            // is identity reads 0 when shut and the same value whichever way it swings.
            return Quaternion.Angle(Quaternion.identity, Part(hinge).localRotation);
        }

        [Fact]
        public void EachOptionShowsItsHatchAndNothingOfTheOthers()
        {
            _s.Run("load");
            // Buying options from 4 down to 0 checks that each buy also hides the option shown by
            // the previous buy.
            for (int k = 4; k >= 0; k--)
            {
                Assert.Contains("Fitted", _s.Run("buy \"Cargo Hatch\" " + k));
                for (int i = 0; i < 5; i++)
                {
                    // `activeSelf` tests the object's own flag, whatever its parents are set to.
                    Assert.Equal(i == k, Part("GALLUS_CARGO_HATCH_" + i).gameObject.activeSelf);
                    // Only options 1 to 4 are checked for a `cargo_hatch_` part.
                    if (i > 0) Assert.Equal(i == k, Part("cargo_hatch_" + i).gameObject.activeSelf);
                }
            }
        }

        [Fact]
        public void ClicksOpenAndShutTheLidsAndTheirWalkFollows()
        {
            _s.Run("load");
            _s.Run("buy \"Cargo Hatch\" 1");
            // The reference is taken before the clicks so that the same object can be checked
            // while it is hidden.
            GameObject shut = Part("cargo_hatch_1").Find("cargo_lids_shut").gameObject;
            _s.Run("click GALLUS_CARGO_LID_STBD");
            // A click on one lid turns both hinges. The last argument rounds both values to one
            // decimal place before comparing.
            Assert.Equal(80f, Turned("GALLUS_CARGO_HINGE_STBD"), 1);
            Assert.Equal(80f, Turned("GALLUS_CARGO_HINGE_PORT"), 1);
            Assert.False(shut.activeSelf);
            _s.Run("click GALLUS_CARGO_LID_PORT");
            Assert.Equal(0f, Turned("GALLUS_CARGO_HINGE_STBD"), 1);
            Assert.True(shut.activeSelf);
        }

        [Fact]
        public void TheCanvasBattensTheRaisedHatchDownAndFreesIt()
        {
            _s.Run("load");
            _s.Run("buy \"Cargo Hatch\" 2");
            _s.Run("click GALLUS_CARGO_LID_PORT");
            Assert.Contains("battened down", _s.Run("click GALLUS_CARGO_CANVAS_ROLL"));
            Assert.Equal(0f, Turned("GALLUS_CARGO_HINGE_PORT"), 1);   // shut under the canvas
            // While the canvas is on, a lid click is refused and the hinge stays at 0.
            Assert.Contains("click the canvas to roll it up first", _s.Run("click GALLUS_CARGO_LID_PORT"));
            Assert.Equal(0f, Turned("GALLUS_CARGO_HINGE_PORT"), 1);
            Assert.Contains("rolled up", _s.Run("click GALLUS_CARGO_CANVAS"));
            Assert.True(Part("GALLUS_CARGO_CANVAS_ROLL").gameObject.activeInHierarchy);
            _s.Run("click GALLUS_CARGO_LID_PORT");
            // On option 2 the freed port lid opens to 110 degrees, whereas option 1's lids open to
            // 80.
            Assert.Equal(110f, Turned("GALLUS_CARGO_HINGE_PORT"), 1);
        }

        [Fact]
        public void TheCompanionwayCarriesTheSternLadder()
        {
            _s.Run("load");
            Transform ladder = Part("GALLUS_LOFT_LADDER_STERN");
            Assert.Contains("the stern ladder works through the companionway's lid", _s.Run("buy \"Cargo Hatch\" 4"));
            Assert.False(Part("GAL_P_aft_hatch").gameObject.activeSelf);
            // Any turn other than about 0 counts as stowed.
            Assert.NotEqual(0f, Quaternion.Angle(Quaternion.identity, ladder.localRotation), 1);   // stowed
            _s.Run("click GALLUS_COMPANIONWAY_LID");
            Assert.Equal(100f, Turned("GALLUS_COMPANIONWAY_HINGE"), 1);
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, ladder.localRotation), 1);      // standing
            _s.Run("click GALLUS_COMPANIONWAY_LID");
            Assert.NotEqual(0f, Quaternion.Angle(Quaternion.identity, ladder.localRotation), 1);
            Assert.Contains("with her aft sliding hatch again", _s.Run("buy \"Cargo Hatch\" 0"));
            Assert.True(Part("GAL_P_aft_hatch").gameObject.activeSelf);
        }

        [Fact]
        public void TheDeckLockerPitIsCutWhereItsMembersSay()
        {
            _s.Run("load");
            MeshFilter deck = Part("GAL_deck_main").GetComponent<MeshFilter>();
            MeshCollider walk = _s.Boat.GetComponentsInChildren<MeshCollider>(true).First(c => c.name == "GAL_deck_main");
            Mesh uncut = deck.sharedMesh;
            Assert.Contains("pit cut through her deck, x -5.99 to -4.85, 0.80 m wide aft and 0.95 forward", _s.Run("buy \"Deck Lockers\" 1"));
            // The point (-5.5, 0.3) lies inside the pit, and (-5.5, 0.5) lies outside it across
            // the deck.
            Assert.False(HasDeckAt(deck.sharedMesh, -5.5f, 0.3f));
            Assert.True(HasDeckAt(deck.sharedMesh, -5.5f, 0.5f));
            // The walk collider's mesh is cut as well as the shown one.
            Assert.False(HasDeckAt(walk.sharedMesh, -5.5f, 0.3f));
            // The point at x -4.6 lies forward of the pit's -4.85 end, so it is still deck.
            Assert.True(HasDeckAt(deck.sharedMesh, -4.6f, 0.3f));
            Assert.Contains("x -5.99 to -4.17, 0.80 m wide aft and 1.04 forward", _s.Run("buy \"Deck Lockers\" 2"));
            // Option 2 moves the forward end to -4.17, so x -4.6 is now cut.
            Assert.False(HasDeckAt(deck.sharedMesh, -4.6f, 0.3f));
            Assert.Contains("her uncut deck put back", _s.Run("buy \"Deck Lockers\" 0"));
            // `Assert.Same` requires the very mesh object from before the cut.
            Assert.Same(uncut, deck.sharedMesh);
        }

        // Whether a face of her deck's top covers the point (x, y) of her mesh frame.
        private static bool HasDeckAt(Mesh m, float x, float y)
        {
            Vector3[] v = m.vertices;
            int[] t = m.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                // Only triangles with all three vertices at z 0.62 or higher count as the deck's
                // top.
                if (a.z < 0.62f || b.z < 0.62f || c.z < 0.62f) continue;
                float d = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                // A near-zero d means the triangle is degenerate in x-y (for example a vertical
                // face). It is skipped so the division cannot blow up.
                if (Mathf.Abs(d) < 1e-9f) continue;
                float w1 = ((b.y - c.y) * (x - c.x) + (c.x - b.x) * (y - c.y)) / d;
                float w2 = ((c.y - a.y) * (x - c.x) + (a.x - c.x) * (y - c.y)) / d;
                // w1 and w2 weight a and b, and c gets 1 - w1 - w2. For example, a (0,0), b (1,0),
                // c (0,1) and the point (0.25, 0.25) give d 1, w1 0.5 and w2 0.25, so the point is
                // inside. Points on an edge count too.
                if (w1 >= 0f && w2 >= 0f && w1 + w2 <= 1f) return true;
            }
            return false;
        }
    }
}
