/*
 * Builds the geometry of the hold fittings into Parts buffers, then turns those buffers into scene
 * objects. Bed, Berth, ShelfUnit and ShelfBoard add quads through Quad and WBox into a Parts'
 * storage-wood lists (WP, WN, WU, WT). Each samples her half-width as a function of x and z (hw,
 * safe or skin), so every piece stops short of her side. Make turns a Parts into a hidden seen
 * copy on the hull and a hidden walk copy carrying one merged collider, and Mahogany does the same
 * for the shelf buffers. Shelves keeps its cubby and shelf objects per root in _shelfKits, and
 * Register adds a root's built layouts to the shipyard once and shows the first. DeckLockersMode
 * and SternLockerBulkhead read and toggle objects kept per root instance ID in _lockerBought and
 * _lockerBulk.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix
{
    /// <summary>
    /// The gallus's hold fittings: flat platforms on legs with their walls, a slatted berth with a
    /// shelf along her side, built-in cubbies and shelves in mahogany, and the shipyard part that
    /// offers the platform layouts.
    /// </summary>
    internal static partial class GallusPlatforms
    {
        // One platform bed between x0 and x1 on one side: a flat slab from 13 cm off the centreline out to
        // her side, on legs, with its wall and end walls down to the floor. A berth bed also gets a
        // raised board along its inboard edge, two stiles and rails fitted against her side.
        private static void Bed(Parts p, float x0, float x1, float sign, Func<float, float, float> safe, Func<float, float, float> floorAt, bool berth = false)
        {
            // The inboard edge returns the same y for every x, so it runs straight fore and aft,
            // while the outboard edge follows safe at TopZ and so curves with her side.
            Func<float, float> near = x => -sign * Split;
            Func<float, float> far = x => sign * safe(x, TopZ);
            Slab(p, x0, x1, near, far, TopZ);
            // The leg line sits half a leg's width outboard of the slab's inboard edge, so the
            // legs' inboard faces line up with that edge.
            Legs(p, x0, x1, -sign * Split + sign * Leg * 0.5f, -0.45999998f);
            // The inboard wall and both end walls take the same top height and reach down to
            // whatever floorAt returns at each x, so they follow a floor that is not level.
            Wall(p, x0, x1, near, -0.90000004f, floorAt);
            EndWall(p, x0, near, far, -0.90000004f, floorAt);
            EndWall(p, x1, near, far, -0.90000004f, floorAt);
            // A plain platform ends here; only a berth gets the board, stiles and rails below.
            if (!berth) { return; }
            float between = x1 - x0;
            float yN = -sign * Split;   // the inboard edge of the slab
            // the inboard board: high at both ends, low in the middle
            float[][] tiers = new[] { new[] { 0f, 0.30f, 0.16f }, new[] { 0.30f, 0.70f, 0.055f }, new[] { 0.70f, 1f, 0.16f } };
            foreach (float[] span in tiers)
            {
                // Each tier is centred on the middle of its span fraction. With between = 2.0, the
                // middle tier (0.30 to 0.70) is centred 1.0 m from x0 with a half-length of 0.4 m
                // and stands 5.5 cm high.
                float gx0 = x0 + between * (span[0] + span[1]) * 0.5f;
                float halfLength = between * (span[1] - span[0]) * 0.5f;
                // The board is 2.5 cm thick, and its centre sits half a thickness outboard of yN,
                // so its inboard face is flush with the slab edge. Its foot is on TopZ.
                WBox(p, new Vector3(gx0, yN + sign * 0.025f * 0.5f, TopZ + span[2] * 0.5f),
                    new Vector3(halfLength, 0f, 0f), new Vector3(0f, 0.0125f, 0f), new Vector3(0f, 0f, span[2] * 0.5f));
            }
            // a stile at each end, from the inboard edge out to her side
            foreach (float vx in new[] { x0 + 0.0125f, x1 - 0.0125f })
            {
                // fy is her side at this stile's x. Mathf.Abs keeps the half-width positive for
                // either value of sign.
                float fy = sign * safe(vx, TopZ);
                WBox(p, new Vector3(vx, (yN + fy) * 0.5f, -0.33999997f),
                    new Vector3(0.0125f, 0f, 0f), new Vector3(0f, Mathf.Abs(fy - yN) * 0.5f, 0f), new Vector3(0f, 0f, GRailD));
            }
            // rails against her side at four heights, in short pieces that follow the skin
            foreach (float rise in new[] { 0.1f, 0.24f, 0.38f, 0.52f })
            {
                // Pieces are 15 cm long and start 2.5 cm in from each end. The extra 1 cm in the
                // test skips a remainder shorter than that instead of laying a sliver.
                for (float xl = x0 + 0.025f; xl < x1 - 0.025f - 0.01f; xl += 0.15f)
                {
                    // The last piece is clipped so that no rail passes 2.5 cm short of x1.
                    float xr = Mathf.Min(x1 - 0.025f, xl + 0.15f);
                    float pl = TopZ + rise;
                    // Each end is sampled on the skin at the rail's own height. With a
                    // half-thickness of 8 mm, a centre 8 mm past safe puts the rail's face exactly
                    // on safe.
                    Vector3 va = new Vector3(xl, sign * (safe(xl, pl) + 0.008f), pl);
                    Vector3 vb = new Vector3(xr, sign * (safe(xr, pl) + 0.008f), pl);
                    float vmid = (xl + xr) * 0.5f;
                    // The change in safe over the rail's 7 cm height, taken at the piece's middle,
                    // tilts the D axis by sign * halfDepth, so the rail leans with the slope of
                    // her side.
                    float halfDepth = (safe(vmid, pl + 0.035f) - safe(vmid, pl - 0.035f)) * 0.5f;
                    WBox(p, (va + vb) * 0.5f, (vb - va) * 0.5f, new Vector3(0f, 0.008f, 0f), new Vector3(0f, sign * halfDepth, 0.035f));
                }
            }
        }

        // A box of storage wood around centre c with half-axes A, B and D.
        private static void WBox(Parts p, Vector3 c, Vector3 A, Vector3 B, Vector3 D)
        {
            // The six faces are the +D and -D faces, then -B, +B, -A and +A. The half-axes need
            // not be square to one another, since rails pass vb - va for A, so the result can be a
            // sheared box.
            Quad(c - A - B + D, c + A - B + D, c + A + B + D, c - A + B + D, p.WP, p.WN, p.WU, p.WT);
            Quad(c - A - B - D, c + A - B - D, c + A + B - D, c - A + B - D, p.WP, p.WN, p.WU, p.WT);
            Quad(c - A - B - D, c + A - B - D, c + A - B + D, c - A - B + D, p.WP, p.WN, p.WU, p.WT);
            Quad(c - A + B - D, c + A + B - D, c + A + B + D, c - A + B + D, p.WP, p.WN, p.WU, p.WT);
            Quad(c - A - B - D, c - A + B - D, c - A + B + D, c - A - B + D, p.WP, p.WN, p.WU, p.WT);
            Quad(c + A - B - D, c + A + B - D, c + A + B + D, c + A - B + D, p.WP, p.WN, p.WU, p.WT);
        }

        // The slatted berth aft of the cabin bulkhead, its head on the bulkhead and its outboard edge
        // against her side: eight slats on four bearers, a shelf along her side as far as there is room,
        // a head board, a foot board, a leeboard along the inboard edge and three legs.
        private static void Berth(Parts p, Func<float, float, float> hw, ManualLogSource log)
        {
            // The berth is laid out at her original size, with its head at CabinX1.
            float length = 1.6333333f;
            float width = 0.7564725f;
            float x0 = CabinX1;
            float x1 = x0 + length;
            float slatTop = -0.03f;
            float slatBottom = -0.051f;
            float bearerBottom = -0.084f;
            // The outboard line is her side at the foot, less 1.5 cm, and stays fixed along the
            // whole length, so the berth is straight even where her side curves.
            float outer = hw(x1, slatBottom) - 0.015f;
            float inner = outer - width;
            // skin takes GDoorLap off the half-width, and the bearers, shelf and end boards
            // measure against it.
            Func<float, float, float> skin = (x, z) => hw(x, z) - GDoorLap;
            // Eight slats share the width, each 2.8 cm narrower than its pitch to leave the gaps.
            // At this width the pitch is about 9.46 cm and each slat about 6.66 cm wide.
            float pitch = (outer - inner) / 8f;
            for (int v = 0; v < 8; v++)
            {
                WBox(p, new Vector3((x0 + x1) * 0.5f, inner + (v + 0.5f) * pitch, (slatTop + slatBottom) * 0.5f),
                    new Vector3(length * 0.5f, 0f, 0f), new Vector3(0f, pitch * 0.5f - 0.014f, 0f), new Vector3(0f, 0f, 0.0105f));
            }
            // the bearers, cut short where her side closes in
            foreach (float bx in new[] { x0 + 0.12f, x0 + length * 0.36f, x0 + length * 0.68f, x1 - 0.1f })
            {
                float yLow = inner - 0.02f;
                // A bearer reaches 2 cm past each slat edge unless the skin at its underside comes
                // first.
                float yHigh = Mathf.Min(outer + 0.02f, skin(bx, bearerBottom));
                WBox(p, new Vector3(bx, (yLow + yHigh) * 0.5f, (slatBottom + bearerBottom) * 0.5f),
                    new Vector3(0.02f, 0f, 0f), new Vector3(0f, (yHigh - yLow) * 0.5f, 0f), new Vector3(0f, 0f, (slatBottom - bearerBottom) * 0.5f));
            }
            // the shelf outboard of the slats, running aft until her side leaves no room for it
            float shelfEnd = x0;
            // These record the last shelf piece laid, for the closing end piece after the loop.
            // shelfEnd stays at x0 if the first step already fails.
            float shelfEndY = 0f;
            for (float xa = x0; xa < x1 - 0.01f; xa += 0.15f)
            {
                float xb = Mathf.Min(x1, xa + 0.15f);
                float ya = Mathf.Min(skin(xa, slatBottom), skin(xa, slatTop));
                float yb = Mathf.Min(skin(xb, slatBottom), skin(xb, slatTop));
                // The tighter of the skin at slat bottom and slat top is used. At the first 15 cm
                // step where it comes within 3.5 cm of outer, the shelf stops for good and does
                // not resume further aft.
                if (Mathf.Min(ya, yb) < outer + 0.035f) { break; }
                // This is the shelf's inboard lip: 2 cm thick, from outer to outer + 0.02, rising
                // from slatBottom to 3.5 cm above slatTop.
                WBox(p, new Vector3((xa + xb) * 0.5f, outer + 0.01f, (slatBottom + slatTop + 0.035f) * 0.5f),
                    new Vector3((xb - xa) * 0.5f, 0f, 0f), new Vector3(0f, 0.01f, 0f), new Vector3(0f, 0f, (slatTop + 0.035f - slatBottom) * 0.5f));
                Vector3 ia = new Vector3(xa, outer + 0.02f, slatTop);
                Vector3 ib = new Vector3(xb, outer + 0.02f, slatTop);
                Vector3 oa = new Vector3(xa, ya, slatTop);
                Vector3 ob = new Vector3(xb, yb, slatTop);
                Vector3 down = new Vector3(0f, 0f, -0.021f);
                // The shelf's top lies at slatTop, from the lip out to the skin. down is exactly
                // slatTop - slatBottom, so the underside falls at slatBottom level, and the third
                // quad closes the outboard face along the skin.
                Quad(ia, ib, ob, oa, p.WP, p.WN, p.WU, p.WT);
                Quad(ia + down, ib + down, ob + down, oa + down, p.WP, p.WN, p.WU, p.WT);
                Quad(oa, ob, ob + down, oa + down, p.WP, p.WN, p.WU, p.WT);
                shelfEnd = xb;
                shelfEndY = yb;
            }
            // The aft end is capped only if at least one shelf piece was built.
            if (shelfEnd > x0 + 0.01f)
            {
                Quad(new Vector3(shelfEnd, outer + 0.02f, slatTop), new Vector3(shelfEnd, shelfEndY, slatTop),
                     new Vector3(shelfEnd, shelfEndY, slatBottom), new Vector3(shelfEnd, outer + 0.02f, slatBottom), p.WP, p.WN, p.WU, p.WT);
            }
            // the head board against the bulkhead
            float headLow = Mathf.Max(inner - 0.02f, 0.30499998f);
            // The head board is 1.8 cm thick and centred 9 mm forward of x0, so its aft face is on
            // x0. It reaches out to the skin just forward of the berth and stands 10 cm above the
            // slats.
            float headHigh = skin(x0 - 0.009f, bearerBottom);
            WBox(p, new Vector3(x0 - 0.009f, (headLow + headHigh) * 0.5f, (bearerBottom + slatTop + 0.1f) * 0.5f),
                new Vector3(0.009f, 0f, 0f), new Vector3(0f, (headHigh - headLow) * 0.5f, 0f), new Vector3(0f, 0f, (slatTop + 0.1f - bearerBottom) * 0.5f));
            // the foot board
            float footHigh = skin(x1 + 0.02f, bearerBottom);
            // The foot board runs from x1 to x1 + 0.02, out to the skin sampled at its far face,
            // and rises 8.5 cm above the slats.
            WBox(p, new Vector3(x1 + 0.01f, (inner - 0.02f + footHigh) * 0.5f, (bearerBottom + slatTop + 0.085f) * 0.5f),
                new Vector3(0.01f, 0f, 0f), new Vector3(0f, (footHigh - (inner - 0.02f)) * 0.5f, 0f), new Vector3(0f, 0f, (slatTop + 0.085f - bearerBottom) * 0.5f));
            // the leeboard along the inboard edge: high at both ends, low in the middle
            float leeX0 = x0 + 0.045f;
            // The leeboard runs from 4.5 cm aft of the head board to the foot board's aft face.
            float leeX1 = x1 + 0.02f;
            foreach (float[] span in new[] { new[] { 0f, 0.3f, 0.1f }, new[] { 0.3f, 0.7f, 0.045f }, new[] { 0.7f, 1f, 0.1f } })
            {
                // The span fractions are mapped onto that run. With a run of 1.6 m, the middle
                // tier covers 0.48 to 1.12 m from leeX0 and stands 4.5 cm above the slats.
                float la = Mathf.Lerp(leeX0, leeX1, span[0]);
                float lb = Mathf.Lerp(leeX0, leeX1, span[1]);
                // Its 2 cm thickness lies just inboard of inner, and it rises from the bearers'
                // underside.
                WBox(p, new Vector3((la + lb) * 0.5f, inner - 0.01f, (bearerBottom + slatTop + span[2]) * 0.5f),
                    new Vector3((lb - la) * 0.5f, 0f, 0f), new Vector3(0f, 0.01f, 0f), new Vector3(0f, 0f, (slatTop + span[2] - bearerBottom) * 0.5f));
            }
            // Only the report uses this count.
            int legs = 0;
            foreach (float lx in new[] { x0 + 0.12f, x0 + length * 0.52f, x1 - 0.1f })
            {
                // The legs stand 2.9 cm outboard of the slats' inboard edge at three stations,
                // with bearerBottom passed as their height.
                Leg1(p, lx, inner + 0.025f + 0.004f, bearerBottom);
                legs++;
            }
            float ladderSwing = 0.27199998f;
            // This is the gap between the leeboard's inboard face (inner - 0.02) and ladderSwing.
            float clearance = inner - 0.02f - ladderSwing;
            string report = "Gallus platforms: the slatted berth - straight, its head on the bulkhead: the bed's place " + (length * 1.2f).ToString("F2") + " x " + (width * 1.236f).ToString("F2")
                + " m at her size (the game's bed is 1.90 x 0.92), x " + x0.ToString("F2") + " to " + x1.ToString("F2") + " and y " + inner.ToString("F3") + " to " + outer.ToString("F3")
                + " at her original size; slats at z " + slatTop.ToString("F2") + ", " + 1.4640001f.ToString("F2") + " m over the keelson; her side at the foot's outboard corner " + hw(x1, slatBottom).ToString("F3")
                + "; the shelf beside it runs to x " + shelfEnd.ToString("F2") + "; the leeboard stands " + (clearance * 1.236f * 100f).ToString("F1") + " cm clear of the gangway ladder's swing; " + legs + " legs.";
            // Under 4 mm the report goes out as a warning instead of as info. The geometry above
            // has been added in either case.
            if (clearance < 0.004f)
            {
                log.LogWarning(report + " TOO CLOSE TO THE LADDER'S SWING - her side reads narrower than measured.");
                return;
            }
            log.LogInfo(report);
        }

        // Both copies share one mesh: the seen one shows in mahogany, the walked one is what she
        // collides with.
        private static GameObject Mahogany(Transform root, Layout l, string name, Parts m, ManualLogSource log,
                                           out GameObject walked)
        {
            // walked starts null, so it stays null on the early return and when the layout has no
            // walk copy.
            walked = null;
            List<Vector3> v = new List<Vector3>(m.WP);
            List<Vector3> n = new List<Vector3>(m.WN);
            List<Vector2> u = new List<Vector2>(m.WU);
            List<int> t = new List<int>(m.WT);
            // The buffers are merged in the order wood, slabs, legs, and each later block's
            // indices are shifted by the vertex count before it. If WP holds 100 vertices, index 0
            // of T becomes 100.
            int offset = v.Count;
            v.AddRange(m.P); n.AddRange(m.N); u.AddRange(m.U);
            foreach (int i in m.T) { t.Add(i + offset); }
            offset = v.Count;
            v.AddRange(m.LP); n.AddRange(m.LN); u.AddRange(m.LU);
            foreach (int i in m.LT) { t.Add(i + offset); }
            // This is tested after merging, so null comes back when all three buffers are empty or
            // the layout lacks a seen copy.
            if (t.Count == 0 || l == null || l.seen == null) { return null; }
            Mesh mesh = ToMesh(l.seen.name + "_" + name.ToLowerInvariant(), v, n, u, t);
            GameObject go = new GameObject("GALLUS_MAHOGANY_" + name) { layer = l.seen.layer };
            go.transform.SetParent(l.seen.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            // The textured mahogany is tried first, then plain wood. If both are null, the
            // renderer keeps no assigned material.
            Material material = GallusMesh.Textured(root, "house_mahogany",
                                                    GallusDress.LoadTex("house_mahogany.png", log), 0.12f);
            if (material == null) { material = GallusMesh.PlainWood(root); }
            if (material != null) { renderer.sharedMaterial = material; }
            if (l.walk != null)
            {
                walked = new GameObject("mahogany_" + name.ToLowerInvariant());
                walked.layer = l.walk.layer;
                walked.transform.SetParent(l.walk.transform, false);
                // The collider reuses the very mesh the renderer draws, so what she collides with
                // matches what is shown.
                walked.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
            return go;
        }

        // Her side at x and z, the nearest of three samples a rail's depth apart, less 1 cm.
        private static float ShelfSkin(Func<float, float, float> hw, float x, float z)
        {
            // Taking the least of samples at x - GRailD, x and x + GRailD keeps a board clear
            // where her side narrows within that span.
            return Mathf.Min(hw(x - GRailD, z), Mathf.Min(hw(x, z), hw(x + GRailD, z))) - 0.01f;
        }

        // One 22 mm board from the face frame out to her side, between xa and xb on side s.
        private static void ShelfBoard(Parts m, float xa, float xb, float s, float zTop, Func<float, float, float> hw)
        {
            // The stops fall every 15 cm from xa and always end on xb, so a remainder under 1 cm
            // joins the last segment. For example, xa = 0 and xb = 0.40 give stops at 0, 0.15,
            // 0.30 and 0.40.
            List<float> stops = new List<float>();
            for (float x = xa; x < xb - 0.01f; x += 0.15f)
            {
                stops.Add(x);
            }
            stops.Add(xb);
            // The inboard edge keeps a fixed |y| of 0.717, while the outboard edge follows
            // ShelfSkin separately at the top and the bottom.
            float face = 0.717f;
            float zBottom = zTop - ShelfT;
            for (int i = 0; i + 1 < stops.Count; i++)
            {
                float x0 = stops[i];
                float x1 = stops[i + 1];
                Vector3 topIn0 = new Vector3(x0, s * face, zTop);
                Vector3 topIn1 = new Vector3(x1, s * face, zTop);
                Vector3 topOut0 = new Vector3(x0, s * ShelfSkin(hw, x0, zTop), zTop);
                Vector3 topOut1 = new Vector3(x1, s * ShelfSkin(hw, x1, zTop), zTop);
                Vector3 botIn0 = new Vector3(x0, s * face, zBottom);
                Vector3 botIn1 = new Vector3(x1, s * face, zBottom);
                Vector3 botOut0 = new Vector3(x0, s * ShelfSkin(hw, x0, zBottom), zBottom);
                Vector3 botOut1 = new Vector3(x1, s * ShelfSkin(hw, x1, zBottom), zBottom);
                // Every segment gets its top, bottom, outboard and inboard faces. End caps come
                // only on the first and last segments, so the joints between segments stay open
                // inside the board.
                Quad(topIn0, topIn1, topOut1, topOut0, m.WP, m.WN, m.WU, m.WT);
                Quad(botIn0, botIn1, botOut1, botOut0, m.WP, m.WN, m.WU, m.WT);
                Quad(topOut0, topOut1, botOut1, botOut0, m.WP, m.WN, m.WU, m.WT);
                Quad(topIn0, topIn1, botIn1, botIn0, m.WP, m.WN, m.WU, m.WT);
                if (i == 0)
                {
                    Quad(topIn0, topOut0, botOut0, botIn0, m.WP, m.WN, m.WU, m.WT);
                }
                if (i + 2 == stops.Count)
                {
                    Quad(topIn1, topOut1, botOut1, botIn1, m.WP, m.WN, m.WU, m.WT);
                }
            }
        }

        // A shelf unit on both sides: boards at the foot (with a base), mid and top, panels at the
        // given x out to her side, and a face frame of stiles and rails.
        private static void ShelfUnit(Parts m, float[] stiles, float[] panels, bool withBase, Func<float, float, float> hw)
        {
            // The boards span from the first panel to the last, so panels must be non-empty and in
            // ascending order.
            float xa = panels[0];
            float xb = panels[panels.Length - 1];
            // A unit with a base starts lower and gets an extra board at TopZ. Otherwise its foot
            // is TopZ itself.
            float zFoot = withBase ? -0.44199997f : TopZ;
            // The same unit is built on both sides, mirrored through s.
            foreach (float s in new[] { -1f, 1f })
            {
                if (withBase)
                {
                    ShelfBoard(m, xa, xb, s, TopZ, hw);
                }
                ShelfBoard(m, xa, xb, s, ShelfMidZ, hw);
                ShelfBoard(m, xa, xb, s, ShelfTopZ, hw);
                foreach (float px in panels)
                {
                    // Each panel is laid in 6 cm strips up to 0.259, the top one clipped to
                    // ShelfTopZ. Each strip is cut to the skin at its own bottom and top, so the
                    // panel follows her curve.
                    for (float z0 = zFoot; z0 < 0.259f; z0 += 0.06f)
                    {
                        float z1 = Mathf.Min(ShelfTopZ, z0 + 0.06f);
                        float face = 0.717f;
                        // The skin is taken as the least of three samples GTreadT apart, less 8
                        // mm.
                        float out0 = Mathf.Min(hw(px - GTreadT, z0), Mathf.Min(hw(px, z0), hw(px + GTreadT, z0))) - 0.008f;
                        float out1 = Mathf.Min(hw(px - GTreadT, z1), Mathf.Min(hw(px, z1), hw(px + GTreadT, z1))) - 0.008f;
                        // A strip is skipped where the skin comes within 1 cm of the face line,
                        // which avoids flat or inverted panels.
                        if (out0 > face + 0.01f && out1 > face + 0.01f)
                        {
                            Quad(new Vector3(px, s * face, z0), new Vector3(px, s * out0, z0), new Vector3(px, s * out1, z1), new Vector3(px, s * face, z1), m.WP, m.WN, m.WU, m.WT);
                        }
                    }
                }
                // The stiles are 4 cm wide and 2.5 cm deep and run from zFoot to ShelfTopZ.
                float frameY = s * 0.7175f;
                foreach (float sx in stiles)
                {
                    WBox(m, new Vector3(sx, frameY, (zFoot + ShelfTopZ) * 0.5f), new Vector3(0.02f, 0f, 0f), new Vector3(0f, 0.0125f, 0f), new Vector3(0f, 0f, (ShelfTopZ - zFoot) * 0.5f));
                }
                for (int i = 0; i + 1 < stiles.Length; i++)
                {
                    // The rails fit between neighbouring stiles, starting and ending at the
                    // stiles' faces 2 cm from their centres.
                    float ra = stiles[i] + 0.02f;
                    float rb = stiles[i + 1] - 0.02f;
                    // There are three rail bands: one at the foot (starting wherever zFoot is),
                    // one at mid-height and one under the top.
                    foreach (float[] rail in new[] { new[] { zFoot, -0.39499998f }, new[] { -0.106f, -0.055f }, new[] { 0.21499999f, 0.259f } })
                    {
                        WBox(m, new Vector3((ra + rb) * 0.5f, frameY, (rail[0] + rail[1]) * 0.5f), new Vector3((rb - ra) * 0.5f, 0f, 0f), new Vector3(0f, 0.0105f, 0f), new Vector3(0f, 0f, (rail[1] - rail[0]) * 0.5f));
                    }
                }
            }
        }

        // The built-in cubbies and shelves for one layout, hidden until bought.
        private static void Shelves(Transform root, Layout l, Func<float, float, float> hw, bool withBase, ManualLogSource log)
        {
            // Nothing is built or recorded for a layout without a seen copy.
            if (l == null || l.seen == null) { return; }
            ShelfKit kit = new ShelfKit { layout = l.seen };
            Parts cubbies = new Parts();
            // The cubbies use CubbyX both as stiles and as panels, while the shelves have separate
            // stile and panel stations.
            ShelfUnit(cubbies, CubbyX, CubbyX, withBase, hw);
            Parts shelves = new Parts();
            ShelfUnit(shelves, ShelfX, ShelfPanelX, withBase, hw);
            kit.cubSeen = Mahogany(root, l, "CUBBIES", cubbies, log, out kit.cubWalk);
            kit.shSeen = Mahogany(root, l, "SHELVES", shelves, log, out kit.shWalk);
            // All four objects start hidden, and the null check covers Mahogany returning null.
            foreach (GameObject go in new[] { kit.cubSeen, kit.cubWalk, kit.shSeen, kit.shWalk })
            {
                if (go != null) { go.SetActive(false); }
            }
            // The store is a LidFold with exactly two hinges whose first hinge name starts with
            // GALLUS_STOREHATCH_HINGE. If several match, the last one found is kept.
            foreach (GallusCargoHatch.LidFold fold in l.seen.GetComponents<GallusCargoHatch.LidFold>())
            {
                if (fold != null && fold.hinges != null && fold.hinges.Length == 2 && fold.hinges[0] != null && fold.hinges[0].name.StartsWith("GALLUS_STOREHATCH_HINGE"))
                {
                    kit.store = fold;
                }
            }
            List<ShelfKit> kits;
            // Kits are listed per root by instance ID, and each call appends one more kit to that
            // root's list.
            if (!_shelfKits.TryGetValue(root.GetInstanceID(), out kits))
            {
                kits = new List<ShelfKit>();
                _shelfKits[root.GetInstanceID()] = kits;
            }
            kits.Add(kit);
            // These depths are sampled once at x = -0.6, from the shelf's skin line to ShelfFace,
            // and only the log uses them.
            float footDepth = ShelfSkin(hw, -0.6f, TopZ) - ShelfFace;
            float midDepth = ShelfSkin(hw, -0.6f, ShelfMidZ) - ShelfFace;
            float topDepth = ShelfSkin(hw, -0.6f, ShelfTopZ) - ShelfFace;
            log.LogInfo("Gallus platforms: '" + l.name + "' - built-in cubbies (x " + CubbyX[0].ToString("F2") + " to " + CubbyX[CubbyX.Length - 1].ToString("F2")
                + ", four boxes a side) and shelves (x " + ShelfX[0].ToString("F2") + " to " + ShelfX[ShelfX.Length - 1].ToString("F2")
                + ") on both sides, in mahogany, hidden until bought: " + 0.816f.ToString("F2") + " m high from the "
                + (withBase ? "aft-cabin deck's level, on a bottom board of their own (her floor is lower here)" : "platform")
                + ", the shelf " + 0.408f.ToString("F2") + " m up; amidships they are " + (footDepth * 1.236f).ToString("F2") + " m deep at the foot, "
                + (midDepth * 1.236f).ToString("F2") + " on the shelf and " + (topDepth * 1.236f).ToString("F2") + " under the top, to her side; the face frame "
                + 3.089997f.ToString("F1") + " cm outboard of the storage hatch's hinges"
                + (kit.store != null ? " (its leaves stop upright against it when either is fitted)" : withBase ? "" : " - NO storage hatch found to stop upright")
                + (l.walk != null ? "" : "; seen only: no walk copy") + ".");
        }

        // Which of the stern lockers is bought: 0 for none, else its number from 1.
        internal static int DeckLockersMode(Transform root)
        {
            // A null root, or one never recorded, reads as 0.
            GameObject[] bought;
            if (root == null || !_lockerBought.TryGetValue(root.GetInstanceID(), out bought)) { return 0; }
            for (int i = 0; i < bought.Length; i++)
            {
                // The first active entry decides the result. If the second is active, the method
                // returns 2.
                if (bought[i] != null && bought[i].activeSelf) { return i + 1; }
            }
            return 0;
        }

        /// <summary>
        /// Shows or hides every bulkhead object recorded for this root, and calls SetActive only on
        /// those whose state differs. A null or unrecorded root does nothing.
        /// </summary>
        internal static void SternLockerBulkhead(Transform root, bool on)
        {
            GameObject[] bulk;
            if (root == null || !_lockerBulk.TryGetValue(root.GetInstanceID(), out bulk)) { return; }
            foreach (GameObject go in bulk)
            {
                if (go != null && go.activeSelf != on) { go.SetActive(on); }
            }
        }

        // One layout: the seen copy posed on the hull (deck tops, storage wood, legs, bulkheads) and a
        // walk copy posed on the walk hull that she collides with.
        private static Layout Make(string name, int price, int fit, int mass, Parts p, MeshFilter hull, MeshFilter walkHull, Material deck, string goName)
        {
            GameObject seen = new GameObject(goName);
            // The seen copy starts inactive; Register shows the first layout and the shipyard part
            // shows the rest.
            seen.SetActive(false);
            Pose(seen.transform, hull.transform);
            seen.layer = hull.gameObject.layer;
            Mesh slabs = ToMesh(goName + "_slabs", p.P, p.N, p.U, p.T);
            GameObject tops = new GameObject(goName + "_tops") { layer = seen.layer };
            tops.transform.SetParent(seen.transform, false);
            tops.AddComponent<MeshFilter>().sharedMesh = slabs;
            MeshRenderer topsRenderer = tops.AddComponent<MeshRenderer>();
            // The deck tops and the legs take the deck material. The storage wood and the bulkhead
            // prefer plain wood and fall back to deck.
            if (deck != null) { topsRenderer.sharedMaterial = deck; }
            if (p.WT.Count > 0)
            {
                GameObject storage = new GameObject("GALLUS_STORAGE_" + goName) { layer = seen.layer };
                storage.transform.SetParent(seen.transform, false);
                storage.AddComponent<MeshFilter>().sharedMesh = ToMesh(goName + "_storage", p.WP, p.WN, p.WU, p.WT);
                MeshRenderer storageRenderer = storage.AddComponent<MeshRenderer>();
                Material wood = GallusMesh.PlainWood(hull.transform.root);
                if (wood != null) { storageRenderer.sharedMaterial = wood; }
                else if (deck != null) { storageRenderer.sharedMaterial = deck; }
            }
            if (p.LT.Count > 0)
            {
                GameObject legs = new GameObject(goName + "_legs") { layer = seen.layer };
                legs.transform.SetParent(seen.transform, false);
                legs.AddComponent<MeshFilter>().sharedMesh = ToMesh(goName + "_legs", p.LP, p.LN, p.LU, p.LT);
                MeshRenderer legsRenderer = legs.AddComponent<MeshRenderer>();
                if (deck != null) { legsRenderer.sharedMaterial = deck; }
            }
            if (p.BT.Count > 0)
            {
                GameObject bulkhead = new GameObject("GALLUS_BULKHEAD_" + goName) { layer = seen.layer };
                bulkhead.transform.SetParent(seen.transform, false);
                bulkhead.AddComponent<MeshFilter>().sharedMesh = ToMesh(goName + "_bulkhead", p.BP, p.BN, p.BU, p.BT);
                MeshRenderer bulkheadRenderer = bulkhead.AddComponent<MeshRenderer>();
                Material wood = GallusMesh.PlainWood(hull.transform.root);
                if (wood != null) { bulkheadRenderer.sharedMaterial = wood; }
                else if (deck != null) { bulkheadRenderer.sharedMaterial = deck; }
            }
            GameObject walk = null;
            // A walk copy is made only when there is a walk hull and there are slab, wood or
            // bulkhead vertices. The legs are left out of the collider.
            if (walkHull != null && p.P.Count + p.WP.Count + p.BP.Count > 0)
            {
                walk = new GameObject(goName + "_WALK");
                walk.SetActive(false);
                Pose(walk.transform, walkHull.transform);
                walk.layer = walkHull.gameObject.layer;
                List<Vector3> v = new List<Vector3>(p.P);
                List<Vector3> n = new List<Vector3>(p.N);
                List<Vector2> u = new List<Vector2>(p.U);
                List<int> t = new List<int>(p.T);
                // The same offset rule applies as in Mahogany: wood indices move past the slabs,
                // and bulkhead indices move past both.
                int offset = v.Count;
                v.AddRange(p.WP); n.AddRange(p.WN); u.AddRange(p.WU);
                foreach (int i in p.WT) { t.Add(i + offset); }
                offset = v.Count;
                v.AddRange(p.BP); n.AddRange(p.BN); u.AddRange(p.BU);
                foreach (int i in p.BT) { t.Add(i + offset); }
                Mesh walkMesh = ToMesh(goName + "_walk", v, n, u, t);
                walk.AddComponent<MeshCollider>().sharedMesh = walkMesh;
            }
            return new Layout { seen = seen, walk = walk, name = name, price = price, fit = fit, mass = mass };
        }

        // Offers the built layouts as the 'Platforms' part in the shipyard, the first one fitted.
        internal static void Register(Transform root, Transform boat, ManualLogSource log)
        {
            List<Layout> platforms;
            // The method returns without doing anything when no layouts were built for this root
            // or the root is already registered, so each root is registered at most once.
            if (root == null || boat == null || !_built.TryGetValue(root.GetInstanceID(), out platforms) || _registered.Contains(root.GetInstanceID())) { return; }
            BoatCustomParts custom = root.GetComponent<BoatCustomParts>();
            if (custom == null || custom.availableParts == null) { return; }
            // The root is marked only after BoatCustomParts is found, so a call made before that
            // component exists can still register later.
            _registered.Add(root.GetInstanceID());
            List<BoatPartOption> options = new List<BoatPartOption>();
            List<string> names = new List<string>();
            foreach (Layout l in platforms)
            {
                options.Add(Option(l.seen, l.walk, l.name, l.price, l.fit, l.mass));
                names.Add(l.name);
            }
            // activeOption 0 matches the first layout being shown just below.
            custom.availableParts.Add(new BoatPart { category = 1, activeOption = 0, partOptions = options });
            platforms[0].seen.SetActive(true);
            if (platforms[0].walk != null) { platforms[0].walk.SetActive(true); }
            // The part's index is the last in availableParts, since it was just appended.
            log.LogInfo("Gallus platforms: '" + root.name + "' offers 'Platforms' (part " + (custom.availableParts.Count - 1) + ": " + string.Join(", ", names.ToArray()) + ") in the shipyard.");
            // The bulkheads are registered after the platforms part has been added.
            RegisterBulkheads(root, boat, log);
        }
    }
}
