/*
 * Lays a teak picture over her deck mesh: every upward face is clipped at the hatch beam line into
 * an aft and a forward piece, and each piece is raised a few millimetres and mapped 1:1 onto one
 * of two photos. SetLook and Ensure attach one Watch per root, keyed by instance ID in a shared
 * table. Each frame the watcher first lays or hides the veneer, then reconciles the deck locker
 * pit, rebuilding it whenever its mode, laid state or wood changes. Last it turns each sliding
 * trapdoor into a flush lid or back again. Loaded textures, worn flags and flush-lid walk
 * transforms are static, so every watched ship shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GallusHoldFix
{
    // Lays a teak picture over her deck (aft and forward of the hatch beam line), turns her two sliding
    // hatches into flush teak lids while the deck is laid, and builds the deck locker pit: two leaves (or two
    // lift-off covers under the large deck), a margin of boards round the hole, the cut edge lined with her
    // beams' wood and, under the large deck, a seat at the pit's after end.

    internal static class GallusTeakDeck
    {
        /// <summary>
        /// Source deck x range in model metres: XA0 to XS is the width the aft photo spans, and XS
        /// to XB1 is the width the forward one spans.
        /// </summary>
        private const float XA0 = -6.7f;    // the source deck's stern rectangle
        private const float XB1 = 6.75f;
        /// <summary>
        /// Half the source beam: in Add, V = (y/ky + YM)/3.8, so y = -1.9 maps to 0, the middle
        /// line to 0.5 and y = 1.9 to 1.
        /// </summary>
        private const float YM = 1.9f;
        /// <summary>
        /// The hatch beam line in source metres, where each top face is split; Lay scales it by _kx
        /// before cutting.
        /// </summary>
        private const float XS = 2.2666674f;
        /// <summary>
        /// Height the laid faces and flush lids sit above the source deck, so the two surfaces
        /// never share a depth.
        /// </summary>
        private const float Lift = 0.006f;
        /// <summary>
        /// Also the depth of the locker leaves' slab and the thickness of the coaming's click box.
        /// </summary>
        private const float LidT = 0.03f;   // a lid is 3 cm thick
        private const float LidGap = 0.006f;
        /// <summary>
        /// The pit's after end in source metres; Near and LYO0 read it, while the forward end comes
        /// from the pit mode.
        /// </summary>
        private const float LX0 = -5.99f;
        // the layers every static pointer sees
        private const int PointerSees = -604165;

        // reflection for the game's hatch switch (see MakeFlush): GPButtonTrapdoor's own inMotion and walkCol
        private static FieldInfo _inMotion, _walkCol;

        /// <summary>
        /// Global switches read by every watcher on every frame; clearing one takes the hatches or
        /// the pit back down on the next Update.
        /// </summary>
        internal static bool FlushHatches = true;
        internal static bool DeckLockers = true;
        /// <summary>
        /// One watcher per root instance ID; a destroyed component compares equal to null, so the
        /// callers build a new one.
        /// </summary>
        private static readonly Dictionary<int, Watch> _watch = new Dictionary<int, Watch>();
        /// <summary>
        /// Loaded pictures by file name, shared by all watchers; only decoded successes are stored.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Worn flag per root, written by SetLook even when no watcher exists yet; Grey reads it.
        /// </summary>
        private static readonly Dictionary<int, bool> _worn = new Dictionary<int, bool>();
        /// <summary>
        /// Files already reported missing, so each one is warned about only once.
        /// </summary>
        private static readonly HashSet<string> _missing = new HashSet<string>();
        /// <summary>
        /// Walk-collision transforms of hatches currently laid flush; MakeFlush adds them and
        /// MakeSliding removes them.
        /// </summary>
        internal static readonly HashSet<Transform> FlushWalk = new HashSet<Transform>();

        /// <summary>
        /// Stores the look and sets again, so the next Update re-lays even when nothing else
        /// changed. With look 0 and no watcher, only the worn flag is recorded and no component is
        /// added.
        /// </summary>
        internal static void SetLook(Transform root, int look, bool worn = false)
        {
            if (root == null) return;
            // Written before the watcher lookup, so a later watcher still sees the flag.
            _worn[root.GetInstanceID()] = worn;
            try
            {
                Watch w;
                if (!_watch.TryGetValue(root.GetInstanceID(), out w) || w == null)
                {
                    // A plain look with no watcher has nothing to lay, so no component is
                    // attached.
                    if (look == 0) return;
                    w = root.gameObject.AddComponent<Watch>();
                    w.root = root;
                    _watch[root.GetInstanceID()] = w;
                }
                w.look = look;
                // Veneer treats again as a forced re-lay and clears it.
                w.again = true;
            }
            catch (Exception e)
            {
                Warn(e.Message);
            }
        }

        /// <summary>
        /// Attaches a watcher without touching look; a fresh Watch has look 0, so the pit is still
        /// built but no teak is laid and no hatch goes flush.
        /// </summary>
        internal static void Ensure(Transform root)
        {
            if (root == null) return;
            Watch w;
            // An existing live watcher is kept, with its look unchanged.
            if (_watch.TryGetValue(root.GetInstanceID(), out w) && w != null) return;
            w = root.gameObject.AddComponent<Watch>();
            w.root = root;
            _watch[root.GetInstanceID()] = w;
        }

        private static void Say(string s)
        {
            if (GallusHoldFixPlugin.Log != null) GallusHoldFixPlugin.Log.LogInfo("Gallus teak deck: " + s);
        }

        private static void Warn(string s)
        {
            if (GallusHoldFixPlugin.Log != null) GallusHoldFixPlugin.Log.LogWarning("Gallus teak deck: " + s);
        }

        // a picture from the mod's texture folder, loaded once
        private static Texture2D Picture(string file)
        {
            // A cached texture that Unity has since destroyed compares equal to null and is loaded
            // again.
            Texture2D t;
            if (_tex.TryGetValue(file, out t) && t != null) return t;
            // A null texture folder combines to the bare file name.
            string path = Path.Combine(GallusDress.TexDir ?? "", file);
            if (!File.Exists(path))
            {
                if (_missing.Add(file)) Warn("'" + file + "' is not in GallusTextures.");
                return null;
            }
            // The 2x2 size is a placeholder that LoadImage replaces; the last argument asks for
            // mipmaps, which trilinear filtering uses.
            t = new Texture2D(2, 2, TextureFormat.RGB24, true);
            // An undecodable file is neither cached nor added to _missing, so it is tried again on
            // the next call, without a warning.
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(t); return null; }
            t.name = file;
            // Clamped, because each picture covers its whole piece once and must not repeat at the
            // edges.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 8;
            _tex[file] = t;
            return t;
        }

        /// <summary>
        /// True only when the collider sits on a flush lid's walk transform itself, not on a child
        /// of it.
        /// </summary>
        internal static bool IsFlushLid(Collider c)
        {
            if (c == null) return false;
            // Destroyed transforms compare equal to null and are pruned before the lookup.
            FlushWalk.RemoveWhere(t => t == null);
            return FlushWalk.Contains(c.transform);
        }

        // the large pit's covers: clicked off, clicked back on
        internal class Covers : MonoBehaviour
        {
            public GameObject[] leaves;
            public GameObject closedWalk;
            public bool off;

            /// <summary>
            /// Toggles the covers: while off, both leaves and the shut-pit walk slabs are hidden; a
            /// second click shows them again.
            /// </summary>
            internal void Click()
            {
                off = !off;
                if (leaves != null)
                    foreach (GameObject l in leaves)
                        if (l != null) l.SetActive(!off);
                if (closedWalk != null) closedWalk.SetActive(!off);
            }
        }

        /// <summary>
        /// Click target shared by both pit kinds: if covers is set it wins and fold is not touched;
        /// BuildLockers sets only one of the two.
        /// </summary>
        internal class CoverButton : GoPointerButton
        {
            internal Covers covers;
            internal GallusCargoHatch.LidFold fold;

            public override void OnActivate(GoPointer activatingPointer)
            {
                if (covers != null) { covers.Click(); return; }
                if (fold != null) fold.Click();
            }
        }

        // the game's two sliding hatches: each becomes a flush lid while her deck is laid
        private class Flush
        {
            /// <summary>
            /// Key is matched against trapdoor object names in Hatch; x0, x1 and hy are scaled by
            /// the ship's growth in MakeFlush.
            /// </summary>
            public string key;
            public float x0, x1, hy;   // her source deck's extents in model metres
            public GPButtonTrapdoor door;
            /// <summary>
            /// failed stops all further work on this hatch for this watcher's life; on is true
            /// while the lid is laid flush.
            /// </summary>
            public bool on, failed;
            public int shown;   // the look her picture wears - swapped in place when the look changes
            public float slide;   // the door's own slide - saved off when the lid takes the trapdoor over
            public Vector3 pos0;
            /// <summary>
            /// Saved in MakeFlush and restored by MakeSliding: the pose, the trapdoor's box and its
            /// walk box, and the offset applied to its children.
            /// </summary>
            public Vector3 boxC0, boxS0, wPos0, wC0, wS0, shift;
            public Mesh mesh0, lid;   // the trapdoor's own mesh (saved off) and the flush lid that replaces it
            public Material[] mats0;
            public Material mat;   // the lid's own dressing
            public readonly List<Transform> kids = new List<Transform>();    // every child of the trapdoor
            public readonly List<Renderer> kidShown = new List<Renderer>();  // ... and the ones that were drawn
            public readonly List<MeshRenderer> bases = new List<MeshRenderer>();   // her raised base pieces
            public readonly List<Collider> baseWalk = new List<Collider>();
        }

        /// <summary>
        /// Polls its ship every frame. Lay and BuildLockers only run again when one of the
        /// remembered inputs changes, or after a timed retry.
        /// </summary>
        internal class Watch : MonoBehaviour
        {
            public Transform root;
            // the laid deck's look: 0 plain, 1 new, 2 weathered
            public int look;
            public bool again;
            /// <summary>
            /// Starts at -1 so the first Veneer with any look differs and lays.
            /// </summary>
            private int _lastLook = -1;
            private MeshFilter _deck, _hull;
            private Mesh _lastMesh;
            /// <summary>
            /// Lay picks the aft photo by this layout, so a change of deck house re-lays.
            /// </summary>
            private bool _lastHouse;   // the big deck house on, or the hatch-only layout
            /// <summary>
            /// Shared by Update, Lay and the others so that each watcher warns only once, whatever
            /// the cause.
            /// </summary>
            private bool _said;
            private GameObject _holder;
            private MeshFilter _aft, _fore;
            private MeshRenderer _aftR, _foreR;
            private Material _aftM, _foreM;
            /// <summary>
            /// Deck vertices in hull space, with per-vertex "faces up" flags, filled by ReadDeck
            /// and read by the cutting and height lookups.
            /// </summary>
            private Vector3[] _p;
            private bool[] _up;
            private int[] _tri;
            private Vector2[] _uv;
            private Mesh _readMesh;
            /// <summary>
            /// The hull's size over the source rectangle; every source-metre constant is multiplied
            /// by these before it is compared with hull-space points.
            /// </summary>
            private float _kx = 1f, _ky = 1f;   // this ship's growth against the source deck's rectangle
            /// <summary>
            /// Throttle times: deck search every 1.5 s, re-lay retry and re-read retry every 2 s.
            /// </summary>
            private float _nextFind, _nextLay, _nextRead;

            // her deck locker pit: 1 the small pit, 2 the large one
            private int _lockMode, _lockBuilt, _lockCut;
            private int _lockWood = -1;   // the look the margin's boards wear (0 plain, 1 new, 2 weathered)
            private bool _lockOn, _lockLaid, _lockGrey;
            private Material _trimM;
            private GameObject _seatWalk;
            private GameObject _lockers;
            private readonly List<GameObject> _lockWalk = new List<GameObject>();
            /// <summary>
            /// The fore and aft hatch extents in source metres; MakeFlush scales them, and only
            /// base pieces within 0.4 m of x0..x1 are matched to a hatch.
            /// </summary>
            private readonly Flush[] _hatches = new Flush[]
            {
                new Flush { key = "fore_hatch", x0 = 3.46f, x1 = 4.54f, hy = 0.43f },
                new Flush { key = "aft_hatch", x0 = -3.63f, x1 = -2.5f, hy = 0.46f },
            };

            /// <summary>
            /// Grey when the worn flag is set or the look is weathered; a root with no recorded
            /// flag counts as not worn.
            /// </summary>
            private bool Grey()
            {
                bool worn;
                _worn.TryGetValue(root.GetInstanceID(), out worn);
                return worn || look == 2;
            }

            /// <summary>
            /// Wood for the pit's boards: 0 keeps her own planks when the deck is not laid;
            /// otherwise 2 for the weathered look and 1 for any other.
            /// </summary>
            private int LockWood(bool laid)
            {
                if (!laid) return 0;
                return look != 2 ? 1 : 2;
            }

            /// <summary>
            /// The forward end depends on the current pit mode, so LX1 and LYO1 change with it.
            /// </summary>
            private float LX1 { get { return GallusCargoHatch.PitX1(_lockMode); } }
            private float LYO0 { get { return GallusCargoHatch.PitHalf(LX0); } }
            private float LYO1 { get { return GallusCargoHatch.PitHalf(LX1); } }

            /// <summary>
            /// Order matters: Veneer runs first, so _deck and the laid state are current before the
            /// pit and the hatches are reconciled. The first exception is logged with its stack and
            /// later ones are swallowed.
            /// </summary>
            private void Update()
            {
                try
                {
                    bool laid = Veneer();   // her deck down, or her old one back with a fault
                    // Read every frame, so switching the pit size in the game takes effect on the
                    // next Update.
                    _lockMode = GallusPlatforms.DeckLockersMode(root);
                    bool want = DeckLockers && _lockMode > 0;
                    // Searched again only while the deck is missing or inactive, and at most once
                    // every 1.5 s.
                    if (want && (_deck == null || !_deck.gameObject.activeInHierarchy)
                             && Time.time >= _nextFind) { _deck = FindDeck(); _nextFind = Time.time + 1.5f; }
                    // The pit can't be placed without a drawn deck mesh, so it is switched off
                    // until one shows up.
                    if (want && (_deck == null || !_deck.gameObject.activeInHierarchy
                                                || _deck.sharedMesh == null))
                        want = false;
                    // Mode 0 tells the game's cut to close the hole.
                    int cut = want ? _lockMode : 0;
                    // On any change, again is set, so Lay re-cuts the aft piece with or without
                    // the leaf openings, which it decides by _lockOn.
                    if (want != _lockOn || cut != _lockCut)
                    {
                        _lockOn = want; _lockCut = cut;
                        again = true;
                        // the game's hatch cut
                        GallusCargoHatch.DeckLockers(root, cut);
                        GallusPlatforms.SternLockerBulkhead(root, want);
                        // When switched off, all walk slabs are hidden; when switched back on, the
                        // seat is shown and the leaf slabs follow the covers' state.
                        if (!want) foreach (GameObject w in _lockWalk)
                                if (w != null && w.activeSelf) w.SetActive(false);
                        if (want) { if (_seatWalk != null) _seatWalk.SetActive(true);
                            Covers ca = _lockers != null ? _lockers.GetComponent<Covers>() : null;
                            if (ca != null && ca.closedWalk != null) ca.closedWalk.SetActive(!ca.off); }
                    }
                    // Re-read only when the deck mesh has changed; a failed read waits 2 s before
                    // the next try, and a success is not repeated because _readMesh now matches.
                    if (want && _deck.sharedMesh != _readMesh && Time.time >= _nextRead && !ReadDeck(_deck.sharedMesh))
                        _nextRead = Time.time + 2f;
                    // Rebuild when nothing is built yet or when the laid state, mode, board wood
                    // or grey state differs from what the pit was built with.
                    if (want && _p != null && (_lockers == null || _lockLaid != laid || _lockBuilt != _lockMode
                        || _lockWood != LockWood(laid) || _lockGrey != Grey()))
                    {
                        if (_lockers != null)
                        {
                            // Meshes made with new Mesh outlive their GameObject in Unity, so they
                            // are destroyed explicitly before the object.
                            foreach (MeshFilter f in _lockers.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.Destroy(f.sharedMesh);
                            UnityEngine.Object.Destroy(_lockers);
                            foreach (GameObject w in _lockWalk) if (w != null) UnityEngine.Object.Destroy(w);
                            _lockWalk.Clear();
                        }
                        BuildLockers(laid);
                    }
                    // The pit stays built while it is switched off; it is only hidden.
                    if (_lockers != null && _lockers.activeSelf != want) _lockers.SetActive(want);
                    // Hatches go flush only over a laid deck, so a plain deck always has sliding
                    // hatches.
                    foreach (Flush f in _hatches) Hatch(f, laid && FlushHatches);
                }
                catch (Exception e)
                {
                    // The flag is shared with Lay's warning, so only the first problem of either
                    // kind is reported.
                    if (!_said) Warn(e.Message + "\n" + e.StackTrace);
                    _said = true;
                }
            }

            // her laying: true while her deck shows the teak
            private bool Veneer()
            {
                // Setting _lastLook to 0 here makes any later non-zero look differ and re-lay.
                if (look == 0 || root == null) { if (_holder != null && _holder.activeSelf) _holder.SetActive(false); _lastLook = 0; return false; }
                if ((_deck == null || !_deck.gameObject.activeInHierarchy) && Time.time >= _nextFind)
                {
                    _deck = FindDeck(); _nextFind = Time.time + 1.5f;
                }
                if (_deck == null || !_deck.gameObject.activeInHierarchy || _deck.sharedMesh == null)
                {
                    if (_holder != null && _holder.activeSelf) _holder.SetActive(false);
                    // Clearing the mesh forces a full Lay when the deck shows again.
                    _lastMesh = null; return false;
                }
                bool house = GallusCargoHatch.BigHouseOn(root);   // the picture Lay reads her layout with
                // Re-lays on a forced request, a new mesh, a new look or a new layout; if the
                // holder was never built, for example because a picture was missing, it retries
                // every 2 s.
                if (again || _deck.sharedMesh != _lastMesh || look != _lastLook || house != _lastHouse
                          || (_holder == null && Time.time >= _nextLay)) { again = false; _nextLay = Time.time + 2f; Lay(house); }
                // Laid means the holder exists and is shown; Lay hides it when it can't lay or
                // finds no top face.
                return _holder != null && _holder.activeSelf;
            }

            // her deck mesh, drawn and not an add-on's, under her setup
            private MeshFilter FindDeck()
            {
                foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.name.StartsWith("GAL_deck")) continue;
                    if (GallusMesh.UnderWalk(mf.transform)) continue;   // hers, not an add-on's
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    if (mr == null || !mr.enabled) continue;
                    for (Transform t = mf.transform; t != null && t != root; t = t.parent)
                        if (t.name == "SETUP pleasure") return mf;
                }
                return null;
            }

            private void Lay(bool house)
            {
                Mesh src = _deck.sharedMesh;
                _hull = GallusMesh.HullFilter(root);
                _lastMesh = src; _lastLook = look; _lastHouse = house;
                // Without a hull there is no frame to pose in or to measure growth from, and an
                // unreadable mesh can't give up its vertices.
                if (_hull == null || !src.isReadable)
                {
                    if (_holder != null) _holder.SetActive(false);
                    if (!_said) Warn((_hull == null ? "no hull found" : "her deck mesh '" + src.name + "' cannot be read")
                        + " - her plain teak boards stay.");
                    _said = true; return;
                }
                // For example, look 2 with the house layout loads
                // "deck_teak_laid_weathered_aft_house.jpg" and
                // "deck_teak_laid_weathered_fore.jpg".
                string suffix = look == 2 ? "_weathered" : "";   // her new boards, or their grey cut
                Texture2D ta = Picture("deck_teak_laid" + suffix + "_aft_" + (house ? "house" : "hatches") + ".jpg");
                Texture2D tf = Picture("deck_teak_laid" + suffix + "_fore.jpg");
                // Missing either picture hides the whole laid deck instead of laying half of it.
                if (ta == null || tf == null) { if (_holder != null) _holder.SetActive(false); return; }
                // Refreshes positions, up flags and growth, so cx and the UVs use this ship's
                // size.
                ReadDeck(src);
                int[] tri = _tri;
                var PA = new List<Vector3>(); var UA = new List<Vector2>(); var TA = new List<int>();
                var PF = new List<Vector3>(); var UF = new List<Vector2>(); var TF = new List<int>();
                // the hatch beam line: each top face is cut there into an aft and a forward piece
                float cx = XS * _kx;
                int top = 0;   // her top faces
                var poly = new List<Vector3>(4);
                var kept = new List<Vector3>(8);
                // Only faces with all three vertices flagged up are laid; walls and undersides are
                // skipped.
                for (int t = 0; t + 2 < tri.Length; t += 3)
                {
                    int i0 = tri[t], i1 = tri[t + 1], i2 = tri[t + 2];
                    if (!_up[i0] || !_up[i1] || !_up[i2]) continue;
                    top++;
                    poly.Clear(); poly.Add(_p[i0]); poly.Add(_p[i1]); poly.Add(_p[i2]);
                    // Each triangle is clipped twice against the same line: a triangle that
                    // crosses it gives a piece on each side, and one wholly on one side gives an
                    // empty list for the other, which Add drops.
                    Cut(poly, cx, true, kept);
                    // Near rejects pieces clear of the pit's length cheaply; the rest have both
                    // leaf openings cut out, so the leaves show through.
                    if (_lockOn && kept.Count >= 3 && Near(kept))
                        // the pit's leaves are cut out of the aft piece
                        foreach (List<Vector3> leaf in RoundLids(kept)) Add(leaf, PA, UA, TA, _kx, _ky, XA0, XS);
                    else Add(kept, PA, UA, TA, _kx, _ky, XA0, XS);
                    Cut(poly, cx, false, kept);
                    // The forward piece spans XS to XB1 of its own picture, so the two photos meet
                    // at the beam line.
                    Add(kept, PF, UF, TF, _kx, _ky, XS, XB1);
                }
                // Built once and then reused; later lays only swap its meshes and materials.
                if (_holder == null)
                {
                    _holder = new GameObject("GALLUS_TEAK_DECK"); _holder.layer = _deck.gameObject.layer;
                    // Posed on the hull because every vertex was put into hull space by ReadDeck.
                    GallusMesh.Pose(_holder.transform, _hull.transform);
                    Piece("aft", out _aft, out _aftR); Piece("fore", out _fore, out _foreR);
                }
                // Re-dressed on every lay, so a change of look swaps both pictures in place.
                Material srcMat = _deck.GetComponent<MeshRenderer>().sharedMaterial;
                Dress(ref _aftM, srcMat, ta, _aftR);
                Dress(ref _foreM, srcMat, tf, _foreR);
                Fill(_aft, "GALLUS_teak_deck_aft", PA, UA, TA);
                Fill(_fore, "GALLUS_teak_deck_fore", PF, UF, TF);
                // Shown only if some top face was found; Veneer then reports the deck as laid.
                _holder.SetActive(top > 0);
                Say("laid " + (look == 2 ? "weathered " : "") + "teak over her deck '" + src.name + "' (" + top + " top face(s) of " + (tri.Length / 3)
                    + "; " + (TA.Count / 3) + " triangle(s) aft, " + (TF.Count / 3) + " forward; the " + (house ? "deck house" : "hatches") + " layout; her growth " + _kx.ToString("F3") + " x " + _ky.ToString("F3") + ")"
                    + (top == 0 ? " - NO top faces found, nothing laid" : "") + ".");
            }

            // her deck's positions in hull space and which of them face up
            private bool ReadDeck(Mesh m)
            {
                _hull = GallusMesh.HullFilter(root);
                if (_hull == null || m == null || !m.isReadable) return false;
                // her growth is measured from her hull's mesh against the source's 13.59 x 3.80 rectangle
                _kx = _hull.sharedMesh.bounds.size.x / 13.59f;
                _ky = _hull.sharedMesh.bounds.size.y / 3.8f;
                // Deck local to world to hull local, so deck vertices land in the same frame as
                // the hull and the laid pieces.
                Matrix4x4 toHull = _hull.transform.worldToLocalMatrix * _deck.transform.localToWorldMatrix;
                Vector3[] v = m.vertices, n = m.normals;
                int[] tri = m.triangles;
                _tri = tri; _uv = m.uv; _readMesh = m;
                _p = new Vector3[v.Length]; _up = new bool[v.Length];
                // A vertex counts as up when its normal, taken into hull space, has z above 0.5,
                // that is, within 60 degrees of the hull's z axis; with no normals none is up.
                for (int i = 0; i < v.Length; i++) { _p[i] = toHull.MultiplyPoint3x4(v[i]); _up[i] = n != null && i < n.Length && toHull.MultiplyVector(n[i]).normalized.z > 0.5f; }
                int top = 0;
                for (int t = 0; t + 2 < tri.Length; t += 3) if (_up[tri[t]] && _up[tri[t + 1]] && _up[tri[t + 2]]) top++;
                if (top == 0)
                {
                    // no usable normals: the flat faces are taken by their winding, the side that lies higher
                    float zU = 0f, zD = 0f; int nU = 0, nD = 0;
                    // Each face's normal comes from its winding; faces steeper than about 45
                    // degrees are skipped as walls.
                    for (int t = 0; t + 2 < tri.Length; t += 3) { Vector3 nm = Vector3.Cross(_p[tri[t + 1]] - _p[tri[t]], _p[tri[t + 2]] - _p[tri[t]]);
                        if (Mathf.Abs(nm.z) < 0.7f * nm.magnitude) continue;   // mostly standing up - a wall of hers
                        float zz = (_p[tri[t]].z + _p[tri[t + 1]].z + _p[tri[t + 2]].z) / 3f;
                        if (nm.z > 0f) { zU += zz; nU++; } else { zD += zz; nD++; } }
                    // The winding whose flat faces lie higher on average is taken as the top. With
                    // no downward-wound faces, upward winding is taken; with only downward-wound
                    // ones, downward.
                    bool up = nD == 0 || (nU > 0 && zU / nU > zD / nD);
                    for (int t = 0; t + 2 < tri.Length; t += 3) { Vector3 nm = Vector3.Cross(_p[tri[t + 1]] - _p[tri[t]], _p[tri[t + 2]] - _p[tri[t]]);
                        if (Mathf.Abs(nm.z) < 0.7f * nm.magnitude || (nm.z > 0f) != up) continue;
                        // Flags are per vertex, so a vertex shared with a skipped face is marked
                        // too.
                        _up[tri[t]] = _up[tri[t + 1]] = _up[tri[t + 2]] = true; }
                }
                return true;
            }

            // her deck's picture's wrap at a model point, from the deck mesh's own faces
            private Vector2 DeckUVAt(float x, float y)
            {
                if (_p == null || _tri == null || _uv == null || _uv.Length < _p.Length) return Vector2.zero;
                for (int t = 0; t + 2 < _tri.Length; t += 3)
                {
                    int i0 = _tri[t], i1 = _tri[t + 1], i2 = _tri[t + 2];
                    if (!_up[i0] || !_up[i1] || !_up[i2]) continue;
                    Vector3 A = _p[i0], B = _p[i1], C = _p[i2];
                    // d is twice the face's signed area in xy; a near-zero d means an edge-on face
                    // with no usable weights.
                    float d = (B.y - C.y) * (A.x - C.x) + (C.x - B.x) * (A.y - C.y);
                    if (Mathf.Abs(d) < 1e-9f) continue;
                    float w1 = ((B.y - C.y) * (x - C.x) + (C.x - B.x) * (y - C.y)) / d;
                    float w2 = ((C.y - A.y) * (x - C.x) + (A.x - C.x) * (y - C.y)) / d;
                    float w3 = 1f - w1 - w2;
                    const float e = 1e-3f;
                    if (w1 >= -e && w2 >= -e && w3 >= -e) return w1 * _uv[i0] + w2 * _uv[i1] + w3 * _uv[i2];
                }
                return Vector2.zero;
            }

            // one child of the laid deck
            private void Piece(string name, out MeshFilter f, out MeshRenderer r)
            {
                var go = new GameObject("GALLUS_TEAK_DECK_" + name); go.layer = _holder.layer;
                go.transform.SetParent(_holder.transform, false);
                f = go.AddComponent<MeshFilter>();
                r = go.AddComponent<MeshRenderer>();
                // Shadows are off because the source deck under it already casts them, 6 mm lower.
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = true;
            }

            // her copy of the source deck's own look, her diffuse picture changed and the source's other maps
            // (normal/detail/occlusion would perturb the photo) not
            private static void Dress(ref Material mat, Material src, Texture2D tex, MeshRenderer r)
            {
                if (src == null) return;
                if (mat == null) { mat = new Material(src); mat.name = "GALLUS_teak_laid"; }
                else mat.CopyPropertiesFromMaterial(src);
                mat.mainTexture = tex;
                // the picture is laid 1:1
                mat.mainTextureScale = Vector2.one;
                mat.mainTextureOffset = Vector2.zero;
                string[] kill = { "_BumpMap", "_DetailAlbedoMap", "_DetailNormalMap", "_ParallaxMap", "_OcclusionMap" };
                // Both the texture slots and the shader keywords are cleared, so the shader
                // variant that samples them is not used.
                foreach (string k in kill) if (mat.HasProperty(k)) mat.SetTexture(k, null);
                mat.DisableKeyword("_NORMALMAP"); mat.DisableKeyword("_DETAIL_MULX2"); mat.DisableKeyword("_PARALLAXMAP");
                if (r != null) r.sharedMaterial = mat;
            }

            /// <summary>
            /// A new mesh is built each time and the old one is destroyed only after the filter has
            /// switched to the new one.
            /// </summary>
            private static void Fill(MeshFilter f, string name, List<Vector3> P, List<Vector2> U, List<int> T)
            {
                Mesh old = f.sharedMesh;
                var m = new Mesh(); m.name = name;
                // Vertices are not shared between polygons, so the recalculated normals stay flat
                // per piece.
                m.SetVertices(P); m.SetUVs(0, U); m.SetTriangles(T, 0); m.RecalculateNormals(); m.RecalculateBounds();
                f.sharedMesh = m; if (old != null) UnityEngine.Object.Destroy(old);
            }

            // the cut itself: keeps the part of a polygon abaft (or forward of) the line at x
            private static void Cut(List<Vector3> poly, float x, bool abaft, List<Vector3> into)
            {
                into.Clear();
                for (int i = 0; i < poly.Count; i++)
                {
                    Vector3 a = poly[i], b = poly[(i + 1) % poly.Count];
                    bool ina = abaft ? a.x <= x : a.x >= x, inb = abaft ? b.x <= x : b.x >= x;
                    if (ina) into.Add(a);
                    // Reached only when a and b lie on opposite sides, so b.x never equals a.x
                    // here.
                    if (ina != inb) into.Add(Vector3.Lerp(a, b, (x - a.x) / (b.x - a.x)));
                }
            }

            /// <summary>
            /// Fans from the first point, which holds because clipped triangles and half-plane
            /// pieces stay convex; the winding of the source triangle is kept.
            /// </summary>
            private static void Add(List<Vector3> poly, List<Vector3> P, List<Vector2> U, List<int> T,
                float kx, float ky, float x0, float x1)
            {
                if (poly.Count < 3) return;
                int o = P.Count;
                foreach (Vector3 q in poly) { P.Add(q + new Vector3(0f, 0f, Lift));
                    // U runs from 0 at x0 to 1 at x1 in source metres; for the aft piece a point
                    // at XS * kx gets u = 1, where the forward piece starts at u = 0.
                    U.Add(new Vector2((q.x / kx - x0) / (x1 - x0), (q.y / ky + YM) / 3.8f)); }
                for (int k = 1; k + 1 < poly.Count; k++) { T.Add(o); T.Add(o + k); T.Add(o + k + 1); }
            }

            // one leaf's corners in hull space: from the middle line (gap) out to the pit's side
            private Vector2[] LidCorners(float s, float gap, float inset = 0f)
            {
                Vector2[] h = GallusCargoHatch.PitHole(_lockMode);
                // The after width comes from h[3] and the forward width from h[2], so a tapering
                // pit gives a tapering leaf.
                float a = h[0].x + inset, b = h[1].x - inset, c = h[3].y - inset, d = h[2].y - inset;
                return new[] { new Vector2(a * _kx, s * gap * _ky), new Vector2(b * _kx, s * gap * _ky),
                    new Vector2(b * _kx, s * d * _ky), new Vector2(a * _kx, s * c * _ky) };
            }

            // a board: its top, its underside, its two long sides and its two ends; seams along its long edges
            private static void Board(GallusMesh.Parts p, Vector3 a, Vector3 b, Vector3 b2, Vector3 a2, Vector3 down,
                Vector2 uv0, Vector2 uv1, bool alongV = false, GallusMesh.Parts seams = null)
            {
                // For alongV, the quad's corners are passed in reverse order, so the picture's
                // grain runs the other way across the board.
                Action<Vector3, Vector3, Vector3, Vector3> face = (x0, x1, x2, x3) =>
                {
                    if (alongV) GallusMesh.AddQuad(p, x0, x3, x2, x1, uv0, uv1);   // the other grain
                    else GallusMesh.AddQuad(p, x0, x1, x2, x3, uv0, uv1);
                };
                face(a, b, b2, a2);
                face(a + down, b + down, b2 + down, a2 + down);
                face(a, b, b + down, a + down);
                face(a2, b2, b2 + down, a2 + down);
                // The end faces take only the first 5% of the UV span, so their grain is short
                // instead of a squeezed copy of the whole board.
                Vector2 uv2 = alongV ? new Vector2(uv1.x, uv0.y + (uv1.y - uv0.y) * 0.05f)
                    : new Vector2(uv0.x + (uv1.x - uv0.x) * 0.05f, uv1.y);
                GallusMesh.AddQuad(p, a, a2, a2 + down, a + down, uv0, uv2);
                GallusMesh.AddQuad(p, b, b2, b2 + down, b + down, uv0, uv2);
                if (seams == null) return;
                // Seams are 4.5 mm strips inward from both long edges, lifted 0.7 mm against down
                // so they show over the top face.
                Vector3 along = (a2 - a).normalized, sink = -down.normalized * 0.0007f;
                GallusMesh.AddQuad(seams, a + sink, b + sink, b + along * 0.0045f + sink, a + along * 0.0045f + sink, Vector2.zero, Vector2.one);
                GallusMesh.AddQuad(seams, a2 + sink, b2 + sink, b2 - along * 0.0045f + sink, a2 - along * 0.0045f + sink, Vector2.zero, Vector2.one);
            }

            // whether a piece of the aft deck reaches over the pit's length
            private bool Near(List<Vector3> poly)
            {
                float x0 = (LX0 - 0.05f) * _kx, x1 = (LX1 + 0.05f) * _kx;
                bool a = false, b = false;
                foreach (Vector3 q in poly) { if (q.x >= x0) a = true; if (q.x <= x1) b = true; }
                return a && b;
            }

            // a deck piece with both leaves' openings cut out of it: what lies outside each opening's four
            // sides is kept, piece by piece
            private List<List<Vector3>> RoundLids(List<Vector3> poly)
            {
                var result = new List<List<Vector3>> { new List<Vector3>(poly) };
                foreach (float s in new[] { 1f, -1f })
                {
                    // A negative gap lets the two openings overlap 2 mm across the middle line, so
                    // no sliver of deck is left between the leaves.
                    Vector2[] hole = LidCorners(s, -0.002f);
                    // The corner order's winding flips between sides, because the port corners are
                    // mirrored; sign makes "inside" positive for both.
                    float sign = Mathf.Sign((hole[1].x - hole[0].x) * (hole[2].y - hole[1].y)
                        - (hole[1].y - hole[0].y) * (hole[2].x - hole[1].x));
                    var next = new List<List<Vector3>>();
                    foreach (List<Vector3> pg in result)
                    {
                        List<Vector3> cur = pg;
                        for (int e = 0; e < 4 && cur.Count >= 3; e++)
                        {
                            Vector2 A = hole[e], B = hole[(e + 1) % 4];
                            var inside = new List<Vector3>(); var outside = new List<Vector3>();
                            for (int i = 0; i < cur.Count; i++)
                            {
                                Vector3 P = cur[i], Q = cur[(i + 1) % cur.Count];
                                // Cross-product side tests; a point on the edge goes into both
                                // lists, so neither piece loses it.
                                float dp = sign * ((B.x - A.x) * (P.y - A.y) - (B.y - A.y) * (P.x - A.x));
                                float dq = sign * ((B.x - A.x) * (Q.y - A.y) - (B.y - A.y) * (Q.x - A.x));
                                if (dp >= 0f) inside.Add(P);
                                if (dp <= 0f) outside.Add(P);
                                if ((dp > 0f && dq < 0f) || (dp < 0f && dq > 0f))
                                {
                                    // Crossing at the fraction dp / (dp - dq) along PQ; the strict
                                    // test keeps the denominator away from zero.
                                    Vector3 mid = Vector3.Lerp(P, Q, dp / (dp - dq));
                                    inside.Add(mid); outside.Add(mid);
                                }
                            }
                            // Slivers with fewer than three points are dropped.
                            if (outside.Count >= 3) next.Add(outside);
                            cur = inside;
                        }
                    }
                    result = next;
                }
                return result;
            }

            // her source deck's own height at a model point, barycentric on the deck's faces; the nearest
            // vertex as the fallback
            private float DeckTopAt(float x, float y, float fallback)
            {
                if (_p == null || _tri == null) return fallback;
                for (int t = 0; t + 2 < _tri.Length; t += 3)
                {
                    int i0 = _tri[t], i1 = _tri[t + 1], i2 = _tri[t + 2];
                    if (!_up[i0] || !_up[i1] || !_up[i2]) continue;
                    Vector3 A = _p[i0], B = _p[i1], C = _p[i2];
                    float d = (B.y - C.y) * (A.x - C.x) + (C.x - B.x) * (A.y - C.y);
                    if (Mathf.Abs(d) < 1e-9f) continue;
                    float w1 = ((B.y - C.y) * (x - C.x) + (C.x - B.x) * (y - C.y)) / d;
                    float w2 = ((C.y - A.y) * (x - C.x) + (A.x - C.x) * (y - C.y)) / d;
                    float w3 = 1f - w1 - w2;
                    const float e = 1e-3f;
                    if (w1 >= -e && w2 >= -e && w3 >= -e) return w1 * A.z + w2 * B.z + w3 * C.z;
                }
                return DeckZ(x, y, fallback);
            }

            // a two-sided quad: both windings, each with its own normal
            private static void Quad2(List<Vector3> P, List<Vector3> N, List<Vector2> U, List<int> T,
                Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                Vector3 outN = Vector3.Cross(b - a, c - a).normalized;
                foreach (int side in new[] { 1, -1 })
                {
                    int o = P.Count;
                    P.Add(a); P.Add(b); P.Add(c); P.Add(d);
                    U.Add(ua); U.Add(ub); U.Add(uc); U.Add(ud);
                    for (int k = 0; k < 4; k++) N.Add(outN * side);
                    if (side > 0) { T.Add(o); T.Add(o + 1); T.Add(o + 2); T.Add(o); T.Add(o + 2); T.Add(o + 3); }
                    else { T.Add(o); T.Add(o + 2); T.Add(o + 1); T.Add(o); T.Add(o + 3); T.Add(o + 2); }
                }
            }

            // her deck locker pit: two leaves meeting on her middle line (hinged, or lift-off covers under the
            // large deck), a frame on each leaf, a margin of boards round the hole, the cut edge lined with her
            // beams' wood, walk slabs over the leaves while shut and, under the large deck, a seat at the pit's
            // after end
            private void BuildLockers(bool laid)
            {
                // These four values are what Update compares to decide whether the pit must be
                // rebuilt.
                _lockLaid = laid;
                _lockBuilt = _lockMode;
                _lockGrey = Grey();
                bool big = _lockMode == 2;
                int layer = _deck.gameObject.layer;
                _lockers = new GameObject("GALLUS_DECK_LOCKERS"); _lockers.layer = layer;
                GallusMesh.Pose(_lockers.transform, _hull.transform);
                Material srcM = _deck.GetComponent<MeshRenderer>().sharedMaterial;
                // Leaves wear the aft laid material only when the deck is laid and that material
                // exists; otherwise they use her deck's own.
                Material laidM = laid && _aftM != null ? _aftM : srcM;   // the leaves wear the laid deck's picture
                Material boardM = srcM;   // the frames, margin and coaming
                bool strip = false;   // the boards are strips of the flush hatch picture
                _lockWood = LockWood(laid);
                if (_lockWood != 0)
                {
                    // New or weathered flush-hatch picture for the boards; if it is missing, the
                    // boards keep the deck material and plank-row UVs.
                    Texture2D bw = Picture("hatch_teak_flush" + (_lockWood == 2 ? "_weathered" : "") + ".png");
                    if (bw != null)
                    {
                        Dress(ref _trimM, srcM, bw, null);
                        if (_trimM != null) { boardM = _trimM; strip = true; }
                    }
                }
                // The deck material's tiling and offset are undone in the plank UVs, so a board
                // shows the same wood as the deck around it.
                Vector2 pS = srcM != null ? srcM.mainTextureScale : Vector2.one;
                Vector2 pO = srcM != null ? srcM.mainTextureOffset : Vector2.zero;
                // Near-zero tiling is treated as 1 to avoid dividing by zero.
                if (Mathf.Abs(pS.x) < 1e-4f) pS.x = 1f;
                if (Mathf.Abs(pS.y) < 1e-4f) pS.y = 1f;
                int plankNo = 0;   // each plain board takes the next plank row of the deck's picture
                // With the strip picture, every board takes the same fixed rectangle. Otherwise
                // each call takes the next plank row: the third call, for a 1.48 m board at _kx 1,
                // runs V from 0.274 to 0.774 before tiling is undone.
                Func<float, float, Vector2[]> facets = (float len, float wid) =>
                {
                    if (strip) return new[] { new Vector2(0.28f, 0.014f), new Vector2(0.72f, 0.064f) };
                    float row = 0.137f * plankNo++;
                    return new[] { new Vector2((0.391f - pO.x) / pS.x, (row - pO.y) / pS.y),
                        new Vector2((0.488f - pO.x) / pS.x, (row + len / (2.96f * _kx) - pO.y) / pS.y) };
                };
                // Either material may come back null; its seams or brass are then left out.
                Material metal = GallusMesh.Colour(root, "locker_seam", new Color(0.085f, 0.075f, 0.065f), 0.12f, 0f);
                Material brassM = GallusMesh.Colour(root, "brass2", new Color(0.86f, 0.7f, 0.3f), 0.78f, 0.8f);
                // Without the walk copy's hull, no walk slabs or seat box are made, and the log
                // says so.
                Transform rw = GallusMesh.WalkRoot(root);
                MeshFilter wh = rw != null ? GallusMesh.WalkHullFilter(rw) : null;
                const float depth = 0.66f;   // the fallback deck height
                float topZ = 0f;
                int part = 0, walkParts = 0;
                // the pit's hole in model metres, its corners in hull space
                Vector2[] hole = GallusCargoHatch.PitHole(_lockMode);
                Vector3[] c2 = new[] { new Vector3(hole[0].x * _kx, hole[0].y * _ky, 0f),
                    new Vector3(hole[1].x * _kx, hole[1].y * _ky, 0f),
                    new Vector3(hole[2].x * _kx, hole[2].y * _ky, 0f),
                    new Vector3(hole[3].x * _kx, hole[3].y * _ky, 0f) };
                Vector3 hMid = Vector3.zero;
                for (int i = 0; i < 4; i++) hMid += c2[i] * 0.25f;
                // a corner's deck height is read 6 cm outward of the hole, on her deck
                Func<Vector3, float> walkH = (Vector3 q) => { Vector3 din = new Vector3(q.x - hMid.x, q.y - hMid.y, 0f);
                    din = din.sqrMagnitude > 1e-6f ? din.normalized * 0.06f : Vector3.zero;
                    return DeckTopAt(q.x + din.x, q.y + din.y, depth); };
                for (int i = 0; i < 4; i++) c2[i].z = walkH(c2[i]);
                // Average deck heights at the pit's after end (s0h) and forward end (s1h); leaves
                // and slabs are sloped between them.
                float s0h = (c2[0].z + c2[3].z) * 0.5f, s1h = (c2[1].z + c2[2].z) * 0.5f;
                GallusCargoHatch.LidFold fold = null;   // the small pit's hinged leaves
                Covers cover = null;   // the large pit's covers: clicked off, clicked back on
                // The large pit gets lift-off covers, the small one a two-hinge fold turning about
                // local x.
                if (big) { cover = _lockers.AddComponent<Covers>(); cover.leaves = new GameObject[2]; }
                else
                {
                    fold = _lockers.AddComponent<GallusCargoHatch.LidFold>();
                    fold.hinges = new Transform[2]; fold.openAngles = new float[2]; fold.axis = Vector3.right;
                }
                GameObject leafWalks = null;   // her leaves as walk slabs while they are shut
                if (wh != null)
                {
                    leafWalks = new GameObject("deck_locker_leaves");
                    leafWalks.layer = wh.gameObject.layer; GallusMesh.Pose(leafWalks.transform, wh.transform);
                }
                const float facet = 0.045f;   // a frame board's width
                // s = 1 builds the starboard leaf and s = -1 the port one, which fills slot 1 of
                // the arrays below.
                foreach (float s in new[] { 1f, -1f })
                {
                    // 3 mm in from the opening's sides and 3 mm off the middle line, so the leaves
                    // clear the hole and each other.
                    Vector2[] hole2 = LidCorners(s, 0.003f, 0.003f);
                    Vector3[] v = new Vector3[4];
                    Vector2[] uv = new Vector2[4];
                    for (int i = 0; i < 4; i++)
                    {
                        // Each corner's height follows its x between the after and forward
                        // heights, 8 mm up, matching the margin boards.
                        float f = Mathf.InverseLerp(c2[0].x, c2[1].x, hole2[i].x);
                        v[i] = new Vector3(hole2[i].x, hole2[i].y, Mathf.Lerp(s0h, s1h, f) + 0.008f);
                        // On a laid deck, the leaf uses the aft piece's own UV formula, so the
                        // picture runs across it unbroken.
                        uv[i] = laid ? new Vector2((hole2[i].x / _kx - XA0) / (XS - XA0), (hole2[i].y / _ky + YM) / 3.8f)
                            : DeckUVAt(hole2[i].x, hole2[i].y);
                    }
                    // Her own planks are sampled just beyond the hole, 5 cm past each end, and the
                    // leaf corners are interpolated between those samples, since the deck may have
                    // no faces over the opening.
                    if (!laid) { Vector2 uA = DeckUVAt(c2[0].x - 0.05f, s * 0.02f), uB = DeckUVAt(c2[1].x + 0.05f, s * 0.02f);
                        Vector2 uC = DeckUVAt(c2[1].x + 0.05f, s * (Mathf.Abs(c2[2].y) + 0.05f));
                        Vector2 uD = DeckUVAt(c2[0].x - 0.05f, s * (Mathf.Abs(c2[3].y) + 0.05f));
                        float u2 = 0.05f / Mathf.Max(0.2f, c2[1].x - c2[0].x + 0.1f);
                        uv[0] = Vector2.Lerp(uA, uB, u2); uv[1] = Vector2.Lerp(uA, uB, 1f - u2);
                        uv[2] = Vector2.Lerp(Vector2.Lerp(uA, uB, 1f - u2), Vector2.Lerp(uD, uC, 1f - u2), Mathf.Abs(hole2[2].y) / (Mathf.Abs(c2[2].y) + 0.05f));
                        uv[3] = Vector2.Lerp(Vector2.Lerp(uA, uB, u2), Vector2.Lerp(uD, uC, u2), Mathf.Abs(hole2[3].y) / (Mathf.Abs(c2[3].y) + 0.05f)); }
                    // Only used in the log: the height of the last leaf's outer forward corner.
                    topZ = v[2].z;
                    // The pivot sits at the middle of the leaf's outboard edge, with local x along
                    // that edge, so the leaf hinges there.
                    Vector3 c = (v[2] + v[3]) * 0.5f, along = (v[2] - v[3]).normalized;
                    GameObject ls = new GameObject("GALLUS_DECK_LOCKER_SEAT_" + (s > 0f ? "STBD" : "PORT"));
                    ls.layer = layer; ls.transform.SetParent(_lockers.transform, false);
                    ls.transform.localPosition = c;
                    ls.transform.localRotation = Quaternion.FromToRotation(Vector3.right, along);
                    // Maps hull-space offsets into the pivot's frame; every leaf vertex goes
                    // through it.
                    Quaternion toLeaf = Quaternion.Inverse(ls.transform.localRotation);
                    GameObject leaf = new GameObject("GALLUS_DECK_LOCKER_" + (s > 0f ? "STBD" : "PORT"));
                    leaf.layer = layer; leaf.transform.SetParent(ls.transform, false);
                    var LP = new List<Vector3>(); var LN = new List<Vector3>(); var LU = new List<Vector2>(); var LT = new List<int>();
                    // the leaf as a 3 cm slab: top, bottom and its four edges
                    var vl = new Vector3[4]; var vh = new Vector3[4];
                    for (int i = 0; i < 4; i++) { vl[i] = toLeaf * (v[i] - c); vh[i] = toLeaf * (v[i] + new Vector3(0f, 0f, -LidT) - c); }
                    Quad2(LP, LN, LU, LT, vl[0], vl[1], vl[2], vl[3], uv[0], uv[1], uv[2], uv[3]);
                    Quad2(LP, LN, LU, LT, vh[0], vh[1], vh[2], vh[3], uv[0], uv[1], uv[2], uv[3]);
                    for (int i = 0; i < 4; i++) { int j2 = (i + 1) % 4; Quad2(LP, LN, LU, LT, vl[i], vl[j2], vh[j2], vh[i], uv[i], uv[j2], uv[j2], uv[i]); }
                    GameObject lp = new GameObject("GALLUS_DECK_LOCKER_LID");
                    // The lid keeps the deck's layer only if the pointer mask includes it,
                    // otherwise it drops to layer 0, so its click box can be hit.
                    lp.transform.SetParent(leaf.transform, false); lp.layer = ((PointerSees >> layer) & 1) != 0 ? layer : 0;
                    Mesh lm = new Mesh { name = "GALLUS_deck_locker_lid" };
                    // Normals are set from Quad2 and not recalculated, which keeps the two
                    // windings' normals opposite.
                    lm.SetVertices(LP); lm.SetNormals(LN); lm.SetUVs(0, LU); lm.SetTriangles(LT, 0); lm.RecalculateBounds();
                    lp.AddComponent<MeshFilter>().sharedMesh = lm;
                    MeshRenderer lr = lp.AddComponent<MeshRenderer>(); lr.sharedMaterial = laidM;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // the frame of four boards on the leaf, with a dark seam along each
                    GallusMesh.Parts rects = new GallusMesh.Parts(), brass = new GallusMesh.Parts(), surfSeams = new GallusMesh.Parts();
                    // m is the hull's up axis in the leaf's frame; frame boards, straps and the
                    // ring are stacked along it.
                    Vector3 m = (toLeaf * Vector3.forward).normalized;
                    Vector3 ms = (vl[0] + vl[1] + vl[2] + vl[3]) * 0.25f;   // the leaf's middle
                    // The boards on edges 0 and 2 are shortened by a board width at each end;
                    // edges 1 and 3 run full length and sit 0.4 mm higher, so the overlapping
                    // corners don't flicker.
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 q = vl[i], qn = vl[(i + 1) % 4];
                        Vector3 dir = (qn - q).normalized;
                        Vector3 d = Vector3.Cross(m, dir).normalized;
                        // d is turned to point into the leaf, so each board lies inside its edge.
                        if (Vector3.Dot(d, ms - q) < 0f) d = -d;
                        bool acrossLeaf = i == 1 || i == 3;
                        Vector3 h0 = q + (acrossLeaf ? Vector3.zero : dir * facet), h1 = qn - (acrossLeaf ? Vector3.zero : dir * facet);
                        Vector3 sc = m * (0.004f + (acrossLeaf ? 0.0004f : 0f));
                        Vector2[] frame = facets((h1 - h0).magnitude, facet);
                        Board(rects, h0 + sc, h1 + sc, h1 + d * facet + sc, h0 + d * facet + sc, -m * 0.004f,
                            frame[0], frame[1], !strip, surfSeams);
                    }
                    GallusMesh.MeshObject(lp.transform, "GALLUS_DECK_LOCKER_FRAME", rects, boardM);
                    if (metal != null) GallusMesh.MeshObject(lp.transform, "GALLUS_DECK_LOCKER_FRAME_SEAMS", surfSeams, metal);
                    // her leaf's three brass straps along its outboard edge
                    Vector3 aOut = vl[3], fOut = vl[2];
                    Vector3 alongPlank = (fOut - aOut).normalized;
                    Vector3 cr = Vector3.Cross(m, alongPlank).normalized;
                    if (Vector3.Dot(cr, ms - aOut) < 0f) cr = -cr;
                    // Straps only on the small pit's hinged leaves; the large pit's covers have
                    // none.
                    if (!big)
                        foreach (float f in new[] { 0.17f, 0.5f, 0.83f })
                            GallusMesh.AddBox(brass, GallusMesh.MakeBox(Vector3.Lerp(aOut, fOut, f) + cr * 0.016f + m * 0.006f,
                                alongPlank, cr, m, new Vector3(0.05f, 0.032f, 0.002f)));
                    // her handle: a brass ring near the middle line
                    Vector3 fwd = (vl[0] + vl[1]) * 0.5f;
                    Vector3 fOuts = (vl[1] - vl[0]).normalized, fwdCr = Vector3.Cross(m, fOuts).normalized;
                    Vector3 hCnt = fwd + (ms - fwd).normalized * 0.125f + m * 0.005f;
                    const int hSeg = 12;
                    for (int i = 0; i < hSeg; i++)
                    {
                        float ang0 = i * Mathf.PI * 2f / hSeg, ang1 = (i + 1) * Mathf.PI * 2f / hSeg;
                        GallusMesh.AddRope(brass, hCnt + (fOuts * Mathf.Cos(ang0) + fwdCr * Mathf.Sin(ang0)) * 0.04f,
                            hCnt + (fOuts * Mathf.Cos(ang1) + fwdCr * Mathf.Sin(ang1)) * 0.04f, 0.005f);
                    }
                    if (brassM != null) GallusMesh.MeshObject(lp.transform, "GALLUS_DECK_LOCKER_BRASS", brass, brassM);
                    GallusMesh.ClickBox(lp, 0.02f);
                    CoverButton cb = lp.AddComponent<CoverButton>();
                    if (cb != null) { cb.lookText = ""; cb.description = ""; cb.fold = fold; cb.covers = cover; }
                    // Index 0 is starboard and 1 port, in both the covers' leaves and the fold's
                    // arrays.
                    int li = s > 0f ? 0 : 1;
                    if (cover != null) cover.leaves[li] = ls;
                    // The inner edge's midpoint relative to the pivot; the fold angle's sign is
                    // chosen so that turning this point by 92 degrees about x lifts it along m.
                    Vector3 hingeOut = toLeaf * ((v[0] + v[1]) * 0.5f - c);
                    if (fold != null) fold.hinges[li] = leaf.transform;
                    if (fold != null) fold.openAngles[li] = Vector3.Dot(Quaternion.AngleAxis(92f, Vector3.right) * hingeOut, m) > 0f ? 92f : -92f;
                    part++;
                    // The pit's length is split into 3 boxes per side (5 under the large deck);
                    // each box is half the local half-width wide, centred a quarter-width off the
                    // middle line and 2.1 cm under the leaf top.
                    int slabs = big ? 5 : 3;
                    if (leafWalks != null)
                        for (int i = 0; i < slabs; i++)
                        {
                            float x0 = Mathf.Lerp(hole[0].x, hole[1].x, i / (float)slabs);
                            float x1 = Mathf.Lerp(hole[0].x, hole[1].x, (i + 1) / (float)slabs);
                            float halfW = GallusCargoHatch.PitHalf((x0 + x1) * 0.5f);
                            var go = new GameObject("deck_locker_leaf_" + walkParts) { layer = leafWalks.layer };
                            go.transform.SetParent(leafWalks.transform, false);
                            go.transform.localPosition = new Vector3((x0 + x1) * 0.5f * _kx, s * halfW * 0.5f * _ky,
                                Mathf.Lerp(s0h, s1h, (i + 0.5f) / slabs) - 0.021f);
                            // 2 cm longer than its share, so neighbouring boxes overlap and leave
                            // no seam to catch a foot.
                            go.AddComponent<BoxCollider>().size = new Vector3((x1 - x0) * _kx + 0.02f, halfW * _ky, 0.04f);
                            walkParts++;
                        }
                }
                // The slabs become the fold's or the covers' closed walk, so they are only shown
                // while the pit is shut; big is true here whenever fold is null.
                if (leafWalks != null) { leafWalks.AddComponent<GallusMesh.InsideGuard>(); if (fold != null) fold.closedWalk = leafWalks; else cover.closedWalk = leafWalks; _lockWalk.Add(leafWalks); }
                // the cut edge's lining and the margin round the hole
                float half = 0.12f * _kx + 0.012f, wall = 0.245f * _kx;
                bool beam = GallusCargoHatch.BeamWood(root, out Material beamMat, out Vector2 beamUV);
                if (!beam) beamMat = boardM;
                var cLin = new GallusMesh.Parts { uvScale = 1.2f };
                int beams = 0;
                GallusMesh.Parts cRimS = new GallusMesh.Parts(), cRim = new GallusMesh.Parts(), cope = new GallusMesh.Parts();
                float rimW = 0.085f * _kx;   // a margin board's width
                // Each side of the opening gets a lining board and a margin board; qIn is turned
                // towards the opening's centre.
                for (int e = 0; e < 4; e++)
                {
                    Vector3 qa = c2[e], qb = c2[(e + 1) % 4];
                    Vector3 qDir = new Vector3(qb.x - qa.x, qb.y - qa.y, 0f), qAlong = qDir.normalized;
                    Vector3 qIn = Vector3.Cross(Vector3.forward, qAlong).normalized;
                    if (Vector3.Dot(qIn, hMid - qa) < 0f) qIn = -qIn;
                    Vector3 dropd = new Vector3(0f, 0f, -0.001f);
                    // A 1.6 cm strip just inside the edge, 1 mm down, extended by half downwards
                    // to line the cut.
                    Board(cLin, qa + dropd, qb + dropd, qb + qIn * 0.016f + dropd, qa + qIn * 0.016f + dropd,
                        new Vector3(0f, 0f, -half), Vector2.zero, Vector2.one);
                    if (e == 0 || e == 2)
                    {   // the cut beam ends along the long sides, closed
                        var beamsAt = new List<float[]>();
                        foreach (float bx in GallusCargoHatch.PitBeams)
                            if (bx > hole[0].x + 0.07f && bx < hole[1].x - 0.07f) beamsAt.Add(new[] { bx, 0.066f });
                        if (_lockMode == 2)
                            beamsAt.Add(new[] { hole[1].x - 0.032f, 0.036f });
                        foreach (float[] bw in beamsAt)
                        {
                            // The beam's x is put onto this edge in hull space, and the closing
                            // box hangs below the deck at that point.
                            float f2 = (bw[0] * _kx - qa.x) / (qb.x - qa.x);
                            Vector3 p2 = Vector3.Lerp(qa, qb, f2);
                            GallusMesh.AddBox(cLin, GallusMesh.MakeBox(p2 + qIn * 0.003f + new Vector3(0f, 0f, -(half + wall) * 0.5f),
                                qAlong, qIn, Vector3.forward, new Vector3(bw[1] * _kx, 0.003f, (wall - half) * 0.5f + 0.004f)));
                            beams++;
                        }
                    }
                    // the margin board on this side; the end boards run past the corners
                    bool across = e == 1 || e == 3;
                    Vector3 qs = qa - (across ? qAlong * rimW : Vector3.zero), qt = qb + (across ? qAlong * rimW : Vector3.zero);
                    Vector3 qu = qs - qIn * rimW, q3 = qt - qIn * rimW;
                    float upB = 0.008f + (across ? 0.0005f : 0f);
                    // The inner edge follows the corner heights, and the outer edge reads her deck
                    // there, with the corner height as the fallback.
                    qs.z = qa.z + upB; qt.z = qb.z + upB;
                    qu.z = DeckTopAt(qu.x, qu.y, qa.z) + upB;
                    q3.z = DeckTopAt(q3.x, q3.y, qb.z) + upB;
                    var qx = facets((qt - qs).magnitude, rimW);
                    // On the large pit, the forward board (edge 1) is its own clickable coaming;
                    // every other margin board goes in cRim.
                    Board(big && e == 1 ? cope : cRim, qs, qt, q3, qu, new Vector3(0f, 0f, -(upB + 0.004f)), qx[0], qx[1],
                        !strip, cRimS);
                }
                // Every lining vertex gets the same UV, so the lining is one flat colour sampled
                // from the beams' picture.
                if (beam)
                    for (int i = 0; i < cLin.U.Count; i++) cLin.U[i] = beamUV;
                GallusMesh.MeshObject(_lockers.transform, "GALLUS_DECK_LOCKER_LINING", cLin, beamMat);
                GallusMesh.MeshObject(_lockers.transform, "GALLUS_DECK_LOCKER_MARGIN", cRim, boardM);
                if (metal != null) GallusMesh.MeshObject(_lockers.transform, "GALLUS_DECK_LOCKER_MARGIN_SEAMS", cRimS, metal);
                if (big)
                {
                    // the seat: three boards across the pit's after end, at the foot of its after wall
                    const float inset = 0.004f;
                    // The seat runs from just inside the after end to 30 cm forward, scaled with
                    // the ship.
                    float sx0 = c2[0].x + inset, sx1 = c2[0].x + 0.3f * _kx;
                    float seatT = 0.028f * _kx;
                    Func<Vector3, Vector3, float, Vector3> atX = (a, b, x) => Vector3.Lerp(a, b, (x - a.x) / (b.x - a.x));
                    // 22.5 cm below the after deck height, also scaled with the ship.
                    float seatZ = s0h - 0.225f * _kx;
                    var seat = new GallusMesh.Parts(); var seatSeams = new GallusMesh.Parts();
                    Material elm = GallusMesh.Textured(root, _lockGrey ? "bench_elm_weathered" : "bench_elm",
                        GallusDress.LoadTex(_lockGrey ? "bench_elm_weathered.png" : "bench_elm.png", GallusHoldFixPlugin.Log), 0.14f);
                    for (int i = 0; i < 3; i++)
                    {
                        float b0 = Mathf.Lerp(sx0, sx1, i / 3f) + 0.0015f;
                        float b1 = Mathf.Lerp(sx0, sx1, (i + 1) / 3f) - 0.0015f;
                        Vector3 p0 = atX(c2[0], c2[1], b0), p1 = atX(c2[0], c2[1], b1);
                        Vector3 p3 = atX(c2[3], c2[2], b0), p2 = atX(c2[3], c2[2], b1);
                        p0.y += inset; p1.y += inset; p3.y -= inset; p2.y -= inset;
                        p0.z = p1.z = p2.z = p3.z = seatZ;
                        if (elm != null)
                        {
                            // Each board takes its own row of a six-row sheet; U spans the board's
                            // length over 1.7 m, capped at 0.99.
                            int row = i % 6;
                            Board(seat, p0, p3, p2, p1, new Vector3(0f, 0f, -seatT), new Vector2(0.01f, (row + 0.07f) / 6f),
                                new Vector2(Mathf.Min(0.99f, (p3 - p0).magnitude / 1.7f), (row + 0.93f) / 6f), false, seatSeams);
                        }
                        else
                        {
                            Vector2[] sv = facets((p3 - p0).magnitude, b1 - b0);
                            Board(seat, p0, p3, p2, p1, new Vector3(0f, 0f, -seatT), sv[0], sv[1], !strip, seatSeams);
                        }
                    }
                    GallusMesh.MeshObject(_lockers.transform, "GALLUS_DECK_LOCKER_SEAT", seat, elm != null ? elm : boardM);
                    if (metal != null) GallusMesh.MeshObject(_lockers.transform, "GALLUS_DECK_LOCKER_SEAT_SEAMS", seatSeams, metal);
                    if (wh != null)
                    {
                        _seatWalk = new GameObject("deck_locker_seat");
                        _seatWalk.layer = wh.gameObject.layer;
                        GallusMesh.Pose(_seatWalk.transform, wh.transform);
                        var sw = new GameObject("deck_locker_seat_0") { layer = _seatWalk.layer };
                        sw.transform.SetParent(_seatWalk.transform, false);
                        // Half the pit's width at the seat's middle, taken from the port edge,
                        // less the inset.
                        float halfY = Mathf.Abs(atX(c2[3], c2[2], (sx0 + sx1) * 0.5f).y) - inset;
                        sw.transform.localPosition = new Vector3((sx0 + sx1) * 0.5f, 0f, seatZ - seatT * 0.5f);
                        sw.AddComponent<BoxCollider>().size = new Vector3(sx1 - sx0, 2f * halfY, seatT);
                        _seatWalk.AddComponent<GallusMesh.InsideGuard>();
                        _lockWalk.Add(_seatWalk);
                    }
                    Say("stern seat in the large deck locker - 3 boards across the pit's after end, "
                        + (sx1 - sx0).ToString("F2") + " m fore and aft, its top " + (0.225f * _kx).ToString("F2")
                        + " m under her deck (z " + seatZ.ToString("F3") + "), at the foot of the pit's after wall, in "
                        + (elm == null ? "her deck's wood (the bench's own sheet was not found)" : _lockGrey ? "weathered blonde" : "honey blonde")
                        + (wh != null ? ", solid" : ", seen only") + ".");
                    // the margin's forward board lays the covers back on a click
                    GameObject coaming = GallusMesh.MeshObject(_lockers.transform, "GALLUS_DECK_LOCKER_COAMING", cope, boardM);
                    // Same layer rule as the leaves, so the pointer can reach the coaming.
                    coaming.layer = ((PointerSees >> layer) & 1) != 0 ? layer : 0;
                    GallusMesh.ClickBox(coaming, LidT);
                    CoverButton cb2 = coaming.AddComponent<CoverButton>();
                    if (cb2 != null) { cb2.lookText = ""; cb2.description = ""; cb2.covers = cover; }
                }
                string hw = beam ? "her deck beams' brown" : "teak (her beams' wood was not found)";
                Say("stern deck pit - " + part + (laid ? " leaf/leaves in her teak deck's picture" : " leaf/leaves in her deck's own planks")
                    + ", lying inside its opening and meeting on her middle line (the opening x " + hole[0].x.ToString("F2")
                    + " to " + hole[1].x.ToString("F2") + " at her original size, " + (2f * hole[3].y * _ky).ToString("F2") + " m wide aft and "
                    + (2f * hole[2].y * _ky).ToString("F2") + " forward, tops at z " + topZ.ToString("F3") + ")"
                    + (big ? ", covers that lift off at a click and are laid back by a click on the margin's forward board"
                        : ", hinged on their outboard edges, opening together")
                    + "; a margin of four boards round it on deck and a frame of four on each leaf, each one strip with its grain along it, in "
                    + (_lockWood == 2 ? "weathered teak" : strip ? "the laid deck's new teak" : "her deck's own planking")
                    + ", a dark seam along each; the deck's cut edge lined in " + hw + ", " + beams + " cut beam end(s) closed; "
                    + walkParts + " walk slab(s) over it while shut"
                    + (wh == null ? " (NO walk copy found)" : "") + ".");
            }

            /// <summary>
            /// Runs once per frame per hatch: it finds the trapdoor once, then changes state only
            /// while the door is still and shut. An open door is closed first and changed on a
            /// later frame.
            /// </summary>
            private void Hatch(Flush f, bool want)
            {
                // A failure is final for this watcher; the hatch is left as the game made it.
                if (f.failed) return;
                if (f.door == null)
                {
                    if (!want) return;
                    // The first trapdoor, active or not, whose name contains both the key and
                    // "_P_".
                    foreach (GPButtonTrapdoor d in root.GetComponentsInChildren<GPButtonTrapdoor>(true))
                        if (d != null && d.gameObject.name.Contains(f.key) && d.gameObject.name.Contains("_P_"))
                        { f.door = d; break; }
                    if (f.door == null) { f.failed = true; Warn("no '" + f.key + "' found on her - it stays as it is."); return; }
                }
                // An inactive door is skipped without a change of state.
                if (!f.door.gameObject.activeInHierarchy) return;
                if (f.on == want)
                {
                    // her raised bases stay hidden; the lid's picture follows the look
                    if (f.on)
                    {
                        // Re-hidden every frame while flush, because other code may show the bases
                        // again.
                        foreach (MeshRenderer b in f.bases) if (b != null && b.enabled) b.enabled = false;
                        foreach (Collider c in f.baseWalk) if (c != null && c.enabled) c.enabled = false;
                        // A change of look while flush only swaps the lid's texture; the lid mesh
                        // is not rebuilt.
                        if (f.shown != look && f.mat != null)
                        {
                            Texture2D swap = Picture("hatch_teak_flush" + (look == 2 ? "_weathered" : "") + ".png");
                            if (swap != null) f.mat.mainTexture = swap;
                            f.shown = look;
                        }
                    }
                    return;
                }
                // Looked up once for all watchers; if either field is missing, the hatch is marked
                // failed.
                if (_inMotion == null) _inMotion = AccessTools.Field(typeof(GPButtonTrapdoor), "inMotion");
                if (_walkCol == null) _walkCol = AccessTools.Field(typeof(GPButtonTrapdoor), "walkCol");
                if (_inMotion == null || _walkCol == null)
                {
                    f.failed = true; Warn("the game's hatch is not as expected - her hatches stay as they are.");
                    return;
                }
                // Waits while the game is animating the door.
                if ((bool)_inMotion.GetValue(f.door)) return;

                if (f.door.IsOpen())            // open: close it first
                {
                    // One activation starts it closing; the change waits until it is shut and
                    // still.
                    f.door.OnActivate();
                    return;
                }
                if (want) { MakeFlush(f); return; }
                MakeSliding(f);
            }

            // her deck height at a point from the nearest upward vertex within a quarter metre, else the fallback
            private float DeckZ(float x, float y, float fallback)
            {
                float best = 0.25f * 0.25f, z = fallback;
                if (_p == null) return z;
                for (int i = 0; i < _p.Length; i++)
                    if (_up[i])
                    {
                        float dx = _p[i].x - x, dy = _p[i].y - y, d = dx * dx + dy * dy;
                        if (d < best) { best = d; z = _p[i].z; }
                    }
                return z;
            }

            // her trapdoor becomes a flush lid over its own opening: its fittings hidden, one board in the
            // hatch picture laid in its place, walk collision over the board and her raised bases put away
            private void MakeFlush(Flush f)
            {
                GPButtonTrapdoor td = f.door; Transform tdT = td.transform;
                MeshFilter tmf = tdT.GetComponent<MeshFilter>(); MeshRenderer tmr = tdT.GetComponent<MeshRenderer>();
                BoxCollider tbc = tdT.GetComponent<BoxCollider>();
                Transform wcT = _walkCol.GetValue(td) as Transform;
                BoxCollider wbc = wcT != null ? wcT.GetComponent<BoxCollider>() : null;
                if (tmf == null || tmr == null || tbc == null || _hull == null || _deck == null)
                { f.failed = true; Warn("'" + td.name + "' has no " + (tmf == null ? "mesh" : (tmr == null ? "renderer" : (tbc == null ? "box" : "deck under it"))) + " of its own - it stays a sliding hatch."); return; }
                var hullT = _hull.transform;
                // N0 is the hull's z axis in the trapdoor's local frame; the door is rejected when
                // that axis leans more than 0.5 onto its local y.
                Vector3 slideLoc = tdT.InverseTransformDirection(hullT.TransformDirection(Vector3.forward));
                Vector3 N0 = slideLoc.normalized;
                if (Mathf.Abs(N0.y) > 0.5f) { f.failed = true; Warn("'" + td.name + "' does not slide along her deck (its slide axis stands " + N0.y.ToString("F2") + " up) - it stays as it is."); return; }
                // The lid's hinge direction is taken as whichever local axis, z or x, is not the
                // one N0 leans on, and signed by testing it turned -85 degrees about local y
                // against N0.
                Vector3 right = Mathf.Abs(N0.x) > Mathf.Abs(N0.z) ? Vector3.forward : Vector3.right;
                Vector3 along = Vector3.Dot(Quaternion.AngleAxis(-85f, Vector3.up) * right, N0) > 0f ? right : -right;
                Vector3 a0 = hullT.InverseTransformDirection(tdT.TransformDirection(along));
                // With the hinge direction mostly across her (hull y), the lid hinges along a
                // side; otherwise it hinges along an end.
                bool swings = Mathf.Abs(a0.y) >= Mathf.Abs(a0.x);   // hinged along a side rather than an end
                // The door box's height in hull space; DeckZ falls back to it when no deck vertex
                // is near.
                float faceZ = hullT.InverseTransformPoint(tdT.TransformPoint(tbc.center)).z;
                // Scaled extents, pulled in 6 mm all round so the lid clears the coaming.
                float x0 = f.x0 * _kx + 0.006f, x1 = f.x1 * _kx - 0.006f, hy = f.hy * _ky - 0.006f;   // clear of the coaming
                Func<float, float, Vector3> atDeck = (x, y) => new Vector3(x, y, DeckZ(x, y, faceZ) + Lift);
                Vector3 pL, pR, QR, pT;   // the rect in hull space, pL-pR its hinge line
                if (swings)
                {
                    // The hinge side is opposite the sign of a0.y, and QR and pT lie on the other
                    // side.
                    float s0 = a0.y > 0f ? -1f : 1f;
                    pL = atDeck(x0, s0 * hy); pR = atDeck(x1, s0 * hy); QR = atDeck(x1, -s0 * hy); pT = atDeck(x0, -s0 * hy);
                }
                else
                {
                    // The hinge end is the after end when a0.x is positive, otherwise the forward
                    // end.
                    float xHinge = a0.x > 0f ? x0 : x1, xFit = a0.x > 0f ? x1 : x0;
                    pL = atDeck(xHinge, -hy); pR = atDeck(xHinge, hy); QR = atDeck(xFit, hy); pT = atDeck(xFit, -hy);
                }
                // The game's slide is saved here and zeroed below; MakeSliding restores it.
                f.slide = td.slideDistance;

                f.pos0 = tdT.localPosition; f.mesh0 = tmf.sharedMesh; f.mats0 = tmr.sharedMaterials;
                f.boxC0 = tbc.center; f.boxS0 = tbc.size;
                if (wcT != null) { f.wPos0 = wcT.localPosition; }
                if (wbc != null) { f.wC0 = wbc.center; f.wS0 = wbc.size; }
                f.kids.Clear(); f.kidShown.Clear();
                // Children are listed before the move, so their offsets can be undone in
                // MakeSliding.
                foreach (Transform ch in tdT) f.kids.Add(ch);
                // only the ones that were drawn
                foreach (Renderer r in tdT.GetComponentsInChildren<Renderer>(true)) if (r != null && r != tmr && r.enabled) f.kidShown.Add(r);
                // the trapdoor moves to the lid's hinge line, its children stay where they were
                Vector3 cLid = (pL + pR) * 0.5f;
                // The offset is taken in the door's own frame before moving; subtracting it from
                // each child's local position keeps the children where they were in the world.
                f.shift = tdT.InverseTransformPoint(hullT.TransformPoint(cLid));
                tdT.position = hullT.TransformPoint(cLid);
                foreach (Transform ch in f.kids) if (ch != null) ch.localPosition -= f.shift;
                foreach (Renderer r in f.kidShown) r.enabled = false;
                // The walk transform takes the door's new local position, so the walk box moves
                // with the lid.
                if (wcT != null) wcT.localPosition = tdT.localPosition;

                // Maps hull-space corners into the trapdoor's frame, since the lid mesh is drawn
                // by the trapdoor's own filter.
                Func<Vector3, Vector3> mod = (Vector3 q) => tdT.InverseTransformPoint(hullT.TransformPoint(q));
                // the lid: a 3 cm slab, its top in the hatch picture, its underside and edges in one strip of it
                Vector3 down = new Vector3(0f, 0f, -LidT);
                Vector3 L = mod(pL), Rr = mod(pR), Q = mod(QR), P = mod(pT);
                Vector3 Lu = mod(pL + down), Ru = mod(pR + down), Qu = mod(QR + down), Pu = mod(pT + down);
                var P2 = new GallusMesh.Parts();
                // The underside and the four edges all use one thin strip of the hatch picture;
                // only the top takes the whole picture.
                Vector2 ov2 = new Vector2(0.45f, 0.015f), cv2 = new Vector2(0.55f, 0.05f);
                GallusMesh.AddQuad(P2, L, Rr, Q, P, Vector2.zero, Vector2.one);
                GallusMesh.AddQuad(P2, Lu, Ru, Qu, Pu, ov2, cv2);
                GallusMesh.AddQuad(P2, L, Rr, Ru, Lu, ov2, cv2);
                GallusMesh.AddQuad(P2, Rr, Q, Qu, Ru, ov2, cv2);
                GallusMesh.AddQuad(P2, Q, P, Pu, Qu, ov2, cv2);
                GallusMesh.AddQuad(P2, P, L, Lu, Pu, ov2, cv2);
                // A previous lid mesh of this hatch is destroyed before it is replaced.
                if (f.lid != null) UnityEngine.Object.Destroy(f.lid);
                f.lid = new Mesh { name = "GALLUS_flush_lid_" + f.key };
                f.lid.SetVertices(P2.P); f.lid.SetNormals(P2.N); f.lid.SetUVs(0, P2.U); f.lid.SetTriangles(P2.T, 0);
                f.lid.RecalculateBounds();
                tmf.sharedMesh = f.lid;
                Texture2D pic = Picture("hatch_teak_flush" + (look == 2 ? "_weathered" : "") + ".png");
                Material srcM = _deck.GetComponent<MeshRenderer>().sharedMaterial;
                // Dressed from the deck's material when it has one, otherwise from the trapdoor's
                // own.
                Dress(ref f.mat, srcM != null ? srcM : tmr.sharedMaterial, pic, null);
                if (f.mat != null) tmr.sharedMaterials = new[] { f.mat };
                f.shown = look;
                // the boxes fit the lid
                Bounds lb = f.lid.bounds;
                // The click box and the walk box are fitted to the lid's bounds in the trapdoor's
                // frame.
                tbc.center = lb.center; tbc.size = lb.size;
                if (wbc != null) { wbc.center = lb.center; wbc.size = lb.size; }
                // The lid's bounds measured along N0; only used in the log.
                float thick = Mathf.Abs(N0.x) * lb.size.x + Mathf.Abs(N0.y) * lb.size.y + Mathf.Abs(N0.z) * lb.size.z;
                if (wcT != null)
                {   // walked on as the lid's own mesh
                    MeshCollider wm = wcT.GetComponent<MeshCollider>();
                    if (wm == null) wm = wcT.gameObject.AddComponent<MeshCollider>();
                    // The mesh is cleared before convex is set and then assigned again, so the
                    // collider is rebuilt as a convex hull of the lid.
                    wm.sharedMesh = null; wm.convex = true; wm.sharedMesh = f.lid;
                    wm.enabled = true;
                    // The walk box is disabled while the mesh collider carries the walking;
                    // MakeSliding restores both.
                    if (wbc != null) wbc.enabled = false;
                    FlushWalk.Add(wcT);
                }
                td.slideDistance = 0f;
                // her raised bases at this hatch's own ends, and their walk copies
                f.bases.Clear(); f.baseWalk.Clear();
                // Names of the matched bases; the walk copy's colliders are matched to them by
                // name.
                var matched = new HashSet<string>();
                foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r == null || !r.gameObject.name.Contains("hatchbase")) continue;
                    if (GallusMesh.UnderWalk(r.transform)) continue;
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    // The base's centre in source metres, so it can be compared with the hatch's
                    // unscaled extents.
                    float bx = hullT.InverseTransformPoint(r.transform.TransformPoint(mf.sharedMesh.bounds.center)).x / _kx;
                    if (bx < f.x0 - 0.4f || bx > f.x1 + 0.4f) continue;   // her own end only
                    f.bases.Add(r); matched.Add(r.gameObject.name);
                }
                Transform rw = GallusMesh.WalkRoot(root);
                // The walk copy's "SETUP pleasure" branch; without it, baseWalk stays empty.
                Transform wh = rw != null ? GallusMesh.FindDeep(rw, "SETUP pleasure") : null;
                if (wh != null)
                    foreach (Collider c in wh.GetComponentsInChildren<Collider>(true))
                        if (c != null && matched.Contains(c.gameObject.name)) { f.baseWalk.Add(c); c.enabled = false; }
                foreach (MeshRenderer r in f.bases) if (r != null && r.enabled) r.enabled = false;
                f.on = true;
                Say("'" + td.name + "' made a flush teak lid: hinged along its "
                    + (swings ? (pL.y > 0f ? "starboard" : "port") + " side" : (pL.x > pT.x ? "forward" : "after") + " end")
                    + ", " + (pR - pL).magnitude.ToString("F2") + " x " + (pT - pL).magnitude.ToString("F2") + " m"
                    + ", its top 6 mm over her deck like the planks round it; it swings up 85 degrees when clicked (the game's"
                    + " own hatch, its slide " + f.slide.ToString("F2") + " m set aside); " + f.bases.Count + " base piece(s) and "
                    + f.baseWalk.Count + " walk piece(s) of its raised base put away; " + f.kidShown.Count + " fitting(s) of the old lid hidden"
                    + (wbc != null ? "" : "; NO walk box found")
                    + "; walked on as its own slab, 3 cm thick (a box round it would stand "
                    + (thick * 100f).ToString("F0") + " cm).");
            }

            // her own sliding trapdoor again: pose, mesh, materials, walk box and base pieces put back
            private void MakeSliding(Flush f)
            {
                GPButtonTrapdoor td = f.door; Transform tdT = td.transform;
                MeshFilter tmf = tdT.GetComponent<MeshFilter>(); MeshRenderer tmr = tdT.GetComponent<MeshRenderer>();
                BoxCollider tbc = tdT.GetComponent<BoxCollider>();
                Transform wcT = _walkCol.GetValue(td) as Transform;
                BoxCollider wbc = wcT != null ? wcT.GetComponent<BoxCollider>() : null;
                tdT.localPosition = f.pos0;
                // Adds back the same local offset MakeFlush took off, after the door is back at
                // its old pose.
                foreach (Transform ch in f.kids) if (ch != null) ch.localPosition += f.shift;
                foreach (Renderer r in f.kidShown) if (r != null) r.enabled = true;
                if (tmf != null && f.mesh0 != null) tmf.sharedMesh = f.mesh0;
                if (tmr != null && f.mats0 != null) tmr.sharedMaterials = f.mats0;
                if (tbc != null) { tbc.center = f.boxC0; tbc.size = f.boxS0; }
                if (wcT != null) wcT.localPosition = f.wPos0;
                // The added mesh collider is destroyed and the lid's walk transform leaves
                // FlushWalk, so IsFlushLid no longer matches it.
                if (wcT != null) { MeshCollider wm = wcT.GetComponent<MeshCollider>(); if (wm != null) UnityEngine.Object.Destroy(wm); FlushWalk.Remove(wcT); }
                if (wbc != null) { wbc.enabled = true; wbc.center = f.wC0; wbc.size = f.wS0; }
                td.slideDistance = f.slide;
                // With the big house on, the part named GAL_aft_hatchbase stays hidden and
                // unwalkable; every other base is shown again.
                bool bigOn = GallusCargoHatch.BigHouseOn(root);   // the aft base stays hidden under the big house
                foreach (MeshRenderer r in f.bases) if (r != null) r.enabled = !(bigOn && r.gameObject.name == "GAL_aft_hatchbase");
                foreach (Collider c in f.baseWalk) if (c != null) c.enabled = !(bigOn && c.gameObject.name == "GAL_aft_hatchbase");
                f.on = false;
                Say("'" + td.name + "' is her sliding hatch again (its lid, its base and its slide of "
                    + f.slide.ToString("F2") + " m put back).");
            }
        }
    }
}
