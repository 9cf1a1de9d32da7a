/*
 * Builds fitting geometry into Parts buffers of positions, normals, UVs and triangle indices,
 * turns those buffers into Unity meshes, objects and colliders, finds materials and renderers
 * under a boat root, and answers geometric queries against a hull mesh. AddBox is the shared path
 * for boxes. When Bevel is positive and lines have been registered through Ease, EasedEdges picks
 * the edges to round and AddEasedBox draws the box; otherwise the box gets six flat double-sided
 * quads. Hull sorts a mesh's triangles into outer and inner faces once, and Surface, Bottom, Cut
 * and Ray then project onto or intersect one of those sets. FlatLevel and BilgeDip cache their
 * results for the last Hull they were given, and DeepenFlat rebuilds a hull's inner bottom as a
 * new mesh. The easing, bilge and material state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace GallusHoldFix
{
    /// <summary>Mesh building for the hull's fittings, and queries against the hull's own
    ///          mesh.</summary>
    internal static class GallusMesh
    {
        /// <summary>An oriented box.</summary>
        internal struct Box
        {
            /// <summary>
            /// MakeBox and Aligned store the axes exactly as given, while Along builds unit axes
            /// with d = Cross(a, b). The flat path of AddBox scales each face by the raw axes. The
            /// eased path normalizes the axes and takes absolute half extents.
            /// </summary>
            public Vector3 c, a, b, d, h; // c centre; a,b,d unit axes; h half extents in those axes
        }

        /// <summary>A line where two faces meet at an eased edge, with both faces' normals.</summary>
        internal struct EaseLine
        {
            /// <summary>
            /// a and b are the ends of the line. Ease stores n1 and n2 normalized, and EasedEdges
            /// accepts the two face normals in either order.
            /// </summary>
            public Vector3 a, b, n1, n2;
        }

        internal static Box MakeBox(Vector3 c, Vector3 a, Vector3 b, Vector3 d, Vector3 h)
        {
            return new Box { c = c, a = a, b = b, d = d, h = h };
        }

        /// <summary>
        /// Example: lo (0, 0, 0) and hi (2, 1, 4) give centre (1, 0.5, 2) and half extents (1, 0.5,
        /// 2) along the world axes.
        /// </summary>
        internal static Box Aligned(Vector3 lo, Vector3 hi)
        {
            return new Box
            {
                c = (lo + hi) * 0.5f, a = Vector3.right, b = Vector3.up, d = Vector3.forward,
                h = (hi - lo) * 0.5f
            };
        }

        /// <summary>A box aligned with a segment: `long' along p-q, `w' wide across toward
        ///          `side', `t' thick out of it, and `extra' pushed past each end.</summary>
        internal static Box Along(Vector3 p, Vector3 q, Vector3 side, float w, float t,
            float extra)
        {
            // Axis a runs from p to q. If p equals q, the normalized axis is zero, and so is every
            // axis derived from it.
            Vector3 axis = (q - p).normalized;
            // Removes the part of side that runs along the segment, so across comes out
            // perpendicular to it. A side parallel to the segment leaves nothing, and Unity
            // normalizes that to the zero vector.
            side = side - axis * Vector3.Dot(side, axis);
            Vector3 across = side.normalized;
            // d completes the frame as Cross(a, b). WalkBoxes relies on this to line a collider up
            // with a, b and d.
            Vector3 d = Vector3.Cross(axis, across).normalized;
            // Example: p and q 2 m apart, with extra 0.05, w 0.1 and t 0.02, give half extents
            // (1.05, 0.05, 0.01).
            return new Box
            {
                c = (p + q) * 0.5f, a = axis, b = across, d = d,
                h = new Vector3((q - p).magnitude * 0.5f + extra, w * 0.5f, t * 0.5f)
            };
        }

        /// <summary>
        /// Segments per quarter round. It sets the steps of the edge strips, the arcs in the face
        /// outlines and the arc UV step Rv.
        /// </summary>
        internal const int EaseSteps = 4;

        /// <summary>Lines along which box edges are eased: a box edge lying on one, between
        ///          faces facing the line's two normals, gets a rounded edge.</summary>
        internal static List<EaseLine> EaseLines;

        /// <summary>
        /// AddBox counts boxes that took the eased path and the eased edges among them. Nothing
        /// here resets either count.
        /// </summary>
        internal static int EasedBoards;
        internal static int EasedEdgeCount;

        /// <summary>
        /// Registers a line for later AddBox calls, which use it only while Bevel is positive.
        /// Duplicate lines are kept and only add tests.
        /// </summary>
        internal static void Ease(Vector3 a, Vector3 b, Vector3 n1, Vector3 n2)
        {
            // The list is created on first use, so null and empty both mean there are no lines.
            if (EaseLines == null) EaseLines = new List<EaseLine>();
            EaseLines.Add(new EaseLine { a = a, b = b, n1 = n1.normalized, n2 = n2.normalized });
        }

        /// <summary>Which of a box's twelve edges meet an ease line: edge number = fixed-axis*4 +
        ///          (axis1 sign*2) + (axis2 sign*1).</summary>
        private static bool[] EasedEdges(Box bx)
        {
            // A null result sends AddBox down its flat path, as it also does when no edge of the
            // box matches a line.
            if (EaseLines == null || EaseLines.Count == 0 || Bevel <= 0f) return null;
            Vector3[] axis =
            {
                bx.a.normalized, bx.b.normalized, bx.d.normalized
            };
            // Absolute half extents, so a box with a negative h still has its edges tested at the
            // right places.
            float[] h = { Mathf.Abs(bx.h.x), Mathf.Abs(bx.h.y), Mathf.Abs(bx.h.z) };
            bool[] m = null;
            for (int k = 0; k < 3; k++)
            {
                // u and v are the two axes after k in cyclic order. Each edge along k is therefore
                // named by the signs of its corner on u and v.
                int u = (k + 1) % 3, v = (k + 2) % 3;
                foreach (int s1 in new[] { -1, 1 })
                    foreach (int s2 in new[] { -1, 1 })
                    {
                        // mid is the midpoint of the edge along axis k, at sign s1 on u and sign
                        // s2 on v.
                        Vector3 mid = bx.c + axis[u] * (s1 * h[u]) + axis[v] * (s2 * h[v]);
                        // m1 and m2 are the outward normals of the two faces that meet at this
                        // edge.
                        Vector3 m1 = axis[u] * s1, m2 = axis[v] * s2;
                        foreach (EaseLine l in EaseLines)
                        {
                            Vector3 ld = l.b - l.a;
                            float len = ld.magnitude;
                            if (len < 1e-4f) continue;
                            ld /= len;
                            // The line must be parallel within about 1.8 degrees, the angle whose
                            // cosine is 0.9995. The sign is ignored, so a line drawn in either
                            // direction matches.
                            if (Mathf.Abs(Vector3.Dot(ld, axis[k])) < 0.9995f) continue;
                            // off is the edge midpoint measured from the line's start. Its
                            // component across the line must be within 2 mm for the edge to count
                            // as lying on the line.
                            Vector3 off = mid - l.a;
                            // The edge must lie on the line.
                            if ((off - ld * Vector3.Dot(off, ld)).sqrMagnitude > 2e-3f * 2e-3f)
                                continue;
                            // The edge spans the box's extent (slack for float noise).
                            float pos = Vector3.Dot(off, ld);
                            // pos is where the midpoint falls along the line, so the edge covers
                            // pos - h to pos + h. An edge is rejected only when it lies wholly
                            // before the start or wholly past the end. With len 1, pos -0.5 and h
                            // 0.6, the edge reaches 0.1 and is kept.
                            if (pos + h[k] < -2e-3f || pos - h[k] > len + 2e-3f) continue;
                            // Each face normal must be within about 14 degrees (cosine 0.97) of
                            // one of the line's normals, with the pairing taken either way.
                            if ((Vector3.Dot(m1, l.n1) > 0.97f && Vector3.Dot(m2, l.n2) > 0.97f)
                                || (Vector3.Dot(m1, l.n2) > 0.97f && Vector3.Dot(m2, l.n1) > 0.97f))
                            {
                                // The array is allocated only on the first match, so a box without
                                // eased edges still gets null.
                                if (m == null) m = new bool[12];
                                // Example: an edge along b (k 1), on the + side of d (s1 +1) and
                                // the - side of a (s2 -1), gets index 1*4 + 2 + 0 = 6.
                                m[k * 4 + (s1 > 0 ? 2 : 0) + (s2 > 0 ? 1 : 0)] = true;
                                // One matching line is enough, and the remaining lines are not
                                // tested for this edge.
                                break;
                            }
                        }
                    }
            }
            // The result is either null or twelve flags with at least one set.
            return m;
        }

        /// <summary>A box with eased edges: flat faces with their corners cut back, a quarter
        ///          round in four strips along each eased edge, and a spherical patch where three
        ///          eased edges meet.</summary>
        internal static void AddEasedBox(Parts p, Box bx, float c, bool[] m)
        {
            // Normalized axes and absolute half extents, as in EasedEdges, so the flags line up
            // with the geometry built here.
            Vector3[] ax = { bx.a.normalized, bx.b.normalized, bx.d.normalized };
            float[] hs = { Mathf.Abs(bx.h.x), Mathf.Abs(bx.h.y), Mathf.Abs(bx.h.z) };
            // The ease radius is held under 90% of the smallest half extent, so arcs cut from
            // opposite sides cannot cross. With c 0.02 and halves (0.5, 0.01, 0.3), c becomes
            // 0.009.
            c = Mathf.Min(c, 0.9f * Mathf.Min(hs[0], Mathf.Min(hs[1], hs[2])));
            // uvScale is floored at 0.01 before any division by it.
            float sc = Mathf.Max(0.01f, p.uvScale);
            // m must be the twelve flags from EasedEdges. E indexes it with the same numbering,
            // taking the u and v signs from a full three-axis sign array s.
            Func<int, int[], bool> E = (k, s) =>
                m[k * 4 + (s[(k + 1) % 3] > 0 ? 2 : 0) + (s[(k + 2) % 3] > 0 ? 1 : 0)];
            // The corner s on the face across axis a, cut back where the edges beside it are
            // eased.
            Func<int, int[], Vector3> V = (a, s) =>
            {
                Vector3 q = bx.c;
                // For an axis d other than a, 3 - a - d is the remaining axis. The edge along that
                // axis lies between face a and face d at this corner, and if it is eased the
                // corner moves c inward along d.
                for (int d = 0; d < 3; d++)
                    q += ax[d] * (s[d] * (d == a ? hs[d]
                        : hs[d] - (E(3 - a - d, s) ? c : 0f)));
                return q;
            };
            // Step j of four along the quarter round of the edge along axis k at corner s.
            Func<int, int[], int, Vector3> S = (k, s, j) =>
            {
                // Step j runs round an arc centred c inside the edge. Step 0 lies on the u face,
                // and step EaseSteps lies on the v face.
                int u = (k + 1) % 3, v = (k + 2) % 3;
                float th = 0.5f * Mathf.PI * j / EaseSteps;
                // au and av are how far the point sits in from the u face and the v face. The end
                // values are written exactly, not through cos and sin, so the ends land exactly on
                // the faces. At step 2 of 4, both equal c(1 - cos 45°), about 0.29c.
                float au = j == EaseSteps ? c : j == 0 ? 0f : c * (1f - Mathf.Cos(th));
                float av = j == EaseSteps ? 0f : j == 0 ? c : c * (1f - Mathf.Sin(th));
                bool ou = E(u, s), ov = E(v, s);
                // The strip's end is pulled in along k where the edges along u and v at this
                // corner are eased. When both are eased it is pulled in by c, which meets the
                // corner's sphere. When only one is eased it is pulled in by that arc offset. When
                // neither is, it is not pulled in, so the strip runs on to the face.
                float bse = ou && ov ? c : ou ? au : ov ? av : 0f;
                return bx.c + ax[k] * (s[k] * (hs[k] - bse))
                    + ax[u] * (s[u] * (hs[u] - au)) + ax[v] * (s[v] * (hs[v] - av));
            };
            Action<Vector3, Vector3, Vector3, Vector3, Vector3, Vector3, Vector2, Vector2, Vector2>
            tri = (A, B, C, nA, nB, nC, tA, tB, tC) =>
            {
                // Each triangle takes its normals' sign from its own winding and is written
                // both ways round.
                float s = Vector3.Dot(Vector3.Cross(B - A, C - A), nA + nB + nC) >= 0f ? 1f : -1f;
                foreach (int dir in new[] { 1, -1 })
                {
                    int vi = p.P.Count;
                    // f is +1 or -1, chosen so that in each copy the normals agree with that
                    // copy's winding. If the given normals oppose A, B, C, then s is -1 and the
                    // first copy flips them.
                    float f = dir * s;
                    p.P.Add(A); p.P.Add(B); p.P.Add(C);
                    p.N.Add(nA * f); p.N.Add(nB * f); p.N.Add(nC * f);
                    p.U.Add(tA); p.U.Add(tB); p.U.Add(tC);
                    if (dir > 0) { p.T.Add(vi); p.T.Add(vi + 1); p.T.Add(vi + 2); }
                    else { p.T.Add(vi); p.T.Add(vi + 2); p.T.Add(vi + 1); }
                }
            };
            // UVs for the corner patch come from a grid: each step is c/4 in world size, divided
            // by sc.
            Func<int, int, Vector2> uvC = (i, j) => new Vector2(i * c / (4f * sc),
                j * c / (4f * sc));
            // Faces: each face's outline round its four corners, fanned from its first point.
            int[][] corners = { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } };
            // Face pass: each of the six faces is drawn as one outline, with its corners cut back
            // or following an arc where edges are eased.
            for (int k = 0; k < 3; k++)
            {
                int u = (k + 1) % 3, v = (k + 2) % 3;
                // Planar UVs across the face, measured from its low u and v corner in metres over
                // sc.
                Func<Vector3, Vector2> uvF = q => new Vector2(
                    (Vector3.Dot(q - bx.c, ax[u]) + hs[u]) / sc,
                    (Vector3.Dot(q - bx.c, ax[v]) + hs[v]) / sc);
                foreach (int sk in new[] { -1, 1 })
                {
                    // Corners are taken in the order of corners[], which goes once round the face
                    // in u and v.
                    var ring = new List<Vector3>();
                    int ci = 0;
                    foreach (int[] cr in corners)
                    {
                        int[] sg = new int[3];
                        sg[k] = sk; sg[u] = cr[0]; sg[v] = cr[1];
                        var pts = new List<Vector3>();
                        // The edge along k at this corner stands square to this face, so the
                        // profile of its quarter round shapes the face outline at that corner.
                        if (E(k, sg))
                        {
                            // The strip reaches this face only when neither the edge along u nor
                            // the edge along v is eased here, so only then is the whole arc added.
                            // Otherwise a single cut-back point from V stands for the corner. Odd
                            // corners walk the arc backwards, so the points keep following the
                            // ring's direction.
                            bool noV = !E(v, sg), noU = !E(u, sg);
                            if (noV && noU)
                                for (int j = 0; j <= EaseSteps; j++)
                                    pts.Add(S(k, sg, ci % 2 == 0 ? j : EaseSteps - j));
                            else if (noV) pts.Add(V(u, sg));
                            else if (noU) pts.Add(V(v, sg));
                            else pts.Add(V(k, sg));
                        }
                        else pts.Add(V(k, sg));
                        foreach (Vector3 pt in pts)
                        {
                            // Consecutive points closer than 1e-6 m are merged, so the outline has
                            // no zero-length sides where arcs and cut points meet.
                            if (ring.Count != 0 && (ring[ring.Count - 1] - pt).sqrMagnitude <= 1e-12f)
                                continue;
                            ring.Add(pt);
                        }
                        ci++;
                    }
                    // After a full circuit the last point may repeat the first, so it is dropped
                    // before the fan.
                    if (ring.Count > 1 && (ring[0] - ring[ring.Count - 1]).sqrMagnitude <= 1e-12f)
                        ring.RemoveAt(ring.Count - 1);
                    // The outline is convex, so a fan from its first point covers it. An outline
                    // with fewer than three points draws nothing.
                    if (ring.Count >= 3)
                    {
                        Vector3 n = ax[k] * sk;
                        for (int i = 1; i + 1 < ring.Count; i++)
                            tri(ring[0], ring[i], ring[i + 1], n, n, n,
                                uvF(ring[0]), uvF(ring[i]), uvF(ring[i + 1]));
                    }
                }
            }
            // Edges: a quarter round along each eased edge, from one end of the box to the other.
            for (int k = 0; k < 3; k++)
            {
                // Edge pass: for each eased edge, EaseSteps pairs of triangles join matching arc
                // steps at the edge's two ends.
                int u = (k + 1) % 3, v = (k + 2) % 3;
                foreach (int su in new[] { -1, 1 })
                    foreach (int sv in new[] { -1, 1 })
                    {
                        if (!m[k * 4 + (su > 0 ? 2 : 0) + (sv > 0 ? 1 : 0)]) continue;
                        // lo and hi are the corner signs at the two ends of the edge along k. S
                        // pulls each end in separately, according to the easing of that end's
                        // neighbours.
                        int[] lo = new int[3], hi = new int[3];
                        lo[k] = -1; hi[k] = 1;
                        lo[u] = hi[u] = su; lo[v] = hi[v] = sv;
                        Vector3 tu = ax[u] * su, tv = ax[v] * sv;
                        // Ru is the box's full length along k in UV units, and Rv is one arc step.
                        // With c 0.01 and sc 1.2, Rv = 0.01 * 1.571 / 4 / 1.2, about 0.0033.
                        float Ru = 2f * hs[k] / sc, Rv = c * Mathf.PI * 0.5f / EaseSteps / sc;
                        for (int s = 0; s < EaseSteps; s++)
                        {
                            float phi = 0.5f * Mathf.PI * s / EaseSteps;
                            float phi1 = 0.5f * Mathf.PI * (s + 1) / EaseSteps;
                            // At phi 0 the normal is the u face's normal, and at 90 degrees it is
                            // the v face's normal. These match where S steps 0 and EaseSteps lie.
                            Vector3 n0 = tu * Mathf.Cos(phi) + tv * Mathf.Sin(phi);
                            Vector3 n1 = tu * Mathf.Cos(phi1) + tv * Mathf.Sin(phi1);
                            // a0 and b0 are arc step s at the edge's two ends, and a1 and b1 are
                            // step s + 1. The two triangles fill the quad between them.
                            Vector3 a0 = S(k, lo, s), b0 = S(k, hi, s), b1 = S(k, hi, s + 1),
                                a1 = S(k, lo, s + 1);
                            // UV x runs along the edge from 0 to Ru, and UV y runs round the arc
                            // in steps of Rv.
                            tri(a0, b0, b1, n0, n0, n1,
                                new Vector2(0, s * Rv), new Vector2(Ru, s * Rv), new Vector2(Ru, (s + 1) * Rv));
                            tri(a0, b1, a1, n0, n1, n1,
                                new Vector2(0, s * Rv), new Vector2(Ru, (s + 1) * Rv), new Vector2(0, (s + 1) * Rv));
                        }
                    }
            }
            // Corners: where all three edges are eased, an eighth of a sphere round the hub.
            foreach (int si in new[] { -1, 1 })
                foreach (int sj in new[] { -1, 1 })
                    foreach (int sl in new[] { -1, 1 })
                    {
                        int[] cs = { si, sj, sl };
                        // A corner patch is drawn only where the three edges meeting at the corner
                        // are all eased.
                        if (!E(0, cs) || !E(1, cs) || !E(2, cs)) continue;
                        // hub is the sphere's centre, c in from the corner on every axis, so the
                        // patch meets the three edge strips.
                        Vector3 hub = bx.c + ax[0] * (si * (hs[0] - c))
                            + ax[1] * (sj * (hs[1] - c)) + ax[2] * (sl * (hs[2] - c));
                        // N takes three grid indices that always sum to four. On a border one
                        // index is 0, and the other two give (sin θ, cos θ) with θ = q·π/8, the
                        // same 22.5 degree steps as the edge strips. Inside, (2, 1, 1) gives sin
                        // 45°, sin 22.5° and sin 22.5°, normalized.
                        Func<int, int, int, Vector3> N = (qi, qj, ql) => (ax[0]
                            * (si * Mathf.Sin(Mathf.PI * qi / 8f))
                            + ax[1] * (sj * Mathf.Sin(Mathf.PI * qj / 8f))
                            + ax[2] * (sl * Mathf.Sin(Mathf.PI * ql / 8f))).normalized;
                        // A triangular grid of four rows with 1, 3, 5 and 7 triangles, 16 in all.
                        for (int idx = 0; idx < 4; idx++)
                            for (int jdx = 0; jdx < 4 - idx; jdx++)
                            {
                                int rdx = 4 - idx - jdx;
                                Vector3 A = N(idx, jdx, rdx);
                                Vector3 Bv = N(idx + 1, jdx, rdx - 1);
                                Vector3 Cv = N(idx, jdx + 1, rdx - 1);
                                tri(hub + A * c, hub + Bv * c, hub + Cv * c, A, Bv, Cv,
                                    uvC(idx, jdx), uvC(idx + 1, jdx), uvC(idx, jdx + 1));
                                // The second, downward triangle needs rdx of at least 2, which
                                // holds only while idx + jdx is below 3.
                                if (idx + jdx < 3)
                                {
                                    Vector3 D = N(idx + 1, jdx + 1, rdx - 2);
                                    tri(hub + Bv * c, hub + D * c, hub + Cv * c, Bv, D, Cv,
                                        uvC(idx + 1, jdx), uvC(idx + 1, jdx + 1), uvC(idx, jdx + 1));
                                }
                            }
                    }
        }

        /// <summary>A strap holding a bar: a flat plate under it, a round foot with a boss at
        ///          each end, two cheeks up to the bar and six plates bent over it. Built with
        ///          easing off.</summary>
        internal static void AddBarStrap(Parts p, Vector3 onBar, Vector3 barDir, Vector3 outN,
            float stand, float rodR, float L)
        {
            // Easing is switched off for the strap's own boxes. The caller's lines and radius are
            // restored in finally, even if a build step throws.
            List<EaseLine> savedLines = EaseLines;
            float savedBevel = Bevel;
            EaseLines = null;
            Bevel = 0f;
            try
            {
                // along follows the bar, outward points away from the mounting face, and across is
                // perpendicular to both.
                Vector3 along = barDir.normalized;
                Vector3 outward = outN.normalized;
                Vector3 across = Vector3.Cross(outward, along).normalized;
                // foot lies stand back from onBar, against the outward normal.
                Vector3 foot = onBar - outward * stand;
                // Base plate 3 mm thick, lying from foot to 3 mm out. It is 18 mm along the bar
                // and 2L across it.
                AddBox(p, MakeBox(foot + outward * 0.0015f, along, across, outward,
                    new Vector3(0.009f, L, 0.0015f)));
                // Inner radius of the wrap, 1.5 mm clear of the rod.
                float wrap = rodR + 0.0015f;
                // Cheek height is stand less the 3 mm plate, at least 1 mm. With stand 0.02 it is
                // 0.017, so the cheek's top reaches foot + 0.02, level with onBar.
                float cheek = Mathf.Max(0.001f, stand - 0.003f);
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 end = foot + across * (side * L);
                    // Each end gets a 12-sided round foot, 9 mm in radius and 3 mm tall, with an
                    // 8-sided boss, 4.2 mm in radius and 2 mm tall, on top of it.
                    AddTube(p, end, end + outward * 0.003f, 0.009f, 12);
                    AddTube(p, end + outward * 0.003f, end + outward * 0.005f, 0.0042f, 8);
                    // Cheeks stand on the plate on either side of the bar. They are 3 mm thick,
                    // with their inner faces at the wrap radius.
                    AddBox(p, MakeBox(foot + across * (side * (wrap + 0.0015f))
                        + outward * (0.003f + cheek * 0.5f), along, across, outward,
                        new Vector3(0.009f, 0.0015f, cheek * 0.5f)));
                }
                // The six bent plates split a half circle into 30 degree pieces. Each piece's half
                // width at the wrap's outer radius is (wrap + 3 mm) times tan 15°. With rodR 0.01
                // that is 0.0145 * 0.268, about 0.0039.
                float halfArc = (wrap + 0.003f) * Mathf.Tan(Mathf.PI / 12f);
                for (int k = 0; k < 6; k++)
                {
                    // Plate centres lie at 15, 45 and on up to 165 degrees, sweeping from +across
                    // over the outward side to -across.
                    float th = Mathf.PI * (k + 0.5f) / 6f;
                    Vector3 radial = across * Mathf.Cos(th) + outward * Mathf.Sin(th);
                    Vector3 tangent = outward * Mathf.Cos(th) - across * Mathf.Sin(th);
                    // Each plate is centred 1.5 mm beyond the wrap radius, so its inner face lies
                    // on that radius.
                    AddBox(p, MakeBox(onBar + radial * (wrap + 0.0015f), along, tangent, radial,
                        new Vector3(0.009f, halfArc, 0.0015f)));
                }
            }
            finally
            {
                EaseLines = savedLines;
                Bevel = savedBevel;
            }
        }

        internal static void AddBox(Parts p, Box bx)
        {
            bool[] m = EasedEdges(bx);
            if (m != null)
            {
                ++EasedBoards;
                foreach (bool e in m)
                    if (e) ++EasedEdgeCount;
                AddEasedBox(p, bx, Bevel, m);
                return;
            }
            // Flat path: each of the six faces is a double-sided quad made by AddQuad, centred
            // half the extent out along its axis.
            Vector3[] axis = { bx.a, bx.b, bx.d };
            float[] half = { bx.h.x, bx.h.y, bx.h.z };
            for (int i = 0; i < 3; i++)
                foreach (int sign in new[] { -1, 1 })
                {
                    Vector3 n = axis[i] * sign;
                    Vector3 u = axis[(i + 1) % 3], v = axis[(i + 2) % 3];
                    float hu = half[(i + 1) % 3], hv = half[(i + 2) % 3];
                    Vector3 fc = bx.c + n * half[i];
                    // UVs run from 0 to the face's size over uvScale. Unlike the eased path, this
                    // path does not floor uvScale.
                    AddQuad(p, fc - u * hu - v * hv, fc + u * hu - v * hv, fc + u * hu + v * hv,
                        fc - u * hu + v * hv, new Vector2(0, 0), new Vector2(hu * 2f / p.uvScale, hv * 2f / p.uvScale));
                }
        }

        /// <summary>A mesh being built: vertices, normals, UVs and triangles.</summary>
        internal class Parts
        {
            /// <summary>
            /// P, N and U are parallel lists: every Add writes a position, a normal and a UV
            /// together. T holds indices into them, three per triangle.
            /// </summary>
            public readonly List<Vector3> P = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> U = new List<Vector2>();
            public readonly List<int> T = new List<int>();
            /// <summary>
            /// World metres per UV unit. With 1.2, a face 2.4 m wide spans UV 0 to 2.
            /// </summary>
            public float uvScale = 1.2f;
        }

        internal static void AddQuad(Parts p, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 uv0, Vector2 uv1)
        {
            // One normal for the whole quad, taken from its first three corners, so the quad
            // should be flat.
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            // Two vertices per corner, one normal each way: the planks read from both sides.
            foreach (int s in new[] { 1, -1 })
            {
                // Each side gets its own four vertices, because a vertex carries only one normal.
                int vi = p.P.Count;
                p.P.Add(a); p.P.Add(b); p.P.Add(c); p.P.Add(d);
                for (int k = 0; k < 4; k++)
                    p.N.Add(n * s);
                // uv0 goes to corner a and uv1 to corner c, and corners b and d each take one
                // component from each.
                p.U.Add(uv0);
                p.U.Add(new Vector2(uv1.x, uv0.y));
                p.U.Add(new Vector2(uv1.x, uv1.y));
                p.U.Add(new Vector2(uv0.x, uv1.y));
                // The front uses triangles (a, b, c) and (a, c, d). The back reverses both and
                // pairs them with the negated normal.
                if (s > 0) { p.T.Add(vi); p.T.Add(vi + 1); p.T.Add(vi + 2); p.T.Add(vi); p.T.Add(vi + 2); p.T.Add(vi + 3); }
                else { p.T.Add(vi); p.T.Add(vi + 2); p.T.Add(vi + 1); p.T.Add(vi); p.T.Add(vi + 3); p.T.Add(vi + 2); }
            }
        }

        /// <summary>One single-sided quad with its own flat normal.</summary>
        internal static void AddFace(Parts p, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            // The normal comes from the first three corners, and the quad is seen only from the
            // side its winding faces.
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            int vi = p.P.Count;
            p.P.Add(a); p.P.Add(b); p.P.Add(c); p.P.Add(d);
            for (int k = 0; k < 4; k++)
                p.N.Add(n);
            p.U.Add(ua); p.U.Add(ub); p.U.Add(uc); p.U.Add(ud);
            p.T.Add(vi); p.T.Add(vi + 1); p.T.Add(vi + 2);
            p.T.Add(vi); p.T.Add(vi + 2); p.T.Add(vi + 3);
        }
        /// <summary>A rope: an eight-sided tube between two points, run a little past each end,
        ///          read from both sides.</summary>
        internal static void AddRope(Parts p, Vector3 a, Vector3 b, float r)
        {
            Vector3 v = b - a;
            // Ropes shorter than 1 mm are skipped.
            if (v.sqrMagnitude < 1e-6f) return;
            Vector3 n = v.normalized;
            // The reference vector is kept away from the rope's direction so the cross products
            // below are not near zero. bin and nrm then span the plane across the rope.
            Vector3 r0 = Mathf.Abs(n.z) < 0.9f ? Vector3.forward : Vector3.right;
            Vector3 bin = Vector3.Cross(n, r0).normalized;
            Vector3 nrm = Vector3.Cross(n, bin).normalized;
            // Each end is extended by 0.6 r, for example 6 mm for a 1 cm radius.
            a -= n * (r * 0.6f);
            b += n * (r * 0.6f);
            // V is the rope's length in UV units.
            float V = (b - a).magnitude / Mathf.Max(0.01f, p.uvScale);
            foreach (int s in new[] { 1, -1 })
            {
                int vi = p.P.Count;
                // Nine ring positions for eight sides: the last repeats the first with U 1, so the
                // seam has its own vertices at U 0 and U 1.
                for (int k = 0; k <= 8; k++)
                {
                    float t = k * Mathf.PI * 2f / 8f;
                    Vector3 q = bin * Mathf.Cos(t) + nrm * Mathf.Sin(t);
                    p.P.Add(a + q * r); p.N.Add(q * s); p.U.Add(new Vector2(k / 8f, 0f));
                    p.P.Add(b + q * r); p.N.Add(q * s); p.U.Add(new Vector2(k / 8f, V));
                }
                for (int k = 0; k < 8; k++)
                {
                    // x and y are one ring position at ends a and b, and x2 and y2 are the next
                    // position. Their two triangles form that side's quad. The rope gets no end
                    // caps.
                    int x = vi + k * 2, y = x + 1, x2 = x + 2, y2 = x + 3;
                    if (s > 0) { p.T.Add(x); p.T.Add(x2); p.T.Add(y); p.T.Add(y); p.T.Add(x2); p.T.Add(y2); }
                    else { p.T.Add(x); p.T.Add(y); p.T.Add(x2); p.T.Add(y); p.T.Add(y2); p.T.Add(x2); }
                }
            }
        }

        /// <summary>An n-sided tube between two points, with flat faces and capped ends.</summary>
        internal static void AddTube(Parts p, Vector3 a, Vector3 b, float r, int n)
        {
            Vector3 v = b - a;
            // Tubes shorter than 1 mm, or with fewer than three sides, are skipped.
            if (v.sqrMagnitude < 1e-6f || n < 3) return;
            Vector3 axis = v.normalized;
            Vector3 r0 = Mathf.Abs(axis.z) < 0.9f ? Vector3.forward : Vector3.right;
            Vector3 bin = Vector3.Cross(axis, r0).normalized;
            Vector3 nrm = Vector3.Cross(axis, bin).normalized;
            // ring holds n + 1 offsets, the last equal to the first, so side k can use ring[k + 1]
            // without wrapping.
            Vector3[] ring = new Vector3[n + 1];
            for (int k = 0; k <= n; k++)
            {
                float t = k * Mathf.PI * 2f / n;
                ring[k] = bin * (Mathf.Cos(t) * r) + nrm * (Mathf.Sin(t) * r);
            }
            // V is the tube's length and U the width of one side, both over uvScale. A 12-sided
            // tube of radius 0.009 with uvScale 1.2 has U of about 0.0039.
            float V = v.magnitude / p.uvScale;
            float U = 2f * Mathf.PI * r / p.uvScale / n;
            // Each side is one single-sided flat face, running from ring[k] to ring[k + 1] at end
            // a and back at end b.
            for (int k = 0; k < n; k++)
                AddFace(p, a + ring[k], a + ring[k + 1], b + ring[k + 1], b + ring[k],
                    new Vector2(k * U, 0), new Vector2((k + 1) * U, 0),
                    new Vector2((k + 1) * U, V), new Vector2(k * U, V));
            // The ends.
            for (int k = 0; k + 1 < n; k += 2)
            {
                // Each end quad runs from the centre over two ring segments, which is why k steps
                // by two. The a and b ends list their corners in opposite orders, so they face
                // opposite ways.
                AddFace(p, a, a + ring[(k + 2) % n], a + ring[k + 1], a + ring[k],
                    Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
                AddFace(p, b, b + ring[k], b + ring[k + 1], b + ring[(k + 2) % n],
                    Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            }
        }

        /// <summary>A board panel with round ports through it: slabs round each port, a belt
        ///          from the port's circle out to its square on both faces, a glass disc and a
        ///          brass rim.</summary>
        internal static void AddPortPanel(Parts wood, Parts glass, Parts brass, Vector3 c,
            Vector3 U, Vector3 V, Vector3 N, float hu, float hv, float ht,
            IList<Vector2> ports, float rGlass, float rimW, float rimProud)
        {
            U = U.normalized;
            V = V.normalized;
            N = N.normalized;
            // h is half the side of the square kept round each port: the glass radius plus the rim
            // width plus 12 mm.
            float h = rGlass + rimW + 0.012f;
            // Only ports that fit inside the panel, in order along U, none overlapping the one
            // before.
            List<Vector2> pts = new List<Vector2>();
            // A port is kept only if its square lies inside the panel, with 0.1 mm of slack.
            if (ports != null)
                foreach (Vector2 pp in ports)
                    if (Mathf.Abs(pp.x) + h <= hu + 0.0001f
                        && Mathf.Abs(pp.y) + h <= hv + 0.0001f)
                        pts.Add(pp);
            pts.Sort((a, b) => a.x.CompareTo(b.x));
            // After sorting by U, a port closer than 2h in U to the last kept port is dropped,
            // even if it lies far off in V. RemoveAt(i--) keeps i on the next port, so that port
            // is tested against the same kept one. With h 0.06, ports at 0, 0.1 and 0.3 keep 0 and
            // 0.3.
            for (int i = 1; i < pts.Count; i++)
                if (pts[i].x - pts[i - 1].x < 2f * h)
                    pts.RemoveAt(i--);
            Action<float, float, float, float> slab = (u0, u1, v0, v1) =>
            {
                // Pieces under 2 mm wide or tall are skipped.
                if (u1 - u0 < 0.002f || v1 - v0 < 0.002f) return;
                // Slabs are built through AddBox, so they are eased when ease lines are set. The
                // panel is 2 ht thick, since ht is passed as the half extent.
                AddBox(wood, MakeBox(c + U * ((u0 + u1) * 0.5f) + V * ((v0 + v1) * 0.5f), U, V, N,
                    new Vector3((u1 - u0) * 0.5f, (v1 - v0) * 0.5f, ht)));
            };
            // A floored uvScale, shared by the belts and the hole walls.
            float uvScale = Mathf.Max(0.01f, wood.uvScale);
            Action<Parts, Vector3, Vector3, Vector3, Vector3, float> quadS =
                (p, q0, q1, q2, q3, s) =>
                {
                    // Both windings, UV per world metre across the panel.
                    Func<Vector3, Vector2> uv = pt => new Vector2(
                        (Vector3.Dot(pt - c, U) + hu) / s, (Vector3.Dot(pt - c, V) + hv) / s);
                    AddFace(p, q0, q1, q2, q3, uv(q0), uv(q1), uv(q2), uv(q3));
                    AddFace(p, q0, q3, q2, q1, uv(q0), uv(q3), uv(q2), uv(q1));
                };
            // u0 is the left edge of the next solid slab. It starts at the panel's edge and moves
            // past each port's square in turn.
            float u0 = -hu;
            foreach (Vector2 q in pts)
            {
                // Round each port there is a full-height slab from u0 to the square, then pieces
                // below and above the square. The belt fills the square itself.
                slab(u0, q.x - h, -hv, hv);
                slab(q.x - h, q.x + h, -hv, q.y - h);
                slab(q.x - h, q.x + h, q.y + h, hv);
                // The belt round the port: 24 steps from the circle out to the square.
                u0 = q.x + h;
                // o is the port's centre on the panel's mid-plane.
                Vector3 o = c + U * q.x + V * q.y;
                // rIn is the hole's radius, 4 mm beyond the glass.
                float rIn = rGlass + 0.004f;
                Vector3[] t = new Vector3[25];
                float[] el = new float[25];
                for (int k = 0; k <= 24; k++)
                {
                    float phi = k * Mathf.PI * 2f / 24f;
                    float cs = Mathf.Cos(phi), sn = Mathf.Sin(phi);
                    t[k] = U * cs + V * sn;
                    // el[k] is the distance from the centre to the square's edge in direction k.
                    // It is h at 0 degrees and h / cos 45°, about 1.41 h, at the corner.
                    el[k] = h / Mathf.Max(Mathf.Abs(cs), Mathf.Abs(sn));
                }
                for (int k = 0; k < 24; k++)
                {
                    foreach (float sg in new[] { 1f, -1f })
                    {
                        Vector3 ofN = N * (ht * sg);
                        quadS(wood, o + t[k] * rIn + ofN, o + t[k + 1] * rIn + ofN,
                            o + t[k + 1] * el[k + 1] + ofN, o + t[k] * el[k] + ofN, uvScale);
                    }
                    // The hole's wall through the panel's thickness.
                    AddQuad(wood, o + t[k] * rIn - N * ht, o + t[k + 1] * rIn - N * ht,
                        o + t[k + 1] * rIn + N * ht, o + t[k] * rIn + N * ht,
                        Vector2.zero, new Vector2(BilgeSkin, 2f * ht / uvScale));
                    // The glass is a quad whose last two corners coincide, making it one wedge of
                    // a disc of radius rIn. The wedge lies in the mid-plane and is drawn from both
                    // sides by AddQuad.
                    if (glass != null)
                        AddQuad(glass, o, o + t[k] * rIn, o + t[k + 1] * rIn,
                            o + t[k + 1] * rIn, Vector2.zero, Vector2.one);
                    // Brass rim on both faces, standing proud of the wood.
                    if (brass != null)
                        foreach (float sg in new[] { 1f, -1f })
                        {
                            Vector3 ofN = N * (ht * sg), onF = N * ((ht + rimProud) * sg);
                            // ofN lies on the wood's face and onF lies rimProud beyond it. The rim
                            // runs from 4 mm inside the glass radius out to rimW beyond it.
                            float a = rGlass - 0.004f, e = rGlass + rimW;
                            // The flat top ring of the rim, at onF.
                            AddQuad(brass, o + t[k] * a + onF, o + t[k + 1] * a + onF,
                                o + t[k + 1] * e + onF, o + t[k] * e + onF,
                                Vector2.zero, Vector2.one);
                            // The outer wall, from the wood's face up to the top ring.
                            AddQuad(brass, o + t[k] * e + ofN, o + t[k + 1] * e + ofN,
                                o + t[k + 1] * e + onF, o + t[k] * e + onF,
                                Vector2.zero, Vector2.one);
                            // The inner wall, from the mid-plane where the glass lies up to the
                            // top ring.
                            AddQuad(brass, o + t[k] * a, o + t[k + 1] * a,
                                o + t[k + 1] * a + onF, o + t[k] * a + onF,
                                Vector2.zero, Vector2.one);
                        }
                }
            }
            // The last slab closes the run from the last port to the far edge. With no ports, it
            // covers the whole panel.
            slab(u0, hu, -hv, hv);
        }

        /// <summary>A Parts buffer as a mesh.</summary>
        internal static Mesh ToMesh(string name, Parts p)
        {
            Mesh m = new Mesh { name = name };
            // Above 65000 vertices the index buffer switches to 32 bits, because 16-bit indices
            // stop at 65535.
            if (p.P.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(p.P);
            m.SetNormals(p.N);
            m.SetUVs(0, p.U);
            // Normals and UVs are used as built, and only the bounds are recalculated.
            m.SetTriangles(p.T, 0);
            m.RecalculateBounds();
            return m;
        }

        internal static GameObject MeshObject(Transform parent, string name, Parts p, Material mat)
        {
            // The new object takes the parent's layer. Because it is parented without keeping its
            // world position, it sits at the parent's origin.
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = ToMesh(name, p);
            var mr = go.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            return go;
        }

        /// <summary>A trigger over a fitting's mesh bounds, grown by pad.</summary>
        internal static BoxCollider ClickBox(GameObject go, float pad)
        {
            var mf = go.GetComponent<MeshFilter>();
            var bc = go.AddComponent<BoxCollider>();
            // The collider sits on the same object as the mesh, so the mesh's local bounds give
            // its centre and size directly. pad adds to the full size, half on each side.
            if (mf != null && mf.sharedMesh != null)
            {
                bc.center = mf.sharedMesh.bounds.center;
                bc.size = mf.sharedMesh.bounds.size + Vector3.one * pad;
            }
            bc.isTrigger = true;
            return bc;
        }

        /// <summary>On enable, each solid collider below ignores the colliders of other bodies
        ///          overlapping its bounds, grown a little and more upward.</summary>
        internal class OverlapGuard : MonoBehaviour
        {
            private void OnEnable()
            {
                try
                {
                    // Pushes pending transform changes to physics, so the bounds and the overlap
                    // query use current poses.
                    Physics.SyncTransforms();
                    foreach (Collider c in GetComponentsInChildren<Collider>(true))
                    {
                        // Triggers are skipped. Inactive children are included by
                        // GetComponentsInChildren(true).
                        if (c == null || c.isTrigger) continue;
                        Bounds b = c.bounds;
                        // The world bounds are grown by 5 cm on x and z and by 25 cm on y, in each
                        // direction, since OverlapBox takes half extents. The box stays unrotated.
                        foreach (Collider o in Physics.OverlapBox(b.center,
                                     b.extents + new Vector3(0.05f, 0.25f, 0.05f), Quaternion.identity))
                        {
                            // Only colliders on another rigidbody are ignored. Static colliders,
                            // and colliders on this collider's own body, still collide with it.
                            if (o == c || o.attachedRigidbody == null
                                || o.attachedRigidbody == c.attachedRigidbody)
                                continue;
                            Physics.IgnoreCollision(c, o, true);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure ends the pass with a warning, and colliders already handled keep
                    // their ignores.
                    Debug.LogWarning("Gallus fittings guard: " + e.Message);
                }
            }
        }

        /// <summary>On enable, each solid collider below ignores the solid colliders of other
        ///          bodies inside its own box, shrunk a little on every axis so that touching
        ///          neighbours do not count.</summary>
        internal class InsideGuard : MonoBehaviour
        {
            private void OnEnable()
            {
                try
                {
                    Physics.SyncTransforms();
                    foreach (Collider c in GetComponentsInChildren<Collider>(true))
                    {
                        if (c == null || c.isTrigger) continue;
                        Vector3 centre; Vector3 half; Quaternion rot;
                        BoxCollider bc = c as BoxCollider;
                        if (bc != null)
                        {
                            // A box collider is tested as its own oriented box in world space,
                            // with its scale taken from lossyScale.
                            centre = bc.transform.TransformPoint(bc.center);
                            Vector3 s = Vector3.Scale(bc.size, bc.transform.lossyScale);
                            half = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.5f;
                            rot = bc.transform.rotation;
                        }
                        else
                        {
                            // Other shapes fall back to their world-aligned bounds.
                            Bounds b = c.bounds;
                            centre = b.center;
                            half = b.extents;
                            rot = Quaternion.identity;
                        }

                        float sx = Mathf.Abs(half.x), sy = Mathf.Abs(half.y), sz = Mathf.Abs(half.z);
                        // The box is shrunk by 15 mm on its smallest half extent and 20 mm on the
                        // others, never below 4 mm. Half extents (0.5, 0.01, 0.3) become (0.48,
                        // 0.004, 0.28). When axes tie for smallest, each of them loses only 15 mm.
                        float m = Mathf.Min(sx, Mathf.Min(sy, sz));
                        half = new Vector3(
                            Mathf.Max(0.004f, sx - (sx == m ? 0.015f : 0.02f)),
                            Mathf.Max(0.004f, sy - (sy == m ? 0.015f : 0.02f)),
                            Mathf.Max(0.004f, sz - (sz == m ? 0.015f : 0.02f)));
                        // All layers are searched and triggers are left out of the query.
                        foreach (Collider o in Physics.OverlapBox(centre, half, rot, ~0,
                                     QueryTriggerInteraction.Ignore))
                        {
                            if (o == c || o.attachedRigidbody == null
                                || o.attachedRigidbody == c.attachedRigidbody)
                                continue;
                            Physics.IgnoreCollision(c, o, true);
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("Gallus fittings guard: " + e.Message);
                }
            }
        }

        internal static GameObject WalkBoxes(Transform parent, string name,
            IList<Box> boxes)
        {
            var holder = new GameObject(name);
            holder.layer = parent.gameObject.layer;
            holder.transform.SetParent(parent, false);
            int wi = 0;
            foreach (Box bx in boxes)
            {
                var go = new GameObject(name + "_" + wi++) { layer = parent.gameObject.layer };
                go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = bx.c;
                // LookRotation puts the child's z on d and its y on Cross(d, a). When d is
                // Cross(a, b), as Along and Aligned make it, y comes out as b and x as a, so a
                // size of h * 2 sets h.x along a.
                go.transform.localRotation = Quaternion.LookRotation(bx.d,
                    Vector3.Cross(bx.d, bx.a));
                go.AddComponent<BoxCollider>().size = bx.h * 2f;
            }
            // The guard is added last because Unity calls OnEnable inside AddComponent on an
            // active object, so the boxes must already exist.
            holder.AddComponent<OverlapGuard>();
            return holder;
        }

        /// <summary>A non-convex MeshCollider on its own object, on the parent's layer, with the
        ///          given tag where that tag exists.</summary>
        internal static GameObject WalkMesh(Transform parent, string name, Mesh m, string tag)
        {
            var holder = new GameObject(name);
            holder.layer = parent.gameObject.layer;
            holder.transform.SetParent(parent, false);
            var mc = holder.AddComponent<MeshCollider>();
            mc.sharedMesh = m;
            mc.convex = false;
            if (tag != null)
            {
                // Setting a tag the project does not define throws. The error is swallowed and the
                // object stays untagged.
                try { holder.tag = tag; } catch { }
            }
            return holder;
        }

        /// <summary>A transform placed where another sits, under that one's parent.</summary>
        internal static void Pose(Transform t, Transform like)
        {
            // Taking the same parent and copying local position, rotation and scale gives t the
            // same world pose as like.
            t.SetParent(like.parent, false);
            t.localPosition = like.localPosition;
            t.localRotation = like.localRotation;
            t.localScale = like.localScale;
        }

        /// <summary>Under a walk-collider object.</summary>
        internal static bool UnderWalk(Transform t)
        {
            // Checks t itself and every ancestor. An object counts if its name has the WALK prefix
            // or is exactly walk cols.
            for (Transform p = t; p != null; p = p.parent)
                if (p.name.StartsWith("WALK ") || p.name == "walk cols") return true;
            return false;
        }

        internal static Transform FindDeep(Transform t, string name)
        {
            // Searches depth first from t itself, taking children in order, and returns the first
            // match.
            if (t == null) return null;
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                Transform r = FindDeep(c, name);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>The first renderer of that name that is not under a walk collider.</summary>
        internal static MeshRenderer SeenRenderer(Transform root, string name)
        {
            // Inactive renderers are included, and the first in hierarchy order wins.
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                if (r != null && r.gameObject.name == name && !UnderWalk(r.transform)) return r;
            return null;
        }

        /// <summary>Adds a boat part option to a fitting, with no requirements or children.</summary>
        internal static BoatPartOption InitOption(GameObject go, GameObject walkCol,
            string name, int price, int fit, int mass)
        {
            var o = go.AddComponent<BoatPartOption>();
            // The requirement lists and the child options start empty.
            o.requires = new List<BoatPartOption>();
            o.requiresDisabled = new List<BoatPartOption>();
            o.childOptions = new GameObject[0];
            o.optionName = name;
            o.basePrice = price;
            o.installCost = fit;
            o.mass = mass;
            // When no walk collider is given, walkColObject falls back to the fitting itself.
            o.walkColObject = walkCol != null ? walkCol : go;
            return o;
        }

        /// <summary>Fitting materials, one per name and boat, copied from the boat's trim.</summary>
        private static readonly Dictionary<string, Material> _mats
            = new Dictionary<string, Material>();

        internal static Material PlainWood(Transform root)
        {
            Material m;
            // Each key joins the name with the root's instance id, so each boat gets its own copy.
            string key = "wood" + root.GetInstanceID();
            // A cached material that has since been destroyed compares equal to null, so it is
            // built again.
            if (_mats.TryGetValue(key, out m) && m != null) return m;
            var mr = SeenRenderer(root, "GAL_trim");
            // Without a visible GAL_trim renderer carrying a material there is no basis, and every
            // builder that starts from PlainWood returns null.
            if (mr == null || mr.sharedMaterial == null) return null;
            // The material is a copy, so the boat's own trim is untouched. The copy's texture is
            // cleared and its colour set to a brown.
            m = new Material(mr.sharedMaterial);
            m.name = "GAL_fitting_wood";
            m.mainTexture = null;
            if (m.HasProperty("_Color")) m.color = new Color(0.45f, 0.32f, 0.22f);
            _mats[key] = m;
            return m;
        }

        internal static Material Colour(Transform root, string name, Color c,
            float gloss, float metal)
        {
            Material m;
            string key = name + root.GetInstanceID();
            if (_mats.TryGetValue(key, out m) && m != null) return m;
            // Built on the wood copy, so it inherits that copy's shader and settings.
            Material basis = PlainWood(root);
            if (basis == null) return null;
            m = new Material(basis);
            m.name = "GAL_fitting_" + name;
            m.mainTexture = null;
            if (m.HasProperty("_Color")) m.color = c;
            // Each property is set only if the shader has it.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            _mats[key] = m;
            return m;
        }

        /// <summary>Dressed with the given texture.</summary>
        internal static Material Textured(Transform root, string name,
            Texture2D tex, float gloss)
        {
            Material m;
            string key = name + root.GetInstanceID();
            if (_mats.TryGetValue(key, out m) && m != null) return m;
            Material basis = PlainWood(root);
            if (basis == null) return null;
            m = new Material(basis);
            m.name = "GAL_fitting_" + name;
            if (tex != null) GallusDress.Dress(m, tex, gloss);
            // The colour goes back to white from the brown inherited through PlainWood.
            if (m.HasProperty("_Color")) m.color = Color.white;
            _mats[key] = m;
            return m;
        }

        internal static Material Glass(Transform root)
        {
            // Returns the boat's own glass material, shared rather than copied, and not cached. It
            // is null when there is no visible GAL_glass renderer.
            var mr = SeenRenderer(root, "GAL_glass");
            return mr != null ? mr.sharedMaterial : null;
        }

        /// <summary>The boat's own deck material.</summary>
        internal static Material Deck(Transform root)
        {
            // Returns the first visible renderer's material whose name starts with GAL_deck,
            // shared rather than copied.
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
                if (mr != null && !UnderWalk(mr.transform) && mr.sharedMaterial != null
                    && mr.sharedMaterial.name.StartsWith("GAL_deck"))
                    return mr.sharedMaterial;
            return null;
        }

        /// <summary>The visible hull's mesh filter: a GAL_hull mesh that carries a GAL_hull or
        ///          GAL_livery material, the object named GAL_hull preferred.</summary>
        internal static MeshFilter HullFilter(Transform root)
        {
            MeshFilter best = null;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // A candidate needs a mesh named with the GAL_hull prefix and must not sit under a
                // walk collider.
                if (mf == null || mf.sharedMesh == null || UnderWalk(mf.transform)
                    || !mf.sharedMesh.name.StartsWith("GAL_hull"))
                    continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                bool ours = false;
                if (mr != null)
                    foreach (Material m in mr.sharedMaterials)
                        if (m != null && (m.name.StartsWith("GAL_hull")
                            || m.name.StartsWith("GAL_livery"))) ours = true;
                // An object named GAL_hull that has a renderer counts, whatever its materials.
                if (mr != null && mf.gameObject.name == "GAL_hull") ours = true;
                // The first accepted filter is kept unless a later accepted one is named GAL_hull.
                // So a filter named GAL_hull replaces any earlier pick, and the last such filter
                // wins.
                if (ours && (best == null || mf.gameObject.name == "GAL_hull")) best = mf;
            }
            return best;
        }

        /// <summary>The walk collider of the boat at or above root.</summary>
        internal static Transform WalkRoot(Transform root)
        {
            // Climbs from root, searching each level's whole subtree, including the level itself.
            for (Transform t = root; t != null; t = t.parent)
            {
                foreach (BoatEmbarkCollider be in t.GetComponentsInChildren<BoatEmbarkCollider>(true))
                    if (be != null && be.walkCollider != null) return be.walkCollider;
                // Stops at the top of the hierarchy, or just below an object named _shifting
                // world, so nothing above the boat is searched.
                if (t.parent == null || t.parent.name == "_shifting world") break;
            }
            return null;
        }

        internal static MeshFilter WalkHullFilter(Transform walk)
        {
            // A null walk gives null. Otherwise the result is the first filter below walk that is
            // named GAL_hull and has a mesh.
            if (walk == null) return null;
            foreach (MeshFilter w in walk.GetComponentsInChildren<MeshFilter>(true))
                if (w != null && w.sharedMesh != null && w.gameObject.name == "GAL_hull")
                    return w;
            return null;
        }

        /// <summary>The point of the hull's faces at (x0, z0) farthest out on one side:
        ///          `side' +1 for positive y, -1 for negative.</summary>
        internal static bool Surface(Hull h, float x0, float z0, float side, bool outerFaces,
            out Vector3 point, out Vector3 normal)
        {
            // Each triangle is projected onto the x-z plane. A triangle containing (x0, z0) gives
            // its y there through barycentric weights, and the largest |y| on the requested side
            // wins.
            point = Vector3.zero;
            normal = Vector3.zero;
            // Starting at -1 means the first hit is taken even at y 0.
            float best = -1f;
            Vector3[] v = h.v;
            int[] t = h.t;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                // Only faces of the requested kind, as sorted by Hull, are considered.
                if (h.outer[i / 3] != outerFaces) continue;
                Vector3 A = v[t[i]], B = v[t[i + 1]], C = v[t[i + 2]];
                // Quick reject: all three corners lie on one side of x0, or on one side of z0.
                if ((A.x < x0 && B.x < x0 && C.x < x0) || (A.x > x0 && B.x > x0 && C.x > x0)) continue;
                if ((A.z < z0 && B.z < z0 && C.z < z0) || (A.z > z0 && B.z > z0 && C.z > z0)) continue;
                // d is twice the projected signed area. A face seen edge-on along y has none and
                // is skipped.
                float d = (B.x - A.x) * (C.z - A.z) - (C.x - A.x) * (B.z - A.z);
                if (Mathf.Abs(d) < 1e-7f) continue;
                float w1 = ((x0 - A.x) * (C.z - A.z) - (C.x - A.x) * (z0 - A.z)) / d;
                float w2 = ((B.x - A.x) * (z0 - A.z) - (x0 - A.x) * (B.z - A.z)) / d;
                // w1 and w2 are the weights of B and C. The 1e-4 slack keeps points on shared
                // edges from falling between faces.
                if (w1 < -1e-4f || w2 < -1e-4f || w1 + w2 > 1.0001f) continue;
                float y = A.y + w1 * (B.y - A.y) + w2 * (C.y - A.y);
                // A y of 0 belongs to both sides.
                if (y * side < 0f) continue;
                if (Mathf.Abs(y) <= best) continue;
                best = Mathf.Abs(y);
                point = new Vector3(x0, y, z0);
                normal = Vector3.Cross(B - A, C - A).normalized;
                // The normal is turned to face away from a point on the centreline at deck height,
                // weighting x by a quarter as Hull does. For inner faces it is then reversed.
                Vector3 raw = (A + B + C) / 3f; Vector3 outward = new Vector3(raw.x * 0.25f, raw.y, raw.z - h.top);
                if (Vector3.Dot(normal, outward) < 0f) normal = -normal;
                if (!outerFaces) normal = -normal;
            }
            // False when no face of that kind covers (x0, z0) on that side.
            return best >= 0f;
        }

        /// <summary>The lowest point of the inner faces at (x0, y0).</summary>
        internal static bool Bottom(Hull h, float x0, float y0, out Vector3 point, out Vector3 normal)
        {
            // Uses the inner faces, the floor as seen from inside.
            return Bottom(h, x0, y0, false, out point, out normal);
        }

        /// <summary>Whether a point is above the outer bottom and, off the centreline, within
        ///          the outer topsides.</summary>
        internal static bool Inside(Hull h, Vector3 p)
        {
            Vector3 q, n;
            // The outer bottom is looked up at |p.y|, at least 0.08, so always on the positive y
            // side. With no outer bottom there, the point counts as outside.
            if (!Bottom(h, p.x, Mathf.Max(Mathf.Abs(p.y), 0.08f), true, out q, out n)) return false;
            // A point more than 2 cm below the outer bottom is outside.
            if (p.z < q.z - 0.02f) return false;
            float side = p.y < 0f ? -1f : 1f;
            // A point more than 2 cm off the centreline is outside if it lies farther out than the
            // outer topsides at its height plus 2 cm. Where no topsides face is found at that
            // height, this test lets the point through.
            if (Mathf.Abs(p.y) > 0.02f && Surface(h, p.x, p.z, side, true, out q, out n)
                && Mathf.Abs(p.y) > Mathf.Abs(q.y) + 0.02f) return false;
            return true;
        }

        /// <summary>The lowest point of the hull's faces at (x0, y0), its normal facing up.</summary>
        internal static bool Bottom(Hull h, float x0, float y0, bool outerFaces,
            out Vector3 point, out Vector3 normal)
        {
            // Same scheme as Surface, but projected onto the x-y plane: each face over (x0, y0)
            // gives a z, and the lowest is kept.
            point = Vector3.zero;
            normal = Vector3.zero;
            float best = float.MaxValue;
            Vector3[] v = h.v;
            int[] t = h.t;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                if (h.outer[i / 3] != outerFaces) continue;
                Vector3 A = v[t[i]], B = v[t[i + 1]], C = v[t[i + 2]];
                if ((A.x < x0 && B.x < x0 && C.x < x0) || (A.x > x0 && B.x > x0 && C.x > x0)) continue;
                if ((A.y < y0 && B.y < y0 && C.y < y0) || (A.y > y0 && B.y > y0 && C.y > y0)) continue;
                float d = (B.x - A.x) * (C.y - A.y) - (C.x - A.x) * (B.y - A.y);
                if (Mathf.Abs(d) < 1e-7f) continue;
                float w1 = ((x0 - A.x) * (C.y - A.y) - (C.x - A.x) * (y0 - A.y)) / d;
                float w2 = ((B.x - A.x) * (y0 - A.y) - (x0 - A.x) * (B.y - A.y)) / d;
                if (w1 < -1e-4f || w2 < -1e-4f || w1 + w2 > 1.0001f) continue;
                float z = A.z + w1 * (B.z - A.z) + w2 * (C.z - A.z);
                if (z >= best) continue;
                best = z;
                point = new Vector3(x0, y0, z);
                normal = Vector3.Cross(B - A, C - A).normalized;
                // The normal is turned to point up in z, whatever the face's winding.
                if (normal.z < 0f) normal = -normal;
            }
            return best < float.MaxValue;
        }

        /// <summary>Half the beam at a station: the wider side's inner topsides, at least 0.2.</summary>
        internal static float InsideHalfWidth(Hull h, float x0, float z0)
        {
            Vector3 q, n;
            // A side with no inner topsides at this height counts as 0.
            float near = Surface(h, x0, z0, 1f, false, out q, out n) ? Mathf.Abs(q.y) : 0f;
            float far = Surface(h, x0, z0, -1f, false, out q, out n) ? Mathf.Abs(q.y) : 0f;
            float top = Mathf.Max(near, far);
            // Example: sides at 0.45 and 0.47 give 0.47, and no hits on either side give the floor
            // of 0.2.
            return Mathf.Max(top, 0.2f);
        }

        /// <summary>The cut of the hull at station x0: every point where a face edge crosses
        ///          the plane, on one side only.</summary>
        internal static List<Vector3> Cut(Hull h, float x0, float side, bool outerFaces)
        {
            var pts = new List<Vector3>();
            Vector3[] v = h.v;
            int[] t = h.t;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                if (h.outer[i / 3] != outerFaces) continue;
                Vector3[] e = { v[t[i]], v[t[i + 1]], v[t[i + 2]] };
                for (int k = 0; k < 3; k++)
                {
                    Vector3 A = e[k], B = e[(k + 1) % 3];
                    // An edge counts if its ends straddle or touch x0. Edges with near-equal x at
                    // both ends are skipped, which also keeps the division below off zero.
                    if ((A.x - x0) * (B.x - x0) > 0f || Mathf.Approximately(A.x, B.x)) continue;
                    // w is how far along A to B the plane lies. With A.x 1, B.x 3 and x0 1.5, it
                    // is 0.25.
                    float w = (x0 - A.x) / (B.x - A.x);
                    Vector3 p = A + (B - A) * w;
                    // Points at y 0 go to both sides. An edge shared by two faces adds its
                    // crossing twice, because the list is not deduplicated.
                    if (p.y * side >= 0f) pts.Add(p);
                }
            }
            return pts;
        }

        internal static bool Sheer(Hull h, float x0, float side, out Vector3 top)
        {
            top = Vector3.zero;
            // Finds the highest crossing of the inner faces at this station on the given side.
            float best = float.MinValue;
            foreach (Vector3 p in Cut(h, x0, side, false))
                if (p.z > best) { best = p.z; top = p; }
            // False when no inner face crosses the station on that side.
            return best > float.MinValue;
        }

        /// <summary>The faces that span station x0.</summary>
        internal static List<int> TrisAt(Hull h, float x0, bool outerFaces)
        {
            // Returns the start index of each face's triple in h.t, the form Ray expects.
            var tris = new List<int>();
            Vector3[] v = h.v;
            int[] t = h.t;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                if (h.outer[i / 3] != outerFaces) continue;
                Vector3 A = v[t[i]], B = v[t[i + 1]], C = v[t[i + 2]];
                if ((A.x < x0 && B.x < x0 && C.x < x0) || (A.x > x0 && B.x > x0 && C.x > x0)) continue;
                tris.Add(i);
            }
            return tris;
        }

        /// <summary>A ray against the given faces: the nearest hit, its normal facing the ray.</summary>
        internal static bool Ray(Hull h, List<int> tris, Vector3 o, Vector3 d,
            out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.zero;
            float best = float.MaxValue;
            Vector3[] v = h.v;
            int[] t = h.t;
            // Each face gets the barycentric ray test. u and dd are the weights of B and C, and tt
            // is the distance along d in units of d's length.
            foreach (int i in tris)
            {
                Vector3 A = v[t[i]], B = v[t[i + 1]], C = v[t[i + 2]];
                Vector3 e1 = B - A, e2 = C - A;
                Vector3 pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                // A ray parallel to the face's plane is skipped.
                if (Mathf.Abs(det) < 1e-8f) continue;
                float inv = 1f / det;
                Vector3 tv = o - A;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < -1e-4f || u > 1f + 1e-4f) continue;
                Vector3 q = Vector3.Cross(tv, e1);
                float dd = Vector3.Dot(d, q) * inv;
                if (dd < -1e-4f || u + dd > 1f + 1e-4f) continue;
                float tt = Vector3.Dot(e2, q) * inv;
                // Hits within 1e-4 of the origin are ignored, so a ray starting on a face does not
                // hit that face. A nearer hit replaces a farther one.
                if (tt <= 1e-4f || tt >= best) continue;
                best = tt;
                point = o + d * tt;
                normal = Vector3.Cross(e1, e2).normalized;
                // The normal is turned to face back against the ray.
                if (Vector3.Dot(normal, d) > 0f) normal = -normal;
            }
            return best < float.MaxValue;
        }

        /// <summary>The ease radius for box edges on an ease line; 0 turns easing off.</summary>
        internal static float Bevel = 0f;

        /// <summary>Half the width of the level bottom; the bilge dip fades out at its edge.</summary>
        internal static float BilgeHalf = 0.31f;

        /// <summary>
        /// The thickness kept between the lowered inner bottom and the outer skin. The same value
        /// is the step and tolerance in MeasureFlat and the UV width of the port-hole walls.
        /// </summary>
        internal const float BilgeSkin = 0.03f;

        /// <summary>
        /// BilgeDip treats 0 as no dip at all. Both BilgeDip and DeepenFlat cap the depth only when
        /// this is positive, so the default -1 means no cap.
        /// </summary>
        internal static float BilgeMaxDepth = -1f;
        /// <summary>
        /// Keyed by station in 5 cm steps, x * 20 rounded.
        /// </summary>
        private static readonly Dictionary<int, float> _flatCache
            = new Dictionary<int, float>();
        private static readonly Dictionary<long, float> _dipCache
            = new Dictionary<long, float>();
        /// <summary>
        /// The Hull whose results the caches hold. Values stay as they were computed under the
        /// BilgeHalf and BilgeMaxDepth in force at the time, until another Hull reaches FlatLevel.
        /// </summary>
        private static Hull _cacheFor;

        /// <summary>The inner bottom's height at station x, taken just inside the level
        ///          bottom's edge; NaN where there is none.</summary>
        internal static float FlatLevel(Hull h, float x)
        {
            // The comparison is by reference, so a new Hull over the same mesh also clears the
            // caches.
            if (_cacheFor != h)
            {
                _cacheFor = h;
                _flatCache.Clear();
                _dipCache.Clear();
            }
            // Example: x 1.234 rounds to key 25, so the bottom is read at station 1.25.
            int key = Mathf.RoundToInt(x * 20f);
            float level;
            if (_flatCache.TryGetValue(key, out level)) return level;
            Vector3 q, n;
            // The bottom is read BilgeSkin inside BilgeHalf, but not below 0.05, which gives 0.28
            // with the defaults. NaN is cached too, so a station without a bottom is not searched
            // again.
            level = Bottom(h, key / 20f, Mathf.Max(0.05f, BilgeHalf - BilgeSkin), out q, out n)
                ? q.z : float.NaN;
            _flatCache[key] = level;
            return level;
        }

        /// <summary>How far the bottom at (x, y) may sit below the level bottom: down to the
        ///          outer skin less BilgeSkin, at most BilgeMaxDepth when that is set, fading out
        ///          toward BilgeHalf.</summary>
        internal static float BilgeDip(Hull h, float x, float y)
        {
            // Zero switches the dip off.
            if (BilgeMaxDepth == 0f) return 0f;
            float level = FlatLevel(h, x);
            if (float.IsNaN(level)) return 0f;
            int qi = Mathf.RoundToInt(x * 20f);
            int qj = Mathf.RoundToInt(Mathf.Abs(y) * 50f);
            // The key packs the station, x * 20 offset by 100000 to keep it positive, above 20
            // bits that hold |y| in 2 cm steps (|y| * 50).
            long key = ((long)(qi + 100000) << 20) | (uint)qj;
            float dip;
            if (!_dipCache.TryGetValue(key, out dip))
            {
                Vector3 q, n;
                // The outer bottom is read at the rounded station and |y|, at least 0.08. The dip
                // is the level less that bottom plus BilgeSkin, and 0 where there is no outer
                // bottom.
                dip = Bottom(h, qi / 20f, Mathf.Max(qj / 50f, 0.08f), true, out q, out n)
                    ? level - (q.z + BilgeSkin) : 0f;
                // Capped by BilgeMaxDepth when that is positive, and never negative.
                if (BilgeMaxDepth > 0f) dip = Mathf.Min(dip, BilgeMaxDepth);
                dip = Mathf.Max(0f, dip);
                _dipCache[key] = dip;
            }
            // The full dip applies up to 5 cm inside BilgeHalf and fades to nothing at BilgeHalf.
            // With BilgeHalf 0.31, y 0.285 takes half the dip, and y 0.31 or more takes none.
            return dip * Mathf.Clamp01((BilgeHalf - Mathf.Abs(y)) / 0.05f);
        }

        /// <summary>The hull's original mesh.</summary>
        internal static Mesh OriginalHull;

        /// <summary>Write a mesh as OBJ text, in the hull's own frame.</summary>
        internal static void DumpObj(string path, Mesh m, Transform t, Transform hullT)
        {
            // Writes positions and faces only, without normals or UVs.
            System.Text.StringBuilder w = new System.Text.StringBuilder();
            w.Append("# ").Append(m.name).Append(" from the Gallus, in her hull's frame ")
                .Append("(x bow, y across, z up)\n");
            foreach (Vector3 p in m.vertices)
            {
                // Each vertex goes from t's local space to world space and then into hullT's local
                // space.
                Vector3 q = hullT.InverseTransformPoint(t.TransformPoint(p));
                // Four decimals in the invariant culture, so the decimal point is always a dot.
                w.Append("v ").Append(q.x.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                    .Append(q.y.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                    .Append(q.z.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            }
            // One group per submesh, named sub0, sub1 and so on.
            for (int s = 0; s < m.subMeshCount; s++)
            {
                w.Append("g sub").Append(s).Append('\n');
                int[] tr = m.GetTriangles(s);
                // OBJ indices count from 1, hence the + 1.
                for (int i = 0; i + 2 < tr.Length; i += 3)
                    w.Append("f ").Append(tr[i] + 1).Append(' ').Append(tr[i + 1] + 1)
                        .Append(' ').Append(tr[i + 2] + 1).Append('\n');
            }
            // The file is written whole, replacing any file already at path.
            File.WriteAllText(path, w.ToString());
        }

        internal static float MeasureFlat(Hull h)
        {
            // Estimates the half width of the level bottom from five stations 1 m apart, from -2
            // to 2.
            var tops = new List<float>();
            foreach (float x in new[] { -2f, -1f, 0f, 1f, 2f })
            {
                Vector3 q, n;
                if (!Bottom(h, x, 0f, out q, out n)) continue;
                float top = 0f;
                // Starting 5 cm out and moving in BilgeSkin steps, the inner bottom must stay
                // within BilgeSkin above its centreline height. top is the last y that passes, or
                // 0 if the first step fails.
                for (float yPos = 0.05f; yPos <= 1f; yPos += BilgeSkin)
                {
                    Vector3 r, rn;
                    if (!Bottom(h, x, yPos, out r, out rn) || r.z > q.z + BilgeSkin) break;
                    top = yPos;
                }
                tops.Add(top);
            }
            // With no station that has a bottom, the result is the default 0.31.
            if (tops.Count == 0) return 0.31f;
            tops.Sort();
            // The median, taking the upper middle for an even count. Widths 0.26, 0.29, 0.29, 0.32
            // and 0.35 give 0.29.
            return tops[tops.Count / 2];
        }

        /// <summary>A vertex of a polygon being clipped.</summary>
        private struct FV
        {
            /// <summary>
            /// Position, normal and UV travel together so a clip can interpolate all three.
            /// </summary>
            public Vector3 p, n;
            public Vector2 uv;
        }

        /// <summary>Clip a polygon to where `keep' is not negative.</summary>
        private static List<FV> ClipPoly(
            List<FV> poly,
            Func<FV, float> keep)
        {
            // One pass of polygon clipping against a single boundary. keep gives a signed
            // distance, and a vertex is kept when that distance is 0 or more.
            var outp = new List<FV>();
            for (int i = 0; i < poly.Count; i++)
            {
                FV A = poly[i], B = poly[(i + 1) % poly.Count];
                float da = keep(A), db = keep(B);
                if (da >= 0f) outp.Add(A);
                // An edge crossing the boundary adds the crossing point, interpolating position,
                // normal and UV. With da 0.2 and db -0.6, the point lies a quarter of the way from
                // A to B.
                if (da >= 0f != db >= 0f)
                {
                    float w = da / (da - db);
                    outp.Add(new FV { p = Vector3.Lerp(A.p, B.p, w),
                        n = Vector3.Lerp(A.n, B.n, w), uv = Vector2.Lerp(A.uv, B.uv, w) });
                }
            }
            // The result can have fewer than three points when the polygon lies on the dropped
            // side, and callers discard such results.
            return outp;
        }

        /// <summary>The inner bottom lowered toward the outer skin: inner faces within half+0.1
        ///          of the centreline and no more than 0.06 above the level bottom at their
        ///          station are split along five lengthwise lines and their vertices dropped;
        ///          `faces' counts them.</summary>
        internal static Mesh DeepenFlat(Mesh src, float half, out int faces)
        {
            faces = 0;
            // The source mesh's own faces are sorted into outer and inner and are queried
            // directly.
            Hull h = new Hull(src);
            Vector3[] v = src.vertices;
            Vector3[] nn = src.normals;
            Vector2[] uvs = src.uv;
            // Normals and UVs are copied only when there is one per vertex. Otherwise the lists
            // are filled with zero vectors.
            bool haveN = nn != null && nn.Length == v.Length;
            bool haveU = uvs != null && uvs.Length == v.Length;
            var verts = new List<Vector3>(v);
            var norms = new List<Vector3>(
                haveN ? nn : new Vector3[v.Length]);
            var uvl = new List<Vector2>(
                haveU ? uvs : new Vector2[v.Length]);
            int[] t = src.triangles;
            Dictionary<int, float> bot = new Dictionary<int, float>();
            // levelAt gives the inner bottom's height on the centreline, cached in 10 cm stations,
            // or NaN where there is none.
            Func<float, float> levelAt = x =>
            {
                int q = Mathf.RoundToInt(x * 10f);
                float b;
                if (!bot.TryGetValue(q, out b))
                {
                    Vector3 p, n;
                    b = Bottom(h, q / 10f, 0f, out p, out n) ? p.z : float.NaN;
                    bot[q] = b;
                }
                return b;
            };
            // flat marks the faces to rebuild, and flatV marks their corners.
            bool[] flat = new bool[t.Length / 3];
            bool[] flatV = new bool[v.Length];
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                // Only inner faces are lowered.
                if (h.outer[i / 3]) continue;
                Vector3 A = v[t[i]], B = v[t[i + 1]], C = v[t[i + 2]];
                Vector3 ctr = (A + B + C) / 3f;
                // Faces whose centres lie more than half + 0.1 from the centreline stay put.
                if (Mathf.Abs(ctr.y) > half + 0.1f) continue;
                float level = levelAt(ctr.x);
                if (float.IsNaN(level)) continue;
                if (ctr.z > level + 0.06f) continue; // faces above the level bottom keep their place
                flat[i / 3] = true; flatV[t[i]] = flatV[t[i + 1]] = flatV[t[i + 2]] = true;
                faces++;
            }
            // Each such vertex drops to the outer skin's bottom plus BilgeSkin, never rising,
            // and by no more than BilgeMaxDepth when that is set.
            Dictionary<long, float> skinAt = new Dictionary<long, float>();
            // bilge drops a point to skin, the outer bottom plus BilgeSkin. The bottom is read on
            // a 2 cm grid of x and of |y|, with |y| at least 0.08, and cached with the same key
            // packing as BilgeDip. Where no outer bottom is found, skin is the point's own height,
            // so the point stays.
            Func<Vector3, Vector3> bilge = q =>
            {
                int qi = Mathf.RoundToInt(q.x * 50f);
                int qj = Mathf.RoundToInt(Mathf.Max(Mathf.Abs(q.y), 0.08f) * 50f);
                long key = ((long)(qi + 100000) << 20) | (uint)qj;
                float skin;
                if (!skinAt.TryGetValue(key, out skin))
                {
                    Vector3 bp, bn;
                    skin = Bottom(h, qi / 50f, qj / 50f, true, out bp, out bn)
                        ? bp.z + BilgeSkin : q.z;
                    skinAt[key] = skin;
                }
                float floor = skin;
                // With a positive BilgeMaxDepth, the drop is limited to that much below the
                // point's own height.
                if (BilgeMaxDepth > 0f) floor = Mathf.Max(floor, q.z - BilgeMaxDepth);
                // Min keeps a point already below the floor where it is, so points only ever move
                // down.
                return new Vector3(q.x, q.y, Mathf.Min(q.z, floor));
            };
            // The original corners of rebuilt faces move too. Faces left in place that share those
            // corners stay joined to the rebuilt faces, whose corners pass through the same bilge
            // and land at the same positions.
            for (int i = 0; i < v.Length; i++)
                if (flatV[i]) verts[i] = bilge(v[i]);

            // Each affected face is split along five lengthwise lines and rebuilt from new,
            // dropped vertices.
            float[] cuts = { -half * 0.66f, -half * 0.33f, 0f, half * 0.33f, half * 0.66f };
            // Triangles are regrouped per submesh. flat[] follows src.triangles, which lists the
            // submeshes in order, so ti adds each group's count to find a face's flag.
            var groups = new List<int[]>();
            for (int mi = 0; mi < src.subMeshCount; mi++)
                groups.Add(src.GetTriangles(mi));
            int ti = 0;
            for (int gi = 0; gi < groups.Count; gi++)
            {
                int[] tr = groups[gi];
                var nt = new List<int>(tr.Length + 64);
                for (int i = 0; i + 2 < tr.Length; i += 3)
                {
                    int tri = ti + i / 3;
                    int a = tr[i], b = tr[i + 1], c = tr[i + 2];
                    // Faces that are not lowered keep their indices.
                    if (!flat[tri])
                    {
                        nt.Add(a); nt.Add(b); nt.Add(c);
                        continue;
                    }
                    // The face starts as one polygon. At each line it is cut into the part with y
                    // at most the cut and the part with y at least the cut.
                    var poly = new List<List<FV>>()
                    {
                        new List<FV>
                        {
                            new FV { p = v[a], n = norms[a], uv = uvl[a] },
                            new FV { p = v[b], n = norms[b], uv = uvl[b] },
                            new FV { p = v[c], n = norms[c], uv = uvl[c] }
                        }
                    };
                    foreach (float cut in cuts)
                    {
                        var more = new List<List<FV>>();
                        foreach (var pi in poly)
                        {
                            // Both sides of each cut are kept, and a polygon wholly on one side
                            // comes back unchanged on that side.
                            var plo = ClipPoly(pi, q => cut - q.p.y);
                            var phi = ClipPoly(pi, q => q.p.y - cut);
                            if (plo.Count >= 3) more.Add(plo);
                            if (phi.Count >= 3) more.Add(phi);
                        }
                        poly = more;
                    }
                    // Each piece gets its own new vertices, dropped through bilge, and is fanned
                    // from its first point. A triangle clipped by straight lines stays convex, so
                    // the fan covers it.
                    foreach (var pp in poly)
                    {
                        int bi = verts.Count;
                        foreach (FV q in pp)
                        {
                            verts.Add(bilge(q.p));
                            norms.Add(q.n);
                            uvl.Add(q.uv);
                        }
                        for (int k = 1; k + 1 < pp.Count; k++)
                        {
                            nt.Add(bi); nt.Add(bi + k); nt.Add(bi + k + 1);
                        }
                    }
                }
                // The rebuilt triangle list replaces this submesh's triangles.
                groups[gi] = nt.ToArray();
                ti += tr.Length / 3;
            }
            Mesh res = new Mesh();
            res.name = src.name + "_bilge";
            // 32-bit indices above 65000 vertices, as in ToMesh.
            if (verts.Count > 65000) res.indexFormat = IndexFormat.UInt32;
            res.SetVertices(verts);
            res.SetNormals(norms);
            res.SetUVs(0, uvl);
            res.subMeshCount = groups.Count;
            for (int mi = 0; mi < groups.Count; mi++) res.SetTriangles(groups[mi], mi);
            // Normals are recomputed from the new shape, replacing the ones carried through the
            // clip.
            res.RecalculateNormals();
            res.RecalculateBounds();
            Vector4[] tangents = src.tangents;
            // Tangents are rebuilt only when the source had one per vertex.
            if (tangents != null && tangents.Length == v.Length) res.RecalculateTangents();
            return res;
        }

        /// <summary>
        /// Holds a mesh's positions and triangles once, with each face flagged as outer or inner,
        /// for the queries above.
        /// </summary>
        internal class Hull
        {
            public Mesh mesh;
            public Vector3[] v;
            public int[] t;
            public bool[] outer;
            /// <summary>
            /// The highest z of the mesh bounds. The facing test measures from this height.
            /// </summary>
            public float top;

            public Hull(Mesh m)
            {
                mesh = m;
                v = m.vertices;
                t = m.triangles;
                top = m.bounds.max.z;
                outer = new bool[t.Length / 3];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 A = v[t[i]], B = v[t[i + 1]], C = v[t[i + 2]];
                    Vector3 n = Vector3.Cross(B - A, C - A);
                    Vector3 ctr = (A + B + C) / 3f;
                    // outward is the face centre measured from the centreline at deck height, with
                    // its lengthwise part cut to a quarter. With top 0.8, a bottom face centred at
                    // (1, 0, -0.5) gives (0.25, 0, -1.3), so a normal pointing down makes the face
                    // outer and a normal pointing up makes it inner.
                    Vector3 outward = new Vector3(ctr.x * 0.25f, ctr.y, ctr.z - top);
                    // A normal square to outward counts as outer.
                    outer[i / 3] = Vector3.Dot(n, outward) >= 0f;
                }
            }
        }
    }
}
