/*
 * Builds, once per boat root, the sets of deck platforms that are offered as layouts, all shaped
 * by sampling a readable hull mesh through half-width and floor closures. Those closures share one
 * cache and one hull object. Every slab, leg, wall and fitting is made by handing them to the part
 * builders, and Make then turns each part set into a layout tied to the seen hull and, when there
 * is one, the walk hull. Each fitting sub-build runs in its own try block, so a failure is logged
 * and the rest still gets built. The finished list is stored under the root's instance id only at
 * the very end, and that entry is what the opening guard checks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix
{
    internal static partial class GallusPlatforms
    {
        /// <summary>
        /// Needs a root with a child mesh named GAL_hull. walk may be null, and then no walk copies
        /// or colliders are made here. Returns without effect when the hull is missing or its mesh
        /// cannot be read.
        /// </summary>
        internal static void Build(Transform root, Transform walk, ManualLogSource log)
        {
            // _built is written only after every layout is made. A root that returned early for
            // lack of a hull is tried again on the next call, while a finished root is never
            // rebuilt.
            if (root == null || _built.ContainsKey(root.GetInstanceID())) return;

            MeshFilter hull = null;
            // Takes the first GAL_hull with a mesh in child order and skips any that sits under
            // the walk copy, so the seen hull is chosen even when the walk hull is parented under
            // root.
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.gameObject.name == "GAL_hull" && !UnderWalk(mf.transform)) { hull = mf; break; }
            MeshFilter wHull = null;
            if (walk != null)
            {
                // In this method the walk hull is used only for its transform and layer and is
                // passed on to Make, so no readability check is made on it.
                foreach (MeshFilter mf in walk.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null && mf.gameObject.name == "GAL_hull") { wHull = mf; break; }
            }
            // Unity allows vertex reads only from a mesh with isReadable set, and all hull
            // sampling below depends on them. So the whole build is skipped and nothing is
            // recorded.
            if (hull == null || !hull.sharedMesh.isReadable)
            {
                log.LogWarning("Gallus platforms: no readable hull on '" + root.name + "' - no platforms.");
                return;
            }
            Mesh hm = hull.sharedMesh;
            // One memo handed to HullHalfWidth with every half-width query of this build, across
            // all layouts.
            Dictionary<long, float> cache = new Dictionary<long, float>();
            GallusMesh.Hull hh = null;
            // hw captures the variable hh rather than its current value, so it sees the hull
            // object assigned two lines later. It must not be called before that assignment.
            Func<float, float, float> hw = (x, z) => HullHalfWidth(hm, hh, cache, x, z);
            Func<float, float, float> safe = (x, z) => SafeHalfWidth(hw, x, z);
            hh = new GallusMesh.Hull(hm);
            Func<float, float, float> floor = (x, y) => HullFloor(hh, x, y);
            // Kept in a static field for the rest of the class; each root's build overwrites it
            // with its own hull's floor.
            _floorAt = floor;
            Material wood = DeckMaterial(root);
            List<Layout> layouts = new List<Layout>();
            // Further samplers built over hw and hh and handed to the shaping functions below.
            Func<float, float> walkOut = x => WalkOutAt(hw, x);
            Func<float, float> fullWalk = x => FullWalkAt(hw, x);
            Func<float, float> bottom0 = x => BottomAt(hh, x);

            // The first layout is only the sole boards between SoleX0 and SoleX1, at the constant
            // half-width SoleHalf, with each station's height read from the floor at that
            // half-width.
            Parts l0 = new Parts();
            Sole(l0, SoleX0, SoleX1, x => SoleHalf, x => floor(x, SoleHalf));
            layouts.Add(Make("Platforms: None", 0, 0, 0, l0, hull, wHull, wood, "GALLUS_PLATFORMS_NONE"));

            Parts l1 = new Parts();
            // Two benches mirrored by side -1 and 1. Their offset and half-width both come from hw
            // at each x, so each bench follows her side.
            foreach (float side in new float[] { -1, 1 })
            {
                Func<float, float> half = x => BenchHalf(hw, side, x);
                Slab(l1, BenchX0, BenchX1, x => BenchOff(hw, side, x), half, TopZ);
                Legs(l1, -2.4f, 2.8f, side * 0.245f, -0.45999998f);
            }
            Sole(l1, SoleX0, SoleX1, x => SoleHalf, x => floor(x, SoleHalf));
            layouts.Add(Make("Cargo Benches", 30, 15, 40, l1, hull, wHull, wood, "GALLUS_BENCHES"));

            // The aft bed goes on side 1 and the forward bed on side -1. The walkway slabs then
            // run lead-in, beside the aft bed, between the beds, beside the forward bed and
            // lead-out, so the walk is continuous from LeadInX to LeadOutX.
            Parts l2 = new Parts();
            Bed(l2, AftBedX0, AftBedX1, 1f, safe, floor, false);
            Bed(l2, FwdBedX0, FwdBedX1, -1f, safe, floor, true);
            Slab(l2, LeadInX, -2.4f, x => LeadInOff(walkOut, fullWalk, x), x => LeadInHalf(walkOut, fullWalk, x), WalkZ);
            Slab(l2, AftBedX0, AftBedX1, x => -Split, x => BesideBedHalf(walkOut, fullWalk, 1f, x), WalkZ);
            Slab(l2, AftBedX1, FwdBedX0, x => MidWalkOff(walkOut, fullWalk, x), x => MidWalkHalf(walkOut, fullWalk, x), WalkZ);
            Slab(l2, FwdBedX0, FwdBedX1, x => Split, x => BesideBedHalf(walkOut, fullWalk, -1f, x), WalkZ);
            Slab(l2, FwdBedX1, LeadOutX, x => LeadOutOff(walkOut, fullWalk, x), x => LeadOutHalf(walkOut, fullWalk, x), WalkZ);
            // Centre-line legs are placed only where no bed spans: aft of the aft bed, between the
            // beds and forward of the forward bed.
            Legs(l2, -3.3000002f, -2.4f, 0f, -0.90000004f);
            Legs(l2, AftBedX1, FwdBedX0, 0f, -0.90000004f);
            Legs(l2, FwdBedX1, 3.5f, 0f, -0.90000004f);
            layouts.Add(Make("Cargo Beds", 40, 20, 60, l2, hull, wHull, wood, "GALLUS_BEDS"));

            // Single-bed layouts. fwd true gives the forward bed on side -1 and false gives the
            // aft bed on side 1. Each has a walkway of lead-in, beside-bed and lead-out, and legs
            // only outside the bed's span.
            foreach (bool fwd in new bool[] { true, false })
            {
                Parts one = new Parts();
                float bx0 = fwd ? FwdBedX0 : AftBedX0, bx1 = fwd ? FwdBedX1 : AftBedX1;
                float side = fwd ? -1f : 1f;
                Bed(one, bx0, bx1, side, safe, floor, fwd);
                Slab(one, LeadInX, bx0, x => LeadInOff(walkOut, fullWalk, x), x => LeadInHalf(walkOut, fullWalk, x), WalkZ);
                Slab(one, bx0, bx1, x => BesideBedOff(side, x), x => BesideBedHalf(walkOut, fullWalk, side, x), WalkZ);
                Slab(one, bx1, LeadOutX, x => LeadOutOff(walkOut, fullWalk, x), x => LeadOutHalf(walkOut, fullWalk, x), WalkZ);
                Legs(one, -3.3000002f, bx0, 0f, -0.90000004f);
                Legs(one, bx1, 3.5f, 0f, -0.90000004f);
                layouts.Add(Make(fwd ? "Forward Cargo Bed Only" : "Aft Cargo Bed Only", 35, 18, 50, one, hull, wHull, wood, fwd ? "GALLUS_BED_FWD" : "GALLUS_BED_AFT"));
            }

            // Three cabin-deck variants share one construction: 0 is the raised deck, 1 the bare
            // forepeak and 2 the deck with a berth. Variant 2 also adds the fully raised deck
            // first, so the list ends in the order raised, bare, fully raised, berth.
            int frameLegs = 0;
            foreach (int variant in new int[] { 0, 1, 2 })
            {
                bool raised = variant == 0;
                bool berth = variant == 2;
                if (berth)
                {
                    Parts full = new Parts();
                    // One slab from lead-in to lead-out at WalkZ, standing on three rows of legs
                    // at y -0.55, 0 and 0.55.
                    Slab(full, LeadInX, LeadOutX, x => FullDeckOff(fullWalk, x), x => FullDeckHalf(fullWalk, x), WalkZ);
                    Legs(full, -3.3000002f, 3.5f, 0f, -0.90000004f);
                    Legs(full, -3.3000002f, 3.5f, -0.55f, -0.90000004f);
                    Legs(full, -3.3000002f, 3.5f, 0.55f, -0.90000004f);
                    Layout fullDeck = Make("Fully Raised Deck", 50, 25, 80, full, hull, wHull, wood, "GALLUS_FULLDECK");
                    layouts.Add(fullDeck);
                    // Shelves are added to a layout already in the list, so if they fail only the
                    // log records it and the deck stays.
                    try
                    {
                        Shelves(root, fullDeck, hw, true, log);
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Gallus platforms: the fully raised deck's shelves failed - " + ex.Message + "\n" + ex.StackTrace);
                    }
                }

                Parts deck = new Parts();
                Func<float, float> centreOff = x => CabinOff(hw, x);
                Func<float, float> centreHalf = x => CabinHalf(hw, x);
                Func<float, float> skin = x => SkinAt(hw, bottom0, x);
                // The side chord runs straight from near at LockX0 to far at LockX1, each end one
                // Leg inside the skin.
                float far = skin(LockX1) - Leg;
                float near = skin(LockX0) - Leg;
                float dip = 0f;
                // Steps by Leg from LockX0 to about x -3.05 and records the most the straight line
                // rises above skin minus Leg. For example, with near 0.5 and far 0.8, a midpoint
                // sample where skin minus Leg is 0.6 gives a line value of 0.65 and a dip of 0.05.
                // If LockX0 already lies past -3.049, no sample is taken and dip stays 0.
                for (float px = LockX0; px <= -3.049f; px += Leg)
                    dip = Mathf.Max(dip, Mathf.Lerp(near, far, Mathf.InverseLerp(LockX0, LockX1, px)) - (skin(px) - Leg));
                // Both ends are lowered by the dip so the line stays at or under the samples. Then
                // near is kept at least GRailD and far at least one Leg past near. In the example
                // this gives near 0.45 and far 0.75.
                near = Mathf.Max(GRailD, near - dip);
                far = Mathf.Max(near + Leg, far - dip);
                // Fixed copies for the chord closure and for SternLocker, which receives the same
                // two ends.
                float ch0 = near, ch1 = far;
                Func<float, float> chord = x => ChordAt(ch0, ch1, x);
                foreach (float side in new float[] { -1, 1 })
                {
                    Slab(deck, LockX0, LockX1, x => ChordSideOff(chord, side, x), x => ChordSideHalf(chord, side, x), TopZ);
                }
                // noseW sits 0.01 beyond the skin at LockX0, and NoseAt shapes the slab forward of
                // LockX0 from it.
                float noseW = skin(LockX0) + 0.01f;
                Func<float, float> nose = x => NoseAt(skin, noseW, x);
                Slab(deck, NoseX, LockX0, x => NoseOff(nose, x), x => NoseHalf(nose, x), TopZ);
                // The top deck alternates centre slabs with paired side slabs that follow the
                // skin. The centre runs from CabinX0 to StoreX0, side slabs cover the storage
                // stretch, the centre resumes to x 0.76, and side slabs run from there to CabinX1.
                Slab(deck, CabinX0, StoreX0, centreOff, centreHalf, TopZ);
                foreach (float side in new float[] { -1, 1 })
                {
                    Slab(deck, StoreX0, StoreX1, x => StoreSideOff(skin, side, x), x => StoreSideHalf(skin, side, x), TopZ);
                }
                Slab(deck, StoreX1, 0.76000005f, centreOff, centreHalf, TopZ);
                foreach (float side in new float[] { -1, 1 })
                {
                    Slab(deck, 0.76000005f, CabinX1, x => CabinSideOff(skin, side, x), x => CabinSideHalf(skin, side, x), TopZ);
                }
                // The bulkhead's half-width is hw at CabinX0 and z -0.46, plus 0.01 so its edge
                // reaches into the hull.
                float bulkY = hw(CabinX0, -0.45999998f) + 0.01f;
                EndWall(deck, CabinX0, x => BulkheadOff(bulkY, x), x => BulkheadHalf(bulkY, x), -0.45999998f, floor);
                {
                    // A step across x -3.27 to -3.05 at z -0.62, with its width read from the hull
                    // at that height.
                    float stepZ = -0.62f;
                    Func<float, float> stepW = x => StepWidth(hw, stepZ, x);
                    Slab(deck, -3.27f, -3.05f, x => StepOff(stepW, x), x => StepHalf(stepW, x), stepZ);
                    if (StorageLadder)
                    {
                        // The ladder foot rises by 0.11 when GallusFittings holds any stations,
                        // which the log calls the keelson. It is then clamped to z -1.8 through
                        // -0.9.
                        bool keelson = GallusFittings.LastStations != null && GallusFittings.LastStations.Count > 0;
                        float foot = Mathf.Clamp(floor(-1.6499999f, GTreadT) + 0.02f + (keelson ? 0.11f : 0f), -1.8f, -0.9f);
                        // The tread count is one less than the number of rises of at most 0.3,
                        // because the last rise ends at TopZ. The 0.001 stops an exact multiple
                        // from gaining an extra tread. A climb of 1.0 gives 3.333, rounded up to
                        // 4, so 3 treads with a rise of 0.25. A climb of 0.9 gives 2 treads with a
                        // rise of 0.3. There is never fewer than one tread.
                        int treads = Mathf.Max(1, Mathf.CeilToInt((TopZ - foot) / 0.3f - 0.001f) - 1);
                        float rise = (TopZ - foot) / (treads + 1);
                        float tx0 = -2.06f;
                        for (int k = 1; k <= treads; k++)
                        {
                            // Treads start at x -2.06 and move 0.16 forward each, while each is
                            // 0.2 long, so neighbours overlap by 0.04. Each one sits one more rise
                            // below TopZ.
                            float tx = tx0 + 0.16f * (k - 1);
                            Slab(deck, tx, tx + 0.2f, x => -0.24f, x => 0.24f, TopZ - rise * k);
                        }
                        // The forward end of the last tread, which is where the side rails stop.
                        float txEnd = tx0 + 0.16f * (treads - 1) + 0.2f;
                        // One rail each side at y ±0.252, from StoreX0 at z -0.46 down to 0.04
                        // under the lowest tread. Each rail is a single quad reaching 0.12 below
                        // that line, and 0.02 above it at the foot.
                        foreach (float s in new float[] { -1, 1 })
                        {
                            float y = s * 0.252f;
                            Vector3 top = new Vector3(StoreX0, y, -0.45999998f);
                            Vector3 bot = new Vector3(txEnd, y, TopZ - rise * treads - 0.04f);
                            Quad(top - new Vector3(0f, 0f, 0.12f), bot - new Vector3(0f, 0f, 0.12f), bot + new Vector3(0f, 0f, 0.02f), top, deck.WP, deck.WN, deck.WU, deck.WT);
                        }
                        // Logged only by the non-raised variants, so it appears for both the bare
                        // and the berth deck.
                        if (!raised)
                            log.LogInfo("Gallus platforms: aft-cabin decks - F1 Storage ladder is on: a fixed ladder of " + treads + " tread(s) under the storage hatch's aft end (each rise " + (rise * 1.2f).ToString("F2") + " m, foot on the " + (keelson ? "keelson" : "planking") + " at z " + foot.ToString("F2") + ").");
                    }
                    if (!raised)
                        log.LogInfo("Gallus platforms: aft-cabin decks - a step across the stern locker's forward end 0.24 m under the planks" + (StorageLadder ? "" : "; no ladder under the storage hatch (F1 Storage ladder is off): the way out of the storage is forward along the keelson and out through the cut-out") + ".");
                    // FrameLegs is called once per side. frameLegs keeps only the count from the
                    // last call of the last variant, and the final log reports that as legs a
                    // side.
                    foreach (float ly in new float[] { -0.76f, 0.76f })
                        frameLegs = FrameLegs(deck, -2.95f, 1.1600001f, ly, -0.45999998f);
                    // Only the raised variant gets walkways at CabinWalkZ each side from CabinX1
                    // to x 1.96, with end walls at CabinX1, a walk from 1.96 to LeadOutX, and
                    // three rows of legs. wellX and wellY are passed to the shaping functions.
                    if (raised)
                    {
                        Func<float, float> lowWalk = x => LowWalkAt(walkOut, x);
                        float wellX = 1.96f;
                        float wellY = 0.29f;
                        foreach (float side in new float[] { -1, 1 })
                        {
                            Slab(deck, CabinX1, wellX, x => CabinWalkOff(lowWalk, wellY, side, x), x => CabinWalkHalf(lowWalk, wellY, side, x), CabinWalkZ);
                            EndWall(deck, CabinX1, x => CabinWallOff(lowWalk, wellY, side, x), x => CabinWallHalf(lowWalk, wellY, side, x), -1f, floor);
                        }
                        Slab(deck, wellX, LeadOutX, x => WellWalkOff(lowWalk, wellY, x), x => WellWalkHalf(lowWalk, wellY, x), CabinWalkZ);
                        Legs(deck, wellX + 0.1f, 3.5f, 0f, -1f);
                        Legs(deck, 1.3000001f, 3.5f, -0.5f, -1f);
                        Legs(deck, 1.3000001f, 3.5f, 0.5f, -1f);
                    }
                    // A failed berth clears berthParts, so the cabin layout is still made, just
                    // without the mahogany berth.
                    Parts berthParts = null;
                    if (berth)
                    {
                        berthParts = new Parts();
                        try
                        {
                            Berth(berthParts, hw, log);
                        }
                        catch (Exception ex)
                        {
                            log.LogWarning("Gallus platforms: the slatted berth failed - " + ex.Message + "\n" + ex.StackTrace);
                            berthParts = null;
                        }
                    }
                    Layout cabin = Make(raised ? "Raised Aft-Cabin Deck" : berth ? "Aft-Cabin Deck with Berth" : "Aft-Cabin Deck, Bare Forepeak",
                        berth ? 60 : 45, berth ? 24 : 20, raised ? 70 : berth ? 68 : 55, deck, hull, wHull, wood,
                        raised ? "GALLUS_CABINDECK" : berth ? "GALLUS_CABINDECK_BERTH" : "GALLUS_CABINDECK_BARE");
                    layouts.Add(cabin);
                    // Each cabin-deck variant's seen object is collected in a per-root list in
                    // _cabinDecks. The list is created on the first variant.
                    List<GameObject> decks;
                    if (!_cabinDecks.TryGetValue(root.GetInstanceID(), out decks))
                    {
                        decks = new List<GameObject>();
                        _cabinDecks[root.GetInstanceID()] = decks;
                    }
                    decks.Add(cabin.seen);
                    if (berthParts != null)
                    {
                        Mahogany(root, cabin, "BERTH", berthParts, log, out _);
                    }
                    // The hatch, shelves, stern locker and cockpit kit each have their own try, so
                    // a failure in one still lets the later fittings and variants be built.
                    try
                    {
                        StorageHatch(root, cabin, wood, log);
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Gallus platforms: the aft-cabin deck's storage hatch failed - " + ex.Message + "\n" + ex.StackTrace);
                    }
                    try
                    {
                        Shelves(root, cabin, hw, false, log);
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Gallus platforms: the aft-cabin deck's shelves failed - " + ex.Message + "\n" + ex.StackTrace);
                    }
                    try
                    {
                        SternLocker(root, cabin, wood, ch0, ch1, log);
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Gallus platforms: the aft-cabin deck's stern locker failed - " + ex.Message + "\n" + ex.StackTrace);
                    }
                    try
                    {
                        CockpitKit(root, cabin, hull, wood, raised, hw, safe, floor, log);
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Gallus platforms: the cockpit bulkhead and ladder failed - " + ex.Message + "\n" + ex.StackTrace);
                    }
                }
            }

            // the stern deck lockers' bulkhead, boarded from her inside bottom up under the deck beam, with a fold-down door where she is wide enough
            try
            {
                // Built once per root, apart from the layouts. Every board lies in the plane x
                // -4.2 and no board rises above z 0.41.
                const float lockerX = -4.2f, lockerTop = 0.41f;
                Parts bulk = new Parts();
                // hw at z 0.2 there, plus 0.02 so the boards reach into her side.
                float half = hw(lockerX, 0.2f) + 0.02f;
                // At least four boards across, otherwise about one per Leg of width.
                int steps = Mathf.Max(4, Mathf.CeilToInt(2f * half / Leg));
                int boards = 0;
                List<float> ys = new List<float>();
                for (int i = 0; i <= steps; i++)
                    ys.Add(Mathf.Lerp(-half, half, (float)i / steps));
                // ±0.45 are the door opening's edges. Adding them as seams lets every board fall
                // wholly inside or wholly outside the opening.
                ys.Add(-0.45f);
                ys.Add(0.45f);
                ys.Sort();
                bool door = half > 0.55f;
                for (int i = 0; i + 1 < ys.Count; i++)
                {
                    float y0 = ys[i], y1 = ys[i + 1];
                    // Skips the sliver left when a door edge lands on or right next to an even
                    // seam.
                    if (y1 - y0 < 0.002f) continue;
                    float z0 = floor(lockerX, y0), z1 = floor(lockerX, y1);
                    // A board is dropped when the floor at either of its edges reads below -0.8.
                    // The floor height is capped at 0.4, just under the 0.41 top.
                    if (z0 < -0.8f || z1 < -0.8f) continue;
                    z0 = Mathf.Min(z0, 0.4f);
                    z1 = Mathf.Min(z1, 0.4f);
                    // With a door, a board whose middle lies inside ±0.45 becomes a head piece
                    // from 0.285 to the top. It also gets a filler up to the sill at 0.02, but
                    // only where the floor is below 0.016. The gap between them is the opening.
                    if (door && Mathf.Abs((y0 + y1) * 0.5f) < 0.45f)
                    {
                        if (z0 < 0.015999999f || z1 < 0.015999999f)
                            Quad(new Vector3(lockerX, y0, Mathf.Min(z0, 0.02f)), new Vector3(lockerX, y1, Mathf.Min(z1, 0.02f)), new Vector3(lockerX, y1, 0.02f), new Vector3(lockerX, y0, 0.02f), bulk.BP, bulk.BN, bulk.BU, bulk.BT);
                        Quad(new Vector3(lockerX, y0, 0.285f), new Vector3(lockerX, y1, 0.285f), new Vector3(lockerX, y1, lockerTop), new Vector3(lockerX, y0, lockerTop), bulk.BP, bulk.BN, bulk.BU, bulk.BT);
                    }
                    else
                    {
                        Quad(new Vector3(lockerX, y0, z0), new Vector3(lockerX, y1, z1), new Vector3(lockerX, y1, lockerTop), new Vector3(lockerX, y0, lockerTop), bulk.BP, bulk.BN, bulk.BU, bulk.BT);
                    }
                    boards++;
                }
                // Empty output means every board was dropped, and the else branch logs that her
                // bottom was not found.
                if (bulk.BT.Count > 0)
                {
                    Mesh bm = ToMesh("GALLUS_sternlocker_bulkhead", bulk.BP, bulk.BN, bulk.BU, bulk.BT);
                    // Created inactive, posed on the seen hull and given its layer.
                    GameObject bObj = new GameObject("GALLUS_BULKHEAD_STERNLOCKER"); bObj.SetActive(false);
                    Pose(bObj.transform, hull.transform); bObj.layer = hull.gameObject.layer; bObj.AddComponent<MeshFilter>().sharedMesh = bm;
                    MeshRenderer bren = bObj.AddComponent<MeshRenderer>();
                    // Plain wood is used first and the deck material second. If both are null, no
                    // material is assigned.
                    Material pale = GallusMesh.PlainWood(root);
                    if (pale != null) bren.sharedMaterial = pale; else if (wood != null) bren.sharedMaterial = wood;
                    GameObject wObj = null;
                    // The walk copy is only a MeshCollider of the same mesh, posed on the walk
                    // hull. With no walk hull, wObj stays null.
                    if (wHull != null)
                    {
                        wObj = new GameObject("sternlocker_bulkhead"); wObj.SetActive(false);
                        Pose(wObj.transform, wHull.transform); wObj.layer = wHull.gameObject.layer;
                        wObj.AddComponent<MeshCollider>().sharedMesh = bm;
                    }
                    int buttons = 0;
                    // The frame, leaf, knob and hinges are all children of the inactive bulkhead,
                    // so they stay hidden with it.
                    if (door)
                    {
                        // Mahogany falls back to plain wood, and the knob falls back to mahogany
                        // when no brass is made.
                        Material mahogany = GallusMesh.Textured(root, "house_mahogany", GallusDress.LoadTex("house_mahogany.png", log), 0.12f);
                        if (mahogany == null) mahogany = pale;
                        Material brass = GallusMesh.Colour(root, "brass2", new Color(0.86f, 0.7f, 0.3f), 0.78f, 0.8f);
                        GallusMesh.Parts frame = new GallusMesh.Parts();
                        frame.uvScale = 1.2f;
                        // The sill runs z 0 to 0.02 and the head 0.285 to 0.297, with jambs at
                        // ±0.45 to ±0.47. All are 0.083 thick in x around the bulkhead plane.
                        GallusMesh.AddBox(frame, GallusMesh.Aligned(new Vector3(-4.2079997f, -0.47f, 0f), new Vector3(-4.125f, 0.47f, 0.02f)));
                        GallusMesh.AddBox(frame, GallusMesh.Aligned(new Vector3(-4.2079997f, -0.47f, 0.285f), new Vector3(-4.125f, 0.47f, 0.297f)));
                        foreach (float s in new float[] { -1, 1 })
                            GallusMesh.AddBox(frame, GallusMesh.Aligned(new Vector3(-4.2079997f, s > 0f ? 0.45f : -0.47f, 0.020499999f), new Vector3(-4.1255f, s > 0f ? 0.47f : -0.45f, 0.2845f)));
                        GallusMesh.MeshObject(bObj.transform, "GALLUS_STERNLOCKER_DOORFRAME", frame, mahogany);

                        // The pivot sits on the sill top at z 0.02, just forward of the frame. The
                        // leaf is 0.277 tall, so it reaches from there to the head's top at 0.297.
                        float doorH = 0.27699998f, hingeX = -4.124f;
                        GameObject hinge = new GameObject("GALLUS_STERNLOCKER_DOOR_HINGE");
                        hinge.layer = bObj.layer;
                        hinge.transform.SetParent(bObj.transform, false);
                        hinge.transform.localPosition = new Vector3(hingeX, 0f, 0.02f);
                        DeskFold fold = hinge.AddComponent<DeskFold>();
                        fold.stages = 2;
                        fold.remember = false;
                        fold.boardTurn = StoreUpright;

                        GallusMesh.Parts leaf = new GallusMesh.Parts();
                        leaf.uvScale = 1.2f;
                        GallusMesh.AddBox(leaf, GallusMesh.Aligned(new Vector3(0f, -0.47f, 0f), new Vector3(0.018f, 0.47f, doorH)));
                        GameObject leafObj = GallusMesh.MeshObject(hinge.transform, "GALLUS_STERNLOCKER_DOOR", leaf, mahogany);
                        leafObj.layer = PointerLayer(leafObj.layer);
                        fold.upOnly = new BoxCollider[] { GallusMesh.ClickBox(leafObj, 0.02f) };
                        // The leaf and the knob each get a DeskButton bound to the same fold.
                        // buttons counts only the components actually added.
                        DeskButton leafButton = leafObj.AddComponent<DeskButton>();
                        if (leafButton != null)
                        {
                            leafButton.lookText = "";
                            leafButton.description = "";
                            leafButton.fold = fold;
                            buttons++;
                        }

                        // The knob stands on the leaf's top edge: a thin stem from 0.004 inside up
                        // to GDoorLap, then a wider grip up to 0.026.
                        GallusMesh.Parts knob = new GallusMesh.Parts();
                        Vector3 kp = new Vector3(0.009f, 0f, doorH);
                        GallusMesh.AddTube(knob, kp - new Vector3(0f, 0f, 0.004f), kp + new Vector3(0f, 0f, GDoorLap), 0.005f, 10);
                        GallusMesh.AddTube(knob, kp + new Vector3(0f, 0f, GDoorLap), kp + new Vector3(0f, 0f, 0.026f), 0.011f, 12);
                        GameObject knobObj = GallusMesh.MeshObject(hinge.transform, "GALLUS_STERNLOCKER_DOOR_KNOB", knob, brass != null ? brass : mahogany);
                        knobObj.layer = PointerLayer(knobObj.layer);
                        GallusMesh.ClickBox(knobObj, Leg);
                        DeskButton knobButton = knobObj.AddComponent<DeskButton>();
                        if (knobButton != null)
                        {
                            knobButton.lookText = "";
                            knobButton.description = "";
                            knobButton.fold = fold;
                            buttons++;
                        }
                        if (brass != null)
                        {
                            // Two short brass pins along y at ±0.27, each extending GTreadT either
                            // way on the hinge axis.
                            GallusMesh.Parts hinges = new GallusMesh.Parts();
                            foreach (float hy in new float[] { -0.27f, 0.27f })
                                GallusMesh.AddRope(hinges, new Vector3(0f, hy - GTreadT, 0f), new Vector3(0f, hy + GTreadT, 0f), 0.005f);
                            GallusMesh.MeshObject(hinge.transform, "GALLUS_STERNLOCKER_DOOR_BRASS", hinges, brass);
                        }
                        // Walk-side boxes for the door. One fills the opening when shut. The other
                        // lies flat from the hinge forward by the leaf's height, which is the
                        // space the folded-down leaf takes as the shelf.
                        if (wObj != null)
                        {
                            fold.walkShut = GuardedBox(wObj.transform, "locker_door_shut", new Vector3(-4.21f, -0.45f, 0.02f), new Vector3(hingeX + 0.018f, 0.45f, 0.285f));
                            fold.walkStack = GuardedBox(wObj.transform, "locker_door_table", new Vector3(hingeX, -0.47f, 0.0020000003f), new Vector3(hingeX + doorH, 0.47f, 0.02f));
                        }
                    }
                    // Stored per root as the seen object and the walk object; the walk entry is
                    // null when there is no walk hull.
                    _lockerBulk[root.GetInstanceID()] = new GameObject[] { bObj, wObj };
                    log.LogInfo("Gallus platforms: the stern deck lockers' bulkhead built (hidden until the Deck Lockers part is bought) - under her deck beam at x " + lockerX.ToString("F2") + ", "
                        + boards + " board(s) from her inside bottom up to z " + lockerTop.ToString("F2") + ", " + (2f * half * 1.236f).ToString("F2") + " m across"
                        + (wObj != null ? ", solid" : ", seen only")
                        + (door ? "; a door in it " + 1.1123999f.ToString("F2") + " x " + 0.318f.ToString("F2") + " m that folds down forward to a shelf, " + buttons + " click button(s)" : "; NO door (she reads too narrow there)") + ".");
                }
                else
                {
                    log.LogWarning("Gallus platforms: the stern deck lockers' bulkhead - her bottom was not found at x " + lockerX.ToString("F2") + ": none built.");
                }
            }
            catch (Exception ex)
            {
                log.LogWarning("Gallus platforms: the stern deck lockers' bulkhead failed - " + ex.Message + "\n" + ex.StackTrace);
            }

            // Samples every 0.15 from LeadInX to LeadOutX at both TopZ and WalkZ. Points where hw
            // is 0.2 or less are counted as having fallen back.
            int fell = 0, stations = 0;
            for (float sx = LeadInX; sx <= LeadOutX; sx += 0.15f)
            {
                foreach (float sz in new float[] { TopZ, WalkZ })
                {
                    stations++;
                    if (hw(sx, sz) <= 0.2f) fell++;
                }
            }
            log.LogInfo("Gallus platforms: her side found at " + (stations - fell) + " of " + stations + " stations" + (fell > 0 ? " (" + fell + " fell back to 0.2 m)" : "") + ".");
            // Written last, so a build that threw before this line runs again on the next call.
            // Reaching this line marks the root done even if some fittings failed.
            _built[root.GetInstanceID()] = layouts;
            log.LogInfo("Gallus platforms: '" + root.name + "' built (hidden until bought) - " + layouts.Count
                + " layouts; benches " + 5.55f.ToString("F1")
                + " m long, " + (hw(-0.5f, TopZ) - GTreadT - BenchInner).ToString("F2")
                + " m wide amidships; beds " + (hw(-1.2f, TopZ) - GTreadT + Split).ToString("F2")
                + " / " + (hw(CabinX1, TopZ) - GTreadT + Split).ToString("F2")
                + " m wide; aft-cabin deck " + 4.6000004f.ToString("F2")
                + " m long (aft under the stern ladder), " + (2f * (hw(-1.4f, TopZ) - Leg)).ToString("F2")
                + " m wide, a bulkhead with a " + 0.52f.ToString("F2")
                + " m doorway and a folding gangway ladder at its forward edge, "
                + (frameLegs > 0 ? frameLegs + " leg(s) a side standing on her frames" : "legs evenly spaced (no frames known)")
                + "; walkway at z " + WalkZ.ToString("F2")
                + " (original size); bins boarded straight down to her hull"
                + (wHull != null ? ", walkable" : ", NO walk copy") + ".");
        }
    }
}
