/*
 * Cuts small rectangular drainage openings through a hull mesh just above the deck line, and lines
 * each opening's walls. Plan reads deck vertices in hull-local space and picks opening rectangles
 * along both sides. Cut removes those rectangles from the hull mesh, and Sleeve builds four lining
 * quads through the hull thickness for each one. The holes from Plan must be used with the same
 * hull mesh and space in Cut and Sleeve. CutXY and CutConvex remove a region seen along z instead.
 * All three cutters share one clipping path: Clip splits triangles against half-planes and Emit
 * writes the kept pieces back as new vertices.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GallusHoldFix
{
    static class GallusScuppers
    {
        internal const float Every = 2f;       // spacing of relief ports along the side, metres
        internal const float MinHalfBreadth = 0.30f;      // minimum deck half-breadth for a port, metres
        internal const float Tall = 0.09f;     // height of the opening, metres
        internal const float Lip = 0.01f;      // the opening's floor is the laid deck plus this

        /// <summary>
        /// Coordinates are in the hull mesh's local space. y runs across the ship and z is height.
        /// Plan makes every hole 0.30 m long in x and Tall high.
        /// </summary>
        internal struct Hole { public float side, x0, x1, z0, z1; }   // side: -1 port, +1 starboard

        /// <summary>
        /// Returns an empty list when no readable deck mesh qualifies. Otherwise returns at most
        /// one hole per station and side.
        /// </summary>
        internal static List<Hole> Plan(Mesh hull, Transform hullT, Transform root, Func<Transform, bool> underWalk)
        {
            List<Hole> holes = new List<Hole>();
            List<Vector3> deck = new List<Vector3>();
            // Passing true also searches inactive children. A deck mesh is matched by its mesh
            // name prefix, not by its component.
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.name.StartsWith("GAL_deck")) continue;
                if (underWalk(mf.transform) || !mf.sharedMesh.isReadable) continue;
                // Each vertex goes from its own object's local space through world space into the
                // hull transform's local space, so it can be compared with hull.bounds.
                foreach (Vector3 v in mf.sharedMesh.vertices) deck.Add(hullT.InverseTransformPoint(mf.transform.TransformPoint(v)));
            }
            if (deck.Count == 0) return holes;
            Bounds b = hull.bounds;
            foreach (float side in new float[] { -1f, 1f })
            {
                // Stations start 1.6 m behind the hull's minimum x and stop 1.0 m short of its
                // maximum. For bounds x from -10 to 10, that gives -8.4, -6.4 and so on up to 7.6,
                // which is nine stations a side.
                for (float x = b.min.x + 1.6f; x < b.max.x - 1.0f; x += Every)
                {
                    float cap = 0f;                                     // widest deck half-breadth near this station
                    foreach (Vector3 p in deck)
                        if (p.y * side > 0f && Mathf.Abs(p.x - x) < 0.5f) cap = Mathf.Max(cap, Mathf.Abs(p.y));
                    if (cap < MinHalfBreadth) continue;
                    float outer = float.MinValue;                       // deck height at the side
                    foreach (Vector3 p in deck)
                        if (p.y * side > 0f && Mathf.Abs(p.x - x) < 0.5f && Mathf.Abs(p.y) > cap - 0.15f) outer = Mathf.Max(outer, p.z);
                    if (outer == float.MinValue) continue;
                    // With an outer height of 0.80 at station 3.6, the hole spans x 3.45 to 3.75
                    // and z 0.81 to 0.90.
                    holes.Add(new Hole { side = side, x0 = x - 0.15f, x1 = x + 0.15f, z0 = outer + Lip, z1 = outer + Lip + Tall });
                }
            }
            return holes;
        }

        // Rectangular clip of the hull faces on the hole's side that lie further outboard than MinHalfBreadth.
        internal static Mesh Cut(Mesh src, List<Hole> holes, out int cutFaces)
        {
            cutFaces = 0;
            Vector3[] vp = src.vertices; Vector3[] vn0 = src.normals; Vector2[] uv0 = src.uv;
            bool hasN = vn0 != null && vn0.Length == vp.Length, hasUv = uv0 != null && uv0.Length == vp.Length;
            // Missing or mismatched normals and UVs become zero arrays of the same length, so P, N
            // and U can be indexed alike.
            List<Vector3> P = new List<Vector3>(vp); List<Vector3> N = new List<Vector3>(hasN ? vn0 : new Vector3[vp.Length]);
            List<Vector2> U = new List<Vector2>(hasUv ? uv0 : new Vector2[vp.Length]);
            List<int[]> tris = new List<int[]>();
            for (int s = 0; s < src.subMeshCount; s++) tris.Add(src.GetTriangles(s));
            // Holes are applied one after another to the updated triangle lists, so pieces left by
            // one hole are tested again against the next.
            foreach (Hole h in holes)
            {
                for (int m = 0; m < tris.Count; m++)
                {
                    int[] t = tris[m];
                    List<int> keep = new List<int>(t.Length + 64);
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        Vector3 a = P[t[i]], b = P[t[i + 1]], c = P[t[i + 2]];
                        // The side and breadth test uses the triangle's centroid y. Faces near the
                        // centreline or on the other side are never cut, even when they overlap
                        // the rectangle.
                        float cy = (a.y + b.y + c.y) / 3f;
                        // The overlap test only compares bounding boxes in x and z. A flagged
                        // triangle may not actually reach the rectangle, and is then rebuilt whole
                        // from its pieces.
                        bool inBox = cy * h.side > 0f && Mathf.Abs(cy) > MinHalfBreadth
                            && Mathf.Max(a.x, Mathf.Max(b.x, c.x)) > h.x0 && Mathf.Min(a.x, Mathf.Min(b.x, c.x)) < h.x1
                            && Mathf.Max(a.z, Mathf.Max(b.z, c.z)) > h.z0 && Mathf.Min(a.z, Mathf.Min(b.z, c.z)) < h.z1;
                        // Untouched triangles keep their original indices. Split triangles
                        // reference new vertices appended after the original ones.
                        if (!inBox) { keep.Add(t[i]); keep.Add(t[i + 1]); keep.Add(t[i + 2]); continue; }
                        cutFaces++;
                        List<V> poly = new List<V> { At(P, N, U, t[i]), At(P, N, U, t[i + 1]), At(P, N, U, t[i + 2]) };
                        Emit(Clip(poly, v => h.x0 - v.p.x), P, N, U, keep);    // before x0
                        Emit(Clip(poly, v => v.p.x - h.x1), P, N, U, keep);    // beyond x1
                        // The middle band x0..x1 is split into the part below z0 and the part
                        // above z1. What lies between them, the opening, is never emitted. The
                        // test ignores y, so every face on that side within the rectangle is
                        // removed, both inner and outer skins.
                        Emit(Clip(Clip(Clip(poly, v => v.p.x - h.x0), v => h.x1 - v.p.x), v => h.z0 - v.p.z), P, N, U, keep);   // below the opening
                        Emit(Clip(Clip(Clip(poly, v => v.p.x - h.x0), v => h.x1 - v.p.x), v => v.p.z - h.z1), P, N, U, keep);   // above it
                    }
                    tris[m] = keep.ToArray();
                }
            }
            Mesh o = new Mesh { name = src.name + "_scuppers" };
            // A vertex count above 65000 would overflow 16-bit indices, so 32-bit indices are
            // chosen.
            if (P.Count > 65000) o.indexFormat = IndexFormat.UInt32;
            o.SetVertices(P); o.SetNormals(N); o.SetUVs(0, U);
            o.subMeshCount = tris.Count;
            for (int m = 0; m < tris.Count; m++) o.SetTriangles(tris[m], m);
            o.RecalculateBounds();
            // Tangents are rebuilt only when the source had a full set.
            if (src.tangents != null && src.tangents.Length == vp.Length) o.RecalculateTangents();
            return o;
        }

        // Same clip, but against the axis-aligned rectangle x0..x1, y0..y1.
        internal static Mesh CutXY(Mesh src, float x0, float x1, float y0, float y1, out int cutFaces)
        {
            cutFaces = 0;
            Vector3[] vp = src.vertices; Vector3[] vn0 = src.normals; Vector2[] uv0 = src.uv;
            bool hasN = vn0 != null && vn0.Length == vp.Length, hasUv = uv0 != null && uv0.Length == vp.Length;
            List<Vector3> P = new List<Vector3>(vp); List<Vector3> N = new List<Vector3>(hasN ? vn0 : new Vector3[vp.Length]);
            List<Vector2> U = new List<Vector2>(hasUv ? uv0 : new Vector2[vp.Length]);
            List<int[]> tris = new List<int[]>();
            for (int s = 0; s < src.subMeshCount; s++) tris.Add(src.GetTriangles(s));
            for (int m = 0; m < tris.Count; m++)
            {
                int[] t = tris[m];
                List<int> keep = new List<int>(t.Length + 64);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = P[t[i]], b = P[t[i + 1]], c = P[t[i + 2]];
                    // The rectangle is tested and clipped in x and y with z ignored. Unlike Cut,
                    // there is no side or breadth test and tangents are not rebuilt.
                    bool inBox = Mathf.Max(a.x, Mathf.Max(b.x, c.x)) > x0 && Mathf.Min(a.x, Mathf.Min(b.x, c.x)) < x1
                              && Mathf.Max(a.y, Mathf.Max(b.y, c.y)) > y0 && Mathf.Min(a.y, Mathf.Min(b.y, c.y)) < y1;
                    if (!inBox) { keep.Add(t[i]); keep.Add(t[i + 1]); keep.Add(t[i + 2]); continue; }
                    cutFaces++;
                    List<V> poly = new List<V> { At(P, N, U, t[i]), At(P, N, U, t[i + 1]), At(P, N, U, t[i + 2]) };
                    Emit(Clip(poly, v => x0 - v.p.x), P, N, U, keep);
                    Emit(Clip(poly, v => v.p.x - x1), P, N, U, keep);
                    Emit(Clip(Clip(Clip(poly, v => v.p.x - x0), v => x1 - v.p.x), v => y0 - v.p.y), P, N, U, keep);   // below the rectangle
                    Emit(Clip(Clip(Clip(poly, v => v.p.x - x0), v => x1 - v.p.x), v => v.p.y - y1), P, N, U, keep);   // above it
                }
                tris[m] = keep.ToArray();
            }
            Mesh o = new Mesh { name = src.name + "_cut" };
            if (P.Count > 65000) o.indexFormat = IndexFormat.UInt32;
            o.SetVertices(P); o.SetNormals(N); o.SetUVs(0, U);
            o.subMeshCount = tris.Count;
            for (int m = 0; m < tris.Count; m++) o.SetTriangles(tris[m], m);
            o.RecalculateBounds();
            return o;
        }

        // Same clip, but against a convex polygon given in (x,y) and oriented either way.
        internal static Mesh CutConvex(Mesh src, Vector2[] shape, out int cutFaces)
        {
            cutFaces = 0;
            Vector3[] vp = src.vertices; Vector3[] vn0 = src.normals; Vector2[] uv0 = src.uv;
            bool hasN = vn0 != null && vn0.Length == vp.Length, hasUv = uv0 != null && uv0.Length == vp.Length;
            List<Vector3> P = new List<Vector3>(vp); List<Vector3> N = new List<Vector3>(hasN ? vn0 : new Vector3[vp.Length]);
            List<Vector2> U = new List<Vector2>(hasUv ? uv0 : new Vector2[vp.Length]);
            float bx0 = float.MaxValue, bx1 = float.MinValue, by0 = float.MaxValue, by1 = float.MinValue, area = 0f;
            for (int i = 0; i < shape.Length; i++)
            {
                Vector2 q = shape[i], r = shape[(i + 1) % shape.Length];
                bx0 = Mathf.Min(bx0, q.x); bx1 = Mathf.Max(bx1, q.x); by0 = Mathf.Min(by0, q.y); by1 = Mathf.Max(by1, q.y);
                // This sums twice the signed shoelace area. For (0,0),(1,0),(1,1),(0,1) it gives
                // 2, so turn is +1. For the reverse order it gives -2, so turn is -1.
                area += q.x * r.y - r.x * q.y;
            }
            // A zero-area shape counts as counter-clockwise.
            float turn = area >= 0f ? 1f : -1f;
            List<int[]> tris = new List<int[]>();
            for (int s = 0; s < src.subMeshCount; s++) tris.Add(src.GetTriangles(s));
            for (int m = 0; m < tris.Count; m++)
            {
                int[] t = tris[m];
                List<int> keep = new List<int>(t.Length + 64);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = P[t[i]], b = P[t[i + 1]], c = P[t[i + 2]];
                    // The shape's bounding box is only a prefilter. With an empty shape the box
                    // stays inverted, no triangle qualifies, and the mesh is copied unchanged.
                    bool inBox = Mathf.Max(a.x, Mathf.Max(b.x, c.x)) > bx0 && Mathf.Min(a.x, Mathf.Min(b.x, c.x)) < bx1
                              && Mathf.Max(a.y, Mathf.Max(b.y, c.y)) > by0 && Mathf.Min(a.y, Mathf.Min(b.y, c.y)) < by1;
                    if (!inBox) { keep.Add(t[i]); keep.Add(t[i + 1]); keep.Add(t[i + 2]); continue; }
                    cutFaces++;
                    List<V> poly = new List<V> { At(P, N, U, t[i]), At(P, N, U, t[i + 1]), At(P, N, U, t[i + 2]) };
                    for (int e = 0; e < shape.Length && poly.Count >= 3; e++)
                    {
                        Vector2 p0 = shape[e], p1 = shape[(e + 1) % shape.Length];
                        // The value is positive to the left of edge p0 to p1 for a
                        // counter-clockwise shape. turn flips the sign so inside is positive
                        // either way. For the unit square's first edge this reduces to v.p.y.
                        Func<V, float> inside = v => turn * ((p1.x - p0.x) * (v.p.y - p0.y) - (p1.y - p0.y) * (v.p.x - p0.x));
                        // Each edge peels off the part of the remaining polygon outside it. The
                        // emitted pieces together cover everything outside the convex shape. The
                        // loop stops once nothing inside remains.
                        Emit(Clip(poly, v => -inside(v)), P, N, U, keep);       // outside this edge: kept
                        poly = Clip(poly, inside);                              // inside: passed on to the next edge, finally dropped
                    }
                }
                tris[m] = keep.ToArray();
            }
            Mesh o = new Mesh { name = src.name + "_cut" };
            if (P.Count > 65000) o.indexFormat = IndexFormat.UInt32;
            o.SetVertices(P); o.SetNormals(N); o.SetUVs(0, U);
            o.subMeshCount = tris.Count;
            for (int m = 0; m < tris.Count; m++) o.SetTriangles(tris[m], m);
            o.RecalculateBounds();
            return o;
        }

        struct V { public Vector3 p, n; public Vector2 uv; }
        static V At(List<Vector3> p, List<Vector3> n, List<Vector2> u, int i) { return new V { p = p[i], n = n[i], uv = u[i] }; }
        // Sutherland-Hodgman against one half-plane: keep the side for which 'keep' returns >= 0.
        static List<V> Clip(List<V> poly, Func<V, float> keep)
        {
            List<V> o = new List<V>(); if (poly.Count == 0) return o;
            for (int i = 0; i < poly.Count; i++)
            {
                // The returned polygon keeps the input vertex order, and so the winding. Points
                // with a value of exactly 0 count as kept.
                V a = poly[i], b = poly[(i + 1) % poly.Count]; float da = keep(a), db = keep(b);
                if (da >= 0f) o.Add(a);
                // t is where the value crosses zero. With da = 0.3 and db = -0.1, t = 0.75.
                // Position, normal and UV are all interpolated linearly by that fraction.
                if ((da >= 0f) != (db >= 0f)) { float t = da / (da - db); o.Add(new V { p = Vector3.Lerp(a.p, b.p, t), n = Vector3.Lerp(a.n, b.n, t), uv = Vector2.Lerp(a.uv, b.uv, t) }); }
            }
            return o;
        }
        static void Emit(List<V> poly, List<Vector3> vp, List<Vector3> vn, List<Vector2> vu, List<int> tris)
        {
            if (poly.Count < 3) return;
            // New vertices go after all existing ones. b is the index of the polygon's first
            // vertex.
            int b = vp.Count;
            foreach (V v in poly) { vp.Add(v.p); vn.Add(v.n); vu.Add(v.uv); }
            // A fan from the first vertex is valid because clipping a triangle against half-planes
            // leaves a convex polygon. The index order keeps the source triangle's winding.
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                Vector3 e1 = poly[i].p - poly[0].p, e2 = poly[i + 1].p - poly[0].p;   // fan from poly[0]
                // The squared cross product is the square of twice the triangle's area. Slivers
                // left by points on a clip line fall below it. Their vertices stay appended but
                // unreferenced.
                if (Vector3.Cross(e1, e2).sqrMagnitude < 1e-14f) continue;            // skip degenerate triangles
                tris.Add(b); tris.Add(b + i); tris.Add(b + i + 1);
            }
        }

        // Lining faces through the hull thickness around each port.
        internal static GallusMesh.Parts Sleeve(Mesh hull, List<Hole> holes, out int lined)
        {
            lined = 0;
            // Returns geometry only for holes where all four corners get two surface points. The
            // count of lined holes goes out through lined.
            GallusMesh.Hull S = new GallusMesh.Hull(hull);
            GallusMesh.Parts parts = new GallusMesh.Parts { uvScale = 0.6f };
            foreach (Hole h in holes)
            {
                // Corners run (x0,z0), (x1,z0), (x1,z1), (x0,z1). The quads below index them in
                // that order.
                float[] xs = { h.x0, h.x1, h.x1, h.x0 }, zs = { h.z0, h.z0, h.z1, h.z1 };
                Vector3[] inner = new Vector3[4], outer = new Vector3[4];
                bool ok = true;
                for (int k = 0; k < 4 && ok; k++)
                {
                    // The surface lookup is made twice per corner, with the last argument false
                    // and then true. Only the y of the first result of each lookup is used, as the
                    // inner and outer wall positions.
                    Vector3 a, b, c, d;
                    if (!GallusMesh.Surface(S, xs[k], zs[k], h.side, false, out a, out b) ||
                        !GallusMesh.Surface(S, xs[k], zs[k], h.side, true, out c, out d)) { ok = false; break; }
                    float yi = a.y - h.side * 0.004f, yo = c.y + h.side * 0.004f;       // a hair inboard / outboard, so no two faces lie in one plane
                    // A wall thinner than Lip or thicker than 0.5 m after the 4 mm offsets drops
                    // the whole hole, so no lining is half built.
                    if (Mathf.Abs(yo - yi) < Lip || Mathf.Abs(yo - yi) > 0.5f) { ok = false; break; }
                    inner[k] = new Vector3(xs[k], yi, zs[k]); outer[k] = new Vector3(xs[k], yo, zs[k]);
                }
                if (!ok) continue;
                // The centre of the eight corners lies inside the sleeve. Each quad is given the
                // direction toward it.
                Vector3 centre = (inner[0] + inner[1] + inner[2] + inner[3] + outer[0] + outer[1] + outer[2] + outer[3]) / 8f;
                // Only four walls are made. Both ends stay open so the opening passes through.
                Quad(parts, inner[3], inner[2], outer[2], outer[3], centre);            // top of the opening
                Quad(parts, inner[0], inner[1], outer[1], outer[0], centre);            // sill
                Quad(parts, inner[0], inner[3], outer[3], outer[0], centre);            // cheek at x0
                Quad(parts, inner[1], inner[2], outer[2], outer[1], centre);            // cheek at x1
                lined++;
            }
            return parts;
        }
        static void Quad(GallusMesh.Parts p, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 centre)
        {
            // The direction passed on runs from this quad's midpoint to the sleeve centre, which
            // differs for each wall.
            Vector3 mid = (a + b + c + d) * 0.25f;
            GallusFittings.FaceToward(p, a, b, c, d, centre - mid, p.uvScale);
        }
    }
}
