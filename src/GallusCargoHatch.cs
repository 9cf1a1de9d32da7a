using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix
{
    // The shipyard part Cargo Hatch over her skylight's opening: her tented skylight as built, barred
    // butterfly hatches, a raised hatch with grating and canvas, a deck house hatch with a wood butterfly
    // top, or a deck house joined to a hooded companionway over the aft hatch. Also what her deck is like
    // where the fittings meet it: the underside of her deck, and the stern deck locker pit cut through it.

    internal static class GallusCargoHatch
    {
        // the options, in the order the shipyard lists them
        private static readonly string[] Names =
        {
            "Cargo Hatch: Tented Skylight", "Barred Butterfly Hatches", "Raised Hatch, Grating and Canvas",
            "Deck House Hatch, Wood Butterfly Top", "Deck House and Hooded Companionway"
        };
        /// <summary>
        /// Price, Fit and Mass are read by the same index as Names, so each must keep five entries
        /// in the shipyard's order.
        /// </summary>
        private static readonly int[] Price = { 0, 60, 90, 180, 280 };
        private static readonly int[] Fit = { 0, 15, 25, 45, 70 };
        private static readonly int[] Mass = { 0, 40, 70, 160, 260 };
        /// <summary>
        /// This must stay the index of the joined deck house in Names. Build, BigHouseOn and Watch
        /// all test against it.
        /// </summary>
        private const int BigHouse = 4;   // the deck house joined to the companionway

        // her deck at her original size: its top, and the planks' thickness under it
        private const float DeckTop = 0.64f;
        private const float Plank = 0.04f;
        // her skylight's opening, when her skylight is not found to measure
        private const float SkyX0 = -1.1f, SkyX1 = 0.1f, SkyHalf = 0.45f;
        // the aft hatch that the companionway stands over, and the after end of her fore hatch
        private const float AftX0 = -3.63f, AftX1 = -2.5f, ForeX0 = 3.46f;
        // her stern deck locker pit: its after end (GallusTeakDeck's LX0) and its forward end, small and large
        private const float PitX0 = -5.99f, PitSmallX1 = -4.85f, PitLargeX1 = -4.168f;
        private const float PitHalf0 = 0.40f, PitHalf1 = 0.52f;
        // her deck beams abaft the aft hatch: the last one carries the stern lockers' bulkhead
        private static readonly float[] Beams = { -6.03f, -5.42f, -4.81f, -4.2f };
        // where the stern ladder lies when stowed under the companionway: forward, under the house
        private static readonly Vector3 StowFace = new Vector3(1f, 0f, 0.05f);

        private static readonly Dictionary<int, Watch> _fitted = new Dictionary<int, Watch>();
        private static readonly Dictionary<int, Mesh> _uncut = new Dictionary<int, Mesh>();
        private static readonly Dictionary<int, Mesh> _cut = new Dictionary<int, Mesh>();

        // ------------------------------ her deck ------------------------------

        // The underside of her deck planks at x, in her hull's frame.
        internal static float DeckUnder(float x)
        {
            // The result does not depend on x: it is always 0.64 - 0.04 = 0.60.
            return DeckTop - Plank;
        }

        // The forward end of the stern deck locker pit: the small pit (1) stops at the after face of her
        // beam at -4.81, the large one (2) takes in the beam over the stern lockers' bulkhead.
        internal static float PitX1(int mode)
        {
            // Any mode other than 2 gets the small pit's end.
            return mode == 2 ? PitLargeX1 : PitSmallX1;
        }

        // The pit's half width at x: it widens forward with her.
        internal static float PitHalf(float x)
        {
            // InverseLerp clamps, so the half width is 0.40 at the after end and stays at 0.52
            // forward of PitLargeX1. At the small pit's end, -4.85, it is 0.40 + 0.12 × (1.14 /
            // 1.822) ≈ 0.475.
            return Mathf.Lerp(PitHalf0, PitHalf1, Mathf.InverseLerp(PitX0, PitLargeX1, x));
        }

        // The pit's hole: after and forward corners to port, then forward and after corners to starboard.
        internal static Vector2[] PitHole(int mode)
        {
            float x1 = PitX1(mode);
            // Corner order matters. [0] and [1] are the port side aft and forward, [2] and [3] the
            // starboard side forward and aft. The log below reads hole[3].y and hole[2].y as the
            // aft and forward half widths.
            return new[]
            {
                new Vector2(PitX0, -PitHalf(PitX0)), new Vector2(x1, -PitHalf(x1)),
                new Vector2(x1, PitHalf(x1)), new Vector2(PitX0, PitHalf(PitX0))
            };
        }

        // Her deck beams over the pit.
        internal static IEnumerable<float> PitBeams
        {
            get { return Beams; }
        }

        // The pit's hole cut through her deck and her walk deck (mode 1 or 2), or her uncut deck put back (0).
        internal static void DeckLockers(Transform root, int mode)
        {
            if (root == null) return;
            try
            {
                MeshFilter hull = GallusMesh.HullFilter(root);
                if (hull == null) return;
                float kx = 1f, ky = 1f;
                if (hull.sharedMesh != null)
                {
                    // These scale factors are her hull's size over her original 13.59 by 3.8. For
                    // example, a hull 27.18 long gives kx = 2, which doubles every pit x. Without
                    // a mesh both stay 1.
                    kx = hull.sharedMesh.bounds.size.x / 13.59f;
                    ky = hull.sharedMesh.bounds.size.y / 3.8f;
                }
                Vector2[] hole = mode > 0 ? PitHole(mode) : null;
                int meshes = 0, faces = 0, walks = 0;
                foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Only seen deck meshes named GAL_deck are handled here. Her walk copy is
                    // handled below through its colliders.
                    if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.name.StartsWith("GAL_deck")
                        || GallusMesh.UnderWalk(mf.transform)) continue;
                    int n;
                    Mesh m = Recut(mf.GetInstanceID(), mf.sharedMesh, hole,
                        mf.transform.worldToLocalMatrix * hull.transform.localToWorldMatrix, kx, ky, out n);
                    if (m != mf.sharedMesh) { mf.sharedMesh = m; meshes++; faces += n; }
                }
                Transform rw = GallusMesh.WalkRoot(root);
                MeshFilter wh = rw != null ? GallusMesh.WalkHullFilter(rw) : null;
                if (wh != null)
                    foreach (MeshCollider mc in rw.GetComponentsInChildren<MeshCollider>(true))
                    {
                        if (mc == null || mc.sharedMesh == null || !mc.sharedMesh.name.StartsWith("GAL_deck")) continue;
                        Mesh m = Recut(mc.GetInstanceID(), mc.sharedMesh, hole,
                            mc.transform.worldToLocalMatrix * wh.transform.localToWorldMatrix, kx, ky, out _);
                        if (m != mc.sharedMesh) { mc.sharedMesh = null; mc.sharedMesh = m; walks++; }
                    }
                Say(hole == null
                    ? "'" + root.name + "' - her uncut deck put back over the stern (" + meshes + " mesh(es), " + walks + " walk mesh(es))."
                    : "'" + root.name + "' - the stern deck locker pit cut through her deck, x " + hole[0].x.ToString("F2") + " to "
                        + hole[1].x.ToString("F2") + ", " + (2f * hole[3].y).ToString("F2") + " m wide aft and " + (2f * hole[2].y).ToString("F2")
                        + " forward at her original size - " + faces + " face(s) in " + meshes + " mesh(es), " + walks + " walk mesh(es)"
                        + (wh == null ? " (NO walk copy found)" : "") + ".");
            }
            catch (Exception e)
            {
                // Any failure is logged, and the meshes already swapped stay as they are.
                Warn("the stern deck locker pit - " + e.Message);
            }
        }

        // One deck mesh with the hole cut from her uncut copy, or her uncut copy again; the mesh as it is
        // when there is nothing to do.
        private static Mesh Recut(int id, Mesh current, Vector2[] hole, Matrix4x4 toMesh, float kx, float ky, out int faces)
        {
            faces = 0;
            Mesh uncut, mine;
            // The mesh counts as ours only when both caches hold this id and the mesh in place is
            // still the cut we made. Only then is it destroyed, and the kept uncut copy becomes
            // the base again.
            bool ours = _uncut.TryGetValue(id, out uncut) && _cut.TryGetValue(id, out mine) && mine == current;
            if (!ours) uncut = current;   // another fitting changed it since: that is her deck now
            if (ours) UnityEngine.Object.Destroy(current);
            // Both entries are dropped in every case and re-added only after a cut that actually
            // removed faces, so a later call never sees a stale pair.
            _uncut.Remove(id);
            _cut.Remove(id);
            // Mode 0 puts the uncut mesh back. A mesh whose data cannot be read on the CPU is also
            // left uncut.
            if (hole == null || !uncut.isReadable) return uncut;
            var shape = new Vector2[hole.Length];
            for (int i = 0; i < hole.Length; i++)
            {
                // Corners are scaled from her original size to her actual hull and set at her deck
                // top in the hull's frame, where z is up. Only the x and y of the result in the
                // deck mesh's frame are used for the cut.
                Vector3 q = toMesh.MultiplyPoint3x4(new Vector3(hole[i].x * kx, hole[i].y * ky, DeckTop));
                shape[i] = new Vector2(q.x, q.y);
            }
            Mesh cut = GallusScuppers.CutConvex(uncut, shape, out faces);
            // When nothing was cut, the new mesh is thrown away and nothing is cached, so the next
            // call takes the current mesh as her deck.
            if (faces == 0) { UnityEngine.Object.Destroy(cut); return uncut; }
            _uncut[id] = uncut;
            _cut[id] = cut;
            return cut;
        }

        // The deck house over the aft hatch is fitted.
        internal static bool BigHouseOn(Transform root)
        {
            Watch w;
            // The big house counts as fitted only while option 4's holder is active, because the
            // shipyard switches the bought option's holder on.
            return root != null && _fitted.TryGetValue(root.GetInstanceID(), out w) && w != null
                   && w.options != null && w.options[BigHouse] != null && w.options[BigHouse].activeSelf;
        }

        // Her deck beams' material, and a point of its picture in their plain brown.
        internal static bool BeamWood(Transform root, out Material mat, out Vector2 uvPoint)
        {
            mat = null;
            uvPoint = new Vector2(0.5f, 0.5f);
            if (root == null) return false;
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || mr.sharedMaterial == null || GallusMesh.UnderWalk(mr.transform)) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                string names = (mr.gameObject.name + " " + mr.sharedMaterial.name + " "
                                + (mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "")).ToLowerInvariant();
                if (!names.Contains("beam")) continue;
                mat = mr.sharedMaterial;
                if (mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable)
                {
                    Vector2[] uv = mf.sharedMesh.uv;
                    int[] t = mf.sharedMesh.triangles;
                    if (uv != null && t != null && t.Length >= 3 && uv.Length > 0)
                        uvPoint = (uv[t[0]] + uv[t[1]] + uv[t[2]]) / 3f;
                }
                // The first renderer whose object, material or mesh name contains "beam" wins.
                return true;
            }
            return false;
        }

        // ------------------------------ the shipyard part ------------------------------

        internal static void Build(Transform root, Transform walk, string texDir, ManualLogSource log)
        {
            // A hull is built at most once. A second call for the same root does nothing.
            if (root == null || _fitted.ContainsKey(root.GetInstanceID())) return;
            BoatCustomParts cp = root.GetComponent<BoatCustomParts>();
            MeshFilter hull = GallusMesh.HullFilter(root);
            if (cp == null || cp.availableParts == null || hull == null)
            {
                log.LogWarning("Gallus cargo hatch: '" + root.name + "' has no " + (hull == null ? "hull" : "shipyard parts") + " - no cargo hatch offered.");
                return;
            }
            if (string.IsNullOrEmpty(GallusDress.TexDir)) GallusDress.TexDir = texDir;
            MeshFilter wHull = GallusMesh.WalkHullFilter(walk);

            // her skylight: glass or skylight parts standing on her deck between her hatches, seen and walked on
            var sky = new List<Renderer>();
            var skyWalk = new List<Collider>();
            var skyNames = new HashSet<string>();
            bool found = false;
            float x0 = float.MaxValue, x1 = float.MinValue, half = 0f;
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || GallusMesh.UnderWalk(mr.transform) || !IsSkylight(mr.gameObject.name)) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds b = GallusDress.Bounds(hull.transform, mr.transform, mf.sharedMesh);
                Vector3 lo = b.min, hi = b.max;
                float mid = (lo.x + hi.x) * 0.5f;
                // Glass whose middle lies abaft the aft hatch or forward of the fore hatch, or
                // whose top is below her deck top, is not her skylight.
                if (mid < AftX1 || mid > ForeX0 || hi.z < DeckTop) continue;   // her stern windows and the like
                sky.Add(mr);
                skyNames.Add(mr.gameObject.name);
                // The half width is the furthest the skylight reaches from her centreline on
                // either side.
                x0 = Mathf.Min(x0, lo.x); x1 = Mathf.Max(x1, hi.x); half = Mathf.Max(half, Mathf.Max(-lo.y, hi.y));
                found = true;
            }
            if (walk != null)
                foreach (Collider c in walk.GetComponentsInChildren<Collider>(true))
                    if (c != null && skyNames.Contains(c.gameObject.name)) skyWalk.Add(c);
            // The plan's numbers are used when nothing is found, or when the found opening is
            // under 0.3 m long or under 0.4 m wide.
            if (!found || x1 - x0 < 0.3f || half < 0.2f) { x0 = SkyX0; x1 = SkyX1; half = SkyHalf; }
            var at = new Spot { x0 = x0, x1 = x1, half = half, deck = DeckTop };

            var mats = new Mats
            {
                plain = GallusMesh.PlainWood(root),
                brass = GallusMesh.Colour(root, "brass2", new Color(0.86f, 0.7f, 0.3f), 0.78f, 0.8f),
                canvas = GallusMesh.Colour(root, "hatch_canvas", new Color(0.74f, 0.68f, 0.55f), 0.05f, 0f),
                glass = GallusMesh.Glass(root)
            };
            mats.wood = GallusMesh.Textured(root, "house_mahogany", GallusDress.LoadTex("house_mahogany.png", log), 0.12f);
            if (mats.wood == null) mats.wood = mats.plain;
            if (mats.glass == null) mats.glass = GallusMesh.Colour(root, "cargo_glass", new Color(0.55f, 0.66f, 0.7f), 0.9f, 0f);

            var watch = new GameObject("GALLUS_CARGO_HATCH_WATCH").AddComponent<Watch>();
            watch.transform.SetParent(root, false);
            watch.root = root;
            watch.sky = sky;
            watch.skyWalk = skyWalk;
            watch.options = new GameObject[Names.Length];
            var options = new List<BoatPartOption>();
            int lids = 0;
            // Option 0 gets an empty holder and no walk holder, because "as built" is her own
            // skylight, which Watch shows while 0 is fitted.
            for (int k = 0; k < Names.Length; k++)
            {
                var seen = new GameObject("GALLUS_CARGO_HATCH_" + k);
                // Every holder starts inactive. Only option 0 is switched on after the loop.
                seen.SetActive(false);
                GallusMesh.Pose(seen.transform, hull.transform);
                seen.layer = hull.gameObject.layer;
                GameObject walked = null;
                if (k > 0 && wHull != null)
                {
                    walked = new GameObject("cargo_hatch_" + k);
                    walked.SetActive(false);
                    GallusMesh.Pose(walked.transform, wHull.transform);
                    walked.layer = wHull.gameObject.layer;
                }
                // A failing option is still listed with whatever got built before the error, so
                // the option indices stay aligned with Names.
                try
                {
                    var o = new Option { seen = seen.transform, walk = walked != null ? walked.transform : null, mats = mats, at = at };
                    if (k == 1) Barred(o);
                    else if (k == 2) Raised(o);
                    else if (k == 3) House(o, at.x0 - 0.25f, false);
                    else if (k == BigHouse) { House(o, AftX1 + 0.05f, true); watch.companion = Companionway(o); }
                    lids += o.lids;
                }
                catch (Exception e)
                {
                    log.LogWarning("Gallus cargo hatch: '" + Names[k] + "' failed - " + e.Message + "\n" + e.StackTrace);
                }
                watch.options[k] = seen;
                options.Add(GallusMesh.InitOption(seen, walked, Names[k], Price[k], Fit[k], Mass[k]));
            }
            // The new part starts on option 0. Its index is Count - 1 once it is added.
            cp.availableParts.Add(new BoatPart { category = 1, activeOption = 0, partOptions = options });
            watch.options[0].SetActive(true);
            _fitted[root.GetInstanceID()] = watch;
            log.LogInfo("Gallus cargo hatch: '" + root.name + "' offers 'Cargo Hatch' (part " + (cp.availableParts.Count - 1) + ": "
                + string.Join(", ", Names) + ") in the shipyard; over her skylight's opening x " + at.x0.ToString("F2") + " to "
                + at.x1.ToString("F2") + ", " + (2f * at.half).ToString("F2") + " m wide"
                + (found ? " (" + sky.Count + " skylight part(s), " + skyWalk.Count + " walked on)" : " (NO skylight found: her plan's numbers)")
                + "; " + lids + " lid(s) that open at a click" + (wHull != null ? ", walkable" : " - seen only: no walk copy") + ".");
        }

        private static bool IsSkylight(string name)
        {
            string n = name.ToLowerInvariant();
            return n.Contains("glass") || n.Contains("skylight");
        }

        private static void Say(string s)
        {
            if (GallusHoldFixPlugin.Log != null) GallusHoldFixPlugin.Log.LogInfo("Gallus cargo hatch: " + s);
        }

        private static void Warn(string s)
        {
            if (GallusHoldFixPlugin.Log != null) GallusHoldFixPlugin.Log.LogWarning("Gallus cargo hatch: " + s);
        }

        // ------------------------------ building ------------------------------

        private class Mats
        {
            public Material wood, plain, brass, canvas, glass;
        }

        // her skylight's opening in her hull's frame, and her deck's top there
        private class Spot
        {
            public float x0, x1, half, deck;
        }

        // one option being built: its seen and walked holders, and the walk boxes that stay
        private class Option
        {
            public Transform seen, walk;
            public Mats mats;
            public Spot at;
            public int lids;
        }

        // the meshes of one piece, by material
        private class Piece
        {
            public readonly GallusMesh.Parts wood = new GallusMesh.Parts(), plain = new GallusMesh.Parts(),
                brass = new GallusMesh.Parts(), canvas = new GallusMesh.Parts(), glass = new GallusMesh.Parts();
            public readonly List<GallusMesh.Box> walk = new List<GallusMesh.Box>();

            // a box in the mahogany, walked on too
            public void Wood(Vector3 lo, Vector3 hi)
            {
                GallusMesh.Box b = GallusMesh.Aligned(lo, hi);
                GallusMesh.AddBox(wood, b);
                walk.Add(b);
            }

            // the piece's meshes under parent, the first (canvas before wood) named name, each other one after its material
            public GameObject Emit(Transform parent, string name, Mats m)
            {
                // Only the first non-empty mesh, checked in the order canvas, wood, plain, glass,
                // brass, takes the plain name and is returned. Lid and CanvasPart make only that
                // one clickable.
                GameObject first = null;
                var all = new[] { canvas, wood, plain, glass, brass };
                var mat = new[] { m.canvas, m.wood, m.plain, m.glass, m.brass };
                string[] tag = { "_CANVAS", "_WOOD", "_PLAIN", "_GLASS", "_BRASS" };
                for (int i = 0; i < all.Length; i++)
                {
                    // A material with nothing in it makes no object.
                    if (all[i].T.Count == 0) continue;
                    GameObject go = GallusMesh.MeshObject(parent, first == null ? name : name + tag[i], all[i], mat[i]);
                    if (first == null) first = go;
                }
                return first;
            }
        }

        // a lid's hinge (or any holder) at a point of its parent's frame
        internal static Transform Hinge(Transform parent, string name, Vector3 at)
        {
            var h = new GameObject(name) { layer = parent.gameObject.layer };
            h.transform.SetParent(parent, false);
            h.transform.localPosition = at;
            return h.transform;
        }

        // a lid's piece under its hinge, clickable, working fold
        private static void Lid(Option o, Piece p, Transform hinge, string name, LidFold fold)
        {
            GameObject go = p.Emit(hinge, name, o.mats);
            if (go == null) return;
            // The piece is moved onto the pointer's layer so it can be clicked.
            go.layer = GallusPlatforms.PointerLayer(go.layer);
            GallusMesh.ClickBox(go, 0.02f);
            HatchButton b = go.AddComponent<HatchButton>();
            if (b != null) { b.lookText = ""; b.description = ""; b.target = fold; }
            o.lids++;
        }

        // the fixed parts of an option, seen and walked on
        private static void Fixed(Option o, Piece p, string name)
        {
            p.Emit(o.seen, name, o.mats);
            if (o.walk != null && p.walk.Count > 0) GallusMesh.WalkBoxes(o.walk, name.ToLowerInvariant(), p.walk);
        }

        // walk boxes over a shut lid
        private static GameObject ShutWalk(Option o, string name, params GallusMesh.Box[] boxes)
        {
            return o.walk != null ? GallusMesh.WalkBoxes(o.walk, name, boxes) : null;
        }

        // a coaming round the opening, from under the deck's top up to top
        private static void Coaming(Piece p, Spot s, float t, float top)
        {
            // The coaming's foot starts 0.03 under the deck top, for example at 0.61 on her deck
            // at 0.64.
            float z0 = s.deck - 0.03f;
            // The end boards span the full width including the thickness. The side boards fit
            // between them.
            p.Wood(new Vector3(s.x0 - t, -s.half - t, z0), new Vector3(s.x0, s.half + t, top));
            p.Wood(new Vector3(s.x1, -s.half - t, z0), new Vector3(s.x1 + t, s.half + t, top));
            foreach (float side in new[] { -1f, 1f })
                p.Wood(new Vector3(s.x0, side > 0f ? s.half : -s.half - t, z0), new Vector3(s.x1, side > 0f ? s.half + t : -s.half, top));
        }

        // Two glazed leaves meeting on a ridge bar along her middle, each with three mahogany bars over its
        // glass held by brass straps; they open outboard like wings.
        private static void Barred(Option o)
        {
            Spot s = o.at;
            const float t = 0.05f, leafT = 0.035f;
            float top = s.deck + 0.15f;
            var fixedPiece = new Piece();
            Coaming(fixedPiece, s, t, top);
            // The ridge bar is 0.04 wide along her centreline and sits on the coaming's top, under
            // the meeting leaves.
            fixedPiece.Wood(new Vector3(s.x0 - t, -0.02f, top), new Vector3(s.x1 + t, 0.02f, top + leafT));   // the ridge bar
            Fixed(o, fixedPiece, "GALLUS_CARGO_COAMING");
            LidFold fold = o.seen.gameObject.AddComponent<LidFold>();
            fold.hinges = new Transform[2];
            fold.openAngles = new float[2];
            float ax0 = s.x0 - t, ax1 = s.x1 + t, w = s.half + t;
            for (int e = 0; e < 2; e++)
            {
                float side = e == 0 ? -1f : 1f;
                // Both hinges sit on the centreline at the leaves' top. Leaf boxes are shifted by
                // -hp so they are built in the hinge's frame.
                Vector3 hp = new Vector3(0f, 0f, top + leafT);
                Transform h = Hinge(o.seen, "GALLUS_CARGO_HINGE_" + Side(side), hp);
                var leaf = new Piece();
                Action<float, float, float, float, float, float> box = (xa, xb, ya, yb, za, zb) =>
                    GallusMesh.AddBox(leaf.wood, GallusMesh.Aligned(new Vector3(xa, Mathf.Min(ya, yb), za) - hp, new Vector3(xb, Mathf.Max(ya, yb), zb) - hp));
                box(ax0, ax1, side * 0.02f, side * 0.065f, top, top + leafT);          // the inboard rail
                box(ax0, ax1, side * (w - 0.05f), side * w, top, top + leafT);        // the outboard rail
                box(ax0, ax0 + 0.05f, side * 0.065f, side * (w - 0.05f), top, top + leafT);
                box(ax1 - 0.05f, ax1, side * 0.065f, side * (w - 0.05f), top, top + leafT);
                GallusMesh.AddBox(leaf.glass, GallusMesh.Aligned(new Vector3(ax0 + 0.05f, Mathf.Min(side * 0.065f, side * (w - 0.05f)), top + 0.014f) - hp,
                    new Vector3(ax1 - 0.05f, Mathf.Max(side * 0.065f, side * (w - 0.05f)), top + 0.02f) - hp));
                foreach (float f in new[] { 0.25f, 0.5f, 0.75f })
                {
                    float bx = Mathf.Lerp(ax0, ax1, f);
                    box(bx - 0.009f, bx + 0.009f, side * 0.065f, side * (w - 0.05f), top + leafT, top + leafT + 0.018f);
                    foreach (float y in new[] { 0.09f, w - 0.075f })
                        GallusMesh.AddBox(leaf.brass, GallusMesh.Aligned(new Vector3(bx - 0.016f, side * y - 0.012f, top + leafT) - hp,
                            new Vector3(bx + 0.016f, side * y + 0.012f, top + leafT + 0.021f) - hp));
                }
                Lid(o, leaf, h, "GALLUS_CARGO_LID_" + Side(side), fold);
                fold.hinges[e] = h;
                // The default axis is x, along her. The port leaf swings through -80° and the
                // starboard leaf through +80°, so each lifts outboard.
                fold.openAngles[e] = side * 80f;
            }
            fold.closedWalk = ShutWalk(o, "cargo_lids_shut", GallusMesh.Aligned(new Vector3(ax0, -w, top), new Vector3(ax1, w, top + leafT)));
        }

        // A tall coaming with two grating lids hinged on its sides, a canvas rolled on its forward board
        // that battens the hatch down when clicked (the lids stay shut under it) and rolls up again.
        private static void Raised(Option o)
        {
            Spot s = o.at;
            const float t = 0.06f, leafT = 0.04f;
            float top = s.deck + 0.3f;
            var fixedPiece = new Piece();
            Coaming(fixedPiece, s, t, top);
            Fixed(o, fixedPiece, "GALLUS_CARGO_COAMING");
            LidFold fold = o.seen.gameObject.AddComponent<LidFold>();
            fold.hinges = new Transform[2];
            fold.openAngles = new float[2];
            float ax0 = s.x0 - t, ax1 = s.x1 + t, w = s.half + t;
            for (int e = 0; e < 2; e++)
            {
                float side = e == 0 ? -1f : 1f;
                // These hinges are on the outboard edges, so the opening angle has the opposite
                // sign and is wider, at 110°.
                Vector3 hp = new Vector3(0f, side * w, top);
                Transform h = Hinge(o.seen, "GALLUS_CARGO_HINGE_" + Side(side), hp);
                var leaf = new Piece();
                Action<float, float, float, float, float, float> box = (xa, xb, ya, yb, za, zb) =>
                    GallusMesh.AddBox(leaf.wood, GallusMesh.Aligned(new Vector3(xa, Mathf.Min(ya, yb), za) - hp, new Vector3(xb, Mathf.Max(ya, yb), zb) - hp));
                // A 0.004 gap is left at the centreline where the two lids meet.
                float yIn = side * 0.004f;
                box(ax0, ax1, yIn, side * 0.05f, top, top + leafT);
                box(ax0, ax1, side * (w - 0.05f), side * w, top, top + leafT);
                box(ax0, ax0 + 0.05f, yIn, side * w, top, top + leafT);
                box(ax1 - 0.05f, ax1, yIn, side * w, top, top + leafT);
                // the grating: bars along her over bars across
                for (float y = 0.09f; y < w - 0.06f; y += 0.085f)
                    box(ax0 + 0.05f, ax1 - 0.05f, side * (y - 0.012f), side * (y + 0.012f), top + leafT * 0.5f, top + leafT);
                for (float x = ax0 + 0.14f; x < ax1 - 0.1f; x += 0.14f)
                    box(x - 0.012f, x + 0.012f, side * 0.05f, side * (w - 0.05f), top, top + leafT * 0.5f);
                Lid(o, leaf, h, "GALLUS_CARGO_LID_" + Side(side), fold);
                fold.hinges[e] = h;
                fold.openAngles[e] = -side * 110f;
            }
            fold.closedWalk = ShutWalk(o, "cargo_lids_shut", GallusMesh.Aligned(new Vector3(ax0, -w, top), new Vector3(ax1, w, top + leafT)));

            // the canvas: rolled on its mahogany core against the coaming's forward board, or spread and battened
            CanvasRoll canvas = o.seen.gameObject.AddComponent<CanvasRoll>();
            canvas.fold = fold;
            var roll = new Piece();
            // The roll lies 0.062 forward of the coaming's outer face, nearly touching it given
            // its 0.06 radius. It runs her full width, 0.07 under the coaming's top.
            Vector3 r0 = new Vector3(ax1 + 0.062f, -w, top - 0.07f), r1 = new Vector3(ax1 + 0.062f, w, top - 0.07f);
            GallusMesh.AddTube(roll.canvas, r0, r1, 0.06f, 12);
            GallusMesh.AddTube(roll.wood, r0 - Vector3.up * 0.03f, r1 + Vector3.up * 0.03f, 0.022f, 10);
            var spread = new Piece();
            float cx0 = ax0 - 0.012f, cx1 = ax1 + 0.012f, cw = w + 0.012f, cz = top + leafT;
            GallusMesh.AddBox(spread.canvas, GallusMesh.Aligned(new Vector3(cx0, -cw, cz), new Vector3(cx1, cw, cz + 0.006f)));
            GallusMesh.AddBox(spread.canvas, GallusMesh.Aligned(new Vector3(cx0 - 0.006f, -cw, top - 0.13f), new Vector3(cx0, cw, cz + 0.006f)));
            GallusMesh.AddBox(spread.canvas, GallusMesh.Aligned(new Vector3(cx1, -cw, top - 0.13f), new Vector3(cx1 + 0.006f, cw, cz + 0.006f)));
            foreach (float side in new[] { -1f, 1f })
            {
                GallusMesh.AddBox(spread.canvas, GallusMesh.Aligned(new Vector3(cx0, Mathf.Min(side * cw, side * (cw + 0.006f)), top - 0.13f),
                    new Vector3(cx1, Mathf.Max(side * cw, side * (cw + 0.006f)), cz + 0.006f)));
                // the battens along her sides, wedged against the coaming
                GallusMesh.AddBox(spread.wood, GallusMesh.Aligned(new Vector3(cx0, Mathf.Min(side * (cw + 0.006f), side * (cw + 0.026f)), top - 0.1f),
                    new Vector3(cx1, Mathf.Max(side * (cw + 0.006f), side * (cw + 0.026f)), top - 0.05f)));
            }
            foreach (float x in new[] { cx0 - 0.026f, cx1 + 0.006f })
                GallusMesh.AddBox(spread.wood, GallusMesh.Aligned(new Vector3(x, -cw, top - 0.1f), new Vector3(x + 0.02f, cw, top - 0.05f)));
            canvas.roll = CanvasPart(o, roll, "GALLUS_CARGO_CANVAS_ROLL", canvas);
            canvas.spread = CanvasPart(o, spread, "GALLUS_CARGO_CANVAS", canvas);
            // The canvas starts rolled up, matching battened = false.
            if (canvas.spread != null) canvas.spread.SetActive(false);
            // This runs on every lid click. Returning true refuses the click while the canvas is
            // spread.
            fold.locked = () =>
            {
                if (!canvas.battened) return false;
                Say("the raised hatch is battened down - click the canvas to roll it up first.");
                return true;
            };
        }

        private static GameObject CanvasPart(Option o, Piece p, string name, CanvasRoll canvas)
        {
            var holder = new GameObject(name + "_SET") { layer = o.seen.gameObject.layer };
            holder.transform.SetParent(o.seen, false);
            GameObject go = p.Emit(holder.transform, name, o.mats);
            // The holder is returned even when empty, so the caller's SetActive still has
            // something to act on.
            if (go == null) return holder;
            go.layer = GallusPlatforms.PointerLayer(go.layer);
            GallusMesh.ClickBox(go, 0.02f);
            CanvasButton b = go.AddComponent<CanvasButton>();
            if (b != null) { b.lookText = ""; b.description = ""; b.canvas = canvas; }
            return holder;
        }

        // A mahogany deck house round the opening, roofed, with a wood butterfly top on a coaming over the
        // opening; with the companionway its after end stands open into the companionway's hood.
        private static void House(Option o, float hx0, bool joined)
        {
            Spot s = o.at;
            const float t = 0.05f, leafT = 0.03f;
            // The house is at least CompHalf + 0.1 = 0.68 half wide, so it always clears the
            // companionway's sides.
            float hx1 = s.x1 + 0.25f, hw = Mathf.Max(s.half + 0.25f, CompHalf + 0.1f), z0 = s.deck - 0.03f, roof = s.deck + 0.5f;
            float door = joined ? CompHalf : 0f;   // the companionway's width, open in the after wall
            var fixedPiece = new Piece();
            fixedPiece.Wood(new Vector3(hx1 - t, -hw, z0), new Vector3(hx1, hw, roof));
            foreach (float side in new[] { -1f, 1f })
            {
                fixedPiece.Wood(new Vector3(hx0, side > 0f ? hw - t : -hw, z0), new Vector3(hx1, side > 0f ? hw : -hw + t, roof));
                // The after wall runs from ±door out to ±hw. With door = 0 it is solid; joined, it
                // leaves a 1.16 m opening.
                fixedPiece.Wood(new Vector3(hx0, side > 0f ? door : -hw, z0), new Vector3(hx0 + t, side > 0f ? hw : -door, roof));
                // the roof beside the opening
                GallusMesh.Box r = GallusMesh.Aligned(new Vector3(s.x0, side > 0f ? s.half : -hw, roof), new Vector3(s.x1, side > 0f ? hw : -s.half, roof + 0.04f));
                GallusMesh.AddBox(fixedPiece.plain, r); fixedPiece.walk.Add(r);
            }
            foreach (GallusMesh.Box r in new[] { GallusMesh.Aligned(new Vector3(hx0, -hw, roof), new Vector3(s.x0, hw, roof + 0.04f)),
                         GallusMesh.Aligned(new Vector3(s.x1, -hw, roof), new Vector3(hx1, hw, roof + 0.04f)) })
            { GallusMesh.AddBox(fixedPiece.plain, r); fixedPiece.walk.Add(r); }
            // Raising the lip's deck 0.03 above the roof makes Coaming's foot land exactly on the
            // roof.
            var lip = new Spot { x0 = s.x0, x1 = s.x1, half = s.half, deck = roof + 0.03f };
            Coaming(fixedPiece, lip, 0.04f, roof + 0.1f);
            Fixed(o, fixedPiece, joined ? "GALLUS_CARGO_BIG_HOUSE" : "GALLUS_CARGO_HOUSE");
            LidFold fold = o.seen.gameObject.AddComponent<LidFold>();
            fold.hinges = new Transform[2];
            fold.openAngles = new float[2];
            float ax0 = s.x0 - 0.04f, ax1 = s.x1 + 0.04f, w = s.half + 0.04f, top = roof + 0.1f;
            for (int e = 0; e < 2; e++)
            {
                float side = e == 0 ? -1f : 1f;
                Vector3 hp = new Vector3(0f, 0f, top + leafT);
                Transform h = Hinge(o.seen, "GALLUS_CARGO_HINGE_" + Side(side), hp);
                var leaf = new Piece();
                GallusMesh.AddBox(leaf.wood, GallusMesh.Aligned(new Vector3(ax0, Mathf.Min(side * 0.004f, side * w), top) - hp,
                    new Vector3(ax1, Mathf.Max(side * 0.004f, side * w), top + leafT) - hp));
                foreach (float f in new[] { 0.3f, 0.7f })   // a brass ring each leaf to lift it by
                {
                    Vector3 c = new Vector3(Mathf.Lerp(ax0, ax1, f), side * (w - 0.08f), top + leafT + 0.006f) - hp;
                    GallusMesh.AddRope(leaf.brass, c - Vector3.right * 0.035f, c + Vector3.right * 0.035f, 0.006f);
                }
                Lid(o, leaf, h, "GALLUS_CARGO_LID_" + Side(side), fold);
                fold.hinges[e] = h;
                fold.openAngles[e] = side * 80f;
            }
            fold.closedWalk = ShutWalk(o, "cargo_lids_shut", GallusMesh.Aligned(new Vector3(ax0, -w, top), new Vector3(ax1, w, top + leafT)));
        }

        /// <summary>
        /// CompX0 = -3.63 - 0.09 = -3.72. The lid covers CompX0 to CompHood, and the hood covers
        /// CompHood to -2.45.
        /// </summary>
        private const float CompX0 = AftX0 - 0.09f, CompHood = -2.95f, CompHalf = 0.58f, CompDoor = 0.35f;

        // The hooded companionway over the aft hatch, joined to the house: its sides, a hood over its forward
        // end, and a lid that lifts from the hood with the doorboard in its after end; the stern ladder works
        // through it.
        private static LidFold Companionway(Option o)
        {
            Spot s = o.at;
            const float t = 0.05f;
            float cx1 = AftX1 + 0.05f, z0 = s.deck - 0.03f, roof = s.deck + 0.5f;
            var fixedPiece = new Piece();
            foreach (float side in new[] { -1f, 1f })
            {
                fixedPiece.Wood(new Vector3(CompX0, side > 0f ? CompHalf - t : -CompHalf, z0), new Vector3(cx1, side > 0f ? CompHalf : -CompHalf + t, roof));
                fixedPiece.Wood(new Vector3(CompX0, side > 0f ? CompDoor : -CompHalf, z0), new Vector3(CompX0 + t, side > 0f ? CompHalf : -CompDoor, roof));
                GallusMesh.Box r = GallusMesh.Aligned(new Vector3(CompX0, side > 0f ? CompDoor + 0.05f : -CompHalf, roof),
                    new Vector3(CompHood, side > 0f ? CompHalf : -CompDoor - 0.05f, roof + 0.04f));
                GallusMesh.AddBox(fixedPiece.plain, r); fixedPiece.walk.Add(r);
            }
            // the hood, rounded over by a second board
            fixedPiece.Wood(new Vector3(CompHood, -CompHalf, roof), new Vector3(cx1, CompHalf, roof + 0.04f));
            fixedPiece.Wood(new Vector3(CompHood, -CompHalf + 0.06f, roof + 0.04f), new Vector3(cx1, CompHalf - 0.06f, roof + 0.1f));
            Fixed(o, fixedPiece, "GALLUS_COMPANIONWAY");
            LidFold fold = o.seen.gameObject.AddComponent<LidFold>();
            // The hinge is at the hood's after edge. y runs athwartships in this frame with z up,
            // so the lid lifts forward about that edge.
            Vector3 hp = new Vector3(CompHood, 0f, roof + 0.08f);
            Transform h = Hinge(o.seen, "GALLUS_COMPANIONWAY_HINGE", hp);
            var lid = new Piece();
            float ly = CompDoor + 0.07f;
            GallusMesh.AddBox(lid.wood, GallusMesh.Aligned(new Vector3(CompX0 - 0.01f, -ly, roof + 0.04f) - hp, new Vector3(CompHood - 0.004f, ly, roof + 0.08f) - hp));
            // The doorboard is part of the lid, so it swings up with it.
            GallusMesh.AddBox(lid.wood, GallusMesh.Aligned(new Vector3(CompX0 - 0.01f, -CompDoor, s.deck + 0.02f) - hp, new Vector3(CompX0 + 0.02f, CompDoor, roof + 0.04f) - hp));
            Vector3 ring = new Vector3(CompX0 - 0.02f, 0f, s.deck + 0.3f) - hp;
            GallusMesh.AddRope(lid.brass, ring - Vector3.up * 0.05f, ring + Vector3.up * 0.05f, 0.008f);
            Lid(o, lid, h, "GALLUS_COMPANIONWAY_LID", fold);
            fold.hinges = new[] { h };
            fold.openAngles = new[] { 100f };
            fold.axis = Vector3.up;
            fold.closedWalk = ShutWalk(o, "companionway_shut",
                GallusMesh.Aligned(new Vector3(CompX0 - 0.01f, -ly, roof + 0.04f), new Vector3(CompHood, ly, roof + 0.08f)),
                GallusMesh.Aligned(new Vector3(CompX0 - 0.01f, -CompDoor, s.deck + 0.02f), new Vector3(CompX0 + 0.02f, CompDoor, roof + 0.04f)));
            return fold;
        }

        private static string Side(float side)
        {
            return side > 0f ? "STBD" : "PORT";
        }

        // ------------------------------ working ------------------------------

        // Lids on hinges: a click opens or shuts them (unless locked says no), they swing over about a
        // second, and her walk copy over them stands while they are shut flat.
        internal class LidFold : MonoBehaviour
        {
            public Transform[] hinges;
            public float[] openAngles;
            public Vector3 axis;
            public GameObject closedWalk;
            public Func<bool> locked;
            public bool open;
            private float _t;

            public void Click()
            {
                if (locked != null && locked()) return;
                open = !open;
            }

            private void Update()
            {
                float target = open ? 1f : 0f;
                if (_t != target)
                {
                    // The fold moves from 0 to 1 in one second of frame time. SmoothStep eases the
                    // start and the end of the swing.
                    _t = Mathf.MoveTowards(_t, target, Time.deltaTime);
                    float u = Mathf.SmoothStep(0f, 1f, _t);
                    // A zero axis falls back to x, along her.
                    Vector3 a = axis.sqrMagnitude > 0f ? axis : Vector3.right;
                    if (hinges != null)
                        for (int i = 0; i < hinges.Length; i++)
                            if (hinges[i] != null && openAngles != null && i < openAngles.Length)
                                hinges[i].localRotation = Quaternion.AngleAxis(openAngles[i] * u, a);
                }
                // Walk boxes stand only when the lids are fully shut. They vanish for the whole
                // swing and while open.
                bool flat = _t <= 0.001f;
                if (closedWalk != null && closedWalk.activeSelf != flat) closedWalk.SetActive(flat);
            }
        }

        internal class HatchButton : GoPointerButton
        {
            public LidFold target;

            public override void OnActivate(GoPointer activatingPointer)
            {
                if (target != null) target.Click();
            }
        }

        // The raised hatch's canvas: rolled up, or spread over the shut lids and battened down.
        internal class CanvasRoll : MonoBehaviour
        {
            public LidFold fold;
            public GameObject roll, spread;
            public bool battened;

            internal void Click()
            {
                // Open lids are shut before battened flips. After the flip, locked would refuse
                // the click.
                if (!battened && fold != null && fold.open) fold.Click();   // the lids are shut first
                battened = !battened;
                if (roll != null) roll.SetActive(!battened);
                if (spread != null) spread.SetActive(battened);
                Say(battened ? "the raised hatch battened down - its canvas spread and wedged, the lids held shut."
                             : "the raised hatch's canvas rolled up - its lids open again at a click.");
            }
        }

        internal class CanvasButton : GoPointerButton
        {
            public CanvasRoll canvas;

            public override void OnActivate(GoPointer activatingPointer)
            {
                if (canvas != null) canvas.Click();
            }
        }

        // Follows the bought option: her skylight shows only as built, her aft hatch's base hides under the
        // big house, and the stern ladder works through the companionway's lid while it is fitted.
        internal class Watch : MonoBehaviour
        {
            public Transform root;
            public GameObject[] options;
            public List<Renderer> sky;
            public List<Collider> skyWalk;
            public LidFold companion;
            private int _shown = -1;
            private bool _joined;
            private GallusBowLadder.LadderFold _ladder;
            private float _nextLook;
            private readonly List<Renderer> _aftBase = new List<Renderer>();
            private readonly List<Collider> _aftBaseWalk = new List<Collider>();

            private int Fitted()
            {
                // The first active holder is taken as fitted. If none is active, the result is 0,
                // as built.
                for (int i = 0; i < options.Length; i++)
                    if (options[i] != null && options[i].activeSelf) return i;
                return 0;
            }

            private void Update()
            {
                try
                {
                    int k = Fitted();
                    if (k != _shown)
                    {
                        foreach (Renderer r in sky) if (r != null) r.enabled = k == 0;
                        foreach (Collider c in skyWalk) if (c != null) c.enabled = k == 0;
                        // The aft hatch base is looked up once, on the first pass.
                        if (_shown == -1) FindAftBase();
                        bool house = k == BigHouse;
                        // The aft base is touched only when entering or leaving the big house, so
                        // it is left alone between the other options.
                        if (house || _shown == BigHouse)
                        {
                            foreach (Renderer r in _aftBase) if (r != null) r.enabled = !house;
                            foreach (Collider c in _aftBaseWalk) if (c != null) c.enabled = !house;
                        }
                        // There is no message on the first pass, which only records the starting
                        // option.
                        if (_shown != -1) Say("'" + Names[k] + "' fitted" + (k == 0 ? " - her skylight as built." : "."));
                        _shown = k;
                    }
                    // While no ladder is found or it is inactive, the search repeats at most once
                    // a second. A different ladder resets _joined so the companionway gets applied
                    // to it.
                    if ((_ladder == null || !_ladder.isActiveAndEnabled) && Time.time >= _nextLook)
                    {
                        _nextLook = Time.time + 1f;
                        GallusBowLadder.LadderFold l = GallusBowLadder.SternLadder(root);
                        if (l != _ladder) { _ladder = l; _joined = false; }
                    }
                    bool want = k == BigHouse && companion != null;
                    if (_ladder != null && want != _joined)
                    {
                        _ladder.SetCompanionway(want ? companion : null, StowFace);
                        _joined = want;
                        Say(want ? "the stern ladder works through the companionway's lid - her aft sliding hatch put away."
                                 : "the stern ladder works with her aft sliding hatch again.");
                    }
                }
                catch (Exception e)
                {
                    // Any error turns the watch off for good, so it is not repeated every frame.
                    Warn(e.Message);
                    enabled = false;
                }
            }

            private void FindAftBase()
            {
                foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                    if (r != null && r.gameObject.name == "GAL_aft_hatchbase" && !GallusMesh.UnderWalk(r.transform)) _aftBase.Add(r);
                Transform rw = GallusMesh.WalkRoot(root);
                if (rw != null)
                    foreach (Collider c in rw.GetComponentsInChildren<Collider>(true))
                        if (c != null && c.gameObject.name == "GAL_aft_hatchbase") _aftBaseWalk.Add(c);
            }
        }
    }
}
