/*
 * Builds the boat's cockpit fittings and the stern locker from hull measurements, then shows,
 * hides and animates them as their bought options change. The width helpers read the hull through
 * a per-spot cache and return cross-ship edges at a given x. Piece and FoldBoard turn part lists
 * into seen meshes, and each fitting can also get a collider copy under the layout's walk object.
 * CockpitKit stores each cabin deck's Kit in _kits under the boat root's instance id and leaves
 * the bulkhead and desk inactive, so CockpitWatch must switch them on once their marker objects
 * are active. The fold components turn hinges over time on clicks, and DeskFold reads and saves
 * its stage through the DeskStage and DashStage delegates.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix
{
    // The platforms' measures taken from her hull, the stern locker, the cockpit kit (bulkhead,
    // gangway ladder, chart desk and dash shelf) and the small components that work them.
    internal static partial class GallusPlatforms
    {
        // Her inside half width at (x, z), measured once for each spot.
        static float HullHalfWidth(Mesh m, GallusMesh.Hull h, Dictionary<long, float> cache, float x, float z)
        {
            // The key rounds x and z to whole millimetres, puts x in the high 32 bits and z (as
            // uint) in the low 32. The XOR therefore acts like an OR, and spots closer than half a
            // millimetre share one entry. For example, x 2.0 and z -0.5 give 2000 << 32 combined
            // with the uint of -500.
            long key = ((long)Mathf.RoundToInt(x * 1000f) << 32) ^ (uint)Mathf.RoundToInt(z * 1000f);
            float w;
            // With a hull description the width comes from GallusMesh. Without one it is measured
            // on the mesh itself, and either way the result is stored under the key.
            if (!cache.TryGetValue(key, out w)) cache[key] = w = h != null ? GallusMesh.InsideHalfWidth(h, x, z) : InsideHalfWidth(m, x, z);
            return w;
        }

        // Her side less the lining, or 0.2 m where her side was not found.
        static float SafeHalfWidth(Func<float, float, float> hw, float x, float z) => hw(x, z) > 0.2f ? hw(x, z) - GTreadT : 0.2f;

        // Her inside bottom at (x, y); the usual slope of her floor where it is not found.
        static float HullFloor(GallusMesh.Hull h, float x, float y)
        {
            Vector3 p, n;
            // Bottom returns the point where it meets her inside skin, and its z is the floor
            // height. When there is no hull or nothing is hit, FloorZ's slope gives the height
            // instead.
            return h != null && GallusMesh.Bottom(h, x, y, out p, out n) ? p.z : FloorZ(x);
        }

        /// <summary>
        /// Her floor on the centreline.
        /// </summary>
        static float BottomAt(GallusMesh.Hull h, float x) => HullFloor(h, x, 0f);
        static float FullWalkAt(Func<float, float, float> hw, float x) => hw(x, WalkZ) - GTreadT;
        /// <summary>
        /// The walk reaches Split + WalkW from the middle at most, and less where her side at WalkZ
        /// comes in closer.
        /// </summary>
        static float WalkOutAt(Func<float, float, float> hw, float x) => Mathf.Min(Split + WalkW, FullWalkAt(hw, x));
        /// <summary>
        /// Each Off/Half pair below gives two cross-ship edges at x, in the same form as the edge
        /// lambdas handed to Slab. side is -1 or +1, as in SternLocker, and mirrors the strip to
        /// one side.
        /// </summary>
        static float BenchOff(Func<float, float, float> hw, float side, float x) => side * BenchInner;
        static float BenchHalf(Func<float, float, float> hw, float side, float x) => side * (hw(x, TopZ) - GTreadT);
        static float LeadInOff(Func<float, float> walkOut, Func<float, float> fullWalk, float x) => -walkOut(x);
        static float LeadInHalf(Func<float, float> walkOut, Func<float, float> fullWalk, float x) => walkOut(x);
        /// <summary>
        /// The strip lies on the side opposite to side, from Split out to the walk's edge.
        /// </summary>
        static float BesideBedOff(float side, float x) => -side * Split;
        static float BesideBedHalf(Func<float, float> walkOut, Func<float, float> fullWalk, float side, float x) => -side * walkOut(x);
        static float MidWalkOff(Func<float, float> walkOut, Func<float, float> fullWalk, float x) => -fullWalk(x);
        static float MidWalkHalf(Func<float, float> walkOut, Func<float, float> fullWalk, float x) => fullWalk(x);
        static float LeadOutOff(Func<float, float> walkOut, Func<float, float> fullWalk, float x) => -walkOut(x);
        static float LeadOutHalf(Func<float, float> walkOut, Func<float, float> fullWalk, float x) => walkOut(x);
        static float FullDeckOff(Func<float, float> fullWalk, float x) => -fullWalk(x);
        static float FullDeckHalf(Func<float, float> fullWalk, float x) => fullWalk(x);
        static float CabinOff(Func<float, float, float> hw, float x) => -CabinHalf(hw, x);
        static float CabinHalf(Func<float, float, float> hw, float x) => hw(x, TopZ) - Leg;
        // her side under the aft-cabin deck's planks, or just over her bottom where that rises higher
        static float SkinAt(Func<float, float, float> hw, Func<float, float> bottom, float x) => hw(x, Mathf.Max(TopZ - Thick, bottom(x) + Thick));
        /// <summary>
        /// The lock chord runs linearly from ch0 at LockX0 to ch1 at LockX1. InverseLerp clamps, so
        /// it holds at ch0 before the locker and at ch1 past it; midway it is (ch0 + ch1) / 2.
        /// </summary>
        static float ChordAt(float ch0, float ch1, float x) => Mathf.Lerp(ch0, ch1, Mathf.InverseLerp(LockX0, LockX1, x));
        static float ChordSideOff(Func<float, float> chord, float side, float x) => side * (chord(x) - GRailD);
        static float ChordSideHalf(Func<float, float> chord, float side, float x) => side * chord(x);
        /// <summary>
        /// Her skin, but never wider than noseW.
        /// </summary>
        static float NoseAt(Func<float, float> skin, float noseW, float x) => Mathf.Min(skin(x), noseW);
        static float NoseOff(Func<float, float> nose, float x) => -NoseHalf(nose, x);
        static float NoseHalf(Func<float, float> nose, float x) => nose(x) - Leg;
        static float StoreSideOff(Func<float, float> skin, float side, float x) => side * StoreHalf;
        static float StoreSideHalf(Func<float, float> skin, float side, float x) => side * (skin(x) - Leg);
        static float CabinSideOff(Func<float, float> skin, float side, float x) => side * NotchHalf;
        static float CabinSideHalf(Func<float, float> skin, float side, float x) => side * (skin(x) - Leg);
        static float BulkheadOff(float bulkY, float x) => -bulkY;
        static float BulkheadHalf(float bulkY, float x) => bulkY;
        static float StepWidth(Func<float, float, float> hw, float stepZ, float x) => hw(x, stepZ) - GTreadT;
        static float StepOff(Func<float, float> stepW, float x) => -stepW(x);
        static float StepHalf(Func<float, float> stepW, float x) => stepW(x);
        static float LowWalkAt(Func<float, float> walkOut, float x) => walkOut(x);
        static float CabinWalkOff(Func<float, float> lowWalk, float wellY, float side, float x) => side * wellY;
        static float CabinWalkHalf(Func<float, float> lowWalk, float wellY, float side, float x) => side * lowWalk(x);
        static float CabinWallOff(Func<float, float> lowWalk, float wellY, float side, float x) => side * wellY;
        static float CabinWallHalf(Func<float, float> lowWalk, float wellY, float side, float x) => side * lowWalk(x);
        static float WellWalkOff(Func<float, float> lowWalk, float wellY, float x) => -lowWalk(x);
        static float WellWalkHalf(Func<float, float> lowWalk, float wellY, float x) => lowWalk(x);

        // A walk box between two corners under the walk copy, kept from catching other bodies inside it.
        static GameObject GuardedBox(Transform parent, string name, Vector3 lo, Vector3 hi)
        {
            GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            // The centre is the corners' midpoint, and the size uses absolute differences, so the
            // two corners may be given in either order.
            go.transform.localPosition = (lo + hi) * 0.5f;
            Vector3 s = hi - lo;
            go.AddComponent<BoxCollider>().size = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            // InsideGuard is added to every box built here.
            go.AddComponent<GallusMesh.InsideGuard>();
            return go;
        }

        // One fitting of a layout: its planks in the deck's wood, its boards in plain wood, and a walk copy of both.
        static GameObject Piece(Transform parent, Transform walkParent, string name, Parts p, Material deck, out GameObject walked)
        {
            GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<Vector2> u = new List<Vector2>();
            List<int> t = new List<int>();
            // Each index is offset by the vertex count before that block's vertices are appended.
            // Appending first would point the triangles at the wrong vertices.
            foreach (int i in p.WT) t.Add(i + v.Count);
            v.AddRange(p.WP); n.AddRange(p.WN); u.AddRange(p.WU);
            foreach (int i in p.BT) t.Add(i + v.Count);
            v.AddRange(p.BP); n.AddRange(p.BN); u.AddRange(p.BU);
            // The W and B parts share one mesh, so a fitting whose only parts are planks makes no
            // boards object.
            if (t.Count > 0)
            {
                GameObject boards = new GameObject(name + "_BOARDS") { layer = go.layer };
                boards.transform.SetParent(go.transform, false);
                boards.AddComponent<MeshFilter>().sharedMesh = ToMesh(name.ToLowerInvariant() + "_boards", v, n, u, t);
                Material plain = GallusMesh.PlainWood(parent.root);
                // PlainWood is looked up on the boat root, and the deck material is used when it
                // returns null.
                boards.AddComponent<MeshRenderer>().sharedMaterial = plain != null ? plain : deck;
            }
            if (p.T.Count > 0)
            {
                GameObject planks = new GameObject(name + "_PLANKS") { layer = go.layer };
                planks.transform.SetParent(go.transform, false);
                planks.AddComponent<MeshFilter>().sharedMesh = ToMesh(name.ToLowerInvariant() + "_planks", p.P, p.N, p.U, p.T);
                // Without a deck material the planks get a mesh but no renderer.
                if (deck != null) planks.AddComponent<MeshRenderer>().sharedMaterial = deck;
            }
            walked = null;
            if (walkParent != null)
            {
                // The planks are appended onto the same lists that already hold the boards, so the
                // walk collider carries both.
                foreach (int i in p.T) t.Add(i + v.Count);
                v.AddRange(p.P); n.AddRange(p.N); u.AddRange(p.U);
                // walked stays null when there is no walk parent, and callers test for that.
                walked = new GameObject(name.ToLowerInvariant()) { layer = walkParent.gameObject.layer };
                walked.transform.SetParent(walkParent, false);
                walked.AddComponent<MeshCollider>().sharedMesh = ToMesh(name.ToLowerInvariant() + "_walk", v, n, u, t);
            }
            return go;
        }

        // The stern locker under the aft-cabin deck's after end: a lid of two leaves between the
        // side strips, hinged along their straight inner edges, that lifts the stern ladder clear first.
        static void SternLocker(Transform root, Layout cabin, Material wood, float ch0, float ch1, ManualLogSource log)
        {
            // Without a seen layout there is nothing to hang the locker on.
            if (cabin == null || cabin.seen == null) return;
            // The lid's half width is the chord less GRailD, so it narrows or widens along with
            // the chord.
            Func<float, float> lid = x => ChordAt(ch0, ch1, x) - GRailD;
            GameObject locker = new GameObject("GALLUS_STERNLOCKER") { layer = cabin.seen.layer };
            locker.transform.SetParent(cabin.seen.transform, false);
            LockerFold fold = locker.AddComponent<LockerFold>();
            fold.boat = root;
            fold.hinges = new Transform[2];
            fold.openAngles = new float[2];
            int buttons = 0;
            for (int e = 0; e < 2; e++)
            {
                // e 0 builds the leaf at side -1 and e 1 the leaf at side +1.
                float side = e == 0 ? -1f : 1f;
                Vector3 pivot = new Vector3(LockX0, side * lid(LockX0), TopZ);
                Transform line = GallusCargoHatch.Hinge(locker.transform, "GALLUS_STERNLOCKER_HINGELINE_" + e, pivot);
                // The hinge line is turned about the up axis to follow the lid's tapering edge.
                // For example, if the port edge (side -1) narrows by 0.1 over a 1.0 run,
                // atan2(0.1, 1) gives about 5.7 degrees.
                line.localRotation = Quaternion.AngleAxis(Mathf.Atan2(side * (lid(LockX1) - lid(LockX0)), LockX1 - LockX0) * Mathf.Rad2Deg, Vector3.forward);
                Transform hinge = GallusCargoHatch.Hinge(line, "GALLUS_STERNLOCKER_HINGE_" + e, Vector3.zero);
                Parts leaf = new Parts();
                // Each leaf runs from 3 mm off the centreline to 3 mm inside its edge, and 4 mm
                // short of each end. This leaves a 6 mm gap between the leaves.
                Slab(leaf, LockX0 + 0.004f, LockX1 - 0.004f, x => side * 0.003f, x => side * (lid(x) - 0.003f), TopZ);
                Quaternion back = Quaternion.Inverse(line.localRotation);
                // Vertices are moved to be relative to the pivot and un-turned by the line's
                // rotation. Once parented under hinge and line, the leaf sits where it was built,
                // and turning the hinge swings it about the tapered edge.
                for (int i = 0; i < leaf.P.Count; i++) { leaf.P[i] = back * (leaf.P[i] - pivot); leaf.N[i] = back * leaf.N[i]; }
                // PointerLayer gives the leaf the layer its click box and button use.
                GameObject leafObj = new GameObject("GALLUS_STERNLOCKER_LID_" + e) { layer = PointerLayer(locker.layer) };
                leafObj.transform.SetParent(hinge, false);
                leafObj.AddComponent<MeshFilter>().sharedMesh = ToMesh(cabin.seen.name + "_sternlocker_" + e, leaf.P, leaf.N, leaf.U, leaf.T);
                MeshRenderer mr = leafObj.AddComponent<MeshRenderer>();
                if (wood != null) mr.sharedMaterial = wood;
                GallusMesh.ClickBox(leafObj, GTreadT);
                LockerButton button = leafObj.AddComponent<LockerButton>();
                // Only the buttons actually added are counted, for the log.
                if (button != null) { button.lookText = ""; button.description = ""; button.fold = fold; buttons++; }
                fold.hinges[e] = hinge;
                // The two leaves get opposite angles so they open mirror-wise.
                fold.openAngles[e] = side > 0f ? -StoreOpen : StoreOpen;
            }
            // The wider end sets the half width, so both boxes cover the whole lid.
            float half = Mathf.Max(lid(LockX0), lid(LockX1));
            if (cabin.walk != null)
            {
                // The closed walk box is the lid's thickness across its full width.
                fold.closedWalk = GuardedBox(cabin.walk.transform, "sternlocker_lid", new Vector3(LockX0, -half, TopZ - Thick), new Vector3(LockX1, half, TopZ));
                // The watched region reaches from 0.6 below the deck top to half the lid's width
                // above it.
                fold.inside = HoleWatch.Make(cabin.walk.transform, "sternlocker_inside", new Vector3(LockX0, -half, TopZ - 0.6f), new Vector3(LockX1, half, TopZ + half));
            }
            log.LogInfo("Gallus platforms: '" + cabin.name + "' - stern locker under the aft-cabin deck's after end (x " + LockX0.ToString("F2") + " to " + LockX1.ToString("F2")
                + "), its lid in two leaves " + (2f * lid(LockX0)).ToString("F2") + " to " + (2f * lid(LockX1)).ToString("F2") + " m across, opening " + StoreOpen.ToString("F0")
                + " degrees once the stern ladder is lifted clear, " + buttons + " click button(s)" + (cabin.walk != null ? ", walked on while shut" : " - seen only: no walk copy") + ".");
        }

        // The cockpit kit on one aft-cabin deck: the bulkhead across at CabinX1 with its doorway and a
        // landing over the cut-out, the folding gangway ladder down from the doorway's sill, the chart
        // desk to port and the dash shelf to starboard; and, while no bulkhead is fitted, the cut-out steps.
        static void CockpitKit(Transform root, Layout cabin, MeshFilter hull, Material wood, bool raised,
            Func<float, float, float> hw, Func<float, float, float> safe, Func<float, float, float> floor, ManualLogSource log)
        {
            if (cabin == null || cabin.seen == null) return;
            Kit kit = new Kit { layout = cabin.seen };
            Transform walk = cabin.walk != null ? cabin.walk.transform : null;
            // The bulkhead rises from the cabin deck to the deck's underside at CabinX1.
            float under = GallusCargoHatch.DeckUnder(CabinX1);

            Parts bp = new Parts();
            Bulkhead(bp, CabinX1, GangOpen, TopZ, under, hw);
            // The landing over the cut-out is a slab NotchD long and ±NotchHalf wide at deck
            // height, built into the bulkhead's piece.
            Slab(bp, CabinX1 - NotchD, CabinX1, x => -NotchHalf, x => NotchHalf, TopZ);
            kit.bulk = Piece(cabin.seen.transform, walk, "GALLUS_COCKPIT_BULKHEAD", bp, wood, out kit.bulkWalk);
            // Any recorded station counts as a keelson under the ladder's foot.
            bool keelson = GallusFittings.LastStations != null && GallusFittings.LastStations.Count > 0;
            float footX = CabinX1 + GangRun;
            // The foot sits 2 cm over her floor on the centreline, or 13 cm with a keelson,
            // clamped between -1.8 and 0.3 under the deck. For example, a floor at -1.0 with a
            // keelson gives -0.87.
            Vector3 foot = new Vector3(footX, 0f, Mathf.Clamp(floor(footX, 0f) + 0.02f + (keelson ? 0.11f : 0f), -1.8f, TopZ - 0.3f));
            Gangway(cabin, kit.bulk.transform, kit.bulkWalk != null ? kit.bulkWalk.transform : null, root, new Vector3(CabinX1, 0f, TopZ), foot, log);

            Material mahogany = GallusMesh.Textured(root, "house_mahogany", GallusDress.LoadTex("house_mahogany.png", log), 0.12f);
            // If the textured mahogany cannot be made, the plain wood is used.
            if (mahogany == null) mahogany = GallusMesh.PlainWood(root);
            kit.desk = new GameObject("GALLUS_CHARTDESK_GROUP") { layer = cabin.seen.layer };
            kit.desk.transform.SetParent(cabin.seen.transform, false);
            if (walk != null)
            {
                kit.deskWalk = new GameObject("chartdesk") { layer = walk.gameObject.layer };
                kit.deskWalk.transform.SetParent(walk, false);
            }
            // the chart desk: a board hinged on the bulkhead's aft face with three leaves folded on it
            const float D = 0.55f / 3f, T = 0.022f;
            // y1 is the desk's inner edge, just to port of the doorway and its rail. The board
            // reaches outboard 0.82 / 1.236 from there unless her side less Leg stops it sooner,
            // measured at the desk's aftmost reach and top height. When the side does not limit
            // it, y1 - y0 is 0.82 / 1.236, so the logged width comes to 0.82.
            float hx = CabinX1 - 0.07f, zTop = TopZ + DeskUp0, y1 = -(GangOpen + GRailD), y0 = -Mathf.Min(0.82f / 1.236f - y1, hw(hx - 3f * D, zTop) - Leg), ym = (y0 + y1) * 0.5f;
            // The chart desk has four stages and its board turns -90 degrees.
            DeskFold desk = Fold(kit.desk.transform, "GALLUS_CHARTDESK_HINGE", new Vector3(hx, 0f, zTop), 4, -90f);
            desk.followHeight = true;
            Transform down = GallusCargoHatch.Hinge(desk.transform, "GALLUS_CHARTDESK_DOWN", Vector3.zero);
            // The extra quarter turn about the cross-ship axis lays the board's local frame down
            // along her length.
            down.localRotation = Quaternion.AngleAxis(90f, Vector3.up);
            FoldBoard(desk, down, "GALLUS_CHARTDESK", new Vector3(-D, y0, -T), new Vector3(0f, y1, 0f), mahogany);
            // leaf1 is hinged at the board's far end. The two aft leaves both hinge on leaf1's far
            // edge and split the width at ym, with a 1 mm gap to each side.
            Transform leaf1 = GallusCargoHatch.Hinge(down, "GALLUS_CHARTDESK_LEAF_HINGE_0", new Vector3(-D, 0f, 0f));
            FoldBoard(desk, leaf1, "GALLUS_CHARTDESK_LEAF_0", new Vector3(0f, y0, 0f), new Vector3(D, y1, T), mahogany);
            Transform leaf2 = GallusCargoHatch.Hinge(leaf1, "GALLUS_CHARTDESK_LEAF_HINGE_1", new Vector3(D, 0f, T));
            FoldBoard(desk, leaf2, "GALLUS_CHARTDESK_LEAF_1", new Vector3(-D, y0, 0f), new Vector3(-0.002f, ym - 0.001f, T), mahogany);
            Transform leaf3 = GallusCargoHatch.Hinge(leaf1, "GALLUS_CHARTDESK_LEAF_HINGE_2", new Vector3(D, 0f, T));
            FoldBoard(desk, leaf3, "GALLUS_CHARTDESK_LEAF_2", new Vector3(-D, ym + 0.001f, 0f), new Vector3(-0.002f, y1, T), mahogany);
            // The order sets the stages. LeafStage gives leaf1 stage 2, and both aft leaves stage
            // 3.
            desk.leaves = new Transform[] { leaf1, leaf2, leaf3 };
            if (kit.deskWalk != null)
            {
                Transform dw = new GameObject("chartdesk_top") { layer = kit.deskWalk.layer }.transform;
                dw.SetParent(kit.deskWalk.transform, false);
                desk.walkHolder = dw;
                // Upright, the board stands about the hinge from zTop to zTop + D. Laid down, it
                // spans hx - D to hx.
                desk.walkShut = GuardedBox(dw, "chartdesk_up", new Vector3(hx - T, y0, zTop), new Vector3(hx + 2f * T, y1, zTop + D));
                desk.walkStack = GuardedBox(dw, "chartdesk_down", new Vector3(hx - D, y0, zTop - T), new Vector3(hx, y1, zTop + 2f * T));
                // The first box covers leaf1 out. The second covers both aft leaves, and Pose
                // shows it by leaf2's progress.
                desk.walkLeaves = new GameObject[]
                {
                    GuardedBox(dw, "chartdesk_leaf", new Vector3(hx - 2f * D, y0, zTop - T), new Vector3(hx - D, y1, zTop)),
                    GuardedBox(dw, "chartdesk_aft_leaves", new Vector3(hx - 3f * D, y0, zTop - T), new Vector3(hx - 2f * D, y1, zTop))
                };
            }
            // the dash shelf: a board hanging from the bulkhead's aft face, to starboard of the doorway
            const float DashD = 0.16f;
            // The shelf spans from the doorway's starboard rail out to 0.75, or to her side less
            // Leg where that is closer.
            float dx = CabinX1 - 0.03f, dashY0 = GangOpen + GRailD, dashY1 = Mathf.Min(0.75f, hw(dx - DashD, zTop) - Leg);
            // The dash shelf has two stages, hanging and level, and its board turns +90 degrees.
            DeskFold dash = Fold(kit.desk.transform, "GALLUS_DASHSHELF_HINGE", new Vector3(dx, 0f, zTop - T), 2, 90f);
            // As built, the board hangs DashD below the hinge at zTop - T.
            FoldBoard(dash, dash.transform, "GALLUS_DASHSHELF", new Vector3(-T, dashY0, -DashD), new Vector3(0f, dashY1, 0f), mahogany);
            if (kit.deskWalk != null)
            {
                dash.walkShut = GuardedBox(kit.deskWalk.transform, "dashshelf_hanging", new Vector3(dx - T, dashY0, zTop - T - DashD), new Vector3(dx, dashY1, zTop - T));
                dash.walkStack = GuardedBox(kit.deskWalk.transform, "dashshelf_level", new Vector3(dx - DashD, dashY0, zTop - T), new Vector3(dx, dashY1, zTop));
            }

            // the boxed steps in the cut-out, up from the hold to the deck
            int steps = 0;
            if (CutoutSteps)
            {
                Parts sp = new Parts();
                float x0 = CabinX1 - NotchD, low = floor(CabinX1, 0f);
                // The rise is split into steps + 1 equal parts so the deck itself is the last one;
                // the -0.001 keeps an exact multiple of 0.3 from adding a step. For example, a 1.0
                // rise gives ceil(3.332) - 1 = 3 steps of 0.25, and a 0.9 rise gives 2 steps of
                // 0.3. The result is never below 1.
                steps = Mathf.Max(1, Mathf.CeilToInt((TopZ - low) / 0.3f - 0.001f) - 1);
                float rise = (TopZ - low) / (steps + 1), run = NotchD / steps;
                for (int k = 1; k <= steps; k++)
                {
                    // Step k's tread spans the kth run of the cut-out and stands rise × k under
                    // the deck top.
                    float xa = x0 + run * (k - 1), xb = x0 + run * k, z = TopZ - rise * k;
                    Slab(sp, xa, xb, x => -NotchHalf + 0.01f, x => NotchHalf - 0.01f, z);
                    // Each step gets a riser at its after edge and a side board at each notch
                    // side. Both go down to her floor; the side board uses the lower floor of its
                    // two ends so no gap shows under it.
                    Board(sp, new Vector3(xb, -NotchHalf, 0f), new Vector3(xb, NotchHalf, 0f), floor(xb, 0f), z);
                    foreach (float s in new float[] { -1f, 1f })
                        Board(sp, new Vector3(xa, s * NotchHalf, 0f), new Vector3(xb, s * NotchHalf, 0f), Mathf.Min(floor(xa, s * NotchHalf), floor(xb, s * NotchHalf)), z);
                }
                kit.steps = Piece(cabin.seen.transform, walk, "GALLUS_CUTOUT_STEPS", sp, wood, out kit.stepsWalk);
            }

            // The bulkhead and desk start hidden, and CockpitWatch shows them once they are
            // bought. The steps stay shown until then.
            foreach (GameObject go in new GameObject[] { kit.bulk, kit.bulkWalk, kit.desk, kit.deskWalk })
                if (go != null) go.SetActive(false);
            List<Kit> kits;
            // Kits are gathered per boat root, so several cabin decks of one boat share a list.
            if (!_kits.TryGetValue(root.GetInstanceID(), out kits))
            {
                kits = new List<Kit>();
                _kits[root.GetInstanceID()] = kits;
            }
            kits.Add(kit);
            // The height is only for the log. DeskFold.Pose applies it to the desk.
            float height = DeskHeight != null ? Mathf.Clamp(DeskHeight(), DeskMinH, DeskMaxH) : DeskBuiltH;
            log.LogInfo("Gallus platforms: '" + cabin.name + "' - cockpit bulkhead across at x " + CabinX1.ToString("F2") + " up to her deck's underside (z " + under.ToString("F2")
                + ") with a " + (2f * GangOpen).ToString("F2") + " m doorway and a landing over the cut-out; a chart desk to port (" + ((y1 - y0) * 1.236f).ToString("F2")
                + " m wide, its top " + height.ToString("F2") + " m over the deck, four stages) and a dash shelf to starboard; hidden until Interior Bulkheads (and Chart Desk) are bought"
                + (CutoutSteps ? "; " + steps + " boxed step(s) in the cut-out while no bulkhead is fitted" : "; the cut-out open (F1 Cut-out steps is off)")
                + "; the gangway ladder's foot on her " + (keelson ? "keelson" : "planking") + (raised ? " in the well" : "") + ".");
        }

        // A fold's hinge under parent at pos.
        static DeskFold Fold(Transform parent, string name, Vector3 pos, int stages, float turn)
        {
            // The fold's component sits on the hinge object itself, so turning its transform
            // swings every board under it.
            DeskFold fold = GallusCargoHatch.Hinge(parent, name, pos).gameObject.AddComponent<DeskFold>();
            fold.stages = stages;
            // Every fold built here keeps its stage in the settings.
            fold.remember = true;
            fold.boardTurn = turn;
            return fold;
        }

        // One board of a fold between two corners, with its click box and button.
        static void FoldBoard(DeskFold fold, Transform parent, string name, Vector3 lo, Vector3 hi, Material mat)
        {
            GallusMesh.Parts p = new GallusMesh.Parts();
            p.uvScale = 1.2f;
            // The box is built between lo and hi in the hinge's frame.
            GallusMesh.AddBox(p, GallusMesh.Aligned(lo, hi));
            GameObject go = GallusMesh.MeshObject(parent, name, p, mat);
            // The click box is set 0.02 deep.
            go.layer = PointerLayer(go.layer);
            GallusMesh.ClickBox(go, 0.02f);
            DeskButton button = go.AddComponent<DeskButton>();
            if (button != null) { button.lookText = ""; button.description = ""; button.fold = fold; }
        }

        static void Show(GameObject go, bool on)
        {
            // SetActive is called only on a real change, so watchers can call this every frame.
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }

        // Whether one of these layouts, other than the one given, is fitted.
        static bool AnyFitted(IEnumerable<GameObject> layouts, GameObject but)
        {
            // activeInHierarchy counts a layout as fitted only if all its parents are active too.
            foreach (GameObject go in layouts)
                if (go != null && go != but && go.activeInHierarchy) return true;
            return false;
        }

        // Follows the bought Built-in Shelves option on whichever deck layout is fitted.
        internal class ShelfWatch : MonoBehaviour
        {
            /// <summary>
            /// kits and options are assigned from outside; while kits is null Update does nothing.
            /// </summary>
            public List<ShelfKit> kits;
            public GameObject marker;
            public GameObject[] options;
            /// <summary>
            /// -1 matches no pick, so the first Update always applies the options.
            /// </summary>
            private int _was = -1;

            private void Update()
            {
                int pick = 0;
                if (options != null)
                    for (int i = 0; i < options.Length; i++)
                        if (options[i] != null && options[i].activeSelf) pick = i;
                // The kits are touched only when the pick changes.
                if (pick == _was || kits == null) return;
                _was = pick;
                foreach (ShelfKit k in kits)
                {
                    if (k == null) continue;
                    Show(k.cubSeen, (pick & 1) != 0); Show(k.cubWalk, (pick & 1) != 0);
                    Show(k.shSeen, (pick & 2) != 0); Show(k.shWalk, (pick & 2) != 0);
                    // the storage hatch's leaves stop upright against the face frame when either is fitted
                    if (k.store != null && k.store.openAngles != null && k.store.openAngles.Length == 2)
                    {
                        k.store.openAngles[0] = pick > 0 ? StoreUpright : StoreOpen;
                        // The second leaf mirrors the first. For example, with any shelves fitted
                        // the leaves get StoreUpright and -StoreUpright.
                        k.store.openAngles[1] = -k.store.openAngles[0];
                    }
                }
                if (GallusHoldFixPlugin.Log != null)
                    GallusHoldFixPlugin.Log.LogInfo("Gallus platforms: built-in shelves - " + (pick == 0 ? "none" : pick == 1 ? "cubbies" : pick == 2 ? "shelves" : "cubbies and shelves")
                        + (marker != null && marker.activeSelf ? "" : " (no deck that carries them is fitted)") + ".");
            }
        }

        // On a deck layout that carries the shelves: its marker is on while the layout is fitted.
        internal class ShelfDeckFlag : MonoBehaviour
        {
            public GameObject marker;
            public List<ShelfKit> kits;

            /// <summary>
            /// Fitting this layout sets the shared marker on.
            /// </summary>
            private void OnEnable() { Show(marker, true); }

            private void OnDisable()
            {
                List<GameObject> layouts = new List<GameObject>();
                if (kits != null) foreach (ShelfKit k in kits) if (k != null) layouts.Add(k.layout);
                // The marker stays on if any other layout in the kits is still active. This
                // object's own layout is left out of the check.
                Show(marker, AnyFitted(layouts, gameObject));
            }
        }

        // Puts the cockpit bulkhead up when it is bought, and the chart desk with it when that is bought too.
        internal class CockpitWatch : MonoBehaviour
        {
            public List<Kit> kits;
            public GameObject marker, bought, boughtDesk;
            public Transform root;
            private int _was = -1;

            /// <summary>
            /// The pieces are set every frame, so a layout swapped in later follows the purchase at
            /// once.
            /// </summary>
            private void Update()
            {
                bool bulk = bought != null && bought.activeSelf;
                // The desk needs the bulkhead bought as well as its own option.
                bool desk = bulk && boughtDesk != null && boughtDesk.activeSelf;
                if (kits != null)
                    foreach (Kit k in kits)
                    {
                        if (k == null) continue;
                        Show(k.bulk, bulk); Show(k.bulkWalk, bulk);
                        Show(k.desk, desk); Show(k.deskWalk, desk);
                        // The cut-out steps show only while no bulkhead is up.
                        Show(k.steps, !bulk); Show(k.stepsWalk, !bulk);
                    }
                // Bit 1 is the bulkhead and bit 2 the desk; the log is written only when this code
                // changes.
                int now = (bulk ? 1 : 0) + (desk ? 2 : 0);
                if (now == _was) return;
                _was = now;
                if (GallusHoldFixPlugin.Log != null)
                    GallusHoldFixPlugin.Log.LogInfo("Gallus platforms: '" + (root != null ? root.name : "?") + "' - cockpit bulkhead " + (bulk ? "up" : "down")
                        + ", chart desk " + (desk ? "up" : "down") + (marker != null && marker.activeSelf ? "" : " (no aft-cabin deck fitted)") + ".");
            }
        }

        // On an aft-cabin deck layout: its marker is on while the layout is fitted.
        internal class CabinDeckFlag : MonoBehaviour
        {
            public GameObject marker;
            public List<Kit> kits;

            private void OnEnable() { Show(marker, true); }

            private void OnDisable()
            {
                List<GameObject> layouts = new List<GameObject>();
                if (kits != null) foreach (Kit k in kits) if (k != null) layouts.Add(k.layout);
                // The marker stays on only if another aft-cabin layout is still active. This
                // object is left out of the check.
                Show(marker, AnyFitted(layouts, gameObject));
            }
        }

        // The gangway ladder's pivot at its head: folds it up to stand in the doorway and back down.
        internal class GangwayFold : MonoBehaviour
        {
            /// <summary>
            /// The ladder's slope in degrees. Folding turns it 90 + slopeDeg about its head so it
            /// stands in the doorway.
            /// </summary>
            public float slopeDeg;
            public GameObject treadsWalk, doorWalk;
            internal bool up;
            /// <summary>
            /// The fold's progress, 0 down and 1 up.
            /// </summary>
            private float _t;

            internal void Click()
            {
                // Clicking mid-travel reverses the ladder from where it is.
                up = !up;
                if (GallusHoldFixPlugin.Log != null)
                    GallusHoldFixPlugin.Log.LogInfo("Gallus platforms: gangway ladder " + (up ? "folding up into the doorway" : "folding down") + ".");
            }

            private void Update()
            {
                float target = up ? 1f : 0f;
                if (_t != target)
                {
                    // A full fold takes one second, and SmoothStep eases both ends. While _t
                    // already equals the target the rotation is left alone, so the built pose
                    // stands at first.
                    _t = Mathf.MoveTowards(_t, target, Time.deltaTime / 1f);
                    transform.localRotation = Quaternion.AngleAxis(-(90f + slopeDeg) * Mathf.SmoothStep(0f, 1f, _t), Vector3.up);
                }
                // The tread walk shows only fully down and the door walk only fully up; during
                // travel neither shows.
                Show(treadsWalk, _t <= 0f);
                Show(doorWalk, _t >= 1f);
            }
        }

        /// <summary>
        /// Clicking the ladder toggles its fold; without a fold the click does nothing.
        /// </summary>
        internal class GangwayButton : GoPointerButton
        {
            public GangwayFold fold;

            public override void OnActivate(GoPointer activatingPointer) { if (fold != null) fold.Click(); }
        }

        // A folding board on its hinge: each click the next stage, wrapping. Stage 0 is the board as
        // built; from stage 1 it is turned boardTurn degrees about the hinge; each later stage puts
        // one more of its leaves out (the last stage all of them). A remembered fold keeps its stage
        // in the settings: the chart desk's four, the dash shelf's two.
        internal class DeskFold : MonoBehaviour
        {
            public int stages = 2;
            public bool remember;
            public float boardTurn = 90f;
            public BoxCollider[] upOnly;       // click boxes used only while the board is as built
            public GameObject walkShut, walkStack;
            public Transform[] leaves;         // each leaf's hinge, turned over 180 degrees when out
            public GameObject[] walkLeaves;    // walk boxes of the leaves out, one a stage from stage 2
            public Transform walkHolder;       // the desk's walk boxes, lifted with its top
            public bool followHeight;          // the chart desk: its top stands at the F1 height
            /// <summary>
            /// -1 until Start or an early click sets it.
            /// </summary>
            internal int stage = -1;
            /// <summary>
            /// The board's progress, 0 as built and 1 turned through boardTurn.
            /// </summary>
            private float _t;
            /// <summary>
            /// Null until Start runs, which is how Start and OnEnable tell whether setup is done.
            /// </summary>
            private float[] _leafT;
            /// <summary>
            /// The hinge's built position, which the desk's height lift is added to.
            /// </summary>
            private Vector3 _base;

            /// <summary>
            /// More than two stages marks the chart desk. This picks which saved setting is used
            /// and what the log says.
            /// </summary>
            private bool Desk { get { return stages > 2; } }

            private void Start()
            {
                // Click calls Start first, so a click before Unity's Start sets things up once.
                if (_leafT != null) return; // already started by an early click
                _base = transform.localPosition;
                _leafT = new float[leaves != null ? leaves.Length : 0];
                // A saved stage out of range is clamped. For example, a saved 5 on the four-stage
                // desk stands it at 3.
                Stand(remember ? Mathf.Clamp(Saved(), 0, stages - 1) : 0);
                if (remember && GallusHoldFixPlugin.Log != null)
                    GallusHoldFixPlugin.Log.LogInfo("Gallus platforms: " + (Desk ? "chart desk" : "dash shelf") + " as it was left (stage " + stage + " of " + stages + ").");
            }

            // Shown again after another deck was fitted: it stands as the settings keep it.
            private void OnEnable()
            {
                // Snaps straight to the saved stage with no animation.
                if (_leafT != null && remember) Stand(Mathf.Clamp(Saved(), 0, stages - 1));
            }

            private void Stand(int at)
            {
                stage = at;
                _t = stage >= 1 ? 1f : 0f;
                // Leaves whose stage is reached are put fully out at once.
                for (int i = 0; i < _leafT.Length; i++) _leafT[i] = stage >= LeafStage(i) ? 1f : 0f;
                Pose();
            }

            private int Saved()
            {
                Func<int> f = Desk ? DeskStage : DashStage;
                // With no delegate set, the saved stage is 0.
                return f != null ? f() : 0;
            }

            /// <summary>
            /// Leaf i comes out at stage 2 + i, capped at the last stage. With four stages that is
            /// 2, 3, 3; with two, 1.
            /// </summary>
            private int LeafStage(int i) { return Mathf.Min(2 + i, stages - 1); }

            internal void Click()
            {
                Start();
                // Stages wrap. The desk goes 0, 1, 2, 3, 0, and the shelf goes 0, 1, 0.
                stage = (stage + 1) % stages;
                if (remember)
                {
                    Action<int> save = Desk ? SaveDeskStage : SaveDashStage;
                    if (save != null) save(stage);
                }
                if (GallusHoldFixPlugin.Log != null)
                    GallusHoldFixPlugin.Log.LogInfo("Gallus platforms: " + (Desk ? "chart desk " + new string[] { "folding up", "down", "down with its leaf out", "with its two aft leaves out" }[Mathf.Min(stage, 3)]
                        : remember ? "dash shelf " + (stage == 0 ? "hanging away" : "level with the dash") : name + " " + (stage == 0 ? "shutting" : "folding down"))
                        + " (stage " + stage + " of " + stages + ").");
            }

            private void Update()
            {
                if (_leafT == null) return;
                bool leafOut = false;
                float aft = 0f;
                // aft is the furthest any leaf after the first is still out, taken from the
                // previous frame.
                for (int i = 1; i < _leafT.Length; i++) aft = Mathf.Max(aft, _leafT[i]);
                for (int i = 0; i < _leafT.Length; i++)
                {
                    // the leaves go out once the board is down, the aft ones on the first, and come in the other way round
                    bool want = stage >= LeafStage(i) && _t >= 1f && (i == 0 || _leafT[0] >= 1f);
                    // Leaf 0 stays out while any aft leaf is out, since the aft leaves hang on it.
                    // Going from stage 3 to 0, the aft leaves come in over 0.5 s, then leaf 0,
                    // then the board.
                    if (i == 0 && aft > 0f) want = true;
                    _leafT[i] = Mathf.MoveTowards(_leafT[i], want ? 1f : 0f, Time.deltaTime / 0.5f);
                    leafOut |= _leafT[i] > 0f;
                }
                // The board keeps its turned target while any leaf is still out, and moves over
                // 0.7 s.
                float target = stage >= 1 || leafOut ? 1f : 0f;
                _t = Mathf.MoveTowards(_t, target, Time.deltaTime / 0.7f);
                Pose();
            }

            private void Pose()
            {
                transform.localRotation = Quaternion.AngleAxis(boardTurn * Mathf.SmoothStep(0f, 1f, _t), Vector3.up);
                for (int i = 0; leaves != null && i < leaves.Length; i++)
                    if (leaves[i] != null) leaves[i].localRotation = Quaternion.AngleAxis(-180f * Mathf.SmoothStep(0f, 1f, _leafT[i]), Vector3.up);
                if (followHeight)
                {
                    float h = DeskHeight != null ? Mathf.Clamp(DeskHeight(), DeskMinH, DeskMaxH) : DeskBuiltH;
                    // The lift scales the top's rise over the deck. For example, a height of 1.1 ×
                    // DeskBuiltH raises the hinge by 0.1 × DeskUp0, so zTop - TopZ grows by that
                    // same 1.1 ratio.
                    Vector3 lift = new Vector3(0f, 0f, DeskUp0 * (h - DeskBuiltH) / DeskBuiltH);
                    transform.localPosition = _base + lift;
                    // The walk holder's own base is zero, so it takes the lift itself.
                    if (walkHolder != null) walkHolder.localPosition = lift;
                }
                // These click boxes answer only while the board is fully as built.
                if (upOnly != null) foreach (BoxCollider b in upOnly) if (b != null) b.enabled = _t <= 0f;
                Show(walkShut, _t <= 0f);
                Show(walkStack, _t >= 1f);
                for (int i = 0; walkLeaves != null && i < walkLeaves.Length; i++)
                    Show(walkLeaves[i], _leafT != null && i < _leafT.Length && _leafT[i] >= 1f);
            }
        }

        /// <summary>
        /// Clicking a desk board steps its fold; without a fold the click does nothing.
        /// </summary>
        internal class DeskButton : GoPointerButton
        {
            public DeskFold fold;

            public override void OnActivate(GoPointer activatingPointer) { if (fold != null) fold.Click(); }
        }

        /// <summary>
        /// Clicking a locker leaf passes to the locker's fold; without a fold the click does
        /// nothing.
        /// </summary>
        internal class LockerButton : GoPointerButton
        {
            public LockerFold fold;

            public override void OnActivate(GoPointer activatingPointer) { if (fold != null) fold.Click(); }
        }

        // The storage hatch's leaves answer clicks themselves only while the hatch is open.
        internal class OpenOnlyClick : MonoBehaviour
        {
            public GallusCargoHatch.LidFold fold;
            public BoxCollider box;

            private void Update()
            {
                // The box follows the lid's open flag and is written only when the two differ.
                if (box != null && fold != null && box.enabled != fold.open) box.enabled = fold.open;
            }
        }
    }
}
