/*
 * Checks the plugin's enlarged size, liveries, coats and teak deck by reading the boat's
 * renderers, meshes and rigidbody after commands sent through the shared session. Seen finds a
 * renderer anywhere under the boat, inactive ones included, and Tex and Gloss read one material
 * slot of it. The assertions therefore name slots by index: 0 for her topsides and 1 for her
 * bottom. Every test in the collection shares the session, so settings changed through Set are put
 * back in finally blocks.
 */
using System;
using System.Linq;
using GallusHost;
using UnityEngine;
using Xunit;

namespace GallusTests
{
    // Jobs 18, 22 and 23: her size, her liveries and coat, and the teak deck with its flush hatches and lockers.
    [Collection("Gallus")]
    public class LiveryTests
    {
        private readonly Session _s;

        public LiveryTests(GallusFixture fixture)
        {
            _s = fixture.Session;
        }

        private Renderer Seen(string name)
        {
            // First throws if no renderer has the name. Passing true includes inactive children,
            // so the renderer is found even while hidden.
            return _s.Boat.GetComponentsInChildren<Renderer>(true).First(r => r.name == name);
        }

        private static string Tex(Renderer r, int i)
        {
            Texture t = r.sharedMaterials[i].mainTexture;
            // Returns null when the slot has no main texture, which the spruce test uses to tell
            // the default from a livery.
            return t != null ? t.name : null;
        }

        private static float Gloss(Renderer r, int i)
        {
            // Reads the slot's shared material, so a coat applied to that material shows here.
            return r.sharedMaterials[i].GetFloat("_Glossiness");
        }

        // Her hull's length, beam and depth in her root's metres.
        private Vector3 HullSize()
        {
            Transform hull = Seen("GAL_hull").transform;
            Vector3 b = hull.GetComponent<MeshFilter>().sharedMesh.bounds.size;
            // Takes a vector along one mesh axis through the hull's transform to world space and
            // back into the boat root's space, then takes its length. The hull's own scale and
            // rotation under the root count, and the root's do not.
            Func<Vector3, float> m = v => _s.Boat.InverseTransformVector(hull.TransformVector(v)).magnitude;
            // Each component is the length of one edge of the mesh's bounds, measured this way.
            return new Vector3(m(new Vector3(b.x, 0f, 0f)), m(new Vector3(0f, b.y, 0f)), m(new Vector3(0f, 0f, b.z)));
        }

        private void Set(string section, string key, string value)
        {
            // The key is quoted because keys contain spaces; the value is passed bare.
            _s.Run("set " + section + " \"" + key + "\" " + value);
        }

        [Fact]
        public void EnlargedGallusMeasuresByHerFactors()
        {
            try
            {
                Set("Size", "Enlarge the Gallus", "false");
                _s.Run("load");
                // The stock boat gives a standing height of 1.65 m aboard.
                Assert.Contains("standing 1.65 m", _s.Run("board"));
                _s.Run("ashore");
                Vector3 was = HullSize();
                float mass = _s.Boat.GetComponent<Rigidbody>().mass;
                Set("Size", "Enlarge the Gallus", "true");
                Set("Size", "Weight factor", "1.5");
                _s.Run("load");
                Vector3 now = HullSize();
                // Enlarged, she grows by 1.2 in length and beam and by 1.236 in depth.
                Assert.Equal(1.2f, now.x / was.x, 3);
                Assert.Equal(1.236f, now.y / was.y, 3);
                Assert.Equal(1.2f, now.z / was.z, 3);
                // With the weight factor at 1.5 her mass is the stock mass times 1.5, not scaled
                // by her volume.
                Assert.Equal(mass * 1.5f, _s.Boat.GetComponent<Rigidbody>().mass, 1);
                // 1.65 m times 1.2 gives the 1.98 m standing height.
                Assert.Contains("standing 1.98 m", _s.Run("board"));
            }
            finally
            {
                _s.Run("ashore");
                // Puts the size settings back to enlarged, weight factor 0.
                Set("Size", "Enlarge the Gallus", "true");
                Set("Size", "Weight factor", "0");
            }
        }

