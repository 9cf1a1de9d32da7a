/*
 * Builds the cabin platforms' geometry and fittings. Helpers append quads to Parts buffers for
 * flat slabs, floor soles, walls, end walls, posts, boards and bulkheads. They use the hull's deck
 * material and its inside width, which is measured from the hull mesh itself. StorageHatch builds
 * a two-leaf hatch in the aft platform. Each leaf is a Slab shifted into its hinge's space and
 * fitted with iron straps, a lifting ring and click buttons that all drive one shared LidFold. A
 * walkable lid collider and an occupancy volume keep the hatch from closing while someone is
 * inside it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix
{
    // Platforms in the boat's cabin, and the storage hatch in the aft platform.
    internal static partial class GallusPlatforms
    {
        /// <summary>
        /// Adds a BoatPartOption with empty requirement lists and no child options. When walkCol is
        /// null, the walk collider falls back to the option's own object.
        /// </summary>
        static BoatPartOption Option(GameObject go, GameObject walkCol, string name, int price, int fit, int mass)
        {
            var bp = go.AddComponent<BoatPartOption>();
            bp.requires = new List<BoatPartOption>();
            bp.requiresDisabled = new List<BoatPartOption>();
            bp.childOptions = new GameObject[0];
            bp.optionName = name;
            bp.basePrice = price;
            bp.installCost = fit;
            bp.mass = mass;
            bp.walkColObject = walkCol != null ? walkCol : go;
            return bp;
        }

        /// <summary>
        /// Reparents t with worldPositionStays false before copying the local pose, so the copied
        /// values are read in like's parent space and t ends up exactly where like is.
        /// </summary>
        static void Pose(Transform t, Transform like)
        {
            t.SetParent(like.parent, false);
            t.localPosition = like.localPosition;
            t.localRotation = like.localRotation;
            t.localScale = like.localScale;
        }

        /// <summary>
        /// Checks t itself and then every ancestor. It returns true as soon as any of them is named
        /// with the "WALK " prefix or exactly "walk cols".
        /// </summary>
        static bool UnderWalk(Transform t)
        {
            for (var a = t; a != null; a = a.parent)
                if (a.name.StartsWith("WALK ") || a.name == "walk cols")
                    return true;
            return false;
        }

        // The hull's own deck material, skipping the walk-collider copies.
        static Material DeckMaterial(Transform root)
        {
            // Inactive children are searched too. The first qualifying renderer in hierarchy order
            // wins, and null is returned when none has a GAL_deck material.
            foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
                if (mr != null && !UnderWalk(mr.transform)
                    && mr.sharedMaterial != null && mr.sharedMaterial.name.StartsWith("GAL_deck"))
                    return mr.sharedMaterial;
            return null;
        }

        // Widest |y| of the hull mesh at (x0, z), taken from its inward-facing triangles; at least 0.2.
        static float InsideHalfWidth(Mesh m, float x0, float z)
        {
            // Mesh.vertices and Mesh.triangles return fresh arrays on each call, so both are
            // cached in the shared fields and refetched only when a different mesh is passed.
            if (_widthVerts == null || _widthMesh != m) { _widthMesh = m; _widthVerts = m.vertices; _widthTris = m.triangles; }
            var v = _widthVerts; var t = _widthTris;
            float zMax = m.bounds.max.z, best = 0f;
            // Steps one triangle at a time; the i + 2 bound ignores a trailing partial triple.
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var p = v[t[i]]; var q = v[t[i + 1]]; var r = v[t[i + 2]];
                // These four tests reject a triangle whose x or z extent cannot contain the point
                // (x0, z).
                if (p.x < x0 && q.x < x0 && r.x < x0) continue;
                if (p.x > x0 && q.x > x0 && r.x > x0) continue;
                if (p.z < z && q.z < z && r.z < z) continue;
                if (p.z > z && q.z > z && r.z > z) continue;
                // Keeps only inward-facing triangles. pc runs from a reference point at y 0 and
                // the mesh's top z out to the centroid, with x shrunk by a quarter. For a centroid
                // at x 0, y 1, z zMax-0.5, pc is (0, 1, -0.5); a normal of (0, -1, 0.5) gives a
                // dot of -1.25, so that triangle is kept.
                var n0 = Vector3.Cross(q - p, r - p);
                var c0 = (p + q + r) / 3f;
                var pc = new Vector3(c0.x * 0.25f, c0.y, c0.z - zMax);
                if (Vector3.Dot(n0, pc) >= 0f) continue;
                // Uses Cramer's rule to solve for the barycentric weights of (x0, z) in the
                // triangle as seen from above. den is twice the triangle's signed area in xz;
                // triangles that are edge-on from above are skipped.
                float den = (q.x - p.x) * (r.z - p.z) - (r.x - p.x) * (q.z - p.z);
                if (Mathf.Abs(den) < 1e-07f) continue;
                float u = ((x0 - p.x) * (r.z - p.z) - (r.x - p.x) * (z - p.z)) / den;
                float w = ((q.x - p.x) * (z - p.z) - (x0 - p.x) * (q.z - p.z)) / den;
                // The 1e-4 slack lets points lying exactly on a shared edge still count.
                if (u < -1e-04f || w < -1e-04f || u + w > 1f + 1e-04f) continue;
                // The y found at the point, interpolated with the same weights; across all hits
                // the largest |y| is kept.
                float y = p.y + u * (q.y - p.y) + w * (r.y - p.y);
                best = Mathf.Max(best, Mathf.Abs(y));
            }
            // A narrow hull section, or no hit at all, yields 0.2.
            return best > 0.2f ? best : 0.2f;
        }

        // Flat piece: grid quads between edge functions over x, with its thickness and end caps.
        static void Slab(Parts p, float xa, float xb, Func<float, float> yA, Func<float, float> yB, float z)
        {
            var xs = new List<float>();
            // Places stations every 0.15 and then appends xb, so the last interval is never
            // shorter than 0.01. For xa 0 and xb 0.5 the stations are 0, 0.15, 0.30, 0.45 and 0.5.
            for (float x = xa; x < xb - 0.01f; x += 0.15f) xs.Add(x);
            xs.Add(xb);
            // The slab extends Thick below z. Each interval gets a top face, a bottom face, and
            // one side face each along yA and yB.
            var thick = new Vector3(0, 0, -Thick);
            for (int i = 0; i + 1 < xs.Count; i++)
            {
                float a = xs[i], b = xs[i + 1];
                var v0 = new Vector3(a, yA(a), z); var v1 = new Vector3(b, yA(b), z);
                var v2 = new Vector3(a, yB(a), z); var v3 = new Vector3(b, yB(b), z);
                Quad(v0, v1, v3, v2, p.P, p.N, p.U, p.T);
                Quad(v0 + thick, v1 + thick, v3 + thick, v2 + thick, p.P, p.N, p.U, p.T);
                Quad(v0, v1, v1 + thick, v0 + thick, p.P, p.N, p.U, p.T);
                Quad(v2, v3, v3 + thick, v2 + thick, p.P, p.N, p.U, p.T);
            }
            // Closes the two ends of the run at its first and last stations.
            foreach (float x in new[] { xs[0], xs[xs.Count - 1] })
            {
                var e0 = new Vector3(x, yA(x), z); var e1 = new Vector3(x, yB(x), z);
                Quad(e0, e1, e1 + thick, e0 + thick, p.P, p.N, p.U, p.T);
            }
        }

        /// <summary>
        /// The floor height as a linear slope in x: it is -1.18 at x 0 and about -1.118 at x 2.
        /// </summary>
        static float FloorZ(float x) => -1.16f + 0.031f * x - 0.02f;

        // Floor piece between -halfW and +halfW, laid SoleUp above the given bottom; skipped where the
        // width is too small or the bottom is unknown, capped at the ends of each run.
        static void Sole(Parts p, float xa, float xb, Func<float, float> halfW, Func<float, float> bottom)
        {
            var xs = new List<float>();
            for (float x = xa; x < xb - 0.01f; x += 0.15f) xs.Add(x);
            xs.Add(xb);
            var thick = new Vector3(0, 0, -SoleT);
            // capStart is true whenever the previous interval was skipped, so each separate run of
            // floor gets its own start cap.
            bool capStart = true;
            for (int i = 0; i + 1 < xs.Count; i++)
            {
                float a = xs[i], b = xs[i + 1];
                float wa = halfW(a), wb = halfW(b), la = bottom(a), lb = bottom(b);
                // An interval is dropped when the half width at either end is below GRailD, or
                // when the bottom is unknown (NaN) at either end.
                if (wa < GRailD || wb < GRailD || float.IsNaN(la) || float.IsNaN(lb))
                {
                    capStart = true;
                    continue;
                }
                // The sole surface lies SoleUp above the bottom at each station, spans -halfW to
                // +halfW, and is SoleT thick below that.
                var s0 = new Vector3(a, -wa, la + SoleUp); var s1 = new Vector3(b, -wb, lb + SoleUp);
                var s2 = new Vector3(a, wa, la + SoleUp); var s3 = new Vector3(b, wb, lb + SoleUp);
                Quad(s0, s1, s3, s2, p.P, p.N, p.U, p.T);
                Quad(s0 + thick, s1 + thick, s3 + thick, s2 + thick, p.P, p.N, p.U, p.T);
                Quad(s0, s1, s1 + thick, s0 + thick, p.P, p.N, p.U, p.T);
                Quad(s2, s3, s3 + thick, s2 + thick, p.P, p.N, p.U, p.T);
                if (capStart)
                    Quad(s0, s2, s2 + thick, s0 + thick, p.P, p.N, p.U, p.T);
                capStart = false;
                // An end cap is added when this is the last interval, or when the next interval
                // will be dropped because of the station after it.
                if (i + 2 >= xs.Count || halfW(xs[i + 2]) < GRailD || float.IsNaN(bottom(xs[i + 2])))
                    Quad(s1, s3, s3 + thick, s1 + thick, p.P, p.N, p.U, p.T);
            }
        }

        // Upright wall along an edge function over x, from the floor up to zTop.
        static void Wall(Parts p, float xa, float xb, Func<float, float> yEdge, float zTop, Func<float, float, float> floorAt)
        {
            // Uses the same 0.15 stepping as Slab, with the last panel clipped to xb. When xb - xa
            // is 0.01 or less, nothing is drawn.
            for (float x = xa; x < xb - 0.01f; x += 0.15f)
            {
                float xe = Mathf.Min(xb, x + 0.15f);
                float ya = yEdge(x), yb = yEdge(xe);
                // The bottom edge follows floorAt at each end of the panel while the top stays
                // flat at zTop. The quads go into the wall buffers (WP…) rather than the slab
                // buffers.
                Quad(new Vector3(x, ya, floorAt(x, ya)), new Vector3(xe, yb, floorAt(xe, yb)),
                    new Vector3(xe, yb, zTop), new Vector3(x, ya, zTop), p.WP, p.WN, p.WU, p.WT);
            }
        }

        // Wall across x between two edge functions, from the floor up to zTop.
        static void EndWall(Parts p, float x, Func<float, float> yA, Func<float, float> yB, float zTop, Func<float, float, float> floorAt)
        {
            float a0 = yA(x), b0 = yB(x);
            // Swaps the two edges so strips always run from the smaller y to the larger y.
            if (a0 > b0) { float t = a0; a0 = b0; b0 = t; }
            // Uses strips about 6 cm wide, with at least two. A 0.5 m span gives ceil(8.33) = 9
            // strips.
            for (int k = Mathf.Max(2, Mathf.CeilToInt((b0 - a0) / 0.06f)),
                     i = 0; i < k; i++)
            {
                float pa = Mathf.Lerp(a0, b0, (float)i / k), pb = Mathf.Lerp(a0, b0, (float)(i + 1) / k);
                // The floor is clamped to 1 cm below zTop so a strip never turns upside down where
                // the floor rises above the top.
                var q0 = Mathf.Min(floorAt(x, pa), zTop - 0.01f); var q1 = Mathf.Min(floorAt(x, pb), zTop - 0.01f);
                Quad(new Vector3(x, pa, q0), new Vector3(x, pb, q1),
                    new Vector3(x, pb, zTop), new Vector3(x, pa, zTop), p.WP, p.WN, p.WU, p.WT);
            }
        }

        static void Legs(Parts p, float xa, float xb, float y, float zTop)
        {
            // Sets the post count to the length divided by LegSpacing, rounded, plus one, with a
            // minimum of two. The posts are spread evenly from xa + Leg to xb - Leg inclusive.
            int n = Mathf.Max(2, Mathf.RoundToInt((xb - xa) / LegSpacing) + 1);
            for (int i = 0; i < n; i++)
                Leg1(p, Mathf.Lerp(xa + Leg, xb - Leg, i / (n - 1f)), y, zTop);
        }

        // One square post from the floor up to zTop.
        static void Leg1(Parts p, float x, float y, float zTop)
        {
            // Stands on the _floorAt surface when one is set, and otherwise on the fixed FloorZ
            // slope.
            float a = _floorAt != null
                ? _floorAt(x, y) : FloorZ(x);
            // Posts shorter than 2 cm are skipped.
            if (a >= zTop - 0.02f) return;
            // c is the half side, so each post is 5 cm square. Only its four sides are emitted,
            // into the leg buffers.
            var c = 0.025f;
            var v0 = new Vector3(x - c, y - c, a); var v1 = new Vector3(x + c, y - c, a);
            var v2 = new Vector3(x + c, y + c, a); var v3 = new Vector3(x - c, y + c, a);
            var s = new Vector3(0, 0, zTop - a);
            Quad(v0, v1, v1 + s, v0 + s, p.LP, p.LN, p.LU, p.LT);
            Quad(v1, v2, v2 + s, v1 + s, p.LP, p.LN, p.LU, p.LT);
            Quad(v2, v3, v3 + s, v2 + s, p.LP, p.LN, p.LU, p.LT);
            Quad(v3, v0, v0 + s, v3 + s, p.LP, p.LN, p.LU, p.LT);
        }

        // Posts at the hull's frame stations inside (xa, xb); evenly spaced posts when fewer than two fall there.
        static int FrameLegs(Parts p, float xa, float xb, float y, float zTop)
        {
            // Only stations strictly inside (xa, xb) count.
            var inside = new List<float>();
            var st = GallusFittings.LastStations;
            if (st != null)
                foreach (float s in st)
                    if (s > xa && s < xb)
                        inside.Add(s);
            // Returns how many station posts were placed, or 0 when it falls back to evenly spaced
            // Legs.
            if (inside.Count >= 2)
            {
                foreach (float s in inside) Leg1(p, s, y, zTop);
                return inside.Count;
            }
            Legs(p, xa, xb, y, zTop);
            return 0;
        }

        // Upright board between two points, from zLo to zHi.
        static void Board(Parts p, Vector3 a, Vector3 b, float zLo, float zHi)
        {
            // A single quad with no thickness, drawn in the wall buffers.
            Quad(new Vector3(a.x, a.y, zLo), new Vector3(b.x, b.y, zLo), new Vector3(b.x, b.y, zHi), new Vector3(a.x, a.y, zHi),
                p.WP, p.WN, p.WU, p.WT);
        }

        // Bulkhead across x on both sides, from the open middle out to the hull.
        static void Bulkhead(Parts p, float x, float open, float zLo, float zHi, Func<float, float, float> halfWidth)
        {
            // Draws the s = -1 side first and then the s = +1 side, each in 6 cm rows from zLo to
            // zHi.
            foreach (float s in new float[] { -1f, 1f })
            for (float z = zLo; z < zHi - 0.001f; z += 0.06f)
            {
                float z2 = Mathf.Min(zHi, z + 0.06f);
                // The outer edge of each row is the hull half width at that height plus 2 cm, but
                // never less than open. For open 0.3 and a half width of 0.5, the row spans y 0.3
                // to 0.52.
                float a = Mathf.Max(open, halfWidth(x, z) + 0.02f);
                float b = Mathf.Max(open, halfWidth(x, z2) + 0.02f);
                // Rows where the hull is no wider than the opening at both heights would be empty
                // and are skipped.
                if (a <= open + 0.01f && b <= open + 0.01f)
                    continue;
                Quad(new Vector3(x, s * open, z), new Vector3(x, s * a, z),
                    new Vector3(x, s * b, z2), new Vector3(x, s * open, z2), p.BP, p.BN, p.BU, p.BT);
            }
        }

        // Is one of the aft cabin decks recorded for this boat active?
        internal static bool AftCabinFitted(Transform root)
        {
            List<GameObject> decks;
            // Looks up the decks by the root's instance id. A null root or a boat with no recorded
            // decks returns false.
            if (root == null || !_cabinDecks.TryGetValue(root.GetInstanceID(), out decks))
                return false;
            foreach (var go in decks)
                if (go != null && go.activeInHierarchy)
                    return true;
            return false;
        }

        // The layer itself if the pointer sees it, else the default layer.
        internal static int PointerLayer(int layer)
        {
            // Tests bit layer of the PointerSees mask. For layer 9 with bit 9 set it returns 9;
            // otherwise it returns 0.
            return (PointerSees >> layer & 1) == 0 ? 0 : layer;
        }

        static void StorageHatch(Transform root, Layout l, Material deck, ManualLogSource log)
        {
            // Both the layout and its seen object are required; without them no hatch is built.
            if (l == null || l.seen == null)
                return;
            float midX = StoreX0 + 1.28f;
            // Falls back to the deck material, so iron is null only when deck is null too.
            var iron = GallusMesh.Colour(root, "hatch_iron", new Color(0.16f, 0.15f, 0.14f), 0.35f, 0.7f);
            if (iron == null)
                iron = deck;

            // One LidFold on the seen object is shared by both leaves. Its hinges and openAngles
            // arrays are indexed by leaf.
            var fold = l.seen.AddComponent<GallusCargoHatch.LidFold>();
            fold.hinges = new Transform[2];
            fold.openAngles = new float[2];
            int buttons = 0;
            for (int e = 0; e < 2; e++)
            {
                // Leaf 0 is on the -y side and leaf 1 on the +y side; each hinge sits at
                // ±StoreHalf at TopZ.
                float side = e == 0 ? -1f : 1f;
                var hingePos = new Vector3(0f, side * StoreHalf, TopZ);
                var hinge = new GameObject("GALLUS_STOREHATCH_HINGE_" + e);
                hinge.layer = l.seen.layer;
                hinge.transform.SetParent(l.seen.transform, false);
                hinge.transform.localPosition = hingePos;

                var leafParts = new Parts();
                // Orders the bounds so Slab always receives yA below yB. The leaf covers 0.003 to
                // 0.676 from the centre line on its own side.
                float ya = Mathf.Min(side * 0.003f, side * 0.676f);
                float yb = Mathf.Max(side * 0.003f, side * 0.676f);
                Slab(leafParts, -2.096f, 0.456f, x => ya, x => yb, TopZ);
                // Shifting the vertices by -hingePos puts the leaf in hinge space, so turning the
                // hinge swings the leaf about the hinge line. Normals are not affected by the
                // shift.
                for (int s = 0; s < leafParts.P.Count; s++)
                    leafParts.P[s] = leafParts.P[s] - hingePos;

                var leaf = new GameObject("GALLUS_STOREHATCH_LEAF_" + e) { layer = PointerLayer(l.seen.layer) };
                leaf.transform.SetParent(hinge.transform, false);
                leaf.AddComponent<MeshFilter>().sharedMesh = ToMesh(l.seen.name + "_storehatch_" + e, leafParts.P, leafParts.N, leafParts.U, leafParts.T);
                var mr = leaf.AddComponent<MeshRenderer>();
                if (deck != null)
                    mr.sharedMaterial = deck;
                // The leaf's click box starts disabled and is handed, with the fold, to
                // OpenOnlyClick.
                var box = GallusMesh.ClickBox(leaf, GTreadT);
                box.enabled = false;
                var leafButton = leaf.AddComponent<GallusCargoHatch.HatchButton>();
                // buttons counts only the buttons that were actually added, for the summary log.
                if (leafButton != null)
                {
                    leafButton.lookText = "";
                    leafButton.description = "";
                    leafButton.target = fold;
                    buttons++;
                }
                var openOnly = leaf.AddComponent<OpenOnlyClick>();
                openOnly.fold = fold;
                openOnly.box = box;

                // hinge straps along the leaf
                var straps = new GallusMesh.Parts();
                // Places five straps evenly from x -1.8 to 0.16, 0.49 apart. Each strap is a 3.4
                // cm plate with a short rope pin along the hinge line. They are built in hinge
                // space so they move with the leaf.
                for (int v = 0; v < 5; v++)
                {
                    float sx = Mathf.Lerp(-1.8f, 0.16f, v / 4f);
                    GallusMesh.AddBox(straps, GallusMesh.Aligned(
                        new Vector3(sx - 0.017f, Mathf.Min(-side * 0.004f, -side * 0.105f), 0f),
                        new Vector3(sx + 0.017f, Mathf.Max(-side * 0.004f, -side * 0.105f), 0.005f)));
                    GallusMesh.AddRope(straps, new Vector3(sx - 0.032f, 0f, 0.006f), new Vector3(sx + 0.032f, 0f, 0.006f), 0.008f);
                }
                if (iron != null)
                    GallusMesh.MeshObject(hinge.transform, "GALLUS_STOREHATCH_IRON_" + e, straps, iron);

                // lifting ring with its staple, and the handle underneath
                var ring = new GallusMesh.Parts();
                // Ten rope segments approximate a ring of radius 0.045 lying flat just above the
                // leaf.
                var ringAt = new Vector3(midX, -side * 0.595f, 0.007f);
                for (int a = 0; a < 10; a++)
                {
                    float t0 = a * Mathf.PI * 2f / 10f;
                    float t1 = (a + 1) * Mathf.PI * 2f / 10f;
                    GallusMesh.AddRope(ring, ringAt + new Vector3(Mathf.Cos(t0), Mathf.Sin(t0), 0f) * 0.045f,
                        ringAt + new Vector3(Mathf.Cos(t1), Mathf.Sin(t1), 0f) * 0.045f, 0.006f);
                }
                // The staple is a small box on the ring's edge toward the hinge side.
                GallusMesh.AddBox(ring, GallusMesh.Aligned(
                    ringAt + new Vector3(-0.012f, side * 0.045f - GDoorLap, -0.007f),
                    ringAt + new Vector3(GDoorLap, side * 0.045f + GDoorLap, 0.006f)));
                // The handle sits 6.2 cm below the ring: a 12 cm bar with a 2.2 cm upright at each
                // end.
                var handleAt = new Vector3(midX, ringAt.y, -0.062f);
                GallusMesh.AddRope(ring, handleAt - Vector3.right * 0.06f, handleAt + Vector3.right * 0.06f, 0.006f);
                foreach (float at in new float[] { -0.06f, 0.06f })
                    GallusMesh.AddRope(ring, handleAt + Vector3.right * at, handleAt + Vector3.right * at + new Vector3(0f, 0f, 0.022f), 0.006f);
                if (iron != null)
                {
                    // Only the ring gets a pointer layer, a click box and a button here; the
                    // leaf's own box stays disabled.
                    var ringGo = GallusMesh.MeshObject(hinge.transform, "GALLUS_STOREHATCH_RING_" + e, ring, iron);
                    ringGo.layer = PointerLayer(l.seen.layer);
                    GallusMesh.ClickBox(ringGo, SoleUp);
                    var ringButton = ringGo.AddComponent<GallusCargoHatch.HatchButton>();
                    if (ringButton != null)
                    {
                        ringButton.lookText = "";
                        ringButton.description = "";
                        ringButton.target = fold;
                        buttons++;
                    }
                }
                fold.hinges[e] = hinge.transform;
                // The two leaves get opposite angles so that they swing in mirror image.
                fold.openAngles[e] = side > 0f ? -StoreOpen : StoreOpen;
            }

            if (l.walk != null)
            {
                var walkRoot = new GameObject("storehatch");
                walkRoot.layer = l.walk.layer;
                walkRoot.transform.SetParent(l.walk.transform, false);
                var walkLid = new GameObject("storehatch_0") { layer = l.walk.layer };
                walkLid.transform.SetParent(walkRoot.transform, false);
                walkLid.transform.localPosition = new Vector3(midX, 0f, -0.44f);
                // While the hatch is shut, this 2.56 by 1.36 by 0.04 box on the walk copy is what
                // gets walked on. It is centred on midX, 0.44 below the walk origin.
                walkLid.AddComponent<BoxCollider>().size = new Vector3(2.56f, 1.36f, 0.04f);
                walkRoot.AddComponent<GallusMesh.InsideGuard>();
                fold.closedWalk = walkRoot;
                // The occupancy volume spans StoreX0 to StoreX1, ±StoreHalf across, and z from
                // -1.92 to -0.5 under the walk copy.
                HoleWatch inside = HoleWatch.Make(l.walk.transform, "storehatch_inside",
                    new Vector3(StoreX0, -StoreHalf, -1.92f), new Vector3(StoreX1, StoreHalf, -0.5f));
                // Reports locked only while the hatch is open and someone is detected inside. That
                // state is logged each time the check finds it.
                fold.locked = () =>
                {
                    if (!fold.open || inside == null || !inside.Occupied())
                        return false;
                    if (GallusHoldFixPlugin.Log != null)
                        GallusHoldFixPlugin.Log.LogInfo("Gallus platforms: storage hatch left open - someone is standing in it.");
                    return true;
                };
            }

            // The size in the message is fixed and prints as 3.07 x 1.68 m. The button count comes
            // from the loop above.
            log.LogInfo("Gallus platforms: '" + l.name + "' - storage hatch in the platform, "
                + 3.072f.ToString("F2") + " x " + 1.68096f.ToString("F2")
                + " m, two leaves in the platform's planks on iron hinges (they open " + StoreOpen.ToString("F0")
                + " degrees, leaning out under the side decks), " + buttons
                + " click button(s) (the two rings; the leaves themselves once open)"
                + (l.walk != null ? ", walked on while shut" : " - seen only: no walk copy")
                + (iron != null ? "" : "; NO iron material: no hinges or rings, it cannot be opened") + ".");
        }
    }
}
