/*
 * Builds extra fittings for a ship from her readable hull mesh and offers some of them as shipyard
 * parts. The build methods read the hull through HullOf, work in the hull mesh's own frame, gather
 * geometry into a Parts and turn it into one mesh object under the hull. Frames and ballast are
 * simply added to her; rail, netting and ratlines are stored by root id, hidden, each with a walk
 * copy where a walk hull exists. Register later offers whatever was stored, adds the plaque and
 * pump parts and lifts the hammocks, once per root. BuildRibs must run before BuildBallast, which
 * reads the shared LastStations, and each fitting must be built before Register to be offered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Box = GallusHoldFix.GallusMesh.Box;
using Parts = GallusHoldFix.GallusMesh.Parts;

namespace GallusHoldFix
{
    // Her fittings: frames, keelson and stone ballast in the hold, and the shipyard parts Deck
    // Rail, Ratlines, Bowsprit Netting, Name Plaque and Bilge Pump, with her hammocks lifted.
    // Everything but the pump is built in her hull mesh's own frame (x bow, y across, z up),
    // under her hull so it keeps to her whatever her size.
    internal static class GallusFittings
    {
        // The name plaque's settings, set from the Name section.
        internal static string PlaqueName = "GALLUS";
        /// <summary>
        /// Matched case-insensitively against the installed OS fonts by RefreshPlaques; an empty or
        /// missing name falls back to Arial.
        /// </summary>
        internal static string PlaqueFont = "Georgia";
        internal static Color PlaqueColour = new Color(0.86f, 0.72f, 0.34f, 1f);
        internal static bool PlaqueBold = true;
        /// <summary>
        /// The letters' height as a share of the board's height, clamped to 0.1–1 when drawn; long
        /// names shrink further to fit the board's width.
        /// </summary>
        internal static float PlaqueLetters = 0.62f;

        // The stations of the frames last built, in her hull's metres.
        internal static List<float> LastStations = new List<float>();

        /// <summary>
        /// Unit axes of her hull mesh's frame: X forward, Y across, Z up.
        /// </summary>
        static readonly Vector3 X = new Vector3(1f, 0f, 0f), Y = new Vector3(0f, 1f, 0f), Z = new Vector3(0f, 0f, 1f);

        /// <summary>
        /// KeelsonHalf also marks the band beside her middle line that the frames, the ballast rows
        /// and the pump's pipe all keep out of.
        /// </summary>
        const float KeelsonHalf = 0.07f, KeelsonHigh = 0.11f;
        /// <summary>
        /// Sided is the frame's thickness along her length; moulded is its depth off her skin, half
        /// of which sets how far inboard a frame's line sits.
        /// </summary>
        const float FrameSided = 0.06f, FrameMoulded = 0.08f;
        /// <summary>
        /// Height of the rail's stanchions over her sheer; the cap rail and the walk walls are
        /// placed from it.
        /// </summary>
        const float RailHigh = 0.32f;
        /// <summary>
        /// Point size of the dynamic font; characterSize divides by it, so changing it alone leaves
        /// the letters the same size on the board.
        /// </summary>
        const int FontSize = 64;

        // What each fitting built for a ship, by her root's id: its seen copy and its walk copy.
        class Built
        {
            /// <summary>
            /// Walk may be null when she has no walk hull.
            /// </summary>
            public GameObject seen, walk;
        }
        /// <summary>
        /// An entry here marks the fitting as built for that root: the build returns early on a
        /// second call, and Register offers only what it finds here.
        /// </summary>
        static readonly Dictionary<int, Built> _rails = new Dictionary<int, Built>();
        static readonly Dictionary<int, Built> _nets = new Dictionary<int, Built>();
        static readonly Dictionary<int, Built> _ratlines = new Dictionary<int, Built>();
        /// <summary>
        /// HashSet.Add returns false for a root already seen, which stops a second registration.
        /// </summary>
        static readonly HashSet<int> _registered = new HashSet<int>();

        // Keeps a fitting built for her, hidden until bought, with its walk copy under her walk hull.
        static GameObject Keep(Dictionary<int, Built> into, Transform root, GameObject seen, Transform walk, Func<Transform, GameObject> walkCopy)
        {
            // Hidden until bought; Offer shows or hides it with its option.
            seen.SetActive(false);
            MeshFilter walkHull = GallusMesh.WalkHullFilter(walk);
            // The walk copy is made under the walk hull's own transform, so it lines up with the
            // seen copy only as far as the two hulls share a frame.
            GameObject w = walkHull != null ? walkCopy(walkHull.transform) : null;
            if (w != null) w.SetActive(false);
            // A second Keep for the same root replaces the earlier entry.
            into[root.GetInstanceID()] = new Built { seen = seen, walk = w };
            return w;
        }

        // A name plaque drawn on her: its letters and its board's size.
        class Plaque
        {
            public TextMesh text;
            /// <summary>
            /// The board's size, which RefreshPlaques uses to shrink long names.
            /// </summary>
            public float width, height;
        }
        /// <summary>
        /// Plaques of every ship; those whose TextMesh has been destroyed are dropped on the next
        /// refresh.
        /// </summary>
        static readonly List<Plaque> _plaques = new List<Plaque>();

        // ---------------------------------------------------------------- her hull

        // Her seen hull and its shape, or null (said in the log) where it cannot be read.
        static MeshFilter HullOf(Transform root, ManualLogSource log, string feature, out GallusMesh.Hull shape)
        {
            // Set first so callers see null on every early return.
            shape = null;
            MeshFilter hull = GallusMesh.HullFilter(root);
            // The mesh must be readable because its vertices and triangles are read to build the
            // fittings.
            if (hull == null || hull.sharedMesh == null || !hull.sharedMesh.isReadable)
            {
                log.LogWarning("Gallus " + feature + ": her hull cannot be read on '" + root.name + "' - nothing built.");
                return null;
            }
            shape = new GallusMesh.Hull(hull.sharedMesh);
            return hull;
        }

        // The points of her decks, in her hull's frame, down to 0.45 under her hull's top.
        static List<Vector3> DeckPoints(Transform root, Transform hullT, float top)
        {
            // Only meshes named GAL_deck* count, not her walk copies; each vertex goes through
            // world space into the hull's frame.
            List<Vector3> deck = new List<Vector3>();
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.name.StartsWith("GAL_deck")) continue;
                if (GallusMesh.UnderWalk(mf.transform) || !mf.sharedMesh.isReadable) continue;
                foreach (Vector3 v in mf.sharedMesh.vertices)
                {
                    Vector3 p = hullT.InverseTransformPoint(mf.transform.TransformPoint(v));
                    // Only points near the top are kept: with a hull top of 2.0, a point must lie
                    // above z 1.55.
                    if (p.z > top - 0.45f) deck.Add(p);
                }
            }
            return deck;
        }

        // The underside of her deck and its beams at x: the lowest deck point within reach.
        static float DeckUnder(List<Vector3> deck, float x, float reach, float fallback)
        {
            // The lowest point within reach in x is the underside of planking or beam there; with
            // no point in reach the fallback is returned.
            float z = float.MaxValue;
            foreach (Vector3 p in deck)
                if (Mathf.Abs(p.x - x) < reach && p.z < z) z = p.z;
            return z < float.MaxValue ? z : fallback;
        }

        // Her deck beams: the stations where her deck reaches down below its planking.
        static List<float> Beams(List<Vector3> deck)
        {
            List<float> beams = new List<float>();
            if (deck.Count == 0) return beams;
            // The deck's length is cut into 5 cm bins; a 6 m deck gives n = 121.
            float x0 = float.MaxValue, x1 = float.MinValue;
            foreach (Vector3 p in deck) { x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x); }
            int n = Mathf.CeilToInt((x1 - x0) / 0.05f) + 1;
            float[] low = new float[n];
            for (int i = 0; i < n; i++) low[i] = float.MaxValue;
            foreach (Vector3 p in deck)
            {
                // Each point falls into its nearest bin, clamped so the far end stays inside the
                // array.
                int i = Mathf.Clamp(Mathf.RoundToInt((p.x - x0) / 0.05f), 0, n - 1);
                if (p.z < low[i]) low[i] = p.z;
            }
            List<float> seen = new List<float>();
            // Empty bins are left out so they cannot pull the median.
            foreach (float z in low) if (z < float.MaxValue) seen.Add(z);
            if (seen.Count == 0) return beams;
            seen.Sort();
            // The median of the bins' lowest points is taken as her planking's underside; most
            // bins see only planking, so beams stand out below it.
            float planks = seen[seen.Count / 2];
            int start = -1;
            // Running to n inclusive closes a run of beam bins that reaches the deck's last bin.
            for (int i = 0; i <= n; i++)
            {
                // A bin is a beam where it reaches at least 2.5 cm below the planking.
                bool beam = i < n && low[i] < planks - 0.025f;
                if (beam && start < 0) start = i;
                if (!beam && start >= 0)
                {
                    // Only runs narrower than 0.35 m count as beams, and the station is the run's
                    // middle: bins 10 to 12 give x0 + 0.55, bin 11's centre.
                    if ((i - start) * 0.05f < 0.35f) beams.Add(x0 + (start + i - 1) * 0.5f * 0.05f);
                    start = -1;
                }
            }
            return beams;
        }

        // The frames' stations: under each beam and perBay - 1 more between, or at spacing.
        static List<float> Stations(List<float> beams, Bounds b, float spacing, int perBay)
        {
            List<float> st = new List<float>();
            // With two or more beams, each bay gets perBay stations starting at its after beam:
            // beams at 0 and 1.2 with perBay 3 give 0, 0.4 and 0.8.
            if (perBay > 0 && beams.Count >= 2)
            {
                for (int i = 0; i + 1 < beams.Count; i++)
                    for (int k = 0; k < perBay; k++)
                        st.Add(Mathf.Lerp(beams[i], beams[i + 1], k / (float)perBay));
                // The last beam closes the run, since the loop stops short of each bay's forward
                // beam.
                st.Add(beams[beams.Count - 1]);
                return st;
            }
            // Otherwise the stations run evenly from 0.5 m in from each end: from -2.5 to 2.5 at
            // spacing 0.6 gives n = round(8.33) = 8, so 9 stations 0.625 m apart.
            float x0 = b.min.x + 0.5f, x1 = b.max.x - 0.5f;
            // Spacing is held to at least 0.1 m and n to at least 1, so a short hull still gets
            // two stations.
            int n = Mathf.Max(1, Mathf.RoundToInt((x1 - x0) / Mathf.Max(0.1f, spacing)));
            for (int i = 0; i <= n; i++) st.Add(Mathf.Lerp(x0, x1, i / (float)n));
            return st;
        }

        // The inside of her hull at x on one side, from beside the keelson up to zTop: rays fanned
        // out from her middle, each meeting her inner skin, with the skin's inboard normal.
        static List<Vector3[]> Girth(GallusMesh.Hull h, float x, float side, float zFloor, float zTop)
        {
            List<Vector3[]> pts = new List<Vector3[]>();
            // Only the triangles found at this station are tested by the rays below.
            List<int> tris = GallusMesh.TrisAt(h, x, false);
            // Rays start on her middle line, halfway between her floor and the deck's underside.
            Vector3 o = new Vector3(x, 0f, (zFloor + zTop) * 0.5f);
            Vector3 last = Vector3.zero;
            // 29 rays from 86 degrees down to 86 degrees up, so the points come in order from her
            // bottom up her side.
            for (float a = -86f; a <= 86f; a += 6f)
            {
                float r = a * Mathf.Deg2Rad;
                Vector3 d = new Vector3(0f, side * Mathf.Cos(r), Mathf.Sin(r));
                Vector3 p, n;
                // A ray that misses her skin is skipped and the fan goes on.
                if (!GallusMesh.Ray(h, tris, o, d, out p, out n)) continue;
                // Hits within the keelson's half width of the middle line are dropped, so no frame
                // runs through the keelson.
                if (Mathf.Abs(p.y) < KeelsonHalf + 0.01f) continue;
                if (p.z > zTop)
                {
                    // The last stretch up to the deck's underside.
                    if (pts.Count > 0 && last.z < zTop)
                    {
                        // The fraction of the last step that lies below zTop; the point there ends
                        // the frame exactly at the deck's underside.
                        float w = (zTop - last.z) / (p.z - last.z);
                        pts.Add(new[] { Vector3.Lerp(last, p, w), n });
                    }
                    // Nothing above the deck's underside is kept.
                    break;
                }
                pts.Add(new[] { p, n });
                // Remembered so a later point over zTop can be cut back to zTop.
                last = p;
            }
            return pts;
        }

        // ---------------------------------------------------------------- frames and keelson

        internal static void BuildRibs(Transform root, Transform walk, float spacing, int perBay, ManualLogSource log)
        {
            GallusMesh.Hull h;
            MeshFilter hull = HullOf(root, log, "ribs", out h);
            if (hull == null) return;
            // The frames object's name is the mark that she already has them; a second call
            // returns here before touching LastStations.
            if (hull.transform.Find("GALLUS_FRAMES") != null) return;
            // Replaced so BuildBallast sees this ship's stations only.
            LastStations = new List<float>();
            Bounds b = hull.sharedMesh.bounds;
            List<Vector3> deck = DeckPoints(root, hull.transform, h.top);
            List<float> beams = Beams(deck);
            // The same test Stations makes, kept for the log line.
            bool byBeams = perBay > 0 && beams.Count >= 2;
            List<float> stations = Stations(beams, b, spacing, perBay);

            // All frames and the keelson go into this one Parts and so into one mesh.
            Parts wood = new Parts { uvScale = 0.6f };
            int frames = 0;
            foreach (float x in stations)
            {
                Vector3 q, n;
                // Her keel's point at this station; a station with no bottom is skipped.
                if (!GallusMesh.Bottom(h, x, 0f, out q, out n)) continue;
                // The deck's underside within 0.3 m of the station, or 0.3 m under her hull's top
                // where no deck point is near.
                float top = DeckUnder(deck, x, 0.3f, h.top - 0.3f);
                // A station with less than 0.3 m between keel and deck gets no frame.
                if (top - q.z < 0.3f) continue;
                bool any = false;
                foreach (float side in new[] { -1f, 1f })
                {
                    List<Vector3[]> g = Girth(h, x, side, q.z, top);
                    for (int i = 0; i + 1 < g.Count; i++)
                    {
                        // Each point is moved half the frame's moulded depth along the inboard
                        // normal, so the frame lies on her skin rather than inside it.
                        Vector3 a = g[i][0] + g[i][1] * (FrameMoulded * 0.5f), c = g[i + 1][0] + g[i + 1][1] * (FrameMoulded * 0.5f);
                        // One box per pair of neighbouring points on the skin.
                        GallusMesh.AddBox(wood, GallusMesh.Along(a, c, X, FrameSided, FrameMoulded, 0.01f));
                        any = true;
                    }
                }
                // Only stations that got at least one piece count, and only they go into
                // LastStations.
                if (!any) continue;
                LastStations.Add(x);
                frames++;
            }

            // The keelson on her keel, from the forefoot to the heel, down in her bilge.
            List<Vector3> keel = new List<Vector3>();
            // Samples every 0.25 m, 0.2 m in from each end of the hull.
            for (float x = b.min.x + 0.2f; x < b.max.x - 0.2f; x += 0.25f)
            {
                Vector3 q, n;
                float top = DeckUnder(deck, x, 0.3f, h.top - 0.3f);
                // A point counts where there is more than 0.45 m from keel to deck; it sits half
                // the keelson's height up.
                if (GallusMesh.Bottom(h, x, 0f, out q, out n) && top - q.z > 0.45f) keel.Add(q + Z * (KeelsonHigh * 0.5f));
                else if (keel.Count > 1) break;
                else keel.Clear();
            }
            List<Box> keelson = new List<Box>();
            for (int i = 0; i + 1 < keel.Count; i++)
            {
                // Each keelson box runs between two neighbouring keel points, twice KeelsonHalf
                // across.
                Box bx = GallusMesh.Along(keel[i], keel[i + 1], Y, KeelsonHalf * 2f, KeelsonHigh, 0.01f);
                keelson.Add(bx);
                GallusMesh.AddBox(wood, bx);
            }

            // The name given here is the one checked on a later call.
            GallusMesh.MeshObject(hull.transform, "GALLUS_FRAMES", wood, GallusMesh.PlainWood(root));
            MeshFilter walkHull = GallusMesh.WalkHullFilter(walk);
            // Only the keelson gets a walk copy, not the frames.
            if (walkHull != null && keelson.Count > 0) GallusMesh.WalkBoxes(walkHull.transform, "GALLUS_KEELSON_WALK", keelson);
            // Length from first to last keel point, 0 when the keelson has fewer than two.
            float length = keel.Count > 1 ? keel[keel.Count - 1].x - keel[0].x : 0f;
            log.LogInfo("Gallus ribs: '" + root.name + "' " + frames + " frame(s) " + (byBeams
                    ? "under her " + beams.Count + " deck beams (" + perBay + " a bay)"
                    : (perBay > 0 ? "at " + spacing.ToString("F2") + " m (no deck beams found)" : "at " + spacing.ToString("F2") + " m"))
                + (frames > 0 ? " from x " + LastStations[0].ToString("F2") + " to " + LastStations[LastStations.Count - 1].ToString("F2") : "")
                + ", from her floor up to her deck; the keelson " + length.ToString("F2") + " m on her keel" + (walkHull != null ? ", walkable" : "") + ".");
        }

        // ---------------------------------------------------------------- stone ballast

        internal static void BuildBallast(Transform root, ManualLogSource log, int rows)
        {
            GallusMesh.Hull h;
            MeshFilter hull = HullOf(root, log, "ballast", out h);
            if (hull == null) return;
            // Stones sit between frames, so BuildRibs must have left at least two stations; these
            // are the stations of the last frames built, for whichever ship that was.
            if (LastStations == null || LastStations.Count < 2)
            {
                log.LogWarning("Gallus ballast: no frames on '" + root.name + "' - no stones.");
                return;
            }
            // Ballast already under her hull means it was built before.
            if (hull.transform.Find("GALLUS_BALLAST") != null) return;
            // Rows of 0 or less fill all four rows; more than four are held to four.
            int n = rows <= 0 ? 4 : Mathf.Min(rows, 4);
            // The band from the keelson's side out to BilgeHalf split into four rows, each at
            // least 4 cm wide; a stone's radius is 0.45 of a row.
            float row = Mathf.Max(0.04f, (GallusMesh.BilgeHalf - KeelsonHalf) / 4f);
            float r = row * 0.45f;
            Parts stone = new Parts { uvScale = 0.3f };
            int stones = 0;
            // From the stern well to the bow ladder, between each pair of frames.
            for (int i = 0; i + 1 < LastStations.Count; i++)
            {
                float xa = LastStations[i], xb = LastStations[i + 1];
                // Only bays lying wholly between x -3.3 and 3.5 get stones.
                if (xa < -3.3f || xb > 3.5f) continue;
                // Each end is pulled in by half a frame's thickness and a stone's radius so no
                // stone overlaps a frame.
                xa += FrameSided * 0.5f + r; xb -= FrameSided * 0.5f + r;
                // Stones about 2.1 radii apart: with 0.5 m free and r 0.05, floor(0.5 / 0.105) + 1
                // = 5 stones.
                int along = Mathf.Max(1, Mathf.FloorToInt((xb - xa) / (r * 2.1f)) + 1);
                for (int j = 0; j < along; j++)
                {
                    // A single stone sits midway; more are spread evenly from end to end.
                    float x = along == 1 ? (xa + xb) * 0.5f : Mathf.Lerp(xa, xb, j / (along - 1f));
                    for (int k = 0; k < n; k++)
                        foreach (float side in new[] { -1f, 1f })
                        {
                            // Row k's middle: the first row sits half a row outboard of the
                            // keelson's side.
                            float y = side * (KeelsonHalf + (k + 0.5f) * row);
                            Vector3 q, nn;
                            if (!GallusMesh.Bottom(h, x, y, out q, out nn)) continue;
                            // Each stone a little different, the same each time she loads.
                            float s = r * (0.8f + 0.3f * Mathf.Abs(Mathf.Sin(x * 37.1f + y * 91.7f + k)));
                            // Raised along her bottom's normal so the stone rests on her skin
                            // rather than in it.
                            Vector3 c = q + nn * (s * 0.9f);
                            // A stone whose centre falls outside her hull is left out.
                            if (!GallusMesh.Inside(h, c)) continue;
                            // Each stone is a six-sided tube lying along her length, 1.6 of its
                            // size long.
                            GallusMesh.AddTube(stone, c - X * (s * 0.8f), c + X * (s * 0.8f), s, 6);
                            stones++;
                        }
                }
            }
            Material grey = GallusMesh.Colour(root, "ballast_stone", new Color(0.46f, 0.44f, 0.41f), 0.1f, 0f);
            GallusMesh.MeshObject(hull.transform, "GALLUS_BALLAST", stone, grey);
            log.LogInfo("Gallus ballast: '" + root.name + "' " + stones + " stones in her bilge, " + n + " row(s) a side of the keelson" + (rows <= 0 ? " (the whole V)" : "") + ", between her frames from the stern well to the bow ladder.");
        }

        // ---------------------------------------------------------------- deck rail

        internal static void BuildRail(Transform root, Transform walk, ManualLogSource log)
        {
            GallusMesh.Hull h;
            MeshFilter hull = HullOf(root, log, "rail", out h);
            if (hull == null) return;
            // A root already in _rails has its rail; building again would add a second.
            if (_rails.ContainsKey(root.GetInstanceID())) return;
            Bounds b = hull.sharedMesh.bounds;
            Parts wood = new Parts { uvScale = 0.6f };
            List<Box> walls = new List<Box>();
            int stanchions = 0;
            Vector3[] aft = new Vector3[2];
            int si = 0;
            foreach (float side in new[] { -1f, 1f })
            {
                List<Vector3> foot = new List<Vector3>();
                // Stanchions about 0.55 m apart: a 6 m hull gives n = round(5.6 / 0.55) = 10.
                int n = Mathf.RoundToInt((b.size.x - 0.4f) / 0.55f);
                for (int i = 0; i <= n; i++)
                {
                    // Stations run from 0.25 m in from her stern to 0.15 m short of her bow.
                    float x = Mathf.Lerp(b.min.x + 0.25f, b.max.x - 0.15f, i / (float)n);
                    Vector3 top;
                    // Stations with no sheer, or where her sides come within 8 cm of the middle
                    // line near the stem, get no stanchion.
                    if (!GallusMesh.Sheer(h, x, side, out top) || Mathf.Abs(top.y) < 0.08f) continue;
                    // Moved 3 cm inboard: side is negative to larboard, so subtracting side times
                    // Y always moves toward the middle.
                    foot.Add(top - Y * (side * 0.03f));
                }
                for (int i = 0; i < foot.Count; i++)
                {
                    // One stanchion at each foot, RailHigh tall.
                    GallusMesh.AddBox(wood, GallusMesh.Along(foot[i], foot[i] + Z * RailHigh, X, 0.05f, 0.05f, 0f));
                    stanchions++;
                    if (i + 1 >= foot.Count) continue;
                    Vector3 a = foot[i], c = foot[i + 1];
                    // Between each pair of stanchions a board low down and a cap rail over their
                    // heads; walls gets one box the rail's full height for the walk copy.
                    GallusMesh.AddBox(wood, GallusMesh.Along(a + Z * 0.12f, c + Z * 0.12f, Z, 0.16f, 0.022f, 0.025f));
                    GallusMesh.AddBox(wood, GallusMesh.Along(a + Z * (RailHigh + 0.015f), c + Z * (RailHigh + 0.015f), Y, 0.08f, 0.03f, 0.04f));
                    walls.Add(GallusMesh.Along(a + Z * (RailHigh * 0.5f), c + Z * (RailHigh * 0.5f), Z, RailHigh, 0.05f, 0.025f));
                }
                // The first foot is the aftmost, since the stations run from stern to bow; si
                // counts the sides that found any.
                if (foot.Count > 0) aft[si++] = foot[0];
            }
            // The stern rail is built only when both sides have an aftmost stanchion.
            if (si == 2)
            {
                // Her stern rail, across from one side's aftmost stanchion to the other's.
                GallusMesh.AddBox(wood, GallusMesh.Along(aft[0] + Z * 0.12f, aft[1] + Z * 0.12f, Z, 0.16f, 0.022f, 0.025f));
                GallusMesh.AddBox(wood, GallusMesh.Along(aft[0] + Z * (RailHigh + 0.015f), aft[1] + Z * (RailHigh + 0.015f), X, 0.08f, 0.03f, 0.04f));
                walls.Add(GallusMesh.Along(aft[0] + Z * (RailHigh * 0.5f), aft[1] + Z * (RailHigh * 0.5f), Z, RailHigh, 0.05f, 0.025f));
            }
            // With no stanchions nothing is kept, so Register has no rail to offer.
            if (stanchions == 0)
            {
                log.LogWarning("Gallus rail: her sheer was not found on '" + root.name + "' - no rail.");
                return;
            }

            // Her scuppers, cut through her bulwark while the rail is fitted, each lined.
            List<GallusScuppers.Hole> holes = GallusScuppers.Plan(hull.sharedMesh, hull.transform, root, GallusMesh.UnderWalk);
            int lined;
            // Lining pieces for the holes; lined says how many holes got one.
            Parts sleeve = GallusScuppers.Sleeve(hull.sharedMesh, holes, out lined);

            GameObject seen = GallusMesh.MeshObject(hull.transform, "GALLUS_TOPGALLANT_RAIL", wood, GallusMesh.PlainWood(root));
            // The lining hangs under the rail, so it shows and hides with it.
            if (sleeve.T.Count > 0) GallusMesh.MeshObject(seen.transform, "GALLUS_SCUPPER_LINING", sleeve, GallusMesh.PlainWood(root));
            // The fields are set after AddComponent, so an OnEnable that runs as it is added finds
            // hull null and returns; the holes are cut when the rail is first shown.
            ScupperCut cut = seen.AddComponent<ScupperCut>();
            cut.hull = hull;
            cut.holes = holes;
            cut.log = log;
            // The walk copy holds only the wall boxes, not the stanchions or rails.
            GameObject walkCopy = Keep(_rails, root, seen, walk, w => GallusMesh.WalkBoxes(w, "GALLUS_TOPGALLANT_RAIL_WALK", walls));
            log.LogInfo("Gallus rail: '" + root.name + "' topgallant rail built - " + stanchions + " stanchions round her deck, "
                + RailHigh.ToString("F2") + " m over her sheer, " + holes.Count + " scupper(s) to cut through her bulwark (" + lined + " lined)"
                + (walkCopy != null ? ", walkable" : "") + "; fitted when bought.");
        }

        // Cuts her scuppers through her hull and its lining while the rail is fitted, and gives
        // them back as they were when it is not.
        internal class ScupperCut : MonoBehaviour
        {
            public MeshFilter hull;
            public List<GallusScuppers.Hole> holes;
            public ManualLogSource log;
            /// <summary>
            /// Per filter: [0] the mesh before cutting, [1] the cut mesh made from it.
            /// </summary>
            readonly Dictionary<MeshFilter, Mesh[]> _cuts = new Dictionary<MeshFilter, Mesh[]>();
            /// <summary>
            /// Shared by all instances, so Uncut finds the original for any cut mesh.
            /// </summary>
            static readonly Dictionary<Mesh, Mesh> _uncut = new Dictionary<Mesh, Mesh>();

            // Her mesh as it was before the scuppers were cut through it.
            internal static Mesh Uncut(Mesh m)
            {
                Mesh was;
                // A mesh that was never cut, or null, is returned as it is.
                return m != null && _uncut.TryGetValue(m, out was) ? was : m;
            }

            // Also called by the livery when it has put a new mesh on her hull: that one is cut in its turn.
            internal void OnEnable()
            {
                try
                {
                    // With no hull or no holes there is nothing to cut.
                    if (hull == null || holes == null || holes.Count == 0) return;
                    // Her lining is looked for beside her hull, under the same parent.
                    Transform lining = hull.transform.parent != null ? hull.transform.parent.Find("GALLUS_LINING") : null;
                    int faces = 0;
                    // The hull and, when found, the lining's filter are cut the same way.
                    foreach (MeshFilter mf in new[] { hull, lining != null ? lining.GetComponent<MeshFilter>() : null })
                    {
                        if (mf == null || mf.sharedMesh == null) continue;
                        Mesh[] was;
                        // A new cut is made when this filter has none yet, or when its mesh is
                        // neither the stored original nor the stored cut, as when another mesh has
                        // been put on her.
                        if (!_cuts.TryGetValue(mf, out was) || was[0] != mf.sharedMesh && was[1] != mf.sharedMesh)
                        {
                            int n;
                            was = new[] { mf.sharedMesh, GallusScuppers.Cut(mf.sharedMesh, holes, out n) };
                            _cuts[mf] = was;
                            // Recorded so Uncut can give back the mesh the cut came from.
                            _uncut[was[1]] = was[0];
                            faces += n;
                        }
                        // Both a fresh and a stored cut end up on the filter.
                        mf.sharedMesh = was[1];
                    }
                    // Logged only when new cuts were made, not each time the rail is shown.
                    if (faces > 0 && log != null) log.LogInfo("Gallus rail: " + holes.Count + " scupper(s) cut through her bulwark" + (lining != null ? " and its lining" : "") + " (" + faces + " faces).");
                }
                catch (Exception ex) { if (log != null) log.LogWarning("Gallus rail: scuppers - " + ex.Message); }
            }

            void OnDisable()
            {
                // A filter is restored only if it still carries our cut mesh; a mesh put on since
                // is left alone.
                foreach (KeyValuePair<MeshFilter, Mesh[]> cut in _cuts)
                    if (cut.Key != null && cut.Key.sharedMesh == cut.Value[1]) cut.Key.sharedMesh = cut.Value[0];
            }
        }

        // ---------------------------------------------------------------- bowsprit netting

        internal static void BuildNetting(Transform root, Transform walk, float reach, ManualLogSource log)
        {
            GallusMesh.Hull h;
            MeshFilter hull = HullOf(root, log, "netting", out h);
            if (hull == null) return;
            // A root in _nets already has its netting.
            if (_nets.ContainsKey(root.GetInstanceID())) return;
            MeshFilter sprit = null;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
                if (mf != null && mf.sharedMesh != null && mf.gameObject.name.StartsWith("GAL_bowsprit") && !GallusMesh.UnderWalk(mf.transform)) { sprit = mf; break; }
            if (sprit == null)
            {
                log.LogInfo("Gallus netting: '" + root.name + "' has no bowsprit (GAL_bowsprit) - no netting.");
                return;
            }
            // The bowsprit's tip: its farthest point forward.
            float tipX = float.MinValue;
            // The tip is the bowsprit's greatest x in her hull's frame.
            foreach (Vector3 v in sprit.sharedMesh.vertices)
                tipX = Mathf.Max(tipX, hull.transform.InverseTransformPoint(sprit.transform.TransformPoint(v)).x);
            Bounds b = hull.sharedMesh.bounds;
            // Her stem head: the foremost station where her sheer is found.
            Vector3 stem = Vector3.zero;
            bool haveStem = false;
            // Searches aft from her bow in 5 cm steps, at most 1.5 m, for her larboard sheer.
            for (float x = b.max.x - 0.02f; x > b.max.x - 1.5f; x -= 0.05f)
                if (GallusMesh.Sheer(h, x, -1f, out stem)) { haveStem = true; break; }
            // The whisker boom stands 1 m aft of her bow.
            float boomX = b.max.x - 1.0f;
            Vector3 beside;
            // The boom's station must have a sheer, and the tip must stand at least 0.2 m ahead of
            // the stem.
            if (!haveStem || !GallusMesh.Sheer(h, boomX, -1f, out beside) || tipX <= stem.x + 0.2f)
            {
                log.LogWarning("Gallus netting: her stem or bowsprit tip was not found on '" + root.name + "' - no netting.");
                return;
            }
            // The whole net lies flat at the stem head's height.
            float z = stem.z;
            // The net: stem, bowsprit tip, whisker boom's end, and the rail where the boom stands.
            Vector2[] net =
            {
                new Vector2(stem.x, 0f), new Vector2(tipX, 0f),
                new Vector2(boomX, beside.y - reach), new Vector2(boomX, beside.y)
            };
            Parts rope = new Parts { uvScale = 0.3f };
            // The outline's rope runs round all four corners, the last back to the first.
            for (int i = 0; i < net.Length; i++)
                GallusMesh.AddRope(rope, new Vector3(net[i].x, net[i].y, z), new Vector3(net[(i + 1) % net.Length].x, net[(i + 1) % net.Length].y, z), 0.012f);
            int lines = 0;
            // Lines across the net every 0.12 m along her, from just forward of the boom to the
            // tip.
            for (float x = boomX + 0.12f; x < tipX; x += 0.12f)
            {
                float y0, y1;
                if (Span(net, x, true, out y0, out y1)) { GallusMesh.AddRope(rope, new Vector3(x, y0, z), new Vector3(x, y1, z), 0.005f); lines++; }
            }
            // Lines along the net every 0.12 m across, from just inside the boom's end to her
            // middle line.
            for (float y = beside.y - reach + 0.12f; y < 0f; y += 0.12f)
            {
                float x0, x1;
                if (Span(net, y, false, out x0, out x1)) { GallusMesh.AddRope(rope, new Vector3(x0, y, z), new Vector3(x1, y, z), 0.005f); lines++; }
            }
            Parts spar = new Parts { uvScale = 0.6f };
            // The boom reaches 5 cm past each end of the net's side.
            GallusMesh.AddTube(spar, new Vector3(boomX, beside.y + 0.05f, z), new Vector3(boomX, beside.y - reach - 0.05f, z), 0.03f, 8);

            GameObject seen = GallusMesh.MeshObject(hull.transform, "GALLUS_BOWSPRIT_NETTING", rope, GallusMesh.Colour(root, "net_rope", new Color(0.72f, 0.64f, 0.48f), 0.05f, 0f));
            GallusMesh.MeshObject(seen.transform, "GALLUS_WHISKER_BOOM", spar, GallusMesh.PlainWood(root));
            Mesh floor = new Mesh { name = "GALLUS_BOWSPRIT_NETTING_walk" };
            floor.vertices = new[] { new Vector3(net[0].x, net[0].y, z), new Vector3(net[1].x, net[1].y, z), new Vector3(net[2].x, net[2].y, z), new Vector3(net[3].x, net[3].y, z) };
            // Each triangle is given in both windings, so the walk floor is two-sided.
            floor.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };
            floor.RecalculateBounds();
            GameObject walkCopy = Keep(_nets, root, seen, walk, w => GallusMesh.WalkMesh(w, "GALLUS_BOWSPRIT_NETTING_WALK", floor, null));
            log.LogInfo("Gallus netting: '" + root.name + "' a net on her larboard bow from the stem to the bowsprit's tip ("
                + (tipX - stem.x).ToString("F2") + " m) and a whisker boom " + reach.ToString("F2") + " m out, level with her rail at z "
                + z.ToString("F2") + ", " + lines + " lines across" + (walkCopy != null ? ", walkable" : "") + "; fitted when bought.");
        }

        // Where a line across a convex outline enters and leaves it: at x = c (alongX) or y = c.
        static bool Span(Vector2[] poly, float c, bool alongX, out float lo, out float hi)
        {
            lo = float.MaxValue; hi = float.MinValue;
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Length];
                float ca = alongX ? a.x : a.y, cb = alongX ? b.x : b.y;
                // Edges that lie wholly on one side of the line, or run parallel to it, are
                // skipped.
                if ((ca - c) * (cb - c) > 0f || Mathf.Approximately(ca, cb)) continue;
                // The fraction along the edge where it meets the line.
                float w = (c - ca) / (cb - ca);
                float o = alongX ? Mathf.Lerp(a.y, b.y, w) : Mathf.Lerp(a.x, b.x, w);
                lo = Mathf.Min(lo, o); hi = Mathf.Max(hi, o);
            }
            // A line that misses the outline leaves hi below lo and gives false; a crossing under
            // 2 cm long is also refused.
            return hi - lo > 0.02f;
        }

        // ---------------------------------------------------------------- ratlines

        internal static void BuildRatlines(Transform root, Transform walk, ManualLogSource log)
        {
            GallusMesh.Hull h;
            MeshFilter hull = HullOf(root, log, "ratlines", out h);
            if (hull == null) return;
            // A root in _ratlines already has them.
            if (_ratlines.ContainsKey(root.GetInstanceID())) return;
            // Each shroud as a line from its foot to its head, in her hull's frame, by side.
            List<Vector3[]>[] sides = { new List<Vector3[]>(), new List<Vector3[]>() };
            int shrouds = 0;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable || GallusMesh.UnderWalk(mf.transform)) continue;
                // Any mesh with "shroud" in its object's name, in any case, is taken as a shroud.
                if (mf.gameObject.name.IndexOf("shroud", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Each shroud is reduced to its lowest and highest vertex, its foot and head.
                Vector3 lo = new Vector3(0f, 0f, float.MaxValue), hi = new Vector3(0f, 0f, float.MinValue);
                foreach (Vector3 v in mf.sharedMesh.vertices)
                {
                    Vector3 p = hull.transform.InverseTransformPoint(mf.transform.TransformPoint(v));
                    if (p.z < lo.z) lo = p;
                    if (p.z > hi.z) hi = p;
                }
                // Shrouds under 1 m high, or whose foot is within 0.1 m of her middle line, are
                // left out.
                if (hi.z - lo.z < 1f || Mathf.Abs(lo.y) < 0.1f) continue;
                // Sorted to a side by the sign of its foot's y.
                sides[lo.y < 0f ? 0 : 1].Add(new[] { lo, hi });
                shrouds++;
            }
            if (shrouds == 0)
            {
                log.LogInfo("Gallus ratlines: '" + root.name + "' carries no shrouds - no ratlines.");
                return;
            }
            Parts rope = new Parts { uvScale = 0.3f };
            List<Box> rungs = new List<Box>();
            foreach (List<Vector3[]> s in sides)
            {
                // Sorted by the foot's x, so rungs run only between neighbours on one side.
                s.Sort((a, c) => a[0].x.CompareTo(c[0].x));
                for (int i = 0; i + 1 < s.Count; i++)
                {
                    Vector3[] a = s[i], c = s[i + 1];
                    // Rungs start 0.45 m over the higher foot and stop below the lower head.
                    float z0 = Mathf.Max(a[0].z, c[0].z) + 0.45f, z1 = Mathf.Min(a[1].z, c[1].z);
                    for (float z = z0; z < z1; z += 0.38f)
                    {
                        // Where each shroud crosses the rung's height, found along its straight
                        // line from foot to head.
                        Vector3 p = Vector3.Lerp(a[0], a[1], (z - a[0].z) / (a[1].z - a[0].z));
                        Vector3 q = Vector3.Lerp(c[0], c[1], (z - c[0].z) / (c[1].z - c[0].z));
                        // Rungs stop once the shrouds come within 0.18 m of each other toward
                        // their heads.
                        if ((p - q).magnitude < 0.18f) break;
                        GallusMesh.AddRope(rope, p, q, 0.009f);
                        // A box along each rung gives the walk copy something to climb.
                        rungs.Add(GallusMesh.Along(p, q, Z, 0.03f, 0.03f, 0f));
                    }
                }
            }
            // One shroud a side, or none with a neighbour, gives no rungs and nothing is kept.
            if (rungs.Count == 0)
            {
                log.LogInfo("Gallus ratlines: '" + root.name + "' has " + shrouds + " shroud(s), none with a neighbour to carry rungs - no ratlines.");
                return;
            }
            GameObject seen = GallusMesh.MeshObject(hull.transform, "GALLUS_RATLINES", rope, GallusMesh.Colour(root, "ratline_rope", new Color(0.30f, 0.25f, 0.18f), 0.05f, 0f));
            GameObject walkCopy = Keep(_ratlines, root, seen, walk, w => GallusMesh.WalkBoxes(w, "GALLUS_RATLINES_WALK", rungs));
            log.LogInfo("Gallus ratlines: '" + root.name + "' " + rungs.Count + " rungs across her " + shrouds + " shrouds, 0.38 m apart"
                + (walkCopy != null ? ", climbable" : "") + "; fitted when bought.");
        }

        // ---------------------------------------------------------------- the shipyard

        // The part's options, each hidden until bought; the first (as built) fitted.
        static void Offer(Transform root, Transform boat, BoatCustomParts cp, string part, string[] names, GameObject[] seen, GameObject[] walk, int[] price, ManualLogSource log, string logPrefix)
        {
            List<BoatPartOption> options = new List<BoatPartOption>();
            for (int i = 0; i < names.Length; i++)
            {
                // An option with no model gets an empty object under the boat: "Deck Rail" slot 0
                // becomes GALLUS_DECK_RAIL_0.
                if (seen[i] == null)
                {
                    seen[i] = new GameObject("GALLUS_" + part.ToUpperInvariant().Replace(' ', '_') + "_" + i);
                    seen[i].transform.SetParent(boat, false);
                }
                // All options start hidden; only the first is shown below.
                seen[i].SetActive(false);
                if (walk[i] != null) walk[i].SetActive(false);
                // The first option's label carries the part's name; the other two prices are the
                // price divided by 4 and by 3 in integers, so 90 gives 22 and 30.
                options.Add(GallusMesh.InitOption(seen[i], walk[i], i == 0 ? part + ": " + names[0] : names[i], price[i], price[i] / 4, price[i] / 3));
            }
            // The part starts on option 0, which matches the option shown below.
            cp.availableParts.Add(new BoatPart { category = 1, activeOption = 0, partOptions = options });
            seen[0].SetActive(true);
            if (walk[0] != null) walk[0].SetActive(true);
            // The new part's index is the last in availableParts.
            log.LogInfo(logPrefix + "'" + root.name + "' offers '" + part + "' (part " + (cp.availableParts.Count - 1) + ": " + string.Join(", ", names) + ") in the shipyard.");
        }

        internal static void Register(Transform root, Transform boat, Transform walk, ManualLogSource log, string pluginDir,
            bool rail, bool ratlines, bool netting, bool plaque, bool pump,
            float pumpScale, float pumpX, float pumpZ, float hammockLift, float pipeRun, float hammockStretch)
        {
            // Each root is registered once: Add fails on a repeat, and a failure below does not
            // clear it.
            if (root == null || boat == null || !_registered.Add(root.GetInstanceID())) return;
            BoatCustomParts cp = root.GetComponent<BoatCustomParts>();
            if (cp == null || cp.availableParts == null)
            {
                log.LogWarning("Gallus fittings: '" + root.name + "' has no shipyard parts - nothing offered.");
                return;
            }
            int id = root.GetInstanceID();
            Built b;
            // Each part has its own try, so one that fails does not stop the rest.
            try
            {
                // Offered only when the rail was built earlier; option 0 has no model of its own.
                if (rail && _rails.TryGetValue(id, out b))
                    Offer(root, boat, cp, "Deck Rail", new[] { "Toerail", "Topgallant Rail" }, new[] { null, b.seen }, new[] { null, b.walk }, new[] { 0, 120 }, log, "Gallus rail: ");
            }
            catch (Exception ex) { log.LogWarning("Gallus rail: " + ex.Message); }
            try
            {
                if (ratlines && _ratlines.TryGetValue(id, out b))
                    Offer(root, boat, cp, "Ratlines", new[] { "None", "Ratlines" }, new[] { null, b.seen }, new[] { null, b.walk }, new[] { 0, 40 }, log, "Gallus ratlines: ");
            }
            catch (Exception ex) { log.LogWarning("Gallus ratlines: " + ex.Message); }
            try
            {
                if (netting && _nets.TryGetValue(id, out b))
                    Offer(root, boat, cp, "Bowsprit Netting", new[] { "None", "Bowsprit Netting" }, new[] { null, b.seen }, new[] { null, b.walk }, new[] { 0, 50 }, log, "Gallus netting: ");
            }
            catch (Exception ex) { log.LogWarning("Gallus netting: " + ex.Message); }
            try
            {
                if (plaque) Plaques(root, boat, cp, log);
            }
            catch (Exception ex) { log.LogWarning("Gallus plaque: " + ex.Message); }
            try
            {
                if (pump) Pump(root, boat, cp, log, pumpScale, pumpX, pumpZ, pipeRun);
            }
            catch (Exception ex) { log.LogWarning("Gallus pump: " + ex.Message); }
            try
            {
                // Called without a setting; Hammocks itself returns when lift is 0 or less.
                Hammocks(root, log, hammockLift, hammockStretch);
            }
            catch (Exception ex) { log.LogWarning("Gallus hammocks: " + ex.Message); }
        }

        // ---------------------------------------------------------------- name plaque

        static void Plaques(Transform root, Transform boat, BoatCustomParts cp, ManualLogSource log)
        {
            GallusMesh.Hull h;
            MeshFilter hull = HullOf(root, log, "plaque", out h);
            if (hull == null) return;
            Bounds bb = hull.sharedMesh.bounds;
            const float W = 0.9f, H = 0.18f;
            // On her starboard bow, a little under her sheer, lying on her planking.
            float bx = bb.max.x - 1.5f;
            Vector3 sheer, p, n;
            GameObject bow = null;
            // The board's centre is found on her planking one board height under her sheer.
            if (GallusMesh.Sheer(h, bx, 1f, out sheer) && GallusMesh.Surface(h, bx, sheer.z - H, 1f, true, out p, out n))
            {
                // Along is her forward axis laid flat on the planking; up is crossed from the
                // normal and flipped if it points down, so the letters stand upright.
                Vector3 along = (X - n * Vector3.Dot(X, n)).normalized, up = Vector3.Cross(n, along);
                // Set 1.2 cm off her skin so the board does not sink into it.
                bow = Board(root, hull.transform, "GALLUS_PLAQUE_BOW", p + n * 0.012f, along, up.z < 0f ? -up : up, n, W, H);
            }
            // On her transom: her after end, across her middle, a little under her sheer there.
            GameObject stern = null;
            if (GallusMesh.Sheer(h, bb.min.x + 0.05f, 1f, out sheer))
                stern = Board(root, hull.transform, "GALLUS_PLAQUE_TRANSOM", new Vector3(bb.min.x - 0.012f, 0f, sheer.z - H * 0.9f), Y, Z, -X, W, H);
            if (bow == null && stern == null)
            {
                log.LogWarning("Gallus plaque: no place for a board found on '" + root.name + "' - no name plaque.");
                return;
            }
            // Option 0 is "None" with no model; Offer makes an empty one for it.
            List<string> names = new List<string> { "None" };
            List<GameObject> seen = new List<GameObject> { null };
            if (bow != null) { names.Add("Starboard Bow"); seen.Add(bow); }
            if (stern != null) { names.Add("Transom"); seen.Add(stern); }
            int[] price = new int[names.Count];
            // Each board costs 25; "None" is free.
            for (int i = 1; i < price.Length; i++) price[i] = 25;
            Offer(root, boat, cp, "Name Plaque", names.ToArray(), seen.ToArray(), new GameObject[names.Count], price, log, "Gallus plaque: ");
            // The new boards get their letters from the present Name settings.
            RefreshPlaques();
        }

        // A board with her name on it: a across it, u up it, out its face.
        static GameObject Board(Transform root, Transform hull, string name, Vector3 c, Vector3 a, Vector3 u, Vector3 outward, float w, float hgt)
        {
            Parts p = new Parts { uvScale = 0.6f };
            // Half depth 0.012, so the face stands 1.2 cm out from c.
            GallusMesh.AddBox(p, GallusMesh.MakeBox(c, a, u, outward, new Vector3(w * 0.5f, hgt * 0.5f, 0.012f)));
            GameObject board = GallusMesh.MeshObject(hull, name, p, GallusMesh.Colour(root, "plaque_board", new Color(0.10f, 0.10f, 0.11f), 0.4f, 0f));
            // Letters share the board's layer.
            GameObject letters = new GameObject(name + "_NAME") { layer = board.layer };
            letters.transform.SetParent(board.transform, false);
            // Set 1.5 mm proud of the board's face so they are not hidden in it.
            letters.transform.localPosition = c + outward * 0.0135f;
            // The letters face out: seen from outboard, they read along a.
            letters.transform.localRotation = Quaternion.LookRotation(-outward, u);
            letters.AddComponent<MeshRenderer>();
            TextMesh tm = letters.AddComponent<TextMesh>();
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = FontSize;
            // Registered so RefreshPlaques draws its name.
            _plaques.Add(new Plaque { text = tm, width = w, height = hgt });
            return board;
        }

        // Every plaque drawn again from the Name settings.
        internal static void RefreshPlaques()
        {
            // Plaques of ships since destroyed are dropped first.
            _plaques.RemoveAll(pl => pl.text == null);
            if (_plaques.Count == 0) return;
            string want = string.IsNullOrEmpty(PlaqueFont) ? "Arial" : PlaqueFont.Trim();
            bool installed = false;
            foreach (string f in Font.GetOSInstalledFontNames())
                if (string.Equals(f, want, StringComparison.OrdinalIgnoreCase)) { installed = true; want = f; break; }
            if (!installed && want != "Arial")
            {
                if (GallusHoldFixPlugin.Log != null) GallusHoldFixPlugin.Log.LogInfo("Gallus plaque: the font '" + want + "' is not installed - Arial instead.");
                want = "Arial";
            }
            // One font is made for all plaques at each refresh.
            Font font = Font.CreateDynamicFontFromOSFont(want, FontSize);
            string name = PlaqueName ?? "";
            foreach (Plaque pl in _plaques)
            {
                // Letter height from the board: 0.18 × 0.62 gives 0.112 m.
                float hgt = pl.height * Mathf.Clamp(PlaqueLetters, 0.1f, 1f);
                // A letter is about 0.6 of its height wide (bold a little more): long names shrink to fit.
                float wide = name.Length * hgt * (PlaqueBold ? 0.66f : 0.6f);
                // A 12-letter bold name is 12 × 0.112 × 0.66 = 0.884 m wide, over 0.9 of a 0.9 m
                // board, so it is scaled by 0.81 / 0.884 to about 0.102 m.
                if (wide > pl.width * 0.9f) hgt *= pl.width * 0.9f / wide;
                TextMesh tm = pl.text;
                tm.text = name;
                tm.font = font;
                tm.fontStyle = PlaqueBold ? FontStyle.Bold : FontStyle.Normal;
                tm.characterSize = hgt * 10f / FontSize;
                tm.color = PlaqueColour;
                MeshRenderer mr = tm.GetComponent<MeshRenderer>();
                if (mr != null && font != null && font.material != null)
                {
                    mr.sharedMaterial = font.material;
                    // The font's material is shared by every plaque drawn with it, so the colour
                    // applies to all of them.
                    mr.sharedMaterial.color = PlaqueColour;
                }
            }
        }

        // ---------------------------------------------------------------- bilge pump

        // Old Chronian Fixes' bilge pump: the GameObject its plugin holds for the Caelanor's pump.
        static GameObject FindPump(out string why)
        {
            why = null;
            foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // The plugin is found by its metadata name among those the chainloader has loaded.
                if (info == null || info.Metadata == null || info.Metadata.Name != "Old Chronian Fixes") continue;
                // Found but with no instance, the reason says it did not start.
                if (info.Instance == null) { why = "Old Chronian Fixes is installed but did not start"; return null; }
                // Every GameObject field with "pump" in its name, static or not, from the plugin's
                // type up to MonoBehaviour; the first that holds an object is taken.
                for (Type t = info.Instance.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (f.FieldType == typeof(GameObject) && f.Name.IndexOf("pump", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            GameObject go = f.GetValue(f.IsStatic ? null : info.Instance) as GameObject;
                            if (go != null) return go;
                        }
                // The plugin is there but no such field holds an object.
                why = "Old Chronian Fixes " + info.Metadata.Version + " holds no bilge pump";
                return null;
            }
            why = "Old Chronian Fixes is not loaded";
            return null;
        }

        static void Pump(Transform root, Transform boat, BoatCustomParts cp, ManualLogSource log, float scale, float along, float across, float pipeRun)
        {
            string why;
            GameObject proto = FindPump(out why);
            if (proto == null)
            {
                log.LogInfo("Gallus pump: " + why + " - no Bilge Pump at the shipyard (it is the Caelanor's pump from Old Chronian Fixes).");
                return;
            }
            GallusMesh.Hull h;
            MeshFilter hull = HullOf(root, log, "pump", out h);
            if (hull == null) return;
            Transform hullT = hull.transform;
            // Her rudder stock: the forward top of her rudder, on her middle line.
            MeshRenderer rudder = GallusMesh.SeenRenderer(root, "GAL_rudder");
            MeshFilter rf = rudder != null ? rudder.GetComponent<MeshFilter>() : null;
            // With no readable rudder, the stock is her after end on her middle line at z 0.
            Vector3 stock = new Vector3(hull.sharedMesh.bounds.min.x, 0f, 0f);
            if (rf != null && rf.sharedMesh != null && rf.sharedMesh.isReadable)
            {
                // The greatest x and greatest z are taken separately, possibly from different
                // vertices.
                float fx = float.MinValue, tz = float.MinValue;
                foreach (Vector3 v in rf.sharedMesh.vertices)
                {
                    Vector3 q = hullT.InverseTransformPoint(rf.transform.TransformPoint(v));
                    fx = Mathf.Max(fx, q.x); tz = Mathf.Max(tz, q.z);
                }
                stock = new Vector3(fx, 0f, tz);
            }
            // Metres at her present size, along her and across her (starboard negative, her +y starboard).
            Vector3 fore = root.InverseTransformDirection(hullT.TransformDirection(X)).normalized;
            Vector3 star = root.InverseTransformDirection(hullT.TransformDirection(Y)).normalized;
            Vector3 up = root.InverseTransformDirection(hullT.TransformDirection(Z)).normalized;
            // From the stock, along her forward and across her; a positive across moves toward her
            // -y.
            Vector3 spot = root.InverseTransformPoint(hullT.TransformPoint(stock)) + fore * along - star * across;
            Vector3 local = hullT.InverseTransformPoint(root.TransformPoint(spot));
            List<Vector3> deck = DeckPoints(root, hullT, h.top);
            float deckZ = float.MinValue;
            foreach (Vector3 p in deck)
                if (Mathf.Abs(p.x - local.x) < 0.3f && Mathf.Abs(p.y - local.y) < 0.3f) deckZ = Mathf.Max(deckZ, p.z);
            // With no deck point near, the deck is taken 0.15 m under her hull's top.
            if (deckZ == float.MinValue) deckZ = h.top - 0.15f;
            // Kept on her deck, clear of her sides.
            float room = GallusMesh.InsideHalfWidth(h, local.x, deckZ) - 0.15f;
            local.y = Mathf.Clamp(local.y, -room, room);
            // The foot in the root's space, used as the pump's position under the boat.
            Vector3 foot = root.InverseTransformPoint(hullT.TransformPoint(new Vector3(local.x, local.y, deckZ)));

            GameObject seen = new GameObject("GALLUS_BILGE_PUMP") { layer = root.gameObject.layer };
            // Hidden from the start; Offer shows it when bought.
            seen.SetActive(false);
            seen.transform.SetParent(boat, false);
            seen.transform.localPosition = foot;
            // Turned to face her forward with her up.
            seen.transform.localRotation = Quaternion.LookRotation(fore, up);
            // The pump's own pieces, each copied at its pose in the pump, cut down to size.
            GameObject body = new GameObject("pump") { layer = seen.layer };
            body.transform.SetParent(seen.transform, false);
            // Only this child is scaled, so the pipe under seen keeps her size.
            body.transform.localScale = Vector3.one * scale;
            int pieces = 0;
            foreach (MeshFilter mf in proto.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                GameObject piece = new GameObject(mf.gameObject.name) { layer = seen.layer };
                piece.transform.SetParent(body.transform, false);
                // Each piece keeps its pose relative to the pump it is copied from; its scale is
                // the original's world scale.
                piece.transform.localPosition = proto.transform.InverseTransformPoint(mf.transform.position);
                piece.transform.localRotation = Quaternion.Inverse(proto.transform.rotation) * mf.transform.rotation;
                piece.transform.localScale = mf.transform.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                // Materials are shared with the original, not copied.
                piece.AddComponent<MeshRenderer>().sharedMaterials = mr != null ? mr.sharedMaterials : new Material[0];
                pieces++;
            }
            // Its pipe: down through her deck to her bottom beside the keelson, then forward.
            List<Vector3> run = new List<Vector3> { new Vector3(local.x, local.y, deckZ) };
            float side = local.y < 0f ? -1f : 1f;
            // 4 cm outboard of the keelson, on the pump's side.
            float pipeY = side * (KeelsonHalf + 0.04f);
            // Root units per hull unit: with a hull unit 1.2 world units long and a root unit 1, k
            // is 1.2.
            float k = hullT.TransformVector(X).magnitude / Mathf.Max(0.001f, root.TransformVector(Vector3.forward).magnitude);
            for (float d = 0f; d <= pipeRun + 0.001f; d += 0.5f)
            {
                // Points every 0.5 m in root units, turned into hull units by k; the last is held
                // at pipeRun.
                float x = local.x + Mathf.Min(d, pipeRun) / Mathf.Max(0.01f, k);
                Vector3 q, n;
                // The pipe stops at the first station with no bottom.
                if (!GallusMesh.Bottom(h, x, pipeY, out q, out n)) break;
                run.Add(new Vector3(x, pipeY, q.z + 0.04f));
                // With no forward run, the pipe is only the drop to her bottom.
                if (pipeRun <= 0f) break;
            }
            Parts pipe = new Parts { uvScale = 0.4f };
            for (int i = 0; i + 1 < run.Count; i++) GallusMesh.AddTube(pipe, run[i], run[i + 1], 0.025f, 8);
            // Built in her hull's frame, then moved under the pump keeping its world pose, so it
            // shows and hides with the pump.
            GameObject pipeGo = GallusMesh.MeshObject(hullT, "GALLUS_BILGE_PIPE", pipe, GallusMesh.Colour(root, "pump_pipe", new Color(0.20f, 0.19f, 0.18f), 0.3f, 0.5f));
            pipeGo.transform.SetParent(seen.transform, true);
            // The drop's length in root units.
            float drop = run.Count > 1 ? (run[1] - run[0]).magnitude * k : 0f;
            Offer(root, boat, cp, "Bilge Pump", new[] { "None", "Old Chronian Bilge Pump" }, new[] { null, seen }, new GameObject[2], new[] { 0, 90 }, log, "Gallus pump: ");
            log.LogInfo("Gallus pump: Old Chronian Fixes' pump (" + pieces + " piece(s)) at " + scale.ToString("F2") + " of the Caelanor's, "
                + along.ToString("F2") + " m along and " + across.ToString("F2") + " m across from her rudder stock, its pipe "
                + drop.ToString("F2") + " m down to her bottom, then " + pipeRun.ToString("F2") + " m forward beside the keelson.");
        }

        // ---------------------------------------------------------------- hammocks

        static void Hammocks(Transform root, ManualLogSource log, float lift, float stretch)
        {
            // With no lift, nothing is lifted or stretched.
            if (lift <= 0f) return;
            List<Transform> lifted = new List<Transform>(), hung = new List<Transform>();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.IndexOf("hammock", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Only the outermost hammock transforms move, so a hammock's child is not lifted
                // twice.
                if (t.parent == null || t.parent.name.IndexOf("hammock", StringComparison.OrdinalIgnoreCase) < 0) lifted.Add(t);
                // Stretched are those with a mesh or a collider, children included.
                if (t.GetComponent<MeshFilter>() != null || t.GetComponent<Collider>() != null) hung.Add(t);
            }
            if (lifted.Count == 0)
            {
                log.LogInfo("Gallus hammocks: '" + root.name + "' has no hammocks - nothing lifted.");
                return;
            }
            // Her up in world space, taken once.
            Vector3 up = root.up;
            foreach (Transform t in lifted) t.position += up * lift;
            int stretched = 0;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            foreach (Transform t in hung)
            {
                // A stretch of 0 or less leaves every hammock its length.
                if (stretch <= 0f) break;
                // Longer along its longest level axis, about its own middle.
                MeshFilter mf = t.GetComponent<MeshFilter>();
                BoxCollider bc = t.GetComponent<BoxCollider>();
                // Bounds from the mesh, else from a box collider, else empty, which leaves no axis
                // to stretch.
                Bounds b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : bc != null ? new Bounds(bc.center, bc.size) : new Bounds();
                int axis = -1;
                float longest = 0f;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 dir = t.TransformVector(axes[i]);
                    // Only axes running at most 0.7 along her up count; the one with the greatest
                    // world length is chosen.
                    if (Mathf.Abs(Vector3.Dot(dir.normalized, up)) <= 0.7f && b.size[i] * dir.magnitude > longest) { axis = i; longest = b.size[i] * dir.magnitude; }
                }
                if (axis < 0) continue;
                // Her middle is taken before scaling, then the transform is moved back so it stays
                // put.
                Vector3 mid = t.TransformPoint(b.center), sc = t.localScale;
                sc[axis] *= 1f + stretch;
                t.localScale = sc;
                t.position += mid - t.TransformPoint(b.center);
                stretched++;
            }
            log.LogInfo("Gallus hammocks: '" + root.name + "' " + lifted.Count + " hammock part(s) lifted " + lift.ToString("F2") + " m"
                + (stretched > 0 ? ", " + stretched + " hammock(s) made " + (stretch * 100f).ToString("F0") + "% longer" : "") + ", clear of the rail.");
        }

        // ---------------------------------------------------------------- faces

        // The quad a-b-c-d, one-sided, turned so that it faces along `toward'.
        internal static void FaceToward(Parts p, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 toward, float uvScale)
        {
            // When a-b-c faces against toward, b and d swap, reversing the winding so the quad
            // faces toward.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), toward) < 0f)
            {
                Vector3 t = b; b = d; d = t;
            }
            // Held to at least 0.01 so the division cannot blow up.
            float s = Mathf.Max(0.01f, uvScale);
            // One texture repeat per uvScale of length: a 1.2 m edge at 0.6 gives u = 2.
            float u = (b - a).magnitude / s, v = (d - a).magnitude / s;
            GallusMesh.AddFace(p, a, b, c, d, Vector2.zero, new Vector2(u, 0f), new Vector2(u, v), new Vector2(0f, v));
        }
    }
}