        [Fact]
        public void EachLiveryAndCoatShowsOnHerAndTheWaterlineMovesAtOnce()
        {
            _s.Run("load");
            float none = Gloss(Seen("GAL_deck_main"), 0);   // no coat: the game's own sheen under her white ash
            // Entry i - 1 holds the textures that purchase i gives her topsides (top) and her
            // bottom (bottom). Purchase 4, for example, gives black paint over tar.
            string[] top = { "livery_cedar", "livery_cedar", "livery_oak", "livery_paint_black", "livery_cedar", "livery_paint_white", "livery_cedar_weathered", "livery_oak_weathered" };
            string[] bottom = { "livery_cedar", "livery_paint_white", "livery_oak", "livery_tar", "livery_tar", "livery_paint_white", "livery_cedar_weathered", "livery_tar" };
            for (int i = 1; i <= 8; i++)
            {
                // Only the last non-empty line of the reply must start with "Fitted".
                Assert.StartsWith("Fitted", _s.Run("buy \"Wood and Paint\" " + i).Split('\n').Last(l => l.Length > 0));
                Renderer hull = Seen("GAL_hull");
                Assert.Equal(new[] { top[i - 1], bottom[i - 1] }, new[] { Tex(hull, 0), Tex(hull, 1) });
                // The rudder always takes the bottom's texture.
                Assert.Equal(bottom[i - 1], Tex(Seen("GAL_rudder"), 0));
            }
            _s.Run("buy \"Protective Coat\" \"Linseed Oil and Wax\"");
            // Linseed oil and wax gives 0.25 on the hull and 0.3 on the lining, and changes the
            // deck from its uncoated sheen.
            Assert.Equal(0.25f, Gloss(Seen("GAL_hull"), 0), 3);
            Assert.Equal(0.3f, Gloss(Seen("GALLUS_LINING"), 0), 3);
            Assert.NotEqual(none, Gloss(Seen("GAL_deck_main"), 0));
            _s.Run("buy \"Protective Coat\" \"Spar Marine Varnish\"");
            Assert.Equal(0.85f, Gloss(Seen("GAL_deck_main"), 0), 3);

            // The hull mesh as loaded at the waterline setting of 0.5, kept to compare with the
            // mesh after the waterline moves.
            Mesh mesh = Seen("GAL_hull").GetComponent<MeshFilter>().sharedMesh;
            int above = mesh.GetTriangles(0).Length;
            Assert.NotEmpty(mesh.GetTriangles(4));   // her keel strips below the waterline
            // her outside topsides chart up her side: her sheer higher in the strakes than her waterline
            Vector3[] p = mesh.vertices, n = mesh.normals;
            Vector2[] uv = mesh.uv;
            // Keeps the indices of submesh 0 whose normal points away from y = 0 on the vertex's
            // own side (n.y times the sign of p.y over 0.9), then orders them by z, so the first
            // and last are the ends of her side.
            int[] outside = mesh.GetTriangles(0).Where(i => n[i].y * Mathf.Sign(p[i].y) > 0.9f).OrderBy(i => p[i].z).ToArray();
            // The texture's v rises from one end to the other, so the strakes climb toward her
            // sheer.
            Assert.True(uv[outside.Last()].y > uv[outside.First()].y);
            try
            {
                // The waterline moves on the setting change alone, with no reload. A higher line
                // leaves fewer triangles in the topsides submesh and more in submesh 1.
                Set("Finish", "Waterline height", "0.7");
                Mesh moved = Seen("GAL_hull").GetComponent<MeshFilter>().sharedMesh;
                Assert.True(moved.GetTriangles(0).Length < above);
                Assert.True(moved.GetTriangles(1).Length > mesh.GetTriangles(1).Length);
            }
            finally { Set("Finish", "Waterline height", "0.5"); }
        }

