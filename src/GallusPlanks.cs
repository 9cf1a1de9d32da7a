/*
 * Builds new hull, trim, timber and rudder meshes whose UVs come from each vertex's position in
 * the root transform's space, so the livery tiles at fixed sizes in metres. Each builder maps
 * vertices into root space and assigns UVs. It then hands everything to a Cutter, which splits
 * faces at the waterline height, gives centreline faces timber-grid copies, sorts them toward bow
 * or stern and emits one submesh per group. The Cutter's vertex lists and caches are shared by
 * every step on one mesh, so two faces cut on the same edge reuse one new vertex. Hull must finish
 * its UVs before building the Cutter, because the Cutter copies them and interpolates them at
 * every cut.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallusHoldFix
{
    // Re-charts the hull, trim and rudder meshes so the livery tiles in metres
    // along the length and height of the vessel instead of following the
    // source chart's seam.
    internal static class GallusPlanks
    {
        /// <summary>
        /// Metres of height per UV tile: a vertex 4.48 m up gets V = 2.
        /// </summary>
        internal const float StrakeTile = 2.24f;   // 2.240 m
        /// <summary>
        /// Metres of length per UV tile: a vertex 9 m along the length axis gets U = 2.5.
        /// </summary>
        internal const float LengthTile = 3.6f;    // 3.600 m

        /// <summary>
        /// Metres per tile on the timber grid, used across the beam and in height: 1.25 m gives
        /// 2.5.
        /// </summary>
        internal const float TimberTile = 0.5f;

        internal const float BandHalf = 0f;

        // Chart band of a vertex, by its position across the source chart.
        private static int PieceOf(float u)
        {
            // Splits the source U range into five bands. For example, u = 0.5 gives band 2, u =
            // 0.97 gives band 4, negative U gives 0, and anything at or past 0.95 gives 4.
            if (u < 0.2f) return 0;
            if (u < 0.4f) return 1;
            if (u < 0.8f) return 2;
            if (u < 0.95f) return 3;
            return 4;
        }

        /// <summary>
        /// Returns null with a reason when the mesh can't be read. Otherwise the result holds five
        /// submeshes in this order: above waterline, below waterline, keel-strip faces toward the
        /// bow, keel-strip faces toward the stern, and keel strips below the waterline. The report
        /// gives the counts for each.
        /// </summary>
        internal static Mesh Hull(Mesh src, Transform t, Transform root, Frame fr, out string report)
        {
            report = "";
            if (src == null || !src.isReadable)
            {
                report = "hull mesh not readable";
                return null;
            }

            var p = src.vertices;
            var n = src.normals;
            var uv = src.uv;
            int vc = p.Length;
            // Without a full UV set, every vertex falls in band 2, the unwrap is skipped and wrap
            // stays 0, so V comes out as 0 throughout.
            bool hasUv = uv != null && uv.Length == vc;

            var pr = new Vector3[vc];
            // pr holds positions in root space and is used for every measurement, while p stays in
            // the mesh's own space and is what the output mesh stores.
            for (int i = 0; i < vc; i++) pr[i] = root.InverseTransformPoint(t.TransformPoint(p[i]));

            // Classify before cutting, on the source chart.
            var band = new int[vc];
            // Bands are read from the source U, before any UV is replaced.
            for (int i = 0; i < vc; i++) band[i] = hasUv ? PieceOf(uv[i].x) : 2;

            var wrap = new float[vc];

            var got = new int[5];
            // The per-band counts feed only the report.
            for (int i = 0; i < vc; i++) got[band[i]]++;

            // Bands 0-2 are unwrapped to a fraction across their own span: the centre
            // band by GallusDress, the side bands against height.
            for (int b = 0; b < 3; b++)
            {
                var vs = new List<int>();
                for (int i = 0; i < vc; i++) if (band[i] == b) vs.Add(i);
                if (vs.Count == 0 || !hasUv) continue;

                var buv = new Vector2[vs.Count];
                var bph = new float[vs.Count];
                for (int i = 0; i < vs.Count; i++)
                {
                    buv[i] = uv[vs[i]];
                    bph[i] = pr[vs[i]].y;
                }
                // The centre band is unwrapped by GallusDress.UnwrapFractions. The two side bands
                // use SideFractions with root-space heights, so that their fractions rise with the
                // hull.
                var res = b == 2
                    ? GallusDress.UnwrapFractions(buv)
                    : SideFractions(buv, bph);
                for (int i = 0; i < vs.Count; i++) wrap[vs[i]] = res[i];
            }

            // Length in tiles along U; the unwrapped bands take their fraction along V,
            // the rest their height.
            var uvOut = new Vector2[vc];
            for (int i = 0; i < vc; i++)
            {
                // L and B are component indices into the Vector3. The fraction is scaled by 1.25,
                // so 0.8 across the band gives V = 1. Band 3 measures U across the beam, while the
                // others measure it along the length.
                if (band[i] <= 2)
                    uvOut[i] = new Vector2(pr[i][fr.L] / LengthTile, wrap[i] * 10f / 8f);
                else if (band[i] == 3)
                    uvOut[i] = new Vector2(pr[i][fr.B] / LengthTile, pr[i].y / StrakeTile);
                else
                    uvOut[i] = new Vector2(pr[i][fr.L] / LengthTile, pr[i].y / StrakeTile);
            }

            // Normals are kept only when there is one per vertex; otherwise the Cutter runs
            // without them and ToMesh recalculates them.
            var sub = new Cutter(p, n != null && n.Length == vc ? n : null, uvOut, pr);

            var tris = new List<int>();
            var under = new List<int>();
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var idx = src.GetTriangles(sm);
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    // A face goes to the keel list when its first corner is in band 4, whatever
                    // the bands of its other corners.
                    var dst = band[a] == 4 ? under : tris;
                    dst.Add(a); dst.Add(b); dst.Add(c);
                }
            }

            // Cut every face at the waterline.
            var hi = new List<int>();
            var lo = new List<int>();
            // Both face lists use cut cache 0. An edge shared by a keel face and another face
            // therefore gets a single cut vertex.
            for (int i = 0; i + 2 < tris.Count; i += 3)
                sub.Split(tris[i], tris[i + 1], tris[i + 2], fr.Height, 0, fr.wl, hi, lo);

            var bu = new List<int>();
            var bl = new List<int>();
            for (int i = 0; i + 2 < under.Count; i += 3)
                sub.Split(under[i], under[i + 1], under[i + 2], fr.Height, 0, fr.wl, bu, bl);
            // Keel faces are given timber-grid UVs on both sides of the waterline. The Cutter's
            // copy map is shared, so a vertex used above and below gets one copy.
            sub.Retimber(bu, fr);
            sub.Retimber(bl, fr);
            var xu = new List<int>();
            var xl = new List<int>();
            // Only the keel faces above the waterline are divided by end; those below stay one
            // group.
            sub.ForeAft(bu, fr, xu, xl);

            Mesh m = sub.ToMesh(src.name + "_livery", hi, lo, xu, xl, bl);

            // Face counts are index counts divided by three. Cuts counts the new vertices created
            // on edges.
            report = $"outside sides {got[0]}+{got[1]} pts, inside {got[2]}, transom {got[3]}, keel strips {got[4]}; " +
                     $"{hi.Count / 3} faces above the waterline, {lo.Count / 3} below; " +
                     $"band {xu.Count / 3} stem / {xl.Count / 3} sternpost / {bl.Count / 3} keel faces; " +
                     $"{sub.Cuts} cut";
            return m;
        }

        /// <summary>
        /// Keeps the source UVs, or zeros when there are none, for faces off the centreline. moved
        /// counts the faces taken out into the centreline groups. The result has one submesh per
        /// source submesh, followed by the three groups from AddCentreline.
        /// </summary>
        internal static Mesh Trim(Mesh src, Transform t, Transform root, Frame fr, float halfWidth, out int moved)
        {
            moved = 0;
            if (src == null || !src.isReadable) return null;

            var p = src.vertices;
            var n = src.normals;
            var uv = src.uv;
            int vc = p.Length;
            bool hasN = n != null && n.Length == vc;
            bool hasUv = uv != null && uv.Length == vc;

            var pr = new Vector3[vc];
            for (int i = 0; i < vc; i++) pr[i] = root.InverseTransformPoint(t.TransformPoint(p[i]));

            var sub = new Cutter(p, hasN ? n : null, hasUv ? uv : new Vector2[vc], pr);

            var hull = new List<List<int>>();
            var centre = new List<int>();

            var flag = CentrelinePieces(p, pr, src, fr, halfWidth);

            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var keep = new List<int>();
                var idx = src.GetTriangles(sm);
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    // CentrelinePieces joins the corners of every face, so all three corners share
                    // one flag and checking a is enough.
                    if (flag[a]) { centre.Add(a); centre.Add(b); centre.Add(c); moved++; }
                    else { keep.Add(a); keep.Add(b); keep.Add(c); }
                }
                hull.Add(keep);
            }

            AddCentreline(sub, centre, fr, hull);

            return sub.ToMesh(src.name + "_livery", hull.ToArray());
        }

        // Timber parts: every face off the centreline is charted on the plane it
        // faces most, in length tiles by timber tiles.
        internal static Mesh TrimTimber(Mesh src, Transform t, Transform root, Frame fr, float halfWidth)
        {
            // Returns null for an unreadable mesh. The result has one planar submesh first, then
            // the three centreline groups.
            if (src == null || !src.isReadable) return null;

            var p = src.vertices;
            var n = src.normals;
            int vc = p.Length;
            bool hasN = n != null && n.Length == vc;

            var pr = new Vector3[vc];
            for (int i = 0; i < vc; i++) pr[i] = root.InverseTransformPoint(t.TransformPoint(p[i]));

            var sub = new Cutter(p, hasN ? n : null, new Vector2[vc], pr);

            var planar = new List<int>();
            var centre = new List<int>();
            int L = fr.L, B = fr.B;

            var flag = CentrelinePieces(p, pr, src, fr, halfWidth);

            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var idx = src.GetTriangles(sm);
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    if (flag[a]) { centre.Add(a); centre.Add(b); centre.Add(c); continue; }

                    // The cross product of root-space edges gives the face normal. Only the
                    // largest absolute component matters: for fn = (0, 5, 1), y wins and the face
                    // is charted on length by beam. Ties favour y, then B.
                    Vector3 fn = Vector3.Cross(pr[b] - pr[a], pr[c] - pr[a]);
                    float ny = Mathf.Abs(fn.y), nb = Mathf.Abs(fn[B]), nl = Mathf.Abs(fn[L]);
                    foreach (int s in new[] { a, b, c })
                    {
                        Vector2 tuv;
                        if (ny >= nb && ny >= nl) tuv = new Vector2(pr[s][L] / LengthTile, pr[s][B] / TimberTile);
                        else if (nb >= nl) tuv = new Vector2(pr[s][L] / LengthTile, pr[s].y / TimberTile);
                        else tuv = new Vector2(pr[s][B] / LengthTile, pr[s].y / TimberTile);
                        // Each face corner gets its own copy, so faces charted on different planes
                        // never share a UV. This adds three vertices per face.
                        planar.Add(sub.Dup(s, tuv));
                    }
                }
            }

            var subs = new List<List<int>> { planar };
            AddCentreline(sub, centre, fr, subs);
            return sub.ToMesh(src.name + "_timber", subs.ToArray());
        }

        // Flags every vertex whose connected piece stays within halfWidth of the
        // centreline. Vertices sharing a position are joined first, then everything
        // joined by faces.
        private static bool[] CentrelinePieces(Vector3[] v, Vector3[] p, Mesh src, Frame fr, float halfWidth)
        {
            int vc = v.Length;
            int[] parent = new int[vc];
            for (int i = 0; i < vc; i++) parent[i] = i;
            // Union-find over vertex indices; find halves the path as it climbs.
            Func<int, int> find = x => { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };

            var byPos = new Dictionary<long, int>();
            for (int i = 0; i < vc; i++)
            {
                // The key is built from mesh-space coordinates rounded to thousandths. Vertices
                // giving the same key are joined, so seam duplicates with split normals or UVs
                // land in one piece.
                long k = Mathf.RoundToInt(v[i].x * 1000f) * 73856093L
                       ^ Mathf.RoundToInt(v[i].y * 1000f) * 19349663L
                       ^ Mathf.RoundToInt(v[i].z * 1000f) * 83492791L;
                if (byPos.TryGetValue(k, out int j)) parent[find(i)] = find(j);
                else byPos[k] = i;
            }
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var idx = src.GetTriangles(sm);
                for (int f = 0; f + 2 < idx.Length; f += 3)
                {
                    // Joins the second and third corners to the first, so every face-connected set
                    // becomes one component.
                    parent[find(idx[f + 1])] = find(idx[f]);
                    parent[find(idx[f + 2])] = find(idx[f]);
                }
            }

            var peakByComp = new Dictionary<int, float>();
            for (int i = 0; i < vc; i++)
            {
                int c = find(i);
                // Offsets are measured on root-space positions; each component keeps its largest.
                float o = fr.Off(p[i]);
                peakByComp[c] = peakByComp.TryGetValue(c, out float q) ? Mathf.Max(q, o) : o;
            }
            var flag = new bool[vc];
            // A piece counts as centreline only if its farthest vertex is strictly inside
            // halfWidth. For example, with halfWidth 0.1, a peak of 0.08 qualifies and a peak of
            // 0.1 does not.
            for (int i = 0; i < vc; i++) flag[i] = peakByComp[find(i)] < halfWidth;
            return flag;
        }

        /// <summary>
        /// Splits the centreline faces at the waterline and moves both halves onto the timber grid.
        /// It then divides only the upper half by end and appends the bow, stern and
        /// below-waterline groups to subs in that order.
        /// </summary>
        private static void AddCentreline(Cutter cut, List<int> centre, Frame fr, List<List<int>> subs)
        {
            var hiC = new List<int>();
            var loC = new List<int>();
            for (int i = 0; i + 2 < centre.Count; i += 3)
                cut.Split(centre[i], centre[i + 1], centre[i + 2], fr.Height, 0, fr.wl, hiC, loC);
            cut.Retimber(hiC, fr);
            cut.Retimber(loC, fr);
            var xu = new List<int>();
            var xl = new List<int>();
            cut.ForeAft(hiC, fr, xu, xl);
            subs.Add(xu); subs.Add(xl); subs.Add(loC);
        }

        // The rudder is charted on the length and timber grid.
        internal static Mesh Rudder(Mesh src, Transform t, Transform root, int L)
        {
            // Copies the whole mesh and replaces only the first UV channel. U is length over 3.6 m
            // and V is height over 0.5 m, both measured in root space.
            if (src == null || !src.isReadable) return null;
            var m = UnityEngine.Object.Instantiate(src);
            m.name = src.name + "_livery";
            var p = src.vertices;
            var uv = new Vector2[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                var c = root.InverseTransformPoint(t.TransformPoint(p[i]));
                uv[i] = new Vector2(c[L] / LengthTile, c.y / TimberTile);
            }
            m.uv = uv;
            return m;
        }

        // Position each vertex across its band's span: the chart is binned along its
        // longer axis, each bin's extent across is widened and smoothed over its
        // neighbours, and the vertex's fraction within that extent is returned,
        // turned so the higher end of the hull comes out at 1.
        internal static float[] SideFractions(Vector2[] uv, float[] h)
        {
            int vc = uv.Length;
            var f = new float[vc];
            // An empty input gives an empty result.
            if (vc == 0) return f;
            float cmin = float.MaxValue;
            for (int i = 0; i < vc; i++) cmin = Mathf.Min(cmin, uv[i].x);
            float cmax = float.MinValue; for (int i = 0; i < vc; i++) cmax = Mathf.Max(cmax, uv[i].x);
            float tmin = float.MaxValue; for (int i = 0; i < vc; i++) tmin = Mathf.Min(tmin, uv[i].y);
            float tmax = float.MinValue; for (int i = 0; i < vc; i++) tmax = Mathf.Max(tmax, uv[i].y);
            // Bins run along the longer chart axis. For example, U spanning 0 to 0.2 and V
            // spanning 0 to 1 gives horiz: the bins follow V and the fraction is measured across
            // U.
            bool horiz = tmax - tmin >= cmax - cmin;
            float lo = horiz ? tmin : cmin;
            float hi = horiz ? tmax : cmax;
            // The floor keeps a chart with zero extent from dividing by zero.
            float span = Mathf.Max(1e-6f, hi - lo);

            const int bins = 40;
            var mn = new float[bins]; var mx = new float[bins];
            for (int b = 0; b < bins; b++) { mn[b] = float.MaxValue; mx[b] = float.MinValue; }
            for (int i = 0; i < vc; i++)
            {
                // A vertex halfway along the span lands in bin 20; values at the top end are
                // clamped into bin 39.
                int b = Mathf.Clamp((int)(((horiz ? uv[i].y : uv[i].x) - lo) / span * bins), 0, bins - 1);
                float l = horiz ? uv[i].x : uv[i].y;
                if (l < mn[b]) mn[b] = l;
                if (l > mx[b]) mx[b] = l;
            }
            // empty bins borrow the nearest filled one, the lower side first
            for (int b = 0; b < bins; b++)
            {
                // A bin with mn above mx holds no vertex. Because filled bins are written back as
                // the loop goes, a run of empty bins copies the filled bin just below it.
                if (mn[b] <= mx[b]) continue;
                int l = b - 1, rt = b + 1;
                while (l >= 0 && mn[l] > mx[l]) l--;
                while (rt < bins && mn[rt] > mx[rt]) rt++;
                int from = l >= 0 ? l : rt;
                if (from < 0 || from >= bins) continue;
                mn[b] = mn[from]; mx[b] = mx[from];
            }
            var bmn = new float[bins]; var bmx = new float[bins];
            for (int b = 0; b < bins; b++)
            {
                bmn[b] = float.MaxValue; bmx[b] = float.MinValue;
                for (int k = Mathf.Max(0, b - 2); k <= Mathf.Min(bins - 1, b + 2); k++)
                { bmn[b] = Mathf.Min(bmn[b], mn[k]); bmx[b] = Mathf.Max(bmx[b], mx[k]); }
            }
            var sMn = new float[bins]; var sMx = new float[bins];
            for (int b = 0; b < bins; b++)
            {
                // Averages the widened extents over the same five-bin window. At the ends only
                // three bins are averaged.
                float smn = 0f, smx = 0f; int c = 0;
                for (int k = Mathf.Max(0, b - 2); k <= Mathf.Min(bins - 1, b + 2); k++) { smn += bmn[k]; smx += bmx[k]; c++; }
                sMn[b] = smn / c; sMx[b] = smx / c;
            }
            var r = new float[vc];
            double lowSum = 0d, highSum = 0d;
            int lowN = 0, highN = 0;
            for (int i = 0; i < vc; i++)
            {
                // The half-bin shift places bin centres at whole values of q. For example, q =
                // 10.3 blends bins 10 and 11 with weight 0.3.
                float q = ((horiz ? uv[i].y : uv[i].x) - lo) / span * bins - 0.5f;
                int b = Mathf.Clamp(Mathf.FloorToInt(q), 0, bins - 1);
                int b2 = Mathf.Min(bins - 1, b + 1);
                float g = Mathf.Clamp01(q - b);
                float s = Mathf.Lerp(sMn[b], sMn[b2], g), e = Mathf.Lerp(sMx[b], sMx[b2], g);
                // Fraction of the vertex across the interpolated extent, clamped to 0 to 1.
                r[i] = Mathf.Clamp01(((horiz ? uv[i].x : uv[i].y) - s) / Mathf.Max(1e-5f, e - s));
                // Averages the height of the vertices in the lowest and highest quarters, to find
                // which end of the span sits higher.
                if (r[i] < 0.25f) { lowSum += h[i]; lowN++; }
                else if (r[i] > 0.75f) { highSum += h[i]; highN++; }
            }

            // keep the direction only when the low end of the span sits lower on the hull
            bool keep = lowN > 0 && highN > 0 && lowSum / lowN < highSum / highN;
            for (int i = 0; i < vc; i++) f[i] = keep ? r[i] : 1f - r[i];
            return f;
        }

        // Hull-local axes: L along the length, B across the beam, y up.
        internal struct Frame
        {
            /// <summary>
            /// L and B are component indices from 0 to 2; midL and midB are the centres along the
            /// length and across the beam.
            /// </summary>
            public int L, B;
            public float midL, midB;
            public float bowSign;
            public float wl;
            public float Height(Vector3 p) { return p.y; }
            public float Off(Vector3 p) { return Mathf.Abs(p[B] - midB); }
            /// <summary>
            /// Gives true only for points strictly on the side of midL that bowSign picks. A centre
            /// exactly at midL counts as aft.
            /// </summary>
            public bool Forward(Vector3 p) { return (p[L] - midL) * bowSign > 0f; }
            public Vector2 TimberUV(Vector3 p)
            {
                return new Vector2(p[L] / LengthTile, p.y / TimberTile);
            }
        }

        // Shared bookkeeping for level cuts across a single source mesh.
        private class Cutter
        {
            /// <summary>
            /// The lists start as copies of the source arrays, so source indices stay valid while
            /// new vertices are appended after them.
            /// </summary>
            private readonly List<Vector3> _p, _n, _pr;
            private readonly List<Vector2> _uv;
            /// <summary>
            /// One edge-cut cache per value of which, so cuts against different levels don't reuse
            /// each other's vertices.
            /// </summary>
            private readonly Dictionary<long, int>[] _edge = { new Dictionary<long, int>(), new Dictionary<long, int>() };
            /// <summary>
            /// Maps a vertex index to its timber-grid copy.
            /// </summary>
            private readonly Dictionary<int, int> _timber = new Dictionary<int, int>();
            internal int Cuts;

            internal Cutter(Vector3[] p, Vector3[] n, Vector2[] uv, Vector3[] pr)
            {
                _p = new List<Vector3>(p);
                _n = n != null ? new List<Vector3>(n) : null;
                _uv = new List<Vector2>(uv);
                _pr = new List<Vector3>(pr);
            }

            // Duplicate a vertex so a face can carry its own UV without disturbing the edge neighbour.
            internal int Dup(int i, Vector2 uv)
            {
                // Appends a copy of every attribute and replaces the UV; the copy's index is the
                // new list length minus one.
                _p.Add(_p[i]); if (_n != null) _n.Add(_n[i]); _pr.Add(_pr[i]); _uv.Add(uv);
                return _p.Count - 1;
            }

            // Cut point on an edge against a level, shared by both faces on that edge.
            private int Cut(int a, int b, Func<Vector3, float> m, int which, float level)
            {
                // The smaller index goes in the high half, so (a, b) and (b, a) give the same key.
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (_edge[which].TryGetValue(key, out int cached)) return cached;
                float ma = m(_pr[a]), mb = m(_pr[b]);
                // For ma = -1, mb = 3 and level 0, t = 0.25. An edge level within 1e-7 takes the
                // midpoint.
                float t = Mathf.Abs(mb - ma) < 1e-7f ? 0.5f : Mathf.Clamp01((level - ma) / (mb - ma));
                int v = _p.Count;
                // pr is an affine image of p, so the same t lands on the level in both spaces.
                _p.Add(Vector3.Lerp(_p[a], _p[b], t));
                // Interpolated normals are shortened by the blend, so they are renormalised.
                if (_n != null) _n.Add(Vector3.Lerp(_n[a], _n[b], t).normalized);
                _uv.Add(Vector2.Lerp(_uv[a], _uv[b], t));
                _pr.Add(Vector3.Lerp(_pr[a], _pr[b], t));
                _edge[which][key] = v;
                Cuts++;
                return v;
            }

            // Split one triangle against a level; the parts at or above it go to hi, the rest to lo.
            internal void Split(int a, int b, int c, Func<Vector3, float> m, int which, float level, List<int> hi, List<int> lo)
            {
                // A corner exactly at the level counts as above.
                bool ua = m(_pr[a]) >= level, ub = m(_pr[b]) >= level, uc = m(_pr[c]) >= level;
                if (ua && ub && uc) { hi.Add(a); hi.Add(b); hi.Add(c); return; }
                if (!ua && !ub && !uc) { lo.Add(a); lo.Add(b); lo.Add(c); return; }

                int[] v = { a, b, c };
                var up = new List<int>(4);
                var down = new List<int>(4);
                for (int i = 0; i < 3; i++)
                {
                    // Walks the edges in order, so both pieces keep the face's winding. Each
                    // crossing edge gives its cut vertex to both pieces, making a triangle on one
                    // side and a quad on the other.
                    int s = v[i], e = v[(i + 1) % 3];
                    bool sUp = m(_pr[s]) >= level, eUp = m(_pr[e]) >= level;
                    (sUp ? up : down).Add(s);
                    if (sUp != eUp)
                    {
                        int x = Cut(s, e, m, which, level);
                        up.Add(x); down.Add(x);
                    }
                }
                Fan(up, hi);
                Fan(down, lo);
            }

            // Triangulate a convex polygon as a fan from its first corner.
            private static void Fan(List<int> poly, List<int> outT)
            {
                // Three corners give one triangle and four give two, all sharing poly[0].
                for (int i = 1; i + 1 < poly.Count; i++) { outT.Add(poly[0]); outT.Add(poly[i]); outT.Add(poly[i + 1]); }
            }

            // Give every vertex of these faces its own copy charted on the timber grid.
            internal void Retimber(List<int> tris, Frame fr)
            {
                for (int i = 0; i < tris.Count; i++)
                {
                    int s = tris[i];
                    // Rewrites the list in place. The cache makes repeat calls return the same
                    // copy for a vertex.
                    if (!_timber.TryGetValue(s, out int d)) { d = Dup(s, fr.TimberUV(_pr[s])); _timber[s] = d; }
                    tris[i] = d;
                }
            }

            // Sort triangles by which end of the vessel each one's centre lies on.
            internal void ForeAft(List<int> tris, Frame fr, List<int> fore, List<int> aft)
            {
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    Vector3 a = _pr[tris[i]], b = _pr[tris[i + 1]], c = _pr[tris[i + 2]];
                    // A face is placed by its centroid, so a face spanning midL goes wholly to one
                    // end.
                    Vector3 cen = (a + b + c) / 3f;
                    var dst = fr.Forward(cen) ? fore : aft;
                    dst.Add(tris[i]); dst.Add(tris[i + 1]); dst.Add(tris[i + 2]);
                }
            }

            internal Mesh ToMesh(string name, params List<int>[] subs)
            {
                var m = new Mesh { name = name };
                // large meshes need 32-bit indices
                if (_p.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(_p);
                if (_n != null) m.SetNormals(_n);
                m.SetUVs(0, _uv);
                m.subMeshCount = subs.Length;
                for (int i = 0; i < subs.Length; i++) m.SetTriangles(subs[i], i);
                // Normals are recalculated only when none were carried through from the source.
                if (_n == null) m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
