/*
 * Restyles a loaded hull model once per root object. It finds the first mesh whose name starts
 * with the hull prefix, takes its long and beam axes from its bounds in the root's frame, and
 * stores those and the hull transform in static fields. With the deck option, each readable deck
 * mesh gets a copy with planar UVs and a textured white-ash copy of its material. With the lining
 * option, the hull's inward-facing triangles become a new two-submesh skin, placed beside the hull
 * with a cedar material that bulkhead renderers also take. Textures are loaded from disk once and
 * cached, and every new material is recorded against the game material it was copied from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GallusHoldFix
{
    internal static class GallusDress
    {
        // -------------------------- white-ash deck ---------------------------

        private static readonly HashSet<int> _done = new HashSet<int>();
        /// <summary>
        /// Every white-ash material Apply has made, one per distinct source deck material per call;
        /// nothing here ever clears it.
        /// </summary>
        internal static readonly List<Material> DeckMats = new List<Material>();
        internal static readonly Dictionary<Material, Material> GameMats = new Dictionary<Material, Material>();   // each white ash and cedar material, and the game's own it was copied from
        /// <summary>
        /// Cached across calls: each is loaded on first use, and a failed load leaves it null so
        /// the next Apply tries again.
        /// </summary>
        private static Texture2D _deckTex, _liningTex;
        internal static MeshRenderer LiningRenderer;
        /// <summary>
        /// Component indices into a Vector3 (0 is x, 2 is z); these defaults hold until Apply
        /// measures a hull.
        /// </summary>
        internal static int AxisL = 2, AxisB = 0;
        internal static Transform HullT;
        /// <summary>
        /// The hull mesh's bounds expressed in the root's local frame, as computed by Bounds below.
        /// </summary>
        internal static Bounds HullFrameBounds;
        /// <summary>
        /// Set by Apply; LoadTex joins file names onto it and treats null as an empty directory.
        /// </summary>
        internal static string TexDir;
        /// <summary>
        /// Scales the lining's around-the-hull texture coordinate: a girth fraction of 1 gives v =
        /// 10/8 = 1.25 texture repeats.
        /// </summary>
        internal const int Strakes = 10;

        internal static Texture2D LiningTex { get { return _liningTex; } }

        /// <summary>
        /// Unlike the deck and lining textures, nothing here is cached, so each call reads the file
        /// and builds a new texture.
        /// </summary>
        internal static Texture2D LoadTex(string file, ManualLogSource log)
        { return Load(Path.Combine(TexDir ?? "", file), log); }

        internal static void Apply(Transform root, ManualLogSource log, string texDir,
                                   bool deck, bool lining, float deckGloss, float liningGloss)
        {
            // The root is marked done before the hull search, so a root with no hull mesh is also
            // skipped on every later call.
            if (root == null || !_done.Add(root.GetInstanceID())) return;

            // find the hull and its mesh bounds in the local frame
            Transform t = null;
            Mesh mesh = null;
            MeshRenderer rend = null;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only the first matching mesh in child order is used; further hull-named meshes
                // are ignored.
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.name.StartsWith("GAL_hull"))
                    continue;
                t = mf.transform;
                mesh = mf.sharedMesh;
                rend = mf.GetComponent<MeshRenderer>();
                break;
            }
            // Nothing has been changed yet at this point, so leaving early leaves the model
            // untouched.
            if (t == null) { log.LogWarning("Gallus dress: no hull mesh found - left as she was."); return; }

            Bounds b = Bounds(root, t, mesh);
            // Example: bounds 3 wide in x and 12 in z give L = 2 (z) and B = 0 (x); equal sizes
            // pick z. Up is always y, passed as 1 to InnerSkin.
            int L = b.size.z >= b.size.x ? 2 : 0;       // the long axis
            int B = L == 2 ? 0 : 2;                      // beam axis
            HullT = t; AxisL = L; AxisB = B; HullFrameBounds = b; TexDir = texDir;

            if (deck)
            {
                if (_deckTex == null) _deckTex = Load(Path.Combine(texDir, "gallus_deck.png"), log);
                if (_deckTex != null)
                {
                    int n = 0;
                    // Keyed by source material, so several deck renderers sharing one game
                    // material end up sharing one ash copy.
                    Dictionary<Material, Material> swap = new Dictionary<Material, Material>();
                    foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (mr == null || mr.sharedMaterial == null || !mr.sharedMaterial.name.StartsWith("GAL_deck")) continue;
                        MeshFilter mf = mr.GetComponent<MeshFilter>();
                        // Unreadable meshes are skipped, since their vertices cannot be read back
                        // for new UVs.
                        if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;

                        // The renderer gets its own copy, so the original mesh asset keeps its
                        // UVs.
                        Mesh m = Object.Instantiate(mf.sharedMesh);
                        m.name = mf.sharedMesh.name + "_ash";
                        Vector3[] v = m.vertices;
                        Vector2[] uv = new Vector2[v.Length];
                        for (int i = 0; i < v.Length; i++)
                        {
                            // Vertices go into the root's frame so every deck piece shares one
                            // planar mapping and the tiles line up across pieces. Example: a point
                            // 1.2 across and 4.8 along gets uv (1, 2), one tile being 1.2 across
                            // by 2.4 along.
                            Vector3 w = root.InverseTransformPoint(mr.transform.TransformPoint(v[i]));
                            uv[i] = new Vector2(w[B] / 1.2f, w[L] / 2.4f);   // across, along
                        }
                        m.uv = uv;
                        mf.sharedMesh = m;

                        Material shared = mr.sharedMaterial;
                        Material ash;
                        if (!swap.TryGetValue(shared, out ash))
                        {
                            ash = new Material(shared); ash.name = "GAL_deck_whiteash";
                            Dress(ash, _deckTex, deckGloss);
                            swap[shared] = ash; DeckMats.Add(ash);
                            GameMats[ash] = shared;
                        }
                        mr.sharedMaterial = ash;
                        n++;
                    }
                    log.LogInfo("Gallus dress: white ash on " + n + " deck mesh(es), sheen " + deckGloss.ToString("F2") + ".");
                }
            }

            // -------------------------- cedarwood lining ---------------------
            if (lining && rend != null && mesh.isReadable)
            {
                if (_liningTex == null) _liningTex = Load(Path.Combine(texDir, "gallus_lining.png"), log);
                if (_liningTex != null)
                {
                    int kept, total;
                    // Passes 1 as the up axis, so y is always treated as vertical.
                    Mesh skin = InnerSkin(root, t, mesh, b, L, B, 1, out kept, out total);
                    if (skin != null)
                    {
                        // Same parent and local transform as the hull, so the skin's vertices,
                        // still in the hull mesh's own space, land on the hull.
                        GameObject go = new GameObject("GALLUS_LINING");
                        go.transform.SetParent(t.parent, false);
                        go.transform.localPosition = t.localPosition;
                        go.transform.localRotation = t.localRotation;
                        go.transform.localScale = t.localScale;
                        go.layer = t.gameObject.layer;
                        go.AddComponent<MeshFilter>().sharedMesh = skin;
                        MeshRenderer mr = go.AddComponent<MeshRenderer>();
                        Material hullMat = null;
                        // If several hull-named materials exist, the last one wins; with none, the
                        // renderer's first material is used.
                        foreach (Material em in rend.sharedMaterials)
                            if (em != null && em.name.StartsWith("GAL_hull")) hullMat = em;
                        if (hullMat == null) hullMat = rend.sharedMaterial;
                        Material wood = new Material(hullMat); wood.name = "GAL_lining_cedar";
                        Dress(wood, _liningTex, liningGloss);
                        GameMats[wood] = hullMat;
                        // One slot for each of the skin's two submeshes: walls and flat bottom.
                        mr.sharedMaterials = new Material[] { wood, wood };
                        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        mr.receiveShadows = true;
                        LiningRenderer = mr;
                        // Bulkhead renderers get the same cedar material, but only in their first
                        // material slot.
                        foreach (MeshRenderer rend2 in root.GetComponentsInChildren<MeshRenderer>(true))
                            if (rend2 != null && rend2.gameObject.name.StartsWith("GALLUS_BULKHEAD"))
                                rend2.sharedMaterial = wood;
                        log.LogInfo("Gallus dress: oiled cedar lining over " + kept + " of " + total +
                                    " hull faces (the inward ones), sheen " + liningGloss.ToString("F2") + ".");
                    }
                }
            }
        }

        // ------------------------------ helpers --------------------------------

        internal static void Dress(Material mat, Texture2D tex, float gloss)
        {
            // Points the material at the photo with no tiling or offset, then removes whatever
            // metallic, normal, occlusion and detail maps the copied material carried. Each
            // property is set only if the shader has it, while the keywords are disabled
            // regardless.
            mat.mainTexture = tex;
            mat.mainTextureScale = Vector2.one;
            mat.mainTextureOffset = Vector2.zero;
            if (mat.HasProperty("_Color")) mat.color = Color.white;    // no tinting of the photo
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", gloss);
            if (mat.HasProperty("_GlossMapScale")) mat.SetFloat("_GlossMapScale", gloss);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", null);
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
            if (mat.HasProperty("_OcclusionMap")) mat.SetTexture("_OcclusionMap", null);
            if (mat.HasProperty("_DetailAlbedoMap")) mat.SetTexture("_DetailAlbedoMap", null);
            mat.DisableKeyword("_METALLICGLOSSMAP");
            mat.DisableKeyword("_NORMALMAP");
            mat.DisableKeyword("_DETAIL_MULX2");
        }

        private static Mesh InnerSkin(Transform root, Transform t, Mesh src, Bounds hb, int L, int B, int U,
                                      out int kept, out int total)
        {
            Vector3[] v = src.vertices;
            Vector2[] uv = src.uv;
            bool hasUv = uv != null && uv.Length == v.Length;

            List<Vector2> newUv = new List<Vector2>();

            List<int> tris = new List<int>();
            // Triangles from every submesh are merged, so total counts all faces of the hull.
            for (int s = 0; s < src.subMeshCount; s++) tris.AddRange(src.GetTriangles(s));
            total = tris.Count / 3;
            kept = 0;

            float top = hb.max[U], bot = hb.min[U], midL = hb.center[L], midB = hb.center[B];
            // Example: bottom 0 and top 2 put the sheer joint at 1.24 and, below, the deck cap at
            // 0.7.
            float sheerJoint = bot + (top - bot) * 0.62f;
            List<Vector3> pos = new List<Vector3>();
            Dictionary<long, int> keyIdx = new Dictionary<long, int>();
            List<Vector3> nrm = new List<Vector3>();
            List<int> outTris = new List<int>();
            List<bool> flatOut = new List<bool>();
            float deckCap = bot + (top - bot) * 0.35f;

            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                Vector3 a = root.InverseTransformPoint(t.TransformPoint(v[tris[i]]));
                Vector3 c = root.InverseTransformPoint(t.TransformPoint(v[tris[i + 1]]));
                Vector3 d = root.InverseTransformPoint(t.TransformPoint(v[tris[i + 2]]));
                // Face normal from the winding order, in the root's frame.
                Vector3 n = Vector3.Cross(c - a, d - a);
                // Degenerate faces with near-zero area are dropped before normalising.
                if (n.sqrMagnitude < 1e-12f) continue;
                n.Normalize();
                Vector3 cen = (a + c + d) / 3f;

                Vector3 rad = Vector3.zero;                      // the way out, from the hull's centre line
                // Outward direction from the centre line, with the long-axis offset weighted by a
                // quarter, so faces near the ends are judged mostly by their sideways and vertical
                // offsets. The up component, cen[U] - top, is never positive. A face at beam
                // offset +1 and 1 below the top with its normal facing -B has dot -1 and is kept.
                rad[L] = (cen[L] - midL) * 0.25f;
                rad[B] = cen[B] - midB;
                rad[U] = cen[U] - top;
                if (Vector3.Dot(n, rad) >= 0) continue;          // the outside skin

                // steep faces high up on the sheer are left unlined
                bool sheer = Mathf.Abs(n[U]) > 0.7f && cen[U] > sheerJoint;
                if (sheer) continue;

                // Welding uses the hull mesh's own coordinates, so corners shared by neighbouring
                // triangles map to one index and collect every kept face's normal.
                int i0 = Weld(v[tris[i]], keyIdx, pos, nrm), i1 = Weld(v[tris[i + 1]], keyIdx, pos, nrm), i2 = Weld(v[tris[i + 2]], keyIdx, pos, nrm);
                while (newUv.Count < pos.Count) newUv.Add(Vector2.zero);  // keep the UV table in step with the welded vertices
                if (hasUv)                                       // carry the source UVs over
                { newUv[i0] = uv[tris[i]]; newUv[i1] = uv[tris[i + 1]]; newUv[i2] = uv[tris[i + 2]]; }

                Vector3 sn = t.InverseTransformDirection(root.TransformDirection(n));   // into the mesh's own space
                // Each face adds its unit normal with equal weight; the sums are normalised below.
                nrm[i0] += sn; nrm[i1] += sn; nrm[i2] += sn;
                outTris.Add(i0); outTris.Add(i1); outTris.Add(i2);
                flatOut.Add(n[U] > 0.9f && cen[U] < deckCap);    // flat bottom faces: planar-mapped
                kept++;
            }
            // With no inward faces, null is returned and Apply adds no lining object.
            if (kept == 0) return null;

            // two submeshes: the walls, and the flat bottom with its own planar UVs
            Vector3[] P = pos.ToArray();
            Vector3[] N = new Vector3[P.Length];
            Vector2[] U2 = new Vector2[P.Length];
            // With usable source UVs, girth comes from the UV layout; otherwise from the hull's
            // geometry in the root's frame.
            float[] girth = hasUv ? UnwrapFractions(newUv.ToArray())
                                  : GirthFractions(root, t, P, L, B, U, top, midB);
            for (int i = 0; i < P.Length; i++)
            {
                // A vertex whose summed normals cancel out falls back to straight up.
                Vector3 nn = nrm[i].sqrMagnitude > 1e-12f ? nrm[i].normalized : Vector3.up;
                N[i] = nn;
                Vector3 w = root.InverseTransformPoint(t.TransformPoint(P[i]));
                P[i] += nn * 0.01f;                 // off the hull
                // w is taken before the offset. Example: 7.2 along and girth 0.8 give uv (2, 0.8 ×
                // 10 / 8 = 1).
                U2[i] = new Vector2(w[L] / 3.6f, girth[i] * Strakes / 8f);   // along, around
            }

            List<Vector3> np = new List<Vector3>(P);
            List<Vector3> nn2 = new List<Vector3>(N);
            List<Vector2> nuv = new List<Vector2>(U2);
            List<int> cedarTr = new List<int>(), flatTr = new List<int>();
            Dictionary<int, int> duped = new Dictionary<int, int>();
            // Flat-bottom faces get duplicated vertices, each source vertex copied once through
            // duped, so at edges shared with the walls the bottom can carry its own planar UVs
            // (1.2 across, 2.4 along, as on the deck).
            for (int f = 0; f < flatOut.Count; f++)
                for (int k = 0; k < 3; k++)
                {
                    int ix = outTris[f * 3 + k];
                    if (!flatOut[f]) { cedarTr.Add(ix); continue; }
                    int dup;
                    if (!duped.TryGetValue(ix, out dup))
                    {
                        dup = np.Count;
                        duped[ix] = dup;
                        Vector3 w = root.InverseTransformPoint(t.TransformPoint(P[ix]));
                        np.Add(P[ix]); nn2.Add(N[ix]); nuv.Add(new Vector2(w[B] / 1.2f, w[L] / 2.4f));
                    }
                    flatTr.Add(dup);
                }

            Mesh sk = new Mesh();
            sk.name = "GAL_lining";
            // Past 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices stop
            // at 65535.
            if (np.Count > 65000) sk.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            sk.vertices = np.ToArray(); sk.normals = nn2.ToArray(); sk.uv = nuv.ToArray();
            sk.subMeshCount = 2;
            sk.SetTriangles(cedarTr, 0);
            sk.SetTriangles(flatTr, 1);
            sk.RecalculateBounds();
            return sk;
        }

        // How far each lining vertex sits from the middle of its band in the mesh's own UVs:
        // 1 at the band's middle, 0 at its edge.
        internal static float[] UnwrapFractions(Vector2[] uv)
        {
            // Splits the longer UV extent into 40 bins, finds the band's cross-extent in each,
            // smooths those limits, and scores every vertex by its distance from the interpolated
            // band centre.
            int n = uv.Length;
            float[] f = new float[n];
            if (n == 0) return f;
            float u0 = float.MaxValue, u1 = float.MinValue, w0 = float.MaxValue, w1 = float.MinValue;
            foreach (Vector2 q in uv)
            {
                u0 = Mathf.Min(u0, q.x); u1 = Mathf.Max(u1, q.x);
                w0 = Mathf.Min(w0, q.y); w1 = Mathf.Max(w1, q.y);
            }
            const int Bins = 40;                                // bins along the longer UV extent

            // the bins run along whichever UV axis has the larger extent
            bool alongV = (w1 - w0) >= (u1 - u0);
            float aMin = alongV ? w0 : u0;
            float aMax = alongV ? w1 : u1;
            float[] mn = new float[Bins], mx = new float[Bins];
            for (int b = 0; b < Bins; b++) { mn[b] = float.MaxValue; mx[b] = float.MinValue; }
            // Example: a range of 0 to 2 puts a value of 1.0 in bin 20; the clamp keeps the
            // maximum value in bin 39.
            Func<Vector2, int> bin = p => Mathf.Clamp((int)(((alongV ? p.y : p.x) - aMin) / Mathf.Max(1e-6f, aMax - aMin) * Bins), 0, Bins - 1);
            foreach (Vector2 q in uv)
            {
                int b = bin(q); float s = alongV ? q.x : q.y;
                mn[b] = Mathf.Min(mn[b], s); mx[b] = Mathf.Max(mx[b], s);
            }
            // fill the empty bins from the nearest filled one, then widen and smooth over two bins each side
            for (int b = 0; b < Bins; b++) if (mn[b] > mx[b])
                { int lo = b - 1; while (lo >= 0 && mn[lo] > mx[lo]) lo--; int hi = b + 1; while (hi < Bins && mn[hi] > mx[hi]) hi++;
                  int src = lo >= 0 ? lo : hi; if (src >= 0 && src < Bins) { mn[b] = mn[src]; mx[b] = mx[src]; } }
            float[] lo2 = new float[Bins], hi2 = new float[Bins];
            // Widens each bin to the lowest and highest limits found within two bins on each side.
            for (int b = 0; b < Bins; b++) { lo2[b] = float.MaxValue; hi2[b] = float.MinValue;
                for (int k = Mathf.Max(0, b - 2); k <= Mathf.Min(Bins - 1, b + 2); k++)
                { lo2[b] = Mathf.Min(lo2[b], mn[k]); hi2[b] = Mathf.Max(hi2[b], mx[k]); } }
            float[] mid = new float[Bins], half = new float[Bins];
            for (int b = 0; b < Bins; b++)
            {
                // Averages the widened limits over up to five bins, fewer at the ends. The
                // half-width never drops below 1e-4, so the division below stays finite.
                float s2 = 0, s3 = 0; int cnt = 0;
                for (int k = Mathf.Max(0, b - 2); k <= Mathf.Min(Bins - 1, b + 2); k++) { s2 += lo2[k]; s3 += hi2[k]; cnt++; }
                mid[b] = (s2 + s3) / (2f * cnt); half[b] = Mathf.Max(1e-4f, (s3 - s2) / (2f * cnt));
            }
            for (int i = 0; i < n; i++)
            {
                Vector2 q = uv[i];
                // The -0.5 places samples at bin centres for blending. Example: c = 10.3 blends
                // bin 10 and bin 11 with weight 0.3.
                float c = ((alongV ? q.y : q.x) - aMin) / Mathf.Max(1e-6f, aMax - aMin) * Bins - 0.5f;
                int c0 = Mathf.Clamp(Mathf.FloorToInt(c), 0, Bins - 1), c1 = Mathf.Min(Bins - 1, c0 + 1);
                float fa = Mathf.Clamp01(c - c0);
                float m = Mathf.Lerp(mid[c0], mid[c1], fa), hf = Mathf.Lerp(half[c0], half[c1], fa);
                float a = Mathf.Abs((alongV ? q.x : q.y) - m) / hf;     // 0 at the middle, 1 at the edge
                // Example: middle 0.5, half-width 0.2 and a value of 0.6 give a = 0.5 and a
                // fraction of 0.5; points outside the band clamp to 0.
                f[i] = 1f - Mathf.Clamp01(a);
            }
            return f;
        }

        // How far round the hull section each lining vertex lies, 0..1, measured along the section's outline
        // for each station and side.
        internal static float[] GirthFractions(Transform root, Transform t, Vector3[] local,
                                               int L, int B, int U, float top, float midB)
        {
            int n = local.Length;
            Vector3[] P = new Vector3[n];
            for (int i = 0; i < n; i++) P[i] = root.InverseTransformPoint(t.TransformPoint(local[i]));
            float[] f = new float[n];
            // group the vertices by station along the hull and by side
            Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
            for (int i = 0; i < n; i++)
            {
                float td = P[i][B] - midB;
                // Stations are slices 1/50 unit long, doubled with one bit for the side. Example:
                // a long-axis value of 1.234 rounds to 123, giving key 246 or 247.
                long key = (long)Mathf.RoundToInt(P[i][L] * 50f) * 2 + (td >= 0 ? 1 : 0);
                List<int> c;
                if (!cells.TryGetValue(key, out c)) { c = new List<int>(); cells[key] = c; }
                c.Add(i);
            }
            foreach (List<int> c in cells.Values)
            {
                // The angle below the top edge seen from the centre line: a point level with the
                // top gives 0, and a point straight below the centre line gives a quarter turn.
                Func<int, float> ang = i => Mathf.Atan2(top - P[i][U], Mathf.Abs(P[i][B] - midB));
                // too few points to trace an outline: use the angle alone
                if (c.Count < 4) { foreach (int i in c) f[i] = Mathf.Clamp01(ang(i) / 1.5707964f); continue; }
                // Sorted from the top edge downward, then the outline length is summed in the
                // plane of sideways offset and height.
                c.Sort((a, b) => ang(a).CompareTo(ang(b)));
                float rim = 0;
                float[] cum = new float[c.Count];
                for (int k = 1; k < c.Count; k++)
                {
                    Vector2 q0 = new Vector2(Mathf.Abs(P[c[k - 1]][B] - midB), P[c[k - 1]][U]);
                    Vector2 q1 = new Vector2(Mathf.Abs(P[c[k  ]][B] - midB), P[c[k  ]][U]);
                    rim += Vector2.Distance(q0, q1);
                    cum[k] = rim;
                }
                for (int k = 0; k < c.Count; k++)
                    f[c[k]] = rim > 1e-4f ? cum[k] / rim : 0f;
            }
            return f;
        }

        private static int Weld(Vector3 p, Dictionary<long, int> keyIdx, List<Vector3> pos, List<Vector3> nrm)
        {
            // Positions round to thousandths and three multiplied components are XORed into one
            // key; vertices with equal keys share an index, and the first position added is kept.
            long key = Mathf.RoundToInt(p.x * 1000f) * 73856093L ^
                       Mathf.RoundToInt(p.y * 1000f) * 19349663L ^
                       Mathf.RoundToInt(p.z * 1000f) * 83492791L;
            int i;
            if (keyIdx.TryGetValue(key, out i)) return i;
            i = pos.Count;
            pos.Add(p);
            // Starts at zero so InnerSkin can sum the normals of the faces sharing the vertex.
            nrm.Add(Vector3.zero);
            keyIdx[key] = i;
            return i;
        }

        internal static Bounds Bounds(Transform root, Transform t, Mesh m)
        {
            // Moves the eight corners of the mesh's local box into the root's frame and encloses
            // them, giving an axis-aligned box there that contains the rotated one.
            Bounds mb = m.bounds;
            Bounds result = new Bounds();
            for (int k = 0; k < 8; k++)
            {
                Vector3 corn = mb.center + new Vector3((k & 1) == 0 ? -mb.extents.x : mb.extents.x,
                                                       (k & 2) == 0 ? -mb.extents.y : mb.extents.y,
                                                       (k & 4) == 0 ? -mb.extents.z : mb.extents.z);
                Vector3 w = root.InverseTransformPoint(t.TransformPoint(corn));
                if (k == 0) result = new Bounds(w, Vector3.zero); else result.Encapsulate(w);
            }
            return result;
        }

        private static Texture2D Load(string path, ManualLogSource log)
        {
            try
            {
                if (!File.Exists(path)) { log.LogWarning("Gallus dress: texture missing - " + path); return null; }
                // The 2×2 size is replaced by LoadImage; true asks for mipmaps.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // A texture that fails to decode is destroyed before returning null.
                if (!tex.LoadImage(File.ReadAllBytes(path), false)) { Object.Destroy(tex); log.LogWarning("Gallus dress: could not read " + path); return null; }
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 8;
                tex.name = Path.GetFileNameWithoutExtension(path);
                // Rebuilds the mipmaps and drops the CPU-side copy, so the pixels can no longer be
                // read from script.
                tex.Apply(true, true);
                return tex;
            }
            catch (Exception e) { log.LogWarning("Gallus dress: " + e.Message); return null; }
        }
    }
}