        [Fact]
        public void TeakLiveryLaysTheDeckWithFlushHatchesAndLockers()
        {
            _s.Run("load");
            try
            {
                // Livery A turns on the teak deck.
                _s.Run("buy \"Wood and Paint\" \"A Cedar with oak trim\"");
                Assert.True(_s.Boat.GetComponentsInChildren<Transform>(true).First(t => t.name == "GALLUS_TEAK_DECK").gameObject.activeInHierarchy);
                Transform hatch = Seen("GAL_P_aft_hatch").transform;
                // The hatch's mesh is swapped for the flush lid.
                Assert.Equal("GALLUS_flush_lid_aft_hatch", hatch.GetComponent<MeshFilter>().sharedMesh.name);
                Quaternion shut = hatch.localRotation;
                _s.Run("click GAL_P_aft_hatch");
                // One click opens the flush hatch to 85 degrees, and a second shuts it back to its
                // closed rotation.
                Assert.Equal(85f, Quaternion.Angle(shut, hatch.localRotation), 0);
                _s.Run("click GAL_P_aft_hatch");
                Assert.Equal(0f, Quaternion.Angle(shut, hatch.localRotation), 0);

                _s.Run("buy \"Deck Lockers\" 1");
                // Two frames pass before the lockers are checked, and again after each setting
                // change.
                _s.Run("frames 2");
                GameObject lockers = _s.Boat.GetComponentsInChildren<Transform>(true).First(t => t.name == "GALLUS_DECK_LOCKERS").gameObject;
                Assert.True(lockers.activeInHierarchy);
                Set("Fittings", "Stern deck lockers", "false");
                _s.Run("frames 2");
                Assert.False(lockers.activeInHierarchy);

                Set("Fittings", "Flush teak hatches", "false");
                _s.Run("frames 2");
                // With the flush hatches off, the hatch goes back to its stock mesh.
                Assert.Equal("GAL_P_aft_hatch", hatch.GetComponent<MeshFilter>().sharedMesh.name);
            }
            finally
            {
                Set("Fittings", "Stern deck lockers", "true");
                Set("Fittings", "Flush teak hatches", "true");
            }
        }

        [Fact]
        public void WeightZeroGoesByHerVolume()
        {
            Set("Size", "Weight factor", "1");
            _s.Run("load");
            float mass = _s.Boat.GetComponent<Rigidbody>().mass;
            Set("Size", "Weight factor", "0");
            _s.Run("load");
            // At factor 1 she keeps her stock mass. At factor 0 the mass scales by her volume, 1.2
            // x 1.236 x 1.2 = 1.77984.
            Assert.Equal(mass * 1.2f * 1.236f * 1.2f, _s.Boat.GetComponent<Rigidbody>().mass, 1);
        }

        [Fact]
        public void TarTakesNoCoat()
        {
            _s.Run("load");
            float flat = Gloss(Seen("GAL_hull"), 0);
            _s.Run("buy \"Wood and Paint\" \"E Cedar over tar with red trim\"");
            _s.Run("buy \"Protective Coat\" \"Spar Marine Varnish\"");
            Renderer hull = Seen("GAL_hull");
            Assert.Equal(0.85f, Gloss(hull, 0), 3);
            Assert.Equal("livery_tar", Tex(hull, 1));
            // The varnish glosses slot 0 to 0.85, while the tar bottom keeps the gloss it had
            // before the livery.
            Assert.Equal(flat, Gloss(hull, 1), 3);
        }

        [Fact]
        public void SpruceOnlyOffDefault()
        {
            _s.Run("load");
            _s.Run("buy \"Protective Coat\" 1");
            // A coat alone puts no texture on the mast.
            Assert.Null(Tex(Seen("GAL_mast"), 0));
            _s.Run("buy \"Wood and Paint\" 1");
            // Livery 1 puts spruce on both the mast and the bowsprit, and livery 0 takes it off
            // again.
            Assert.Equal("spruce", Tex(Seen("GAL_mast"), 0));
            Assert.Equal("spruce", Tex(Seen("GAL_bowsprit"), 0));
            _s.Run("buy \"Wood and Paint\" 0");
            Assert.Null(Tex(Seen("GAL_mast"), 0));
        }
    }
}
