/*
 * Adds the interior bulkhead, chart desk, built-in shelf and deck locker choices to a hull's
 * shipyard parts, and builds the folding gangway ladder and its doorway frame. Per-hull state sits
 * in static dictionaries keyed by the root transform's instance id: RegisterBulkheads reads the
 * kit lists stored there for a root and records that root's locker option objects. The choices
 * take effect through marker and option GameObjects whose active state the watch components and
 * deck flags follow. LockerFold animates a locker lid together with the stern ladder, and
 * HoleWatch keeps the lid from shutting on a character. Quad and ToMesh build double-sided meshes
 * from raw buffers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix
{
    internal static partial class GallusPlatforms
    {
        private static readonly HashSet<int> _registered = new HashSet<int>();
        /// <summary>
        /// Flippable deck layouts per root instance id.
        /// </summary>
        private static readonly Dictionary<int, List<Layout>> _built =
            new Dictionary<int, List<Layout>>();
        /// <summary>
        /// Shelf kits per root instance id; RegisterBulkheads offers the shelf part only when this
        /// holds a non-empty list for the root.
        /// </summary>
        private static readonly Dictionary<int, List<ShelfKit>> _shelfKits =
            new Dictionary<int, List<ShelfKit>>();
        internal static bool CutoutSteps = false;
        internal static bool StorageLadder = false;
        private static readonly float[] CubbyX = new float[] { -1.2f, -0.6f, 0f };
        private static readonly float[] ShelfX = new float[] { -2.4f, -1.8f, -1.24f };
        private static readonly float[] ShelfPanelX = new float[] { -2.4f, -1.235f };
        /// <summary>
        /// The bought (non-None) deck locker option objects per root instance id, butterfly first
        /// and removable second, in the order of the locker part's options.
        /// </summary>
        private static readonly Dictionary<int, GameObject[]> _lockerBought =
            new Dictionary<int, GameObject[]>();
        private static readonly Dictionary<int, GameObject[]> _lockerBulk =
            new Dictionary<int, GameObject[]>();
        private static readonly Dictionary<int, List<GameObject>> _cabinDecks =
            new Dictionary<int, List<GameObject>>();
        /// <summary>
        /// Cockpit kits per root instance id; without a non-empty list here RegisterBulkheads adds
        /// nothing at all.
        /// </summary>
        private static readonly Dictionary<int, List<Kit>> _kits =
            new Dictionary<int, List<Kit>>();

        // Records every flippable deck layout (its seen copy, its walk copy, its price) for one root.
        private class Layout
        {
            public GameObject seen;
            public GameObject walk; // null when there is no walk copy
            public string name;
            public int price;
            public int fit;
            public int mass;
        }

        // Mesh buffers: the main set plus three more (L, W, B), each with positions, normals, uvs and triangles.
        private class Parts
        {
            /// <summary>
            /// Main set: positions, normals, uvs and triangle indices kept index-aligned, so P, N
            /// and U must grow together and T must index into them.
            /// </summary>
            public readonly List<Vector3> P = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> U = new List<Vector2>();
            public readonly List<int> T = new List<int>();
            public readonly List<Vector3> LP = new List<Vector3>();
            public readonly List<Vector3> LN = new List<Vector3>();
            public readonly List<Vector2> LU = new List<Vector2>();
            public readonly List<int> LT = new List<int>();
            public readonly List<Vector3> WP = new List<Vector3>();
            public readonly List<Vector3> WN = new List<Vector3>();
            public readonly List<Vector2> WU = new List<Vector2>();
            public readonly List<int> WT = new List<int>();
            public readonly List<Vector3> BP = new List<Vector3>();
            public readonly List<Vector3> BN = new List<Vector3>();
            public readonly List<Vector2> BU = new List<Vector2>();
            public readonly List<int> BT = new List<int>();
        }

        /// <summary>
        /// Adds the Interior Bulkheads, Chart Desk, Built-in Shelves and Deck Lockers options to a hull's
        /// shipyard parts, once per hull. No-op when no kits were recorded for the root.
        /// </summary>
        internal static void RegisterBulkheads(Transform root, Transform boat, ManualLogSource log)
        {
            List<Kit> kits;
            // Any missing input or an empty kit list leaves the hull's parts untouched, so
            // registration may run before kits exist and be repeated later.
            if (root == null || boat == null || !_kits.TryGetValue(root.GetInstanceID(), out kits) || kits.Count == 0) return;
            BoatCustomParts cp = root.GetComponent<BoatCustomParts>();
            if (cp == null || cp.availableParts == null) return;
            // A hull that already carries the bulkheads None option was registered before, and
            // returning here stops every part from being added twice.
            foreach (BoatPart part in cp.availableParts)
                foreach (BoatPartOption o in part.partOptions)
                    if (o != null && o.gameObject.name == "GALLUS_BULKHEADS_NONE") return; // already added (this hull)

            // Each option object starts inactive and parented to the boat; only the None object is
            // switched on once its part is added, so the first option shows as chosen.
            GameObject bk0 = new GameObject("GALLUS_BULKHEADS_NONE"); bk0.SetActive(false); bk0.transform.SetParent(boat, false);
            GameObject bk1 = new GameObject("GALLUS_BULKHEADS_ON"); bk1.SetActive(false); bk1.transform.SetParent(boat, false);
            // the cockpit bulkhead needs an aft-cabin deck under it; say so on the card
            GameObject bkMark = new GameObject("GALLUS_HAS_CABINDECK"); bkMark.SetActive(false); bkMark.transform.SetParent(boat, false);
            // This zero-cost option is never listed as a part; it exists only as a requirement,
            // met while bkMark is active, which the cabin deck flags below turn on.
            BoatPartOption bkReq = GallusMesh.InitOption(bkMark, null, "an Aft-Cabin Deck (Platforms)", 0, 0, 0);
            BoatPartOption bk1Opt = GallusMesh.InitOption(bk1, null, "Cockpit Bulkhead and Ladder", 80, 25, 45);
            // The bulkhead can only be bought while an aft-cabin deck marks bkMark active.
            bk1Opt.requires.Add(bkReq);
            List<BoatPartOption> bk = new List<BoatPartOption>
            {
                GallusMesh.InitOption(bk0, null, "Interior Bulkheads: None", 0, 0, 0),
                bk1Opt
            };
            // Appended with activeOption 0, i.e. None; its index is recovered below as cdPart - 1
            // because the chart desk part is added right after it.
            cp.availableParts.Add(new BoatPart { category = 1, activeOption = 0, partOptions = bk });
            bk0.SetActive(true);
            // chart desk: only with the bulkhead bought
            GameObject cd0 = new GameObject("GALLUS_CHARTDESK_NONE"); cd0.SetActive(false); cd0.transform.SetParent(boat, false);
            GameObject cd1 = new GameObject("GALLUS_CHARTDESK_ON"); cd1.SetActive(false); cd1.transform.SetParent(boat, false);
            BoatPartOption cd1Opt = GallusMesh.InitOption(cd1, null, "Chart Desk", 40, 10, 14);
            // Requiring the bought bulkhead option itself ties the desk to the bulkhead: the desk
            // cannot be chosen unless the bulkhead is.
            cd1Opt.requires.Add(bk1Opt);
            cp.availableParts.Add(new BoatPart { category = 1, activeOption = 0, partOptions = new List<BoatPartOption>
            {
                GallusMesh.InitOption(cd0, null, "Chart Desk: None", 0, 0, 0),
                cd1Opt
            } });
            cd0.SetActive(true);
            // Chart desk part index, taken right after adding it; the bulkhead part is the one
            // before it.
            int cdPart = cp.availableParts.Count - 1;
            // shelves: one part with four options, each past None needing a deck that carries them
            if (_shelfKits.TryGetValue(root.GetInstanceID(), out List<ShelfKit> sks) && sks.Count > 0)
            {
                GameObject shMark = new GameObject("GALLUS_HAS_SHELFDECK"); shMark.SetActive(false); shMark.transform.SetParent(boat, false);
                BoatPartOption shReq = GallusMesh.InitOption(shMark, null, "an Aft-Cabin or Fully Raised Deck", 0, 0, 0);
                // Parallel arrays indexed by option: name, then the three numbers given to
                // InitOption for that option, so index 3 reads "Cubbies and Shelves", 70, 20, 52.
                string[] shName = new string[] { "Built-in Shelves: None", "Cubbies", "Shelves", "Cubbies and Shelves" };
                int[] shP = new int[] { 0, 45, 30, 70 };
                int[] shF = new int[] { 0, 12, 10, 20 };
                int[] shM = new int[] { 0, 30, 22, 52 };
                List<BoatPartOption> shLs = new List<BoatPartOption>();
                GameObject[] shOpt = new GameObject[shName.Length];
                // Option objects are named by index (GALLUS_SHELVES_0 to _3), and ShelfWatch gets
                // the same array, so its order must match the names.
                for (int i = 0; i < shName.Length; i++)
                {
                    shOpt[i] = new GameObject("GALLUS_SHELVES_" + i); shOpt[i].SetActive(false); shOpt[i].transform.SetParent(boat, false);
                    BoatPartOption so = GallusMesh.InitOption(shOpt[i], null, shName[i], shP[i], shF[i], shM[i]);
                    // Only the None option is free of the deck requirement, so a hull without a
                    // shelf-carrying deck can still keep None.
                    if (i > 0) so.requires.Add(shReq);
                    shLs.Add(so);
                }
                cp.availableParts.Add(new BoatPart { category = 1, activeOption = 0, partOptions = shLs });
                shOpt[0].SetActive(true);
                GameObject shw = new GameObject("GALLUS_SHELF_WATCH"); shw.transform.SetParent(boat, false);
                ShelfWatch sw = shw.AddComponent<ShelfWatch>();
                // The watch gets the kits, the requirement marker and all four option objects, so
                // it can see which option is active.
                sw.kits = sks; sw.marker = shMark; sw.options = shOpt;
                foreach (ShelfKit sk in sks)
                    if (sk != null && sk.layout != null && sk.layout.GetComponent<ShelfDeckFlag>() == null)
                    {
                        ShelfDeckFlag sdf = sk.layout.AddComponent<ShelfDeckFlag>();
                        sdf.marker = shMark; sdf.kits = sks;
                        // A flag is added to each layout only once; if a carrying layout is
                        // already live when registered, the marker is lit at once instead of
                        // waiting for a change.
                        if (sk.layout.activeInHierarchy && !shMark.activeSelf) shMark.SetActive(true);
                    }
                log.LogInfo("Gallus platforms: '" + root.name + "' offers 'Built-in Shelves' (part " + (cp.availableParts.Count - 1)
                    + ": None, Cubbies, Shelves, Cubbies and Shelves - only with an aft-cabin deck or the Fully Raised Deck) in the shipyard; "
                    + sks.Count + " deck(s) carry them.");
            }
            // deck lockers: none, butterfly hatches or removable hatches
            GameObject dl0 = new GameObject("GALLUS_DECKLOCKERS_NONE"); dl0.SetActive(false); dl0.transform.SetParent(boat, false);
            GameObject dl1 = new GameObject("GALLUS_DECKLOCKERS_ON"); dl1.SetActive(false); dl1.transform.SetParent(boat, false);
            GameObject dl2 = new GameObject("GALLUS_DECKLOCKERS_REMOVABLE"); dl2.SetActive(false); dl2.transform.SetParent(boat, false);
            // Lockers have no requirement, so any deck can take them; this part is added after the
            // shelves, so its index moves by one depending on whether shelves were offered.
            cp.availableParts.Add(new BoatPart { category = 1, activeOption = 0, partOptions = new List<BoatPartOption>
            {
                GallusMesh.InitOption(dl0, null, "Deck Lockers: None", 0, 0, 0),
                GallusMesh.InitOption(dl1, null, "Deck Locker, Butterfly Hatches", 60, 15, 20),
                GallusMesh.InitOption(dl2, null, "Large Deck Locker, Removable Hatches", 80, 20, 28)
            } });
            dl0.SetActive(true);
            // Only the two bought option objects are stored; index 0 here is the butterfly option,
            // not None.
            _lockerBought[root.GetInstanceID()] = new GameObject[] { dl1, dl2 };
            GallusTeakDeck.Ensure(root);
            log.LogInfo("Gallus platforms: '" + root.name + "' offers 'Deck Lockers' (part " + (cp.availableParts.Count - 1)
                + ": None, Butterfly, Removable Hatch - on any deck) in the shipyard.");
            // the cockpit bulkhead goes up when the owner buys it: the watch follows the bought options' active state
            GameObject watchObj = new GameObject("GALLUS_COCKPIT_WATCH"); watchObj.transform.SetParent(boat, false);
            CockpitWatch watch = watchObj.AddComponent<CockpitWatch>();
            // The watch reads bk1 and cd1 active states to raise the bulkhead and desk on the
            // kits, and bkMark to know whether a cabin deck is in place.
            watch.kits = kits; watch.marker = bkMark; watch.bought = bk1; watch.boughtDesk = cd1; watch.root = root;
            foreach (Kit k in kits)
                if (k != null && k.layout != null && k.layout.GetComponent<CabinDeckFlag>() == null)
                {
                    CabinDeckFlag cdf = k.layout.AddComponent<CabinDeckFlag>();
                    cdf.marker = bkMark; cdf.kits = kits;
                    // Same live-layout check as for shelves: the cockpit requirement is met at
                    // once if a cabin deck is already showing.
                    if (k.layout.activeInHierarchy && !bkMark.activeSelf) bkMark.SetActive(true);
                }
            // Part numbers in this message come from cdPart, so they stay right whether or not
            // shelves were added later.
            log.LogInfo("Gallus platforms: '" + root.name + "' offers 'Interior Bulkheads' (part "
                + (cdPart - 1) + ": None, Cockpit Bulkhead and Ladder - only with an Aft-Cabin Deck) and 'Chart Desk' (part "
                + cdPart + ": None, Chart Desk - only with the bulkhead) in the shipyard; " + kits.Count + " kit(s) built.");
        }

        // The gangway: a ladder of two rails and wooden treads from head to foot, on a pivot at the
        // head, with a frame around the doorway. Clicking it folds it up into the doorway.
        private static void Gangway(Layout l, Transform seenParent, Transform walkParent, Transform root,
            Vector3 head, Vector3 foot, ManualLogSource log)
        {
            if (l == null || l.seen == null || seenParent == null) return;
            // Everything below is built relative to the head, so the head becomes the pivot
            // origin.
            Vector3 a = (foot - head).normalized;      // its slant
            float len = (foot - head).magnitude;       // slant length
            // Rise over run in the deck's x/z plane; for head (0,0,0) and foot (1,0,-1) this gives
            // atan2(1, 1) = 45 degrees.
            float slope = Mathf.Atan2(head.z - foot.z, foot.x - head.x) * Mathf.Rad2Deg; // the angle its slant makes from horizontal
            // Horizontal perpendicular to the slant, flipped so it never points to +z; for a =
            // (0.707, 0, -0.707) it is (-0.707, 0, -0.707) and stays.
            Vector3 w = new Vector3(a.z, 0f, -a.x);
            if (w.z > 0f) w = -w;
            Material wood = GallusMesh.PlainWood(root);
            // About one tread per 0.3 of drop, minus one, at least one: a drop of 1.0 gives
            // ceil(3.33) - 1 = 3 treads.
            int nB = Mathf.Max(1, Mathf.CeilToInt((head.z - foot.z) / 0.3f) - 1);
            Vector3 up = Vector3.up;
            GallusMesh.Parts p = new GallusMesh.Parts();
            p.uvScale = 1.2f;
            // two rails and wooden steps between
            foreach (float s in new float[] { -1f, 1f })
                GallusMesh.AddBox(p, GallusMesh.Along(up * (s * 0.2225f), a * len + up * (s * 0.2225f), up, GRailT, GRailD, 0f));
            // Treads sit at even fractions k/(nB+1) of the length, so with three treads at 1/4,
            // 1/2 and 3/4, none on either end.
            for (int k = 1; k <= nB; k++)
            {
                Vector3 c = a * (len * k / (nB + 1));
                GallusMesh.AddBox(p, GallusMesh.Aligned(c + new Vector3(-0.065f, -GangHalf, -0.03f), c + new Vector3(0.065f, GangHalf, 0f))); // the step clear of both rails
            }
            // A thin board along the whole slant, pushed 0.051 along w to one side of the rails.
            GallusMesh.AddBox(p, GallusMesh.MakeBox(a * (len * 0.5f) + w * 0.051f, a, up, w, new Vector3(len * 0.5f, 0.272f, 0.011f)));
            // the doorway frame around the ladder's head, filled up to the deck's underside where the raised ladder stops short of it
            GallusMesh.Parts frame = new GallusMesh.Parts();
            frame.uvScale = 1.2f;
            // Both frame pieces span x from just behind the head to just ahead of it; ex1 also
            // bounds the sill below.
            float ex0 = head.x - 0.035f, ex1 = head.x + 0.04f - 0.002f;
            float under = GallusCargoHatch.DeckUnder(head.x);
            float jamb = 0.237f;
            foreach (float sign in new float[] { -1f, 1f })
                GallusMesh.AddBox(frame, GallusMesh.Aligned(new Vector3(ex0, sign > 0f ? jamb : -0.3f, -0.44f), new Vector3(ex1, sign > 0f ? 0.3f : -jamb, under)));
            // The sill across the doorway at the head, from head.x forward.
            GallusMesh.AddBox(frame, GallusMesh.Aligned(new Vector3(head.x, -0.207f, -0.46f), new Vector3(ex1, 0.207f, -0.422f)));
            // Top of the ladder when folded up straight: its full length above the head.
            float top = head.z + len;
            // A filler is only added when the folded ladder stops more than 0.004 short of the
            // deck's underside, so a flush fit gets no sliver box.
            if (under - top > 0.004f)
                GallusMesh.AddBox(frame, GallusMesh.Aligned(new Vector3(ex0, -jamb, top + 0.003f), new Vector3(ex1, jamb, under)));
            GallusMesh.MeshObject(seenParent, "GALLUS_LOFT_LADDER_GANGWAY_FRAME", frame, wood);
            // the swing part: the treads on a pivot at the head socket (origin), turned once in their own frame
            GameObject g = new GameObject("GALLUS_GANGWAY_" + l.seen.name);
            g.layer = l.seen.layer;
            g.transform.SetParent(seenParent, false);
            g.transform.localPosition = head;
            GangwayFold fld = g.AddComponent<GangwayFold>();
            fld.slopeDeg = slope;

            // Vertices are turned back by the slope and the mesh object forward by it, so the
            // ladder looks the same but its own frame is aligned with the slant direction.
            Quaternion spin = Quaternion.AngleAxis(slope, Vector3.up);
            Quaternion ss = Quaternion.Inverse(spin);
            for (int i = 0; i < p.P.Count; i++) { p.P[i] = ss * p.P[i]; p.N[i] = ss * p.N[i]; }
            GameObject gm = GallusMesh.MeshObject(g.transform, "GALLUS_LOFT_LADDER_GANGWAY", p, wood);
            gm.transform.localRotation = spin;
            // The clickable mesh is moved to the pointer layer, and a click box 0.04 around it is
            // added so the button can be hit.
            gm.layer = PointerLayer(gm.layer);
            GallusMesh.ClickBox(gm, 0.04f);
            GangwayButton gbtn = gm.AddComponent<GangwayButton>();
            if (gbtn != null) { gbtn.lookText = ""; gbtn.description = ""; gbtn.fold = fld; }
            else log.LogWarning("Gallus platforms: '" + l.name + "' - the gangway ladder's click button could not be made; it will not fold.");
            // Without a walk parent the ladder is only seen, with no walkable treads and no door
            // blocker.
            if (walkParent != null)
            {
                List<GallusMesh.Box> tw = new List<GallusMesh.Box>();
                for (int k = 1; k <= nB; k++)
                {
                    // Walk boxes are not under the pivot, so they need the head added back; they
                    // are also wider in x than the seen treads.
                    Vector3 c = head + a * (len * k / (nB + 1));
                    tw.Add(GallusMesh.Aligned(c + new Vector3(-0.08f, -GangHalf, -0.03f), c + new Vector3(0.16f, GangHalf, 0f)));
                }
                fld.treadsWalk = GallusMesh.WalkBoxes(walkParent, "gangway_treads", tw);
                // A box filling the doorway from TopZ up to the folded ladder's top, standing in
                // for the raised ladder.
                List<GallusMesh.Box> vw = new List<GallusMesh.Box> {
                    GallusMesh.Aligned(new Vector3(head.x - Leg, -0.28f, TopZ), new Vector3(head.x + GRailD, 0.28f, head.z + len))
                };
                fld.doorWalk = GallusMesh.WalkBoxes(walkParent, "gangway_door", vw);
                // Starts off, as the ladder starts down; GangwayFold holds both walk objects.
                fld.doorWalk.SetActive(false);
            }
            log.LogInfo("Gallus platforms: '" + l.name + "' - gangway ladder " + (len * 1.2f).ToString("F2") + " m long at "
                + slope.ToString("F0") + " degrees, " + nB + " tread(s), head on the doorway's sill, foot at z "
                + foot.z.ToString("F2") + "; flipped up it stands in the doorway to z " + (head.z + len).ToString("F2") + " (the deck's underside "
                + GallusCargoHatch.DeckUnder(head.x).ToString("F2") + ")" + (l.walk != null ? "" : " - seen only: no walk copy")
                + (gbtn != null ? "; its click button made (layer " + gm.layer + ")" : "; NO click button") + ".");
        }
        // One cabin layout's cockpit kit: the bulkhead and its desk go up on it when bought.
        internal class Kit
        {
            public GameObject layout;
            public GameObject bulk, bulkWalk, desk, deskWalk, steps, stepsWalk;
        }
        internal class ShelfKit
        {
            public GameObject layout;
            public GameObject cubSeen, cubWalk, shSeen, shWalk;
            public GallusCargoHatch.LidFold store;
        }

        // A fold-up deck locker: the lid assembly on its hinges, and the walk floor used while it is
        // shut. Visual + walk follow together, and it stays open if someone is standing in it.
        internal class LockerFold : MonoBehaviour
        {
            /// <summary>
            /// openAngles must have at least as many entries as hinges, as Pose indexes both by the
            /// same i.
            /// </summary>
            public Transform[] hinges;        // the lid assembly's flaps
            public float[] openAngles;        // each one's pose when fully open (deg, about the deck's +x)
            public GameObject closedWalk;     // the walk floor used while the lid is shut flat
            public Transform boat;
            public bool open;
            private float _t;
            private GallusBowLadder.LadderFold _ladder; // the stern ladder; looked up again if it goes away
            private float _nextLook;

            // the zone the lid swings through: it won't shut while someone is standing there
            internal HoleWatch inside;

            // the click: open or shut. Shutting is refused - and the log says why - if someone is
            // standing under the lid.
            internal void Click()
            {
                // Only shutting is refused; opening always goes through, even with someone inside.
                if (open && inside != null && inside.Occupied())
                {
                    if (GallusHoldFixPlugin.Log != null)
                        GallusHoldFixPlugin.Log.LogInfo("Gallus platforms: stern locker left open - someone is standing in it.");
                    return;
                }
                // Click flips the wish only; Update moves the lid toward it over time.
                open = !open;
                if (GallusHoldFixPlugin.Log != null)
                    GallusHoldFixPlugin.Log.LogInfo("Gallus platforms: stern locker " + (open ? "opening" + (_ladder != null ? " - the stern ladder lifts first" : "") : "shutting") + ".");
            }

            private void Update()
            {
                // resolve the stern ladder lazily, at most once a second; let go of one that has been disabled
                if (_ladder == null || !_ladder.isActiveAndEnabled)
                {
                    // A disabled ladder is released from lifting before being dropped, so it is
                    // not left stuck up.
                    if (_ladder != null) { _ladder.lift = false; _ladder = null; }
                    // A missing ladder is looked up again at most once per second.
                    if (Time.time >= _nextLook)
                    { _nextLook = Time.time + 1f; _ladder = GallusBowLadder.SternLadder(boat); }
                }
                // Keeps the ladder lifted while the lid is opening, open or still closing, and
                // lets it down only once _t falls to 0.02.
                bool want = open || _t > 0.02f; // the ladder stays lifted until the lid is flat
                if (_ladder != null && _ladder.lift != want) _ladder.lift = want;
                float target = open ? 1f : 0f;
                // While opening, the lid holds its current pose until the ladder is more than
                // three quarters lifted (Down01 at most 0.25).
                if (open && _ladder != null && _ladder.Down01 > 0.25f) target = _t; // hold until the ladder is lifted clear
                // A rate of 1 per second means a full swing from shut to open takes one second.
                if (_t != target) { _t = Mathf.MoveTowards(_t, target, Time.deltaTime / 1f); Pose(); }
                // The closed walk floor is only on while the lid is fully flat, so it cannot be
                // stood on while the lid is moving.
                bool flat = _t <= 0.001f;
                if (closedWalk != null && closedWalk.activeSelf != flat) closedWalk.SetActive(flat);
            }
            /// <summary>
            /// A disabled locker drops its hold on the ladder.
            /// </summary>
            private void OnDisable() { if (_ladder != null) _ladder.lift = false; }

            private void Pose()
            {
                // Eases the swing: _t = 0.25 gives u = 0.156, so 90 degrees open shows about 14
                // degrees; _t = 0.5 gives u = 0.5.
                float u = Mathf.SmoothStep(0f, 1f, _t);
                if (hinges == null) return;
                // Each hinge turns about its local x axis by its own open angle scaled by u, so 0
                // is flat and 1 is fully open.
                for (int i = 0; i < hinges.Length; i++)
                    if (hinges[i] != null) hinges[i].localRotation = Quaternion.AngleAxis(openAngles[i] * u, Vector3.right);
            }
        }
        // an empty box across where the lid swings; Occupied tells whether a character stands in it
        internal class HoleWatch
        {
            public Transform lo, hi; // the box's two corners, parented to the walk copy
            /// <summary>
            /// Corners are empty child objects of the walk copy, so the box moves with the boat; no
            /// walk parent means no watch.
            /// </summary>
            internal static HoleWatch Make(Transform walkParent, string name, Vector3 a, Vector3 b)
            {
                if (walkParent == null) return null;
                HoleWatch w = new HoleWatch();
                GameObject loObj = new GameObject(name + "_lo"); loObj.layer = walkParent.gameObject.layer; loObj.transform.SetParent(walkParent, false); loObj.transform.localPosition = a;
                GameObject hiObj = new GameObject(name + "_hi"); hiObj.layer = walkParent.gameObject.layer; hiObj.transform.SetParent(walkParent, false); hiObj.transform.localPosition = b;
                w.lo = loObj.transform; w.hi = hiObj.transform;
                return w;
            }
            internal bool Occupied()
            {
                // A missing corner or parent reads as empty, so the lid may shut.
                if (lo == null || hi == null || lo.parent == null) return false;
                Vector3 a = lo.localPosition, b = hi.localPosition, s = lo.parent.lossyScale;
                // Half-extents scaled by the parent's world scale: corners (0,0,0) and (1,0.5,2)
                // at scale 1 give (0.5,0.25,1).
                Vector3 h = new Vector3(Mathf.Abs((b.x - a.x) * s.x), Mathf.Abs((b.y - a.y) * s.y), Mathf.Abs((b.z - a.z) * s.z)) * 0.5f;
                // Tests all layers, ignoring triggers, with the box centred between the corners
                // and turned as the parent is.
                foreach (Collider c in Physics.OverlapBox(lo.parent.TransformPoint((a + b) * 0.5f), h, lo.parent.rotation, ~0, QueryTriggerInteraction.Ignore))
                    if (c is CharacterController) return true; // only a character counts
                return false;
            }
        }

        private static Mesh ToMesh(string name, List<Vector3> P,
            List<Vector3> N, List<Vector2> U,
            List<int> T)
        {
            Mesh m = new Mesh { name = name };
            // More than 65000 vertices switches to 32-bit indices, since the default 16-bit format
            // cannot address past 65535.
            if (P.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(P);
            m.SetNormals(N);
            m.SetUVs(0, U);
            m.SetTriangles(T, 0);
            // Bounds are recomputed here; normals come from the buffers as given.
            m.RecalculateBounds();
            return m;
        }
        /// <summary>
        /// a, b, c, d must go in order around the quad, as its normal and both triangles are taken
        /// from that order.
        /// </summary>
        private static void Quad(Vector3 a, Vector3 b,
            Vector3 c, Vector3 d, List<Vector3> P,
            List<Vector3> N, List<Vector2> U,
            List<int> T)
        {
            // Normal from the a-b and a-c edges, so it follows the winding of the corners.
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            Func<Vector3, Vector2> uv;
            // UVs are projected onto the plane across the normal's largest axis, scaled by 1.2 and
            // 2.4, so texture density is the same on any face.
            if (Mathf.Abs(n.z) >= Mathf.Abs(n.x) && Mathf.Abs(n.z) >= Mathf.Abs(n.y))
                uv = v => new Vector2(v.y / 1.2f, v.x / 2.4f);
            else if (Mathf.Abs(n.y) >= Mathf.Abs(n.x))
                uv = v => new Vector2(v.z / 1.2f, v.x / 2.4f);
            else uv = v => new Vector2(v.z / 1.2f, v.y / 2.4f);
            // The quad is added twice, front and back, so it is seen from either side: 8 vertices
            // and 12 indices per call.
            foreach (int s in new[] { 1, -1 })
            {
                int k = P.Count;
                P.Add(a); P.Add(b); P.Add(c); P.Add(d);
                for (int m = 0; m < 4; m++) N.Add(n * s);
                U.Add(uv(a)); U.Add(uv(b)); U.Add(uv(c)); U.Add(uv(d));
                // The back copy has its normal negated and both triangles reversed, so it faces
                // the other way.
                if (s > 0) { T.Add(k); T.Add(k + 1); T.Add(k + 2); T.Add(k); T.Add(k + 2); T.Add(k + 3); }
                else { T.Add(k); T.Add(k + 2); T.Add(k + 1); T.Add(k); T.Add(k + 3); T.Add(k + 2); }
            }
        }
    }
}
