/*
 * Fits out the player's Gallus as she loads and reshapes the player's body while aboard her. Awake
 * binds the settings and runs one-time settings migrations. It then uses Harmony to add a postfix
 * to BoatEmbarkCollider.Awake, which, for a root named from "BOAT GALLUS", trims faces from the
 * walk-space meshes at the aft hatch's forward edge, lays a ramp, makes the interior box a trigger
 * and hands her to the builder, resize and finish classes in a fixed order. A second postfix, on
 * PlayerCrouching.Update, runs CrouchTick every frame: it picks a standing, stooping or crouched
 * capsule height from rays and overlap tests, keeps it in _target across frames and holds the feet
 * in place through SetHeight. Once the body is afoot it also hooks the move driver's
 * PreCharacterMove, so HoldLift can lower the step offset under low edges. A probe key writes what
 * surrounds the body to the log and arms a HitRecorder on the player's capsule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GallusHoldFix
{
    // ====================================================================================
    //  Gallus Hold Fix
    //
    //  Opens the forward end of the Gallus's aft hatch opening in her walk space: the faces
    //  of the walk meshes "GAL_deck_tender" and "GAL_aft_hatchbase" whose three vertices
    //  all sit on the opening's forward edge plane (x = -2.50 by default, +/-0.035), between
    //  0.30 and 0.60 m up and within 0.60 m of the centreline, are removed from the walk
    //  mesh and its MeshCollider, so the player can walk forward from the foot of the aft
    //  ladder into the hold. Around that it fits the Gallus out (size, finishes, fittings,
    //  a taller body that crouches below deck) and offers a probe for bug reports.
    // ====================================================================================
    [BepInPlugin("com.alsatra.sailwind.gallusholdfix", "Gallus Hold Fix", "1.6.1")]
    [BepInDependency("com.nandbrew.nandfixes", BepInDependency.DependencyFlags.SoftDependency)]
    public class GallusHoldFixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first thing in Awake. The static Harmony postfixes reach the settings and the
        /// per-body state through it, and Log returns null until it is set.
        /// </summary>
        internal static GallusHoldFixPlugin Instance;

        // Shared buffer for the sweeps below.
        private static readonly RaycastHit[] _hits = new RaycastHit[32];

        // How far ahead of the feet the step lift is checked (m).
        private static readonly float[] LiftAhead = { 0.04f, 0.12f, 0.20f, 0.28f };

        // The game's largest step height, read once from PlayerClimb; -1 until read.
        private static float _maxStep = -1f;

        // The walk meshes trimmed at the opening, and the colliders already done.
        private static readonly string[] Targets = { "GAL_deck_tender", "GAL_aft_hatchbase" };
        /// <summary>
        /// Holds MeshCollider instance IDs. An ID is added before the readability check, so an
        /// unreadable mesh is warned about only once. Because the set is static, a collider is
        /// never trimmed twice, even if its embark collider wakes again.
        /// </summary>
        private static readonly HashSet<int> Done = new HashSet<int>();

        /// <summary>
        /// Bound in Awake. Most are read only when a Gallus loads, while a few feed other classes
        /// straight away through SettingChanged handlers.
        /// </summary>
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<float> _edgeX;
        private ConfigEntry<bool> _verbose;
        private ConfigEntry<KeyboardShortcut> _probeKey;
        private ConfigEntry<bool> _ramp;
        private ConfigEntry<bool> _bowLadder;
        private ConfigEntry<bool> _platforms;
        private ConfigEntry<bool> _interiorPass;
        private ConfigEntry<bool> _unstick;
        private ConfigEntry<bool> _calm;
        private ConfigEntry<float> _waterline;
        private ConfigEntry<bool> _ash;
        private ConfigEntry<bool> _cedar;
        private ConfigEntry<bool> _livery;
        private ConfigEntry<bool> _spruce;
        private ConfigEntry<bool> _hullDump;
        private ConfigEntry<bool> _ballast;
        private ConfigEntry<bool> _plaque, _plaqueBold, _cargoHatch;
        private ConfigEntry<int> _ballastRows;
        private ConfigEntry<bool> _cutoutSteps, _storeLadder, _rainGuard;
        private ConfigEntry<int> _deskStage, _dashStage;
        private ConfigEntry<float> _plaqueLetters;
        private ConfigEntry<string> _plaqueName, _plaqueFont;
        private ConfigEntry<Color> _plaqueColour;
        private ConfigEntry<float> _ashGloss, _cedarGloss;
        private ConfigEntry<bool> _resize;
        private ConfigEntry<float> _kL, _kW, _kH;
        private ConfigEntry<float> _weight, _anchorRope;
        private ConfigEntry<float> _ribSpacing, _netReach;
        private ConfigEntry<int> _ribsPerBay;
        /// <summary>
        /// The highest one-time migration that has run. Awake's blocks for levels 1, 2 and 3 each
        /// test it before raising it.
        /// </summary>
        private ConfigEntry<int> _cfgVersion;
        private ConfigEntry<bool> _ribs, _rail, _netting, _ratlines, _pump;
        private ConfigEntry<float> _pumpScale, _pumpX, _pumpZ;
        private ConfigEntry<float> _hammockLift, _pipeRun, _bilgeDepth, _hammockStretch;
        private ConfigEntry<bool> _crouchBody;
        private ConfigEntry<bool> _holdLift;
        private ConfigEntry<float> _standH, _crouchH, _crouchEye, _deskHeight;
        private ConfigEntry<bool> _flushHatches;
        private ConfigEntry<bool> _deckLockers;

        // The game's own head height while crouching (fields are private).
        private static FieldInfo _headField, _headInitField;
        /// <summary>
        /// Reflection handles cached by CrouchTick on first use. When "crouching" cannot be found,
        /// the crouch body does nothing at all.
        /// </summary>
        private static FieldInfo _crouchingField;
        /// <summary>
        /// The controller CrouchTick saw last. A different one (a new player capsule) resets
        /// _haveOrig and _applied, so the game's numbers are taken again.
        /// </summary>
        private CharacterController _cc;
        private bool _haveOrig;
        /// <summary>
        /// The game's own capsule height and centre, captured once per controller. Bottom() derives
        /// the feet from them, and every new height is laid on that fixed bottom.
        /// </summary>
        private float _origH;
        private Vector3 _origC;
        /// <summary>
        /// The largest stepOffset ever seen on the controller. It only rises, so HoldLift lowering
        /// the step for a moment does not shrink the crouch height.
        /// </summary>
        private float _seenStep;
        /// <summary>
        /// The eased eye height written back to the game. A value of -1 makes the next tick start
        /// from the game's current value.
        /// </summary>
        private float _eye = -1f;
        private float _lastSaidAt = -99f;
        private float _lastAirSaidAt = -99f;
        /// <summary>
        /// Lets the airborne branch act once, on the frame the body leaves the ground.
        /// </summary>
        private bool _wasGrounded = true;
        /// <summary>
        /// The body height currently held. It persists across frames and only CrouchTick's
        /// decisions change it; 1.1 matches the standing height CrouchTick assumes for the game.
        /// </summary>
        private float _target = 1.1f;
        private float _lastRescueAt = -99f;

        internal static ManualLogSource Log { get { return Instance != null ? Instance.Logger : null; } }

        /// <summary>
        /// Copies the five name-plaque settings into GallusFittings' statics. Awake calls it once,
        /// and plaqueChanged calls it before RefreshPlaques so the refresh reads the new values.
        /// </summary>
        private void PlaqueSettings()
        {
            GallusFittings.PlaqueName = _plaqueName.Value;
            GallusFittings.PlaqueFont = _plaqueFont.Value;
            GallusFittings.PlaqueColour = _plaqueColour.Value;
            GallusFittings.PlaqueBold = _plaqueBold.Value;
            GallusFittings.PlaqueLetters = _plaqueLetters.Value;
        }
        /// <summary>
        /// True while the Gallus heights are in force. It is set on the first tick aboard and
        /// cleared when the body is handed back or the controller changes.
        /// </summary>
        private bool _applied;

        // An exception thrown out of a Harmony postfix would be logged every frame it
        // happens, so the crouch postfix lets none escape (a warning at most every 10 s).
        public static void CrouchPostfix(PlayerCrouching __instance)
        {
            // The static method Harmony calls; it forwards to the live plugin instance.
            try { if (Instance != null) Instance.CrouchTick(__instance); }
            catch (Exception ex) { if (Instance != null && Time.time - Instance._lastSaidAt > 10f) { Instance._lastSaidAt = Time.time; Instance.Logger.LogWarning("Gallus crouch body: " + ex.Message); } }
        }

        // Runs after PlayerCrouching.Update (postfix, priority 0), once the game has set the
        // capsule and eye for the frame.
        private void CrouchTick(PlayerCrouching pc)
        {
            // Refs.charController is the game's player capsule, and nothing runs until it exists.
            CharacterController cc = Refs.charController;
            if (cc == null) return;
            if (_crouchingField == null) _crouchingField = typeof(PlayerCrouching).GetField("crouching", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (_crouchingField == null) return;
            // The game's crouch state this frame; both the body height and the eye target follow
            // it.
            bool crouch = (bool)_crouchingField.GetValue(pc);

            // Numbers captured from an earlier controller no longer apply to a new one.
            if (cc != _cc) { _cc = cc; _haveOrig = false; _applied = false; }
            if (!_haveOrig && !_applied)
            {
                // The game's own numbers, taken once: 1.1 standing.
                _origH = crouch ? 1.1f : cc.height;
                _origC = cc.center;
                if (crouch && Mathf.Abs(cc.height - 1.1f) > 0.01f) _origC = cc.center;
                _haveOrig = true;
            }

            // Aboard the Gallus only, and not while swimming.
            Transform cur = GameState.currentBoat;
            // RootOf climbs to the transform just under "_shifting world", and only a root whose
            // name starts with "BOAT GALLUS" counts.
            Transform gb = cur != null ? RootOf(cur) : null;
            // Any false term hands the body back below. That includes the setting being turned off
            // in play, and swimming off her side.
            bool on = _crouchBody.Value && GameState.playing && gb != null && gb.name.StartsWith("BOAT GALLUS") && !PlayerSwimming.swimming;
            if (!on)
            {
                // Runs once per departure, since _applied is cleared here. The 0.5 m matches the
                // tweaks mod's crouch, and is used only while its "Crouch patch" setting is on and
                // the player crouches.
                if (_applied)
                {
                    // Hand the body back: the game's own height, or the tweaks mod's crouch
                    // height while its crouch is on and the player crouches.
                    SetHeight(cc, (crouch && NandCrouchOn()) ? 0.5f : _origH);
                    _applied = false;
                    Logger.LogInfo("Gallus crouch body: off the Gallus - body back to the game's " + cc.height.ToString("F2") + " m.");
                }
                // Forces the eye to be read afresh from the game on the next tick aboard.
                _eye = -1f;
                return;
            }

            // Standing on a flush hatch lid: it is walked on as its own slab.
            bool flush = false;
            try
            {
                // Checked only while standing and only when some flush lid is registered. One ray
                // starts 0.25 m above the feet and reaches 0.5 m down, so it finds the nearest
                // collider within a quarter metre either side of the feet, skipping the body's
                // own. Any exception leaves flush false.
                if (!crouch && GallusTeakDeck.FlushWalk.Count > 0)
                {
                    Vector3 chip = cc.transform.position + Vector3.up * (cc.center.y - cc.height * 0.5f + 0.25f);
                    float fd = float.MaxValue; Collider fc = null;
                    foreach (RaycastHit h in Physics.RaycastAll(chip, Vector3.down, 0.5f, ~0, QueryTriggerInteraction.Ignore))
                        if (h.collider != null && h.collider.transform != cc.transform && !h.collider.transform.IsChildOf(cc.transform) && h.distance < fd) { fd = h.distance; fc = h.collider; }
                    flush = GallusTeakDeck.IsFlushLid(fc);
                }
            }
            catch (Exception) { }

            // The crouched eye height, between the game's own crouch (0) and standing (1),
            // kept under whatever is overhead. _crouchEye = 0 is the game's own.
            if (_headField == null) _headField = AccessTools.Field(typeof(PlayerCrouching), "currentHeadHeight");
            if (_headInitField == null) _headInitField = AccessTools.Field(typeof(PlayerCrouching), "initialHeight");
            if (_headField != null && _headInitField != null)
            {
                float eye0 = (float)_headInitField.GetValue(pc);
                // Crouched, the target lies between 0.20 and the game's initial head height
                // according to the setting, so 0.5 puts it halfway. Standing, it is the game's
                // initial height.
                float eyeT = crouch ? Mathf.Lerp(0.20f, eye0, Mathf.Clamp01(_crouchEye.Value)) : eye0;

                // Not checked on a flush lid, so there the eye follows only the crouch setting.
                if (!flush)
                {
                    try
                    {
                        // A ray from 5 cm above the feet up to 2.60 m finds the lowest thing
                        // overhead. The eye is kept 7 cm under that distance and never below 0.2,
                        // so a beam 1.50 m up the ray caps the eye at 1.43.
                        Vector3 hf = cc.transform.position + Vector3.up * (cc.center.y - cc.height * 0.5f + 0.05f);
                        float hd = float.MaxValue;
                        foreach (RaycastHit h in Physics.RaycastAll(hf, Vector3.up, 2.60f, ~0, QueryTriggerInteraction.Ignore))
                            if (h.collider != null && !h.collider.transform.IsChildOf(cc.transform) && h.collider.transform != cc.transform && h.distance < hd) hd = h.distance;
                        if (hd < float.MaxValue) eyeT = Mathf.Min(eyeT, Mathf.Max(0.2f, hd + 0.05f - 0.12f));
                    }
                    catch (Exception) { }
                }
                // The first tick after a reset starts the easing from the game's own head height,
                // so the view does not jump.
                if (_eye < 0f) _eye = (float)_headField.GetValue(pc);
                // Ease the eye toward its target, both ways.
                _eye = Mathf.Lerp(_eye, eyeT, Time.deltaTime * 9f);
                // With deltaTime at 1/60, the easing above closes 15% of the gap each frame
                // (9/60). Being a postfix, this write lands after the game's own Update and so
                // wins for the frame.
                _headField.SetValue(pc, _eye);
            }

            // GallusResize sets AppliedHeightFactor when she is enlarged, and EmbarkAwakePostfix
            // sets it to 1 when not, so the standing and crouched heights grow with her depth.
            float k = GallusResize.AppliedHeightFactor;          // the enlarged hull's linear factor, or 1
            // Example at the defaults: 1.65 × 1.2 = 1.98 m. The floor of twice the radius plus 5
            // cm keeps the capsule a valid shape.
            float standH = Mathf.Max(_standH.Value * k, cc.radius * 2f + 0.05f);
            // The crouched body stays taller than the game's largest step (and any step
            // another mod has set), so it climbs the stacked floors of the hold.
            float crouchH = Mathf.Clamp(_crouchH.Value * k, cc.radius * 2f + 0.05f, standH);
            if (cc.stepOffset > _seenStep) _seenStep = cc.stepOffset;  // the tweaks mod can raise it above the game's own
            // Example at the defaults: 0.5 × 1.2 = 0.60. With the fallback step of 0.6 the floor
            // is max(0.72, 0.6 + 0.12) = 0.72, so the crouched body is 0.72 m. It is never taller
            // than standH.
            crouchH = Mathf.Min(standH, Mathf.Max(crouchH, Mathf.Max(0.72f, Mathf.Max(MaxGameStep(), _seenStep) + 0.12f)));

            // The first tick aboard starts from the crouch height when crouched, and otherwise
            // from the present height capped by standH. The body grows to standH later, and only
            // through the room tests below.
            if (!_applied)
            {
                _applied = true;
                _target = crouch ? crouchH : Mathf.Min(standH, cc.height > 0.1f ? cc.height : _origH);
                Logger.LogInfo("Gallus crouch body: aboard the Gallus - standing " + standH.ToString("F2") + " m, crouched " + crouchH.ToString("F2") + " m (the game's body is " + _origH.ToString("F2") + ").");
            }

            // Airborne: hold the body and drop it onto whichever floor it is over on landing.
            if (!cc.isGrounded)
            {
                // Logged on the first airborne frame, and at most once every 2 s.
                if (_wasGrounded && Time.time - _lastAirSaidAt > 2f) { _lastAirSaidAt = Time.time; Logger.LogInfo("Gallus crouch body: airborne - body held at " + _target.ToString("F2") + " m until you land."); }
                // The takeoff position and time start the frozen-in-air timer. Below, any movement
                // over 2 cm (0.0004 squared) restarts it, so only a body that hangs still counts
                // as stuck.
                if (_wasGrounded) { _airPos = cc.transform.position; _airStillSince = Time.time; }
                _wasGrounded = false;
                // A body that has stopped moving in the air is stuck: after a second it gets
                // the game's own height back, and every 3 s from 2 s on, up to 5 times, it is
                // switched off and on and lifted 5 cm.
                if ((cc.transform.position - _airPos).sqrMagnitude > 0.0004f) { _airPos = cc.transform.position; _airStillSince = Time.time; }
                else if (Time.time - _airStillSince > 1f && _target != _origH)
                {
                    // After a second still, the target goes back to the game's height. The test on
                    // _target keeps this warning to once per freeze while the target stays at the
                    // game's height.
                    Logger.LogWarning("Gallus crouch body: frozen in the air for a second at " + _target.ToString("F2") + " m (step " + cc.stepOffset.ToString("F2") + ") - back to the game's " + _origH.ToString("F2") + " m body.");
                    Logger.LogWarning("   controls: " + ControlState(cc));
                    Logger.LogWarning("   pinned by: " + PinnedBy(cc));
                    // The still timer restarts here, so the first rescue below comes 2 s after
                    // this fallback.
                    _target = _origH;
                    _airStillSince = Time.time;
                }
                // At most 5 rescues per freeze, each at least 3 s after the last; the count is
                // cleared on landing. No rescue is made on ratlines or in the water.
                if (_unstick.Value && Time.time - _airStillSince > 2f && Time.time - _lastRescueAt > 3f && _rescuesThisFreeze < 5
                    && !GameState.onRatlines && !PlayerSwimming.swimming)
                {
                    _lastRescueAt = Time.time; _rescuesThisFreeze++;
                    Vector3 before = cc.transform.position;
                    // The controller is switched off around the direct position write, the usual
                    // way to place a Unity CharacterController. The lift is along the body's own
                    // up.
                    cc.enabled = false; cc.transform.position = before + cc.transform.up * 0.05f; cc.enabled = true;
                    Logger.LogWarning("Gallus rescue: frozen in the air for 2 s - body switched off and on and lifted 5 cm (" + (cc.transform.position - before).magnitude.ToString("F3") + " m moved). Rescue number " + (++_rescues) + ".");
                    // Restarting the timer means a further rescue needs another 2 s of hanging
                    // still.
                    _airPos = cc.transform.position; _airStillSince = Time.time;
                }
                // Keep the step under the body's height while it falls.
                if (cc.stepOffset > _target - 0.05f) cc.stepOffset = Mathf.Max(0.05f, _target - 0.05f);
                // The step offset was just kept 5 cm under the held height, and at least 5 cm, so
                // a 0.72 m body falls with at most a 0.67 m step.
                SetHeight(cc, _target);
                return;
            }
            _wasGrounded = true;
            // Landing clears the rescue count and logs how many rescues were used.
            if (_rescuesThisFreeze > 0) { Logger.LogInfo("Gallus rescue: on your feet again after " + _rescuesThisFreeze + " rescue(s)."); _rescuesThisFreeze = 0; }

            // Between crouched and standing: the body may stoop at any height in between.
            bool atEye = _target > crouchH + 0.25f && _target < standH - 0.005f;
            // The lowest stooping height that is not taken as a step up to crouch for.
            float mendEdge = Mathf.Max(crouchH + 0.3f, standH - 0.28f * k / 1.2f);
            float ceil = float.MaxValue;
            bool step = false;
            // Feel the room and the steps up around the body, unless crouched or on a flush lid.
            if (!crouch && !flush && _target > crouchH + 0.25f)
                Feel(cc, standH, crouchH, mendEdge, 0.08f, atEye ? 0.18f : 0.10f, out ceil, out step);
            bool ahead = ceil < float.MaxValue;
            float wantH;
            // For a step, writing the game's own crouching flag makes the game treat the player as
            // crouched, so the next tick takes this first branch. Standing is chosen when nothing
            // low is near and the body is either already standing or has the space overhead.
            if (crouch) wantH = crouchH;
            else if (step) { _crouchingField.SetValue(pc, true); wantH = crouchH; if (Time.time - _lastSaidAt > 3f) { _lastSaidAt = Time.time; Logger.LogInfo("Gallus crouch body: a step up ahead with too little room over it to stand or stoop - crouched for it."); } }
            else if (!ahead && (Mathf.Abs(_target - standH) < 0.005f || RoomUpTo(cc, standH))) wantH = standH;
            else
            {
                float stepUp = 0f;
                // Searches down from standH in 4 cm steps and takes the first height under the
                // ceiling that has room, less 8 cm. Example: with standH 1.98, mendEdge 1.70 and
                // ceil 1.85, the heights 1.94, 1.90 and 1.86 are over the ceiling and 1.82 fits,
                // so stepUp is 1.74. A new stoop less than 10 cm above the present one is not
                // taken.
                for (float h = standH - 0.04f; h - 0.08f >= mendEdge - 0.001f; h -= 0.04f)
                    if (h <= ceil && RoomUpTo(cc, h)) { stepUp = h - 0.08f; break; }
                // Small rises while stooping are not taken.
                if (stepUp > 0f && atEye && stepUp > _target && stepUp - _target < 0.10f) stepUp = _target;
                // Keep the stoop clear of a low ceiling ahead by the step height.
                if (stepUp > 0f && ahead && RoomUpTo(cc, standH))
                {
                    // Leaves the step height (at least 0.4 m) plus 4 cm under the ceiling ahead.
                    // With ceil 1.85 and a 0.4 m step, the stoop is capped at 1.41, but never
                    // below crouchH.
                    float cap = Mathf.Max(crouchH, ceil - Mathf.Max(cc.stepOffset, 0.4f) - 0.04f);
                    if (cap < stepUp) stepUp = cap;
                }
                wantH = stepUp > 0f ? stepUp : crouchH;
                // No stoop fits, so the body crouches and the game's flag is set, as for a step.
                if (stepUp <= 0f)
                {
                    _crouchingField.SetValue(pc, true);
                    wantH = crouchH;
                    if (Time.time - _lastSaidAt > 3f) { _lastSaidAt = Time.time; Logger.LogInfo("Gallus crouch body: no room to stand here - staying crouched."); }
                }
            }

            // Changes under 1 cm are neither logged nor taken, so _target does not creep.
            if (Mathf.Abs(wantH - _target) > 0.01f)
            {
                Transform w = FindWalkOf(GameState.currentBoat);
                // The feet are given in the walk copy's frame, the same frame the probe reports
                // in.
                string where = w != null ? " at walk-local " + w.InverseTransformPoint(cc.transform.TransformPoint(new Vector3(_origC.x, Bottom(), _origC.z))).ToString("F2") : "";
                Logger.LogInfo("Gallus crouch body: " + _target.ToString("F2") + " -> " + wantH.ToString("F2") + " m" + where);
                _target = wantH;
            }
            // Written every frame, since the game's own Update may set the height again.
            SetHeight(cc, _target);
            // OnPreMove acts only within a frame of this mark.
            _afootFrame = Time.frameCount;
            // Cheap after the first call: HookMove returns at once when the driver is the one
            // already hooked.
            HookMove();
        }
        /// <summary>
        /// The position and time of the last movement seen in the air; CrouchTick's stuck test
        /// compares against them.
        /// </summary>
        Vector3 _airPos; float _airStillSince;
        /// <summary>
        /// _rescues counts every rescue for the log; _rescuesThisFreeze caps them at 5 per freeze.
        /// </summary>
        int _rescues, _rescuesThisFreeze;
        void HookMove()
        {
            // Called from CrouchTick while the body is afoot aboard: attaches to the
            // character driver's PreCharacterMove event once per driver.
            try
            {
                // Refs.ovrController is read by reflection, public or not. A missing field leaves
                // drv null, and nothing is hooked.
                if (_drvField == null) _drvField = typeof(Refs).GetField("ovrController", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object drv = _drvField != null ? _drvField.GetValue(null) : null;
                if (drv == null || drv == _hookedDrv) return;
                // Marked as hooked before the lookups, so a driver without the event or the field
                // is warned about only once.
                _hookedDrv = drv;
                EventInfo ev = drv.GetType().GetEvent("PreCharacterMove");
                _throttleField = AccessTools.Field(drv.GetType(), "MoveThrottle");
                if (ev == null || _throttleField == null)
                {
                    Logger.LogWarning("Gallus crouch body: the game's " + (ev == null ? "PreCharacterMove event" : "MoveThrottle") + " was not found - the step lift is left as the game sets it.");
                    return;
                }
                // One delegate is created once and attached to each new driver.
                if (_preMove == null) _preMove = OnPreMove;
                ev.AddEventHandler(drv, _preMove);
                Logger.LogInfo("Gallus crouch body: watching each move - the game's step lift is held under low edges in your way (F1, Crouch: Hold the step lift under low edges).");
            }
            catch (Exception ex) { Logger.LogWarning("Gallus crouch body: could not watch the moves - " + ex.Message); }
        }
        private object _hookedDrv;
        private Action _preMove;
        private static FieldInfo _drvField, _throttleField;

        // Fires each time the driver computes a move, before it moves the body: only within a
        // frame of CrouchTick having found the body afoot aboard, and only when the hold is on.
        private int _afootFrame = -9;
        private void OnPreMove()
        {
            try
            {
                // Acts only when CrouchTick marked this frame or the one before, and only with the
                // setting on.
                if (Time.frameCount - _afootFrame > 1 || !_holdLift.Value) return;
                CharacterController cc = Refs.charController;
                if (cc == null || !cc.isGrounded || _hookedDrv == null || _throttleField == null) return;
                Vector3 up = cc.transform.up;
                Vector3 go = (Vector3)_throttleField.GetValue(_hookedDrv);
                // Example: a throttle of (0.3, 0.2, 0) with up (0, 1, 0) leaves (0.3, 0, 0). A
                // purely vertical throttle leaves nothing, and no hold is made.
                go -= up * Vector3.Dot(go, up);   // the flat part
                if (go.sqrMagnitude < 1e-8f) return;
                HoldLift(cc, go.normalized);
            }
            catch (Exception ex) { if (Time.time - _lastSaidAt > 10f) { _lastSaidAt = Time.time; Logger.LogWarning("Gallus crouch body: step lift - " + ex.Message); } }
        }

        // Free length of a sphere sweep, -1 when clear and -2 when the sweep starts inside a
        // collider, skipping this body's own pieces.
        private static float BallRoom(Vector3 from, float r, Vector3 dir, float len, Transform self)
        {
            // NonAlloc results come unsorted, so the nearest non-own distance is found by
            // scanning. Unity reports a sweep that starts overlapping as distance 0 at point zero,
            // and that is what the -2 test reads.
            int n = Physics.SphereCastNonAlloc(from, r, dir, _hits, len, ~0, QueryTriggerInteraction.Ignore);
            float rm = -1f;
            for (int i = 0; i < n; i++)
            {
                Collider c = _hits[i].collider;
                if (c == null || c.transform == self || c.transform.IsChildOf(self)) continue;
                if (_hits[i].distance <= 0f && _hits[i].point == Vector3.zero) return -2f;
                if (rm < 0f || _hits[i].distance < rm) rm = _hits[i].distance;
            }
            return rm;
        }

        // Free length of a ray, -1 when clear, skipping this body's own pieces.
        private static float RayRoom(Vector3 from, Vector3 dir, float len, Transform self)
        {
            // The same scan as BallRoom, but with no start-inside case.
            int n = Physics.RaycastNonAlloc(from, dir, _hits, len, ~0, QueryTriggerInteraction.Ignore);
            float rm = -1f;
            for (int i = 0; i < n; i++)
            {
                Collider c = _hits[i].collider;
                if (c == null || c.transform == self || c.transform.IsChildOf(self)) continue;
                if (rm < 0f || _hits[i].distance < rm) rm = _hits[i].distance;
            }
            return rm;
        }

        // Walking into a low edge: the game lifts the body by its step height before it
        // moves. Spheres swept up from the top of the body a little ahead find the lowest
        // edge over it; the step lift is held under that edge, but not under a step up in
        // the way (found by rays down ahead of the feet).
        private void HoldLift(CharacterController cc, Vector3 go)
        {
            Transform t = cc.transform;
            Vector3 up = t.up;
            float r = cc.radius;
            // The height of lift checked against: the game's largest step, never under 0.4.
            float dip = Mathf.Max(MaxGameStep(), 0.4f);
            // A body too short for its two end spheres plus 2 cm is left alone.
            if (_target < 2f * r + 0.02f) return;
            // Despite its name, this point is the centre of the capsule's top sphere, _target − r
            // above the feet.
            Vector3 feet = t.TransformPoint(new Vector3(_origC.x, Bottom(), _origC.z)) + up * (_target - r);
            float low = float.MaxValue; float rest = 0f;
            foreach (float ahead in LiftAhead)
            {
                // A sphere 4 mm under the body radius is swept up dip + 8 cm; low keeps the
                // shortest free length over all offsets.
                float sw = BallRoom(feet + go * ahead, r - 0.004f, up, dip + 0.08f, t);
                // A sweep starting inside something gives no usable length, so the farther offsets
                // are not tried.
                if (sw < -1.5f) break;
                if (sw >= 0f && sw < low) low = sw;
                foreach (float side in new[] { ahead + r * 0.4f, ahead + r })
                {
                    // Rays down from the top-sphere centre reach 5 cm below the feet, and st is
                    // the floor's height over the feet. Example with an assumed radius of 0.3:
                    // _target 0.72 and a floor 0.30 down the ray give st = 0.42 − 0.30 = 0.12.
                    float fl = RayRoom(feet + go * side, -up, _target - r + 0.05f, t);
                    if (fl < 0f) continue;
                    // Rises over dip + 2 cm are not taken as steps, and rest keeps the tallest one
                    // that is.
                    float st = _target - r - fl;
                    if (st > rest && st <= dip + 0.02f) rest = st;
                }
            }
            // Nothing lies within reach of the lift, so the game's step stays as it is.
            if (low >= dip) return;
            float want = low - 0.03f;
            // Example: low 0.25 gives want 0.22. A step up of 0.25 ahead raises want to min(dip,
            // 0.30) = 0.30, so the body can still climb it. want never drops below 3 cm.
            if (rest > 0.04f) want = Mathf.Max(want, Mathf.Min(dip, rest + 0.05f));
            want = Mathf.Max(0.03f, want);
            // Only ever lowers the step offset, never raises it.
            if (want >= cc.stepOffset) return;
            cc.stepOffset = want;
            if (Time.time - _lastLiftSaidAt > 4f)
            {
                _lastLiftSaidAt = Time.time;
                Logger.LogInfo("Gallus crouch body: a low edge in your way, " + (_target + low).ToString("F2") + " m over your feet (body " + _target.ToString("F2") + " m) - the game's step lift held to " + want.ToString("F2") + " m so you pass under it" + (rest > 0.04f ? " (a step up of " + rest.ToString("F2") + " m is in your way too)" : "") + ".");
            }
        }
        private float _lastLiftSaidAt = -99f;

        // The game's largest step height, read from PlayerClimb's own fields (at least 0.4);
        // 0.6 until PlayerClimb is found.
        private static float MaxGameStep()
        {
            // Once found, the value is cached for the session.
            if (_maxStep > 0f) return _maxStep;
            float s = 0.6f;
            try
            {
                PlayerClimb pc = UnityEngine.Object.FindObjectOfType<PlayerClimb>();
                if (pc != null)
                {
                    // Field names as the game spells them. A missing field counts as 0, and the
                    // result is never under 0.4.
                    FieldInfo fa = AccessTools.Field(typeof(PlayerClimb), "climpStepOffset");
                    FieldInfo fb = AccessTools.Field(typeof(PlayerClimb), "normalStepOffset");
                    float a = fa != null ? (float)fa.GetValue(pc) : 0f;
                    float b = fb != null ? (float)fb.GetValue(pc) : 0f;
                    s = Mathf.Max(0.4f, Mathf.Max(a, b));
                    _maxStep = s;
                    if (Instance != null) Instance.Logger.LogInfo("Gallus crouch body: the game's largest step is " + s.ToString("F2") + " m - the crouched body stays taller than that.");
                }
            }
            catch { }
            return s;
        }

        // Change the body's height with its feet held where they were.
        private void SetHeight(CharacterController cc, float h)
        {
            // Already the value held: nothing is written back.
            if (Mathf.Abs(cc.height - h) < 0.001f && Mathf.Abs(cc.center.y - (Bottom() + h * 0.5f)) < 0.001f) return;
            cc.height = h;
            // A centre at Bottom + h/2 keeps the capsule's bottom at Bottom(). Example: a game
            // centre at y 0 with height 1.1 puts the bottom at −0.55, so h 0.72 gives a centre of
            // −0.19.
            cc.center = new Vector3(_origC.x, Bottom() + h * 0.5f, _origC.z);
        }
        /// <summary>
        /// The game's capsule bottom in the body's frame, from the captured centre and height.
        /// </summary>
        private float Bottom() { return _origC.y - _origH * 0.5f; }

        // Room over the body from its present height up to h.
        private bool RoomFor(CharacterController cc, float h)
        {
            // Tests the stretch from the present top up to h − r with a capsule 5% slimmer than
            // the body. Not rising counts as room, and only colliders outside the body, other than
            // the controller itself, block.
            Transform t = cc.transform;
            Vector3 up = t.up;
            float r = cc.radius * 0.95f;
            Vector3 feet = t.TransformPoint(new Vector3(_origC.x, Bottom(), _origC.z));
            Vector3 from = feet + up * _target;
            Vector3 to = feet + up * (h - cc.radius);
            if (Vector3.Dot(to - from, up) <= 0f) return true;
            foreach (Collider c in Physics.OverlapCapsule(from, to, r, ~0, QueryTriggerInteraction.Ignore))
                if (c != null && c != cc && !IsUnder(c.transform, t)) return false;
            return true;
        }

        // Feel round the body at 8 bearings, a little beyond its radius: the lowest room
        // over a floor that still leaves clearBy over the least height (ceil), and whether
        // there is a step up with too little room over it to stand or stoop (step).
        private void Feel(CharacterController cc, float standH, float crouchH, float least, float clearBy, float reach, out float ceil, out bool step)
        {
            ceil = float.MaxValue;
            step = false;
            Transform t = cc.transform;
            Vector3 up = t.up;
            // The probe point is 1 m above the feet; the rays from it measure wall, ceiling and
            // floor.
            Vector3 eye = t.TransformPoint(new Vector3(_origC.x, Bottom(), _origC.z)) + up * 1f;
            float dist = cc.radius + reach;
            for (int i = 0; i < 8; i++)
            {
                float ang = i * Mathf.PI * 0.25f;
                // i steps 45° at a time, from the body's right through forward and round all eight
                // bearings.
                Vector3 dir = t.right * Mathf.Cos(ang) + t.forward * Mathf.Sin(ang);
                Vector3 at = eye + dir * dist;
                if (Nearest(eye, dir, dist, t) >= 0f) continue;           // a wall on the way
                // The ceiling ray reaches standH + 0.3 above the feet.
                float over = Nearest(at, up, standH + 0.3f - 1f, t);
                if (over < 0f) continue;                                   // nothing overhead
                float down = Nearest(at, -up, 1.6f, t);
                if (down < 0f) continue;                                   // no floor
                // rise is the floor's height above the feet at that bearing. A floor over 0.42 up
                // is not taken as a step.
                float rise = 1f - down;
                if (rise > 0.42f) continue;                                // too high to be a step
                // Example: a ceiling 0.7 up the ray (1.7 m over the feet) above a floor 0.2 up
                // gives room 1.5. A floor below the feet does not add to the room.
                float room = 1f + over - Mathf.Max(rise, 0f);
                if (room >= standH + 0.02f) continue;
                // Room that still fits a stoop of at least `least` with clearBy to spare lowers
                // ceil. Otherwise, a rise of 15 cm or more with room over crouchH + 0.1 but under
                // the present body is a step. Example: with least 1.70 and clearBy 0.08, room 1.5
                // fails the stoop test, and its 0.2 rise marks a step for a 1.98 m body.
                if (room - clearBy >= least - 0.001f)
                {
                    if (room < ceil) ceil = room;
                }
                else if (rise >= 0.15f && room >= crouchH + 0.1f && room < _target + 0.02f)
                    step = true;
            }
        }

        // Distance to the nearest collider along a ray, -1 when clear, skipping this body.
        private static float Nearest(Vector3 from, Vector3 dir, float len, Transform self)
        {
            // RaycastAll results come unordered, so the nearest hit that is not the body's own is
            // found by scanning.
            float best = -1f;
            foreach (RaycastHit h in Physics.RaycastAll(from, dir, len, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.collider.transform == self || h.collider.transform.IsChildOf(self)) continue;
                if (best < 0f || h.distance < best) best = h.distance;
            }
            return best;
        }

        // Room over the body to stand h tall.
        private bool RoomUpTo(CharacterController cc, float h)
        {
            // A height no taller than the present one always has room.
            if (h <= _target + 0.001f) return true;
            Transform t = cc.transform;
            Vector3 up = t.up;
            float r = cc.radius * 0.95f;
            Vector3 feet = t.TransformPoint(new Vector3(_origC.x, Bottom(), _origC.z));
            Vector3 top = feet + up * (h - cc.radius);
            // The capsule runs from the present top (or from h − r when that is lower) up to h −
            // r, at 95% of the radius. Example: _target 0.72, h 1.98 and r 0.3 give a span from
            // 0.72 to 1.68 over the feet, with its top sphere reaching about 1.97.
            foreach (Collider c in Physics.OverlapCapsule(feet + up * Mathf.Min(_target, h - cc.radius), top, r, ~0, QueryTriggerInteraction.Ignore))
                if (c != null && c != cc && !IsUnder(c.transform, t)) return false;
            return true;
        }

        // Whether the tweaks mod's crouch patch is on.
        private static bool NandCrouchOn()
        {
            try
            {
                // Looks the tweaks plugin up by its GUID through the chainloader and reads its
                // "Crouch patch" bool. An absent plugin, a non-bool value or any error gives
                // false.
                if (!Chainloader.PluginInfos.ContainsKey("com.nandbrew.nandtweaks")) return false;
                BaseUnityPlugin tweaks = Chainloader.PluginInfos["com.nandbrew.nandtweaks"].Instance;
                if (tweaks == null) return false;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in tweaks.Config)
                    if (entry.Key.Key == "Crouch patch" && entry.Value.BoxedValue is bool crouchOn) return crouchOn;
            }
            catch { }
            return false;
        }

        private void Start()
        {
            // Awake returns before installing anything when BoatEmbarkCollider.Awake is missing;
            // Start then installs the wrap guard with no Harmony instance.
            if (!GallusWrapGuard.Installed) GallusWrapGuard.Install(null, Logger);
        }

        private void Awake()
        {
            // Set first, because the patches and GallusReadable's logging read it.
            Instance = this;
            _enabled = Config.Bind("General", "Enabled", true, "Open the forward end of the Gallus aft hatch opening in walk space, so you can walk forward from the foot of the aft ladder into the hold and cabin. Takes effect when a Gallus loads.");
            // Bound and applied before anything else, so the mesh swap runs ahead of any ship
            // loading. A failure is logged and the rest of Awake goes on.
            ConfigEntry<bool> readable = Config.Bind("General", "Swap in the readable Gallus", true, "Once, at start: the stock Old Chronian ship file 'gallus' is backed up as gallus.orig.bak and replaced by a copy whose meshes can be read, so her hull can be measured and her fittings built. Only the stock file this plugin recognises is touched. She looks and sails exactly as before. Turn off to leave the Old Chronian folder alone (then nothing can be fitted unless another mod has made her readable).");
            try
            {
                GallusReadable.Apply(Logger, System.IO.Path.GetDirectoryName(Info.Location), readable.Value);
            }
            catch (Exception ex) { Logger.LogWarning("[Readable Gallus] " + ex.Message); }
            _edgeX = Config.Bind("General", "Opening edge position (m)", -2.5f, new ConfigDescription("Where the forward edge of the aft hatch opening lies along the ship, in the mesh's own frame (bow positive). Only faces within 3.5 cm of this plane, between 0.30 and 0.60 m up and within 0.60 m of the centreline, are removed. Leave alone unless the log says 0 faces were found.", new AcceptableValueRange<float>(-4f, 0f)));
            _bowLadder = Config.Bind("General", "Bow ladder", true, "Loft ladders at both hatches (they replace her stock stern stairs): each stows under its hatch and works with it - open the hatch and the ladder comes down, close it and the ladder stows; click a ladder to do the same. In the trim's wood. Takes effect when a Gallus loads.");
            _platforms = Config.Bind("General", "Platforms at the shipyard", true, "Offer a shipyard part, Platforms: None, Cargo Benches (two flat benches either side of the hold walkway) or Cargo Beds (two staggered beds about 1.4 m wide with a raised plank walkway), for cargo or a mattress. Nothing is there until bought. Takes effect when she loads.");
            _ramp = Config.Bind("General", "Ladder foot ramp", true, "Lay an invisible walk plank from the aft ladder's bottom step down to the hold floor, over the ladder's side boards, so you can step off the ladder and walk forward. Takes effect when a Gallus loads.");
            _interiorPass = Config.Bind("General", "Interior box passes through", true, "The Gallus's hidden interior box (it tells the game you are below deck, for the indoor light and sound) was left SOLID in her bundle - on the Aelasyl, Caelanor and Gloriana it passes through. Solid, it stands half a metre proud of her deck at the stern: jump aboard there and you land on it, never touch the deck, and are never boarded. On makes it pass through like the others. Takes effect when a Gallus loads.");
            _verbose = Config.Bind("General", "Log what was removed", true, "Write a line per mesh saying how many faces were cut.");
            _resize = Config.Bind("Size", "Enlarge the Gallus", true, "Make the Gallus the size of a real East Coast smack: longer, beamier and deeper, by the factors below. Applied when she loads; restart or reload to change. Off leaves her as Old Chronian built her.");
            _kL = Config.Bind("Size", "Length factor", 1.2f, new ConfigDescription("1.20 = 20% longer.", new AcceptableValueRange<float>(1f, 1.4f)));
            _kW = Config.Bind("Size", "Beam factor", 1.236f, new ConfigDescription("1.236 = 23.6% wider (1.20, then 3% more for the hold platforms - Avery, 5 Oct).", new AcceptableValueRange<float>(1f, 1.4f)));
            _kH = Config.Bind("Size", "Depth factor", 1.2f, new ConfigDescription("1.20 = 20% taller: more headroom in the hold, deeper draft, taller masts.", new AcceptableValueRange<float>(1f, 1.4f)));
            _weight = Config.Bind("Size", "Weight factor", 0f, new ConfigDescription("How much heavier she gets. 0 = with her volume (length x beam x depth, about 1.52 at the defaults), which is true to life. Lower makes her livelier under the same sails, 1 keeps her old weight. Her buoyancy follows, so she floats at the right depth either way.", new AcceptableValueRange<float>(0f, 2f)));
            _calm = Config.Bind("Size", "Calm launch on load", true, "When a save places her (or a console command moves her), she can start deep in the water and be thrown clear by her buoyancy. On gives her heavy water drag and caps her rise at 1 m/s for 8 seconds after any jump, then puts everything back. Where she floats, her weight and her sailing are not changed. Takes effect when she loads.");
            _ash = Config.Bind("Finish", "White ash deck", true, "Her deck planked in pale white ash, holystoned and swabbed: black caulking, staggered butts, a bung over each fastening. Applied when she loads.");
            _ashGloss = Config.Bind("Finish", "Deck sheen", 0.25f, new ConfigDescription("How much the deck catches the light under the Linseed Oil and Wax coat (satin). With no coat it is the game's flat finish; spar varnish is a high gloss. 0 = dull, 1 = mirror.", new AcceptableValueRange<float>(0f, 1f)));
            _livery = Config.Bind("Finish", "Liveries at the shipyard", true, "Offer two Gallus parts at the shipyard. Wood and Paint: Default, or A Cedar with oak trim, B Cedar over white with cedar trim, C Oak with oak trim and an oak inside, D Black paint over tar with white trim, E Cedar over tar with red trim, F White with black trim - each with its own deck wood; keel and rudder take the bottom finish. Protective Coat: None (flat), Linseed Oil and Wax (satin) or Spar Marine Varnish (gloss), on every wood and paint surface inside and out; tar takes no coat. Paid for like any part, saved with her. Takes effect when she loads.");
            _waterline = Config.Bind("Finish", "Waterline height", 0.5f, new ConfigDescription("Where the liveries change from the topsides finish to the bottom finish (tar under cedar on livery E), as a share of her hull's depth from the bottom of the keel: 0.5 = halfway to the rail. The keel and rudder always take the bottom finish. Changes show at once - set it by eye with her afloat.", new AcceptableValueRange<float>(0.2f, 0.8f)));
            // Pushed now and on every change; the change handler also tells GallusLivery to
            // redraw.
            GallusLivery.WaterlineShare = _waterline.Value;
            _waterline.SettingChanged += (s, e) =>
            {
                GallusLivery.WaterlineShare = _waterline.Value;
                GallusLivery.WaterlineChanged();
            };
            _spruce = Config.Bind("Finish", "Spruce masts and spars", true, "Her masts and bowsprit in pale spruce on every livery but Default (Avery, 9 Oct). Takes effect when a livery is applied.");
            GallusLivery.SpruceMasts = _spruce.Value;
            _spruce.SettingChanged += (s, e) => { GallusLivery.SpruceMasts = _spruce.Value; };
            _cedar = Config.Bind("Finish", "Oiled cedar inside", true, "The inside of her hull lined in cedar under years of linseed oil, with iron fastenings. Her outside is left as built. Applied when she loads.");
            _cedarGloss = Config.Bind("Finish", "Inside sheen", 0.3f, new ConfigDescription("How much the inside cedar catches the light under the Linseed Oil and Wax coat (satin). With no coat it is the game's flat finish; spar varnish is a high gloss. 0 = dull, 1 = mirror.", new AcceptableValueRange<float>(0f, 1f)));
            _crouchBody = Config.Bind("Crouch", "Crouch to go below on the Gallus", true, "Aboard the Gallus your body is a man's height standing, so the hold is too low to walk upright and you must crouch to go below (the game's crouch key). Crouched, your body is short enough to pass under the deck from either hatch. Under the deck you cannot stand up until there is room. Off the Gallus nothing changes.");
            _standH = Config.Bind("Crouch", "Standing height on the Gallus (m)", 1.65f, new ConfigDescription("Your body's height standing, aboard the Gallus. The hold has about 1.6 m under the deck, more under the skylight. The game's own body is 1.10.", new AcceptableValueRange<float>(1.1f, 1.9f)));
            _crouchH = Config.Bind("Crouch", "Crouched height on the Gallus (m)", 0.5f, new ConfigDescription("Your body's height crouched, aboard the Gallus. With the 0.40 m step the body lifts as it walks, 0.50 keeps it under the deck at the foot of the aft ladder.", new AcceptableValueRange<float>(0.45f, 0.9f)));
            _crouchEye = Config.Bind("Crouch", "Crouch eye height on the Gallus", 0.5f, new ConfigDescription("Where your eye sits when you crouch aboard the Gallus: 0 = the game's own crouch (low), 1 = as high as standing. 0.5 is a high crouch, so you can see onto the benches and beds as you walk the hold. Only your eye moves: your body stays crouch-sized. Changes show at once.", new AcceptableValueRange<float>(0f, 1f)));
            _holdLift = Config.Bind("Crouch", "Hold the step lift under low edges", true, "Aboard the Gallus. Each step the game first lifts your body by its step height (0.40 m) and then moves it; under an open hatch nothing stops that lift, so a crouched body met the edge of the deck and could not crawl in under it. On: the lift is held to what fits under the lowest thing in your way. Off: the game's lift as it is.");
            _unstick = Config.Bind("Crouch", "Unstick me automatically", true, "Aboard the Gallus, if you hang in the air without moving for 2 seconds (seen after console commands such as move boat, settime and teleport), your body is switched off and on and lifted 5 cm to free it. Each rescue is written to the log.");
            _probeKey = Config.Bind("General", "What stops me key (Alt)", KeyboardShortcut.Empty, "For bug reports; no key is set as shipped (Alt+Z was the shipwright's). Give it a key, walk into the thing that stops you, face it, and press it. Your own body is swept forward a metre and every surface it would touch is written to the log - name, the exact face, where it is on the ship. Reads only.");
            _ribs = Config.Bind("Fittings", "Hull ribs inside", true, "Frames along the inside of her hull, from the floor up to the deck, in the trim's wood. Takes effect when she loads.");
            _ribSpacing = Config.Bind("Fittings", "Rib spacing (m)", 0.45f, new ConfigDescription("How far apart the ribs stand when they are NOT set by her deck beams (see Frames per beam bay), at her original size.", new AcceptableValueRange<float>(0.3f, 0.9f)));
            _ballast = Config.Bind("Fittings", "Stone ballast", true, "Rounded stones packed into the bilge either side of the keelson, between the frames, from the stern well to the bow ladder - seen in the bare hold and the storage bins (Avery, 9-10 Oct). Takes effect when she loads.");
            _ballastRows = Config.Bind("Fittings", "Stone ballast rows each side", 0, new ConfigDescription("How much stone: 0 = the whole bilge V lined with stones, from beside the keelson out to its edge (four rows a side). 1 or 2 = only a low strip of that many rows close beside the keelson, the rest of the V bare planking. 3 = all but the outermost row. Takes effect when she loads: change it, then load your save again.", new AcceptableValueRange<int>(0, 4)));
            _deskStage = Config.Bind("Fittings", "Chart desk position", 0, new ConfigDescription("Kept by the game so the chart desk is as you left it: 0 folded up, 1 down, 2 down with its leaf out, 3 its two aft leaves out as well. Click the desk to change it.", new AcceptableValueRange<int>(0, 3)));
            // GallusPlatforms reads and writes the desk and shelf stages through these delegates,
            // so the stages live in the config file. A write happens only on a real change.
            GallusPlatforms.DeskStage = () => _deskStage.Value;
            GallusPlatforms.SaveDeskStage = v => { if (_deskStage.Value != v) _deskStage.Value = v; };
            _dashStage = Config.Bind("Fittings", "Dash shelf position", 0, new ConfigDescription("Kept by the game so the dash shelf (to starboard of the cockpit's doorway, with the chart desk under a deck house) is as you left it: 0 hanging away, 1 level with the dash. Click it to change it.", new AcceptableValueRange<int>(0, 1)));
            GallusPlatforms.DashStage = () => _dashStage.Value;
            GallusPlatforms.SaveDashStage = v => { if (_dashStage.Value != v) _dashStage.Value = v; };
            _deskHeight = Config.Bind("Fittings", "Chart desk height (m)", 0.7f, new ConfigDescription("How high the chart desk's top stands over the cockpit's floor (the aft-cabin deck), at her size. 0.70 is a writing desk for a man on a chair; lower it to sit lower. Changes show at once. Fold the desk up before you change it, or what lies on it is left where it was.", new AcceptableValueRange<float>(0.46f, 0.85f)));
            GallusPlatforms.DeskHeight = () => _deskHeight.Value;
            _flushHatches = Config.Bind("Fittings", "Flush teak hatches", true, "On a teak deck her fore and aft hatches are flat teak lids, level with the deck, that swing up when clicked (Avery, 11 Oct). Off: her own raised sliding hatches on every deck. Changes show at once (an open hatch is shut first).");
            GallusTeakDeck.FlushHatches = _flushHatches.Value;
            _flushHatches.SettingChanged += (s2, e2) => { GallusTeakDeck.FlushHatches = _flushHatches.Value; };
            _hammockStretch = Config.Bind("Fittings", "Hammock stretch", 0.03f, new ConfigDescription("Her lifted mast hammocks made this much longer (0.05 = 5%) so they reach the lines they hang from, which stand further apart higher up. Only when Hammock lift is above 0. Takes effect when she loads.", new AcceptableValueRange<float>(0f, 0.2f)));
            _deckLockers = Config.Bind("Fittings", "Stern deck lockers", true, "The shipyard part Stern Deck Lockers: a locker lid each side of her middle at her stern, opening to the shallow space under her after deck, which a bulkhead closes off from the hold (Avery, 11 Oct). Off: nothing of them, even when bought. Changes show at once.");
            GallusTeakDeck.DeckLockers = _deckLockers.Value;
            _deckLockers.SettingChanged += (s3, e3) => { GallusTeakDeck.DeckLockers = _deckLockers.Value; };
            _rainGuard = Config.Bind("Fittings", "No rain splashes in the hold", true, "The rain's splashes on the sea are drawn everywhere at sea level, inside her hull too, and show down through the deck house. On: the ones inside her are taken away each frame. Takes effect when she loads.");
            _cutoutSteps = Config.Bind("Fittings", "Cut-out steps", false, "Boxed steps in the cut-out in the aft-cabin deck's forward edge, up from the hold (only while no Interior Bulkheads are fitted). Off (Avery, 10 Oct: they block the way in under the platform): the cut-out is open and you jump up through it. Takes effect when she loads.");
            _storeLadder = Config.Bind("Fittings", "Storage ladder", false, "A short fixed ladder under the aft end of the aft-cabin deck's storage hatch, from the keelson up to the planks. Off (Avery, 10 Oct: it stands in the storage): the way out of the storage is forward along the keelson. Takes effect when she loads.");
            _ribsPerBay = Config.Bind("Fittings", "Frames per beam bay", 1, new ConfigDescription("The frames line up with her deck beams (Avery, 9 Oct): 1 = one frame centred under each beam; 2 = one more halfway between; 3 = two more. 0 = ignore the beams and use Rib spacing.", new AcceptableValueRange<int>(0, 3)));
            _cfgVersion = Config.Bind("General", "Config version", 0, "Internal: which one-time settings migrations have run. Leave it.");
            // Migration 1: a Frames per beam bay of 2 becomes 1.
            if (_cfgVersion.Value < 1)
            {
                if (_ribsPerBay.Value == 2) _ribsPerBay.Value = 1;
                _cfgVersion.Value = 1;
            }
            _anchorRope = Config.Bind("Fittings", "Anchor rope length (m)", 100f, new ConfigDescription("How much anchor rope she carries (the game gives 50). 0 leaves the game's. Takes effect when she loads.", new AcceptableValueRange<float>(0f, 300f)));
            _rail = Config.Bind("Fittings", "Topgallant rail at the shipyard", true, "Offer a shipyard part, Deck Rail: her toerail as built, or a higher topgallant rail on stanchions round her deck. Takes effect when she loads.");
            _ratlines = Config.Bind("Fittings", "Ratlines at the shipyard", true, "Offer a shipyard part, Ratlines: rungs across her shrouds you can climb, on whichever shrouds she carries. Takes effect when she loads.");
            _netting = Config.Bind("Fittings", "Bowsprit netting at the shipyard", true, "Offer a shipyard part, Bowsprit Netting: a net on the larboard side between the stem, the bowsprit's tip and a whisker boom out from the bow, level with the rail, to stand on. Needs the bowsprit. Takes effect when she loads.");
            _pump = Config.Bind("Fittings", "Bilge pump at the shipyard", true, "Offer the Old Chronian bilge pump (the Caelanor's, from Old Chronian Fixes) cut down to size, on the aft deck by the tiller, its pipe down through the deck to her bottom and forward along the keelson into the hold. Needs Old Chronian Fixes. Takes effect when she loads.");
            _pumpScale = Config.Bind("Fittings", "Bilge pump size", 0.45f, new ConfigDescription("The pump's size against the Caelanor's (1 = as big).", new AcceptableValueRange<float>(0.3f, 1f)));
            _pumpX = Config.Bind("Fittings", "Bilge pump position along (m)", -0.1f, new ConfigDescription("Where the pump stands along her, in metres from her rudder stock (bow positive), at her new size.", new AcceptableValueRange<float>(-6f, 12f)));
            _pumpZ = Config.Bind("Fittings", "Bilge pump position across (m)", -0.16f, new ConfigDescription("Where the pump stands across her, in metres from her rudder stock (starboard negative), at her new size.", new AcceptableValueRange<float>(-2.2f, 2.2f)));
            _pipeRun = Config.Bind("Fittings", "Bilge pipe run (m)", 4f, new ConfigDescription("How far the pump's pipe runs forward along her bottom beside the keelson, into the hold, in metres. 0 = straight down only.", new AcceptableValueRange<float>(0f, 10f)));
            // A pump left at one of the earlier default spots moves to the present one.
            Func<float, float, bool> pumpAt = (x, z) => Mathf.Abs(_pumpX.Value - x) < 0.001f && Mathf.Abs(_pumpZ.Value - z) < 0.001f;
            // A pump still at any of the listed spots moves to the present default, and only
            // before level 3. This test and the net-reach one must stay above the block that
            // raises the version to 3.
            bool oldPumpSpot = pumpAt(-0.7f, -1.3f) || pumpAt(-3.05f, -0.85f) || pumpAt(1.2f, -0.95f) || pumpAt(-0.1f, -0.8f) || pumpAt(0.6f, -0.45f) || pumpAt(0.3f, -0.45f);
            if (oldPumpSpot && _cfgVersion.Value < 3)
            {
                _pumpX.Value = -0.1f;
                _pumpZ.Value = -0.16f;
            }
            _bilgeDepth = Config.Bind("Fittings", "Bilge depth (m)", -1f, new ConfigDescription("How far the flat strip down the middle of her bottom is sunk, so the frames run down into a bilge and the keelson lies at its foot (Avery, 9 Oct). -1 = down onto her outer skin, as deep as her real bottom goes. 0 = her flat bottom as built. Any other value caps the depth, in metres at her original size. Takes effect when she loads.", new AcceptableValueRange<float>(-1f, 0.6f)));
            _hullDump = Config.Bind("Fittings", "Dump her meshes", false, "A shipwright's tool, off as shipped: write her hull, walk hull, trim, decks, rudder, masts and bowsprit as .obj files into GallusDump beside the plugin each time she loads, for working on her shape outside the game.");
            _hammockLift = Config.Bind("Fittings", "Hammock lift (m)", 0.22f, new ConfigDescription("Raise her mast hammocks (the shipyard's own) by this much, in metres at her new size, so they hang clear of the Topgallant Rail's planking. 0 leaves them where Tolliver hung them. Takes effect when she loads.", new AcceptableValueRange<float>(0f, 1f)));
            // Migration 2: hammock lift and stretch still at their earlier defaults move to the
            // present ones.
            if (_cfgVersion.Value < 2)
            {
                if (Mathf.Abs(_hammockLift.Value - 0.3f) < 0.001f) _hammockLift.Value = 0.22f;
                if (Mathf.Abs(_hammockStretch.Value - 0.05f) < 0.001f) _hammockStretch.Value = 0.03f;
                _cfgVersion.Value = 2;
            }
            _netReach = Config.Bind("Fittings", "Bowsprit net reach (m)", 0.8f, new ConfigDescription("How far the whisker boom carries the net out from the larboard rail, in metres at her original size. Takes effect when she loads.", new AcceptableValueRange<float>(0.4f, 2.5f)));
            if (_cfgVersion.Value < 3 && Mathf.Abs(_netReach.Value - 1.5f) < 0.001f) _netReach.Value = 0.8f;
            _plaque = Config.Bind("Fittings", "Name plaque at the shipyard", true, "Offer a shipyard part, Name Plaque: her name on a board on the starboard bow (opposite the netting) or on the transom. The name, font and colour are under Name. Takes effect when she loads.");
            _plaqueName = Config.Bind("Name", "Ship name", "GALLUS", "The name painted on her name plaque. Changes show at once.");
            _plaqueFont = Config.Bind("Name", "Name font", "Georgia", "A font installed on this computer, by its name as Windows lists it (Georgia, Times New Roman, Old English Text MT, Book Antiqua ...). Not found: Arial. Changes show at once.");
            _plaqueColour = Config.Bind("Name", "Name colour", new Color(0.86f, 0.72f, 0.34f, 1f), "The paint for the letters. Changes show at once.");
            _plaqueBold = Config.Bind("Name", "Name in bold", true, "Bold letters. Changes show at once.");
            _plaqueLetters = Config.Bind("Name", "Name letter height", 0.62f, new ConfigDescription("The letters' height as a share of the board's (long names are shrunk to fit). Changes show at once.", new AcceptableValueRange<float>(0.3f, 0.9f)));
            // Pushes the starting values, then one handler serves all five name settings. A
            // failing refresh is logged, not thrown.
            PlaqueSettings();
            EventHandler plaqueChanged = (s, e) =>
            {
                PlaqueSettings();
                try { GallusFittings.RefreshPlaques(); }
                catch (Exception ex) { Logger.LogWarning("Gallus plaque: " + ex.Message); }
            };
            _plaqueName.SettingChanged += plaqueChanged;
            _plaqueFont.SettingChanged += plaqueChanged;
            _plaqueColour.SettingChanged += plaqueChanged;
            _plaqueBold.SettingChanged += plaqueChanged;
            _plaqueLetters.SettingChanged += plaqueChanged;
            _cargoHatch = Config.Bind("Fittings", "Cargo hatch at the shipyard", true, "Offer the shipyard part Cargo Hatch (Avery's plan, 9 Oct): her tented skylight as built, barred butterfly hatches, a raised hatch with grating and canvas, a deck house hatch with a wood butterfly top, or a deck house joined to a hooded companionway over the aft hatch. Click a lid to open or shut it; click the rolled canvas to batten down. Takes effect when she loads.");
            // Migration 3 turns off the mesh dump and clears a Z probe key. It must stay after
            // every other test of level 3.
            if (_cfgVersion.Value < 3)
            {
                _hullDump.Value = false;
                if (_probeKey.Value.MainKey == KeyCode.Z) _probeKey.Value = KeyboardShortcut.Empty;
                _cfgVersion.Value = 3;
            }
            // Runs after every Bind, so each entry gets its tag.
            TidyConfig();
            try
            {
                MethodInfo embarkAwake = AccessTools.Method(typeof(BoatEmbarkCollider), "Awake");
                if (embarkAwake == null)
                {
                    // Without this method nothing is patched: neither the crouch body nor the
                    // guards.
                    Logger.LogError("Gallus hold fix: BoatEmbarkCollider.Awake not found - nothing done.");
                    return;
                }
                Harmony harmony = new Harmony("com.alsatra.sailwind.gallusholdfix");
                // Harmony runs higher priorities first, and its normal priority is 400, so at 200
                // this postfix runs after normal-priority postfixes on the same method.
                harmony.Patch(embarkAwake, postfix: new HarmonyMethod(typeof(GallusHoldFixPlugin), "EmbarkAwakePostfix") { priority = 200 });
                // Priority 0 puts the crouch postfix last, after every other postfix has set the
                // capsule.
                MethodInfo crouchUpdate = AccessTools.Method(typeof(PlayerCrouching), "Update");
                if (crouchUpdate != null)
                    harmony.Patch(crouchUpdate, postfix: new HarmonyMethod(typeof(GallusHoldFixPlugin), "CrouchPostfix") { priority = 0 });
                else
                    Logger.LogWarning("Gallus hold fix: PlayerCrouching.Update not found - crouch body not active.");
                GallusWrapGuard.Install(harmony, Logger);
                GallusItemGuard.Install(harmony, Logger);
                Logger.LogInfo("Gallus Hold Fix " + Info.Metadata.Version?.ToString() + " loaded (11 Oct night, for release: eased corners are true quarter rounds and the big deck house's forward upper corners are rounded; brass straps with screws hold every window bar; the barred butterfly hatches, the grating, its battens and the canvas roll's new core all mahogany; the weathered mast and the weathered liveries' deck houses are their own wood under a grey like the teak's; the chart desk folds out a third time to 0.82 x 0.66 m and a dash shelf flips up to starboard of the doorway; flush hatches are walked on as their own slab and never make you crouch; the stern seat half as deep; F1 shows only a player's settings, the mesh dump and the probe key off. 10 Oct: weathered wood redone from Avery's samples, sun-faded masts on the weathered liveries, the mast grain along the spar; 9 Oct: her flat strip sunk into a bilge, frames and keelson down in it; the pump at the tiller's root with a short drop to the keelson; masts, spars and bowsprit in honey elm with smooth dark collars; a whole bay open at each cleat with the stanchions at its edges; scuppers cut through the lining too; no painted floor - a plank sole only where you walk on her bottom, bare hull and frames under the platforms; bins boarded only below walkway height, legs above; frames end against a keelson sitting on the keel; platforms reworked - Raised Aft-Cabin Deck with and without the plank walkway, Fully Raised Deck; one-piece spruce masts with their dark bands, spars too, on every livery but Default; scuppers cut through her bulwark with the Topgallant Rail; tight cleat openings; greyer weathered liveries; the two weathered liveries appended; ribs rebuilt as continuous frames read by rays, under the deck beams; keelson ends at the forefoot and heel; the stern rail corners closed, scuppers every 2 m, openings round the cleats, the hammocks lifted clear; the pump by the tiller with its pipe down to her bottom and forward along the keelson).");
            }
            catch (Exception ex) { Logger.LogError("Gallus hold fix: " + ex.Message); }
        }

        private void Update()
        {
            try
            {
                // Polled every frame; an unset key (KeyCode.None) never fires.
                if (_probeKey.Value.MainKey != KeyCode.None && _probeKey.Value.IsDown()) Probe();
            }
            catch (Exception ex) { Logger.LogWarning("Gallus probe: " + ex.Message); }
        }

        // The textures folder beside the plugin, or the plugin folder itself when the
        // textures were unpacked straight into it.
        private static string TexFolder()
        {
            // Needs Instance to be set. Any IO error falls back to the GallusTextures path.
            string dir = System.IO.Path.GetDirectoryName(Instance.Info.Location);
            string tex = System.IO.Path.Combine(dir, "GallusTextures");
            try
            {
                if (!System.IO.Directory.Exists(tex) && System.IO.File.Exists(System.IO.Path.Combine(dir, "gallus_lining.png"))) return dir;
            }
            catch (Exception) { }
            return tex;
        }

        // F1 shows a player's settings; the rest go under Advanced, and the plugin's own
        // bookkeeping is hidden.
        private void TidyConfig()
        {
            // Settings are matched by key alone, whatever their section.
            HashSet<string> shown = new HashSet<string> { "Enlarge the Gallus", "Deck sheen", "Inside sheen", "Waterline height", "Crouch to go below on the Gallus", "Standing height on the Gallus (m)", "Crouched height on the Gallus (m)", "Crouch eye height on the Gallus", "Chart desk height (m)", "Flush teak hatches", "Stone ballast", "Stone ballast rows each side", "Hammock lift (m)", "Hammock stretch", "Bilge pump size", "Bilge pump position along (m)", "Bilge pump position across (m)", "Bowsprit net reach (m)", "Anchor rope length (m)", "No rain splashes in the hold", "Ship name", "Name font", "Name colour", "Name in bold", "Name letter height" };
            HashSet<string> hidden = new HashSet<string> { "Config version", "Chart desk position", "Dash shelf position" };
            int nShown = 0, nAdvanced = 0, nHidden = 0;
            try
            {
                // Tags has no public setter, so its auto-property backing field is written through
                // reflection.
                FieldInfo tags = typeof(ConfigDescription).GetField("<Tags>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (tags == null)
                {
                    Logger.LogInfo("Gallus Hold Fix: this BepInEx keeps its setting tags elsewhere - F1 shows every setting.");
                    return;
                }
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in Config)
                {
                    ConfigEntryBase setting = entry.Value;
                    if (setting == null || setting.Description == null) continue;
                    // Entries that stay shown keep their tags untouched.
                    if (shown.Contains(entry.Key.Key)) { nShown++; continue; }
                    ConfigurationManagerAttributes attrs = new ConfigurationManagerAttributes();
                    if (hidden.Contains(entry.Key.Key)) { attrs.Browsable = false; nHidden++; }
                    else { attrs.IsAdvanced = true; nAdvanced++; }
                    // Replaces any tags the entry had with one ConfigurationManagerAttributes,
                    // which the configuration manager reads to hide an entry or file it under
                    // Advanced.
                    tags.SetValue(setting.Description, new object[] { attrs });
                }
                Logger.LogInfo("Gallus Hold Fix: F1 shows " + nShown + " setting(s); " + nAdvanced + " more under its Advanced settings; " + nHidden + " kept by the plugin for itself.");
            }
            catch (Exception ex) { Logger.LogWarning("Gallus Hold Fix: tidying the settings list - " + ex.Message); }
        }

        // The probe key: arms the hit recorder and writes what is round the body to the log.
        private void Probe()
        {
            CharacterController cc = Refs.charController;
            if (cc == null)
            {
                Logger.LogWarning("Gallus probe: no player capsule.");
                return;
            }
            // One recorder per capsule, re-armed on each press.
            HitRecorder rec = cc.gameObject.GetComponent<HitRecorder>();
            if (rec == null) rec = cc.gameObject.AddComponent<HitRecorder>();
            rec.Arm(Logger, FindWalkOf(GameState.currentBoat), 20f);
            Logger.LogInfo("Gallus probe: hit recorder ARMED for 20 s - walk into the block now.");

            Transform body = cc.transform;
            Vector3 up = body.up;
            // The facing starts from the body's forward, laid flat on its up plane.
            Vector3 fwd = Vector3.ProjectOnPlane(body.forward, up).normalized;
            Camera cam = Camera.main;
            if (cam != null)
            {
                // Face where the camera looks, in walk space when the body is not aboard her.
                Vector3 look = cam.transform.forward;
                Transform walkSpace = FindWalkOf(GameState.currentBoat);
                Transform boatRoot = GameState.currentBoat != null ? RootOf(GameState.currentBoat) : null;
                // The direction is carried from the boat's frame into the walk copy's frame only
                // when the body is not under the boat root. A look straight up or down keeps the
                // body's facing.
                if (walkSpace != null && boatRoot != null && !IsUnder(body, boatRoot))
                    look = walkSpace.TransformDirection(boatRoot.InverseTransformDirection(look));
                Vector3 flat = Vector3.ProjectOnPlane(look, up);
                if (flat.sqrMagnitude > 0.0001f) fwd = flat.normalized;
            }
            float r = cc.radius;
            // At least 2r, so the feet lie at least a radius below the centre.
            float h = Mathf.Max(cc.height, 2f * r);
            Vector3 centre = body.TransformPoint(cc.center);
            Transform walk = FindWalkOf(GameState.currentBoat);
            Logger.LogInfo("=== GALLUS PROBE === body " + Path(body) + "  height " + h.ToString("F2") + " radius " + r.ToString("F2") + " skin " + cc.skinWidth.ToString("F3") + " slope " + cc.slopeLimit.ToString("F0") + " step " + cc.stepOffset.ToString("F2"));
            try
            {
                PlayerClimb climb = UnityEngine.Object.FindObjectOfType<PlayerClimb>();
                // Reads a PlayerClimb field, static or on the found instance, as text; "?" when
                // the field or its value is missing.
                Func<string, string> read = n =>
                {
                    FieldInfo f = climb != null ? AccessTools.Field(typeof(PlayerClimb), n) : null;
                    object v = f != null ? f.GetValue(f.IsStatic ? null : climb) : null;
                    if (v == null) return "?";
                    return v is float ? ((float)v).ToString("F2") : v.ToString();
                };
                FieldInfo debugMode = AccessTools.Field(AccessTools.TypeByName("Debugger"), "buildDebugModeOn");
                object dm = debugMode != null ? debugMode.GetValue(null) : "?";
                Logger.LogInfo("  fall state: grounded " + cc.isGrounded + "  jumping " + read("jumping") + "  fallMomentum " + read("fallMomentum") + "  jumpDuration " + read("jumpDuration") + " (min " + read("minJumpDuration") + ", max " + read("maxJumpDuration") + ")  swimming " + PlayerSwimming.swimming + "  onRatlines " + GameState.onRatlines + "  debug mode " + dm?.ToString() + "  jump key held " + Input.GetKey(KeyCode.Space));
            }
            catch (Exception ex) { Logger.LogInfo("  fall state: unreadable - " + ex.Message); }
            Logger.LogInfo("  controls: " + ControlState(cc));
            Logger.LogInfo("  pinned by: " + PinnedBy(cc));
            Logger.LogInfo("  movement settings: " + MoveSettings(cc));
            // Unity runs a coroutine up to its first yield inside StartCoroutine, so the
            // self-test's first line is logged here, before the bearing reports.
            StartCoroutine(MoveSelfTest(cc, fwd));
            if (walk != null)
                Logger.LogInfo("  feet in walk space (local to '" + walk.name + "'): " + walk.InverseTransformPoint(centre - up * (h * 0.5f)).ToString("F2") + "   heading " + walk.InverseTransformDirection(fwd).ToString("F2"));

            Vector3 feet = centre - up * (h * 0.5f);
            float step = cc.stepOffset;
            float slope = cc.slopeLimit;
            string[] bearings = { "BOW", "bow-port", "PORT", "stern-port", "STERN", "stern-stbd", "STBD", "bow-stbd" };
            for (int b = 0; b < 8; b++)
            {
                if (walk == null) break;
                float deg = b * 45f;
                // Bearings step 45° from the walk frame's +x within its x–z plane, then are
                // flattened onto the body's up plane.
                Vector3 local = new Vector3(Mathf.Cos(deg * Mathf.Deg2Rad), 0f, Mathf.Sin(deg * Mathf.Deg2Rad));
                Vector3 dir = Vector3.ProjectOnPlane(walk.TransformDirection(local), up).normalized;
                string label = bearings[b] + " (walk-local " + local.ToString("F1") + ")";
                // The capsule cast starts above step height, so a floor the body would climb is
                // not taken for a wall. clear becomes null only when a wall is hit, and only then
                // is wall read.
                Vector3 low = feet + up * Mathf.Min(step + r + 0.02f, h - r);
                Vector3 high = feet + up * (h - r);
                RaycastHit wall;
                string clear = "no wall within 1.2 m";
                if (Physics.CapsuleCast(high, low, r * 0.98f, dir, out wall, 1.2f, ~0, QueryTriggerInteraction.Ignore) && !IsUnder(wall.collider.transform, body))
                    clear = null;
                StringBuilder floor = new StringBuilder();
                float last = 0f;
                string trouble = "";
                // Twelve rays, 10 cm apart ahead, each from near head height down h + 0.6, record
                // the floor's height over the feet and its tilt. The first rise over the step from
                // the previous sample is the trouble: +0.02 then +0.48 with a 0.40 step gives STEP
                // of 0.46. last starts at 0, the feet.
                for (int i = 1; i <= 12; i++)
                {
                    float dist = i * 0.1f;
                    RaycastHit hit;
                    if (Physics.Raycast(feet + dir * dist + up * (h - 0.05f), -up, out hit, h + 0.6f, ~0, QueryTriggerInteraction.Ignore) && !IsUnder(hit.collider.transform, body))
                    {
                        float rise = Vector3.Dot(hit.point - feet, up);
                        float tilt = Vector3.Angle(hit.normal, up);
                        floor.Append(dist.ToString("F1")).Append(":").Append(rise >= 0f ? "+" : "").Append(rise.ToString("F2")).Append("/").Append(tilt.ToString("F0")).Append("d ");
                        if (trouble == "" && rise - last > step + 0.01f)
                            trouble = "STEP of " + (rise - last).ToString("F2") + " m at " + dist.ToString("F1") + " m (he climbs " + step.ToString("F2") + ") on '" + hit.collider.name + "'";
                        // A steep face counts only when it also rises over 2 cm past the previous
                        // sample.
                        if (trouble == "" && tilt > slope + 1f && rise > last + 0.02f)
                            trouble = "SLOPE of " + tilt.ToString("F0") + " deg at " + dist.ToString("F1") + " m (he walks " + slope.ToString("F0") + ") on '" + hit.collider.name + "'";
                        last = rise;
                    }
                    else floor.Append(dist.ToString("F1")).Append(":none ");
                }
                Logger.LogInfo("--- " + label + ": " + (clear ?? "WALL") + (trouble != "" ? "   FLOOR: " + trouble : "   floor: walkable"));
                if (clear == null) Report("    wall", wall, walk, centre, up);
                Logger.LogInfo("    floor ahead (metres:height above feet/slope): " + floor.ToString());
            }

            Transform root = GameState.currentBoat != null ? RootOf(GameState.currentBoat) : null;
            if (root != null)
            {
                // Each hatch's walkCol, read by reflection, holds the box it uses in walk space.
                FieldInfo walkColField = AccessTools.Field(typeof(GPButtonTrapdoor), "walkCol");
                foreach (GPButtonTrapdoor hatch in root.GetComponentsInChildren<GPButtonTrapdoor>(true))
                {
                    Transform wc = walkColField != null ? walkColField.GetValue(hatch) as Transform : null;
                    BoxCollider box = wc != null ? wc.GetComponent<BoxCollider>() : null;
                    if (box == null)
                    {
                        Logger.LogInfo("  hatch '" + hatch.name + "': no walk box");
                        continue;
                    }
                    string where = walk != null ? "  walk-space centre " + walk.InverseTransformPoint(box.bounds.center).ToString("F2") + " extent " + box.bounds.size.ToString("F2") : "";
                    Logger.LogInfo("  hatch '" + hatch.name + "' open=" + hatch.IsOpen() + "  box " + box.size.ToString("F3") + " enabled=" + box.enabled + " layer " + wc.gameObject.layer + where);
                }
            }
            Logger.LogInfo("=== END GALLUS PROBE ===");
        }

        // One line for a surface the probe met: where it is and, for a readable mesh, its face.
        private void Report(string tag, RaycastHit hit, Transform walk, Vector3 centre, Vector3 up)
        {
            Collider col = hit.collider;
            string face = "";
            MeshCollider mc = col as MeshCollider;
            // The face is read back only from a readable MeshCollider with a triangle index. The
            // normal comes from the triangle's winding in mesh coordinates.
            if (mc != null && mc.sharedMesh != null && hit.triangleIndex >= 0 && mc.sharedMesh.isReadable)
            {
                try
                {
                    int[] tri = mc.sharedMesh.triangles;
                    Vector3[] v = mc.sharedMesh.vertices;
                    int i = hit.triangleIndex * 3;
                    if (i + 2 < tri.Length)
                    {
                        Vector3 p0 = v[tri[i]], p1 = v[tri[i + 1]], p2 = v[tri[i + 2]];
                        face = "  triangle " + hit.triangleIndex + " mesh-coords " + p0.ToString("F2") + " " + p1.ToString("F2") + " " + p2.ToString("F2") + " normal " + Vector3.Cross(p1 - p0, p2 - p0).normalized.ToString("F2");
                    }
                }
                catch { }
            }
            string local = col.transform.InverseTransformPoint(hit.point).ToString("F2");
            string inWalk = walk != null ? " walk-local " + walk.InverseTransformPoint(hit.point).ToString("F2") : "";
            // The hit's height over (+) or under the body centre, along up.
            float rise = Vector3.Dot(hit.point - centre, up);
            Logger.LogInfo(tag + ": " + hit.distance.ToString("F2") + " m  " + col.GetType().Name + " '" + Path(col.transform) + "' layer " + col.gameObject.layer + "  at collider-local " + local + inWalk + "  (" + (rise >= 0f ? "+" : "") + rise.ToString("F2") + " m from body centre)  face normal (collider-local) " + col.transform.InverseTransformDirection(hit.normal).ToString("F2") + face);
        }

        /// <summary>
        /// Counts t itself as under root.
        /// </summary>
        private static bool IsUnder(Transform t, Transform root)
        {
            for (Transform p = t; p != null; p = p.parent)
                if (p == root) return true;
            return false;
        }

        // The boat's root: the transform just under "_shifting world" (at most 16 up).
        private static Transform RootOf(Transform t)
        {
            // Stops after 16 steps, or at the top of the hierarchy when no "_shifting world" is
            // met.
            int n = 0;
            while (t != null && t.parent != null && t.parent.name != "_shifting world" && n++ < 16) t = t.parent;
            return t;
        }

        private static Transform FindWalkOf(Transform boat)
        {
            Transform root = boat != null ? RootOf(boat) : null;
            if (root == null) return null;
            // The first embark collider with a walk collider gives the walk space.
            foreach (BoatEmbarkCollider ec in root.GetComponentsInChildren<BoatEmbarkCollider>(true))
                if (ec != null && ec.walkCollider != null) return ec.walkCollider;
            return null;
        }

        private static string Path(Transform t)
        {
            string s = t.name;
            int n = 0;
            // At most 8 ancestors are named.
            for (Transform p = t.parent; p != null && n++ < 8; p = p.parent) s = p.name + "/" + s;
            return s;
        }

        // BoatEmbarkCollider.Awake (postfix, priority 200): fits out each Gallus as she loads.
        public static void EmbarkAwakePostfix(BoatEmbarkCollider __instance)
        {
            try
            {
                // Turned off, Enabled stops every part of the fit-out, not only the trim.
                if (Instance == null || !Instance._enabled.Value || __instance == null) return;
                // Uses transform.root here rather than RootOf.
                Transform root = __instance.transform.root;
                if (root == null || !root.name.StartsWith("BOAT GALLUS")) return;
                Transform walk = __instance.walkCollider;
                // The interior box and the rain guard are done before the walk check, so a ship
                // without walk space still gets them.
                if (Instance._interiorPass.Value) Instance.InteriorPassThrough(root);
                try
                {
                    if (Instance._rainGuard.Value) GallusRainGuard.Fit(root, Instance.Logger);
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus rain: " + ex.Message); }
                if (walk == null)
                {
                    Instance.Logger.LogWarning("Gallus hold fix: '" + root.name + "' has no walk space - nothing done.");
                    return;
                }
                // Trim always runs here; Ramp and the ladder check their own settings.
                Instance.Trim(root, walk);
                Instance.Ramp(root, walk);
                if (Instance._bowLadder.Value) GallusBowLadder.Apply(root, walk, Instance.Logger);

                try
                {
                    MeshFilter hull = GallusMesh.HullFilter(root);
                    // The dump runs before the bilge is sunk, so the files hold her hull as
                    // loaded, in the hull's frame.
                    if (Instance._hullDump.Value && hull != null && hull.sharedMesh != null && hull.sharedMesh.isReadable)
                    {
                        try
                        {
                            string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Instance.Info.Location), "GallusDump");
                            System.IO.Directory.CreateDirectory(dir);
                            int written = 0;
                            GallusMesh.DumpObj(System.IO.Path.Combine(dir, "hull_seen.obj"), hull.sharedMesh, hull.transform, hull.transform);
                            written++;
                            MeshFilter walkHull = GallusMesh.WalkHullFilter(walk);
                            if (walkHull != null && walkHull.sharedMesh != null && walkHull.sharedMesh.isReadable)
                            {
                                GallusMesh.DumpObj(System.IO.Path.Combine(dir, "hull_walk.obj"), walkHull.sharedMesh, walkHull.transform, hull.transform);
                                written++;
                            }
                            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
                            {
                                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable || GallusMesh.UnderWalk(mf.transform)) continue;
                                string mesh = mf.sharedMesh.name;
                                if (mf.gameObject.name == "GAL_trim" || mesh.StartsWith("GAL_deck") || mesh.StartsWith("GAL_floors") || mesh.StartsWith("GAL_rudder") || mesh.StartsWith("GAL_mast") || mesh.StartsWith("GAL_bowsprit"))
                                {
                                    GallusMesh.DumpObj(System.IO.Path.Combine(dir, mf.gameObject.name.Replace(' ', '_') + ".obj"), mf.sharedMesh, mf.transform, hull.transform);
                                    written++;
                                }
                            }
                            Instance.Logger.LogInfo("Gallus dump: " + written + " mesh(es) written as .obj to " + dir + " (her original size, hull frame).");
                        }
                        catch (Exception ex) { Instance.Logger.LogWarning("Gallus dump: " + ex.Message); }
                    }

                    GallusMesh.BilgeMaxDepth = Instance._bilgeDepth.Value;
                    // The flat is sunk only with ribs on, a non-zero depth and a readable hull; a
                    // mesh already named ..._bilge is not deepened again. In any other case the
                    // depth is set to 0 for the builders that follow.
                    if (Instance._ribs.Value && GallusMesh.BilgeMaxDepth != 0f && hull != null && hull.sharedMesh != null && hull.sharedMesh.isReadable && !hull.sharedMesh.name.EndsWith("_bilge"))
                    {
                        GallusMesh.Hull shape = new GallusMesh.Hull(hull.sharedMesh);
                        // The flat's half-width is measured on the hull before it is deepened and
                        // clamped to 0.2–0.9 m. The depths amidships and 2 m each way are also
                        // taken before the swap, for the log.
                        GallusMesh.BilgeHalf = Mathf.Clamp(GallusMesh.MeasureFlat(shape), 0.2f, 0.9f);
                        GallusMesh.OriginalHull = hull.sharedMesh;
                        float mid = GallusMesh.BilgeDip(shape, 0f, 0f);
                        float aft = GallusMesh.BilgeDip(shape, -2f, 0f);
                        float fore = GallusMesh.BilgeDip(shape, 2f, 0f);
                        int seenFaces;
                        Mesh deepened = GallusMesh.DeepenFlat(hull.sharedMesh, GallusMesh.BilgeHalf, out seenFaces);
                        hull.sharedMesh = deepened;
                        MeshFilter walkHull = GallusMesh.WalkHullFilter(walk);
                        int walkFaces = 0;
                        if (walkHull != null && walkHull.sharedMesh != null && walkHull.sharedMesh.isReadable)
                        {
                            Mesh walkDeep = GallusMesh.DeepenFlat(walkHull.sharedMesh, GallusMesh.BilgeHalf, out walkFaces);
                            walkHull.sharedMesh = walkDeep;
                            // The walk copy's collider gets the same deepened mesh, so the walk
                            // floor follows the seen hull.
                            MeshCollider walkCol = walkHull.GetComponent<MeshCollider>();
                            if (walkCol != null) walkCol.sharedMesh = walkDeep;
                        }
                        Instance.Logger.LogInfo("Gallus bilge: her flat (" + (GallusMesh.BilgeHalf * 2f).ToString("F2") + " m wide) sunk down to 3 cm inside her outer skin - " + mid.ToString("F2") + " m deep at the centreline amidships (" + aft.ToString("F2") + " m 2 m aft, " + fore.ToString("F2") + " m 2 m forward)" + (GallusMesh.BilgeMaxDepth > 0f ? ", capped at " + GallusMesh.BilgeMaxDepth.ToString("F2") + " m by F1" : "") + " (" + seenFaces + " flat faces in her seen hull, " + walkFaces + " in her walk copy) - frames and keelson follow it.");
                    }
                    else GallusMesh.BilgeMaxDepth = 0f;
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus bilge: " + ex.Message); }

                // Set once for the session, on the first Gallus.
                if (string.IsNullOrEmpty(GallusDress.TexDir)) GallusDress.TexDir = TexFolder();
                try
                {
                    // Each builder has its own try, so one failing does not stop the rest. Ballast
                    // is built only with ribs on, and ribs are built first.
                    if (Instance._ribs.Value) GallusFittings.BuildRibs(root, walk, Instance._ribSpacing.Value, Instance._ribsPerBay.Value, Instance.Logger);
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus ribs: " + ex.Message + "\n" + ex.StackTrace); }
                try
                {
                    GallusPlatforms.CutoutSteps = Instance._cutoutSteps.Value;
                    GallusPlatforms.StorageLadder = Instance._storeLadder.Value;
                    if (Instance._platforms.Value) GallusPlatforms.Build(root, walk, Instance.Logger);
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus platforms: " + ex.Message + "\n" + ex.StackTrace); }
                try
                {
                    if (Instance._ribs.Value && Instance._ballast.Value) GallusFittings.BuildBallast(root, Instance.Logger, Instance._ballastRows.Value);
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus ballast: " + ex.Message); }
                try
                {
                    if (Instance._cargoHatch.Value) GallusCargoHatch.Build(root, walk, GallusDress.TexDir, Instance.Logger);
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus cargo hatch: " + ex.Message + "\n" + ex.StackTrace); }
                try
                {
                    if (Instance._rail.Value) GallusFittings.BuildRail(root, walk, Instance.Logger);
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus rail: " + ex.Message + "\n" + ex.StackTrace); }
                try
                {
                    if (Instance._netting.Value) GallusFittings.BuildNetting(root, walk, Instance._netReach.Value, Instance.Logger);
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus netting: " + ex.Message + "\n" + ex.StackTrace); }
                try
                {
                    if (Instance._ratlines.Value) GallusFittings.BuildRatlines(root, walk, Instance.Logger);
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus ratlines: " + ex.Message + "\n" + ex.StackTrace); }
                // Resize runs after the fittings are built. When off, the height factor goes to 1,
                // so the crouch body uses its settings unscaled.
                if (Instance._resize.Value)
                    GallusResize.Apply(root, walk, Instance.Logger, Instance._kL.Value, Instance._kW.Value, Instance._kH.Value, Instance._weight.Value);
                else GallusResize.AppliedHeightFactor = 1f;
                try
                {
                    if (Instance._anchorRope.Value > 0f)
                    {
                        // maxLength is read and written by reflection; a setting of 0 leaves the
                        // game's value.
                        FieldInfo maxLength = AccessTools.Field(typeof(RopeControllerAnchor), "maxLength");
                        foreach (RopeControllerAnchor anchor in root.GetComponentsInChildren<RopeControllerAnchor>(true))
                        {
                            if (anchor == null || maxLength == null) continue;
                            float was = (float)maxLength.GetValue(anchor);
                            maxLength.SetValue(anchor, Instance._anchorRope.Value);
                            Instance.Logger.LogInfo("Gallus anchor: rope " + was.ToString("F0") + " -> " + Instance._anchorRope.Value.ToString("F0") + " m on '" + anchor.name + "'.");
                        }
                    }
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus anchor rope: " + ex.Message); }
                // One calm component per root, and only when she has a Rigidbody.
                if (Instance._calm.Value && root.GetComponent<GallusCalm>() == null && root.GetComponent<Rigidbody>() != null)
                {
                    GallusCalm.Log = Instance.Logger;
                    root.gameObject.AddComponent<GallusCalm>();
                }
                if (Instance._ash.Value || Instance._cedar.Value)
                    GallusDress.Apply(root, Instance.Logger, TexFolder(), Instance._ash.Value, Instance._cedar.Value, Instance._ashGloss.Value, Instance._cedarGloss.Value);
                // Livery, platforms and fittings are registered against the embark collider's
                // parent.
                if (Instance._livery.Value)
                    GallusLivery.Register(root, __instance.transform.parent, Instance.Logger, Instance._ashGloss.Value, Instance._cedarGloss.Value);
                if (Instance._platforms.Value)
                    GallusPlatforms.Register(root, __instance.transform.parent, Instance.Logger);
                try
                {
                    GallusFittings.Register(root, __instance.transform.parent, walk, Instance.Logger, System.IO.Path.GetDirectoryName(Instance.Info.Location), Instance._rail.Value, Instance._ratlines.Value, Instance._netting.Value, Instance._plaque.Value, Instance._pump.Value, Instance._pumpScale.Value, Instance._pumpX.Value, Instance._pumpZ.Value, Instance._hammockLift.Value, Instance._pipeRun.Value, Instance._hammockStretch.Value);
                }
                catch (Exception ex) { Instance.Logger.LogWarning("Gallus fittings: " + ex.Message + "\n" + ex.StackTrace); }
            }
            catch (Exception ex)
            {
                if (Instance != null) Instance.Logger.LogWarning("Gallus hold fix: " + ex.Message);
            }
        }

        // An invisible plank in walk space from the aft ladder's bottom tread down to the
        // hold floor.
        private void Ramp(Transform root, Transform walk)
        {
            if (!_ramp.Value) return;
            Transform setup = walk.Find("SETUP pleasure");
            if (setup == null)
            {
                Logger.LogWarning("Gallus hold fix: no 'SETUP pleasure' in walk space on '" + root.name + "' - no ramp.");
                return;
            }
            // Found by name, so a second call on the same ship lays nothing.
            if (setup.Find("GALLUS_HOLDFIX_RAMP") != null) return;
            // The two ends, in the frame of SETUP pleasure, differ only in x and z: 0.82 m along x
            // and 0.33 m down z. The plank is therefore sqrt(0.82² + 0.33²) ≈ 0.88 m long, at
            // atan2(0.33, 0.82) ≈ 21.9°.
            Vector3 from = new Vector3(-2.8f, 0f, -0.885f);
            Vector3 to = new Vector3(-1.98f, 0f, -1.215f);
            Vector3 run = to - from;
            float length = run.magnitude;
            // Unity's Euler rotation about y turns local x into (cos a, 0, −sin a), which with
            // this angle runs the box's x from one end to the other.
            float angle = Mathf.Atan2(-run.z, run.x) * Mathf.Rad2Deg;
            Quaternion rot = Quaternion.Euler(0f, angle, 0f);
            float width = 0.6f;
            GameObject ramp = new GameObject("GALLUS_HOLDFIX_RAMP") { layer = setup.gameObject.layer };
            ramp.transform.SetParent(setup, false);
            ramp.transform.localRotation = rot;
            // Moved half its 6 cm thickness back along its own z, so one face lies on the line
            // between the ends.
            ramp.transform.localPosition = (from + to) * 0.5f + rot * new Vector3(0f, 0f, -0.03f);
            ramp.transform.localScale = Vector3.one;
            // Length along x, 0.6 m wide in y and 6 cm thick in z. No renderer is added, so the
            // plank is invisible.
            ramp.AddComponent<BoxCollider>().size = new Vector3(length, width, 0.06f);
            Logger.LogInfo("Gallus hold fix: '" + root.name + "' ladder-foot ramp laid in walk space - " + length.ToString("F2") + " m at " + angle.ToString("F1") + " deg, " + width.ToString("F2") + " m wide, from the bottom tread to the hold floor.");
        }

        // Her solid interior box is made a trigger, as on the other Old Chronian ships.
        private void InteriorPassThrough(Transform root)
        {
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
            {
                // Colliders are picked by the name prefix "interior_trigger"; ones that are
                // already triggers are skipped.
                if (col == null || col.isTrigger || !col.name.StartsWith("interior_trigger")) continue;
                MeshCollider mc = col as MeshCollider;
                // Unity lets a MeshCollider be a trigger only when it is convex, so that is set
                // first.
                if (mc != null && !mc.convex) mc.convex = true;
                col.isTrigger = true;
                Logger.LogInfo("Gallus hold fix: '" + root.name + "' interior box '" + Path(col.transform) + "' now passes through (it was solid; the other Old Chronian ships have theirs pass through).");
            }
        }

        // What holds the body: the driver's flags, clicked buttons and the game's states.
        private static string ControlState(CharacterController cc)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // Each driver field is tried by name and left out when the driver lacks it. Any
                // exception ends the line with its message.
                sb.Append("body on ").Append(cc != null && cc.enabled);
                FieldInfo drvField = AccessTools.Field(typeof(Refs), "ovrController");
                Behaviour drv = drvField != null ? drvField.GetValue(null) as Behaviour : null;
                if (drv != null)
                {
                    sb.Append("  driver on ").Append(drv.enabled && drv.gameObject.activeInHierarchy);
                    foreach (string name in new[] { "HaltUpdateMovement", "haltUpdateMovement", "SkipMouseRotation" })
                    {
                        FieldInfo f = AccessTools.Field(drv.GetType(), name);
                        if (f != null) sb.Append("  ").Append(name).Append(" ").Append(f.GetValue(drv));
                    }
                }
                else sb.Append("  driver ?");
                List<string> held = new List<string>();
                FieldInfo stickyField = AccessTools.Field(typeof(GoPointer), "stickyClickedButton");
                FieldInfo clickedField = AccessTools.Field(typeof(GoPointer), "clickedButton");
                // Every GoPointer's sticky and clicked buttons are listed, by object name.
                foreach (GoPointer pointer in UnityEngine.Object.FindObjectsOfType<GoPointer>())
                {
                    Component sticky = stickyField != null ? stickyField.GetValue(pointer) as Component : null;
                    Component clicked = clickedField != null ? clickedField.GetValue(pointer) as Component : null;
                    if (sticky != null) held.Add("sticky '" + sticky.name + "'");
                    if (clicked != null) held.Add("clicked '" + clicked.name + "'");
                }
                sb.Append("  holding ").Append(held.Count > 0 ? string.Join(", ", held.ToArray()) : "nothing");
                sb.Append("  boat ").Append(GameState.currentBoat != null ? GameState.currentBoat.name : "none");
                sb.Append("  loading ").Append(GameState.currentlyLoading).Append("  recovering ").Append(GameState.recovering).Append("  sleeping ").Append(GameState.sleeping).Append("  inBed ").Append(GameState.inBed != null).Append("  menu ").Append(GameState.inCursorMenu).Append("  waitingForShift ").Append(GameState.waitingForShift);
            }
            catch (Exception ex) { sb.Append("  (unreadable: ").Append(ex.Message).Append(")"); }
            return sb.ToString();
        }

        // The numbers that move the body: timing, the capsule and the driver's settings.
        private static string MoveSettings(CharacterController cc)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append("deltaTime ").Append(Time.deltaTime.ToString("F4")).Append("  timeScale ").Append(Time.timeScale.ToString("F2"));
                if (cc != null)
                    sb.Append("  minMoveDistance ").Append(cc.minMoveDistance.ToString("F4")).Append("  detectCollisions ").Append(cc.detectCollisions).Append("  overlapRecovery ").Append(cc.enableOverlapRecovery).Append("  scale ").Append(cc.transform.lossyScale.ToString("F3")).Append("  velocity ").Append(cc.velocity.ToString("F2")).Append("  flags ").Append(cc.collisionFlags);
                FieldInfo drvField = AccessTools.Field(typeof(Refs), "ovrController");
                object drv = drvField != null ? drvField.GetValue(null) : null;
                if (drv != null)
                {
                    foreach (string name in new[] { "playerControllerEnabled", "EnableLinearMovement", "SimulationRate", "Acceleration", "Damping", "MoveScaleMultiplier", "swimSpeedMult", "ratlinesSpeedMult", "ratlinesClickedSpeedMult", "MoveThrottle", "FallSpeed", "GravityModifier", "jumping", "walking", "running" })
                    {
                        FieldInfo f = AccessTools.Field(drv.GetType(), name);
                        if (f == null) continue;
                        object v = f.GetValue(drv);
                        // Floats and vectors are shown to three places; other values as they
                        // print.
                        object shown = v is float ? ((float)v).ToString("F3") : v is Vector3 ? ((Vector3)v).ToString("F3") : v;
                        sb.Append("  ").Append(name).Append(" ").Append(shown);
                    }
                }
                PlayerClimb climb = UnityEngine.Object.FindObjectOfType<PlayerClimb>();
                // Each name is looked for on PlayerClimb, then on GameState, and the first type
                // that has it is reported. Instance fields are read only when a PlayerClimb
                // exists.
                foreach (string name in new[] { "JumpEnabled", "clickedRatlinesTimer" })
                {
                    foreach (Type type in new[] { typeof(PlayerClimb), typeof(GameState) })
                    {
                        FieldInfo f = AccessTools.Field(type, name);
                        if (f == null) continue;
                        if (!f.IsStatic && climb == null) continue;
                        object v = f.GetValue(f.IsStatic ? null : climb);
                        object shown = v is float ? ((float)v).ToString("F3") : v;
                        sb.Append("  ").Append(type.Name).Append(".").Append(name).Append(" ").Append(shown);
                        break;
                    }
                }
            }
            catch (Exception ex) { sb.Append("  (unreadable: ").Append(ex.Message).Append(")"); }
            return sb.ToString();
        }

        // Moves the body 5 cm ahead and 2 cm down and watches whether it stays there.
        private IEnumerator MoveSelfTest(CharacterController cc, Vector3 fwd)
        {
            if (cc == null) yield break;
            Transform t = cc.transform;
            Vector3 p0 = t.position;
            CollisionFlags flags = CollisionFlags.None;
            string error = null;
            try
            {
                // Move is called directly, outside the driver; an exception is kept for the log.
                flags = cc.Move(fwd * 0.05f - t.up * 0.02f);
            }
            catch (Exception ex) { error = ex.Message; }
            Vector3 p1 = t.position;
            Logger.LogInfo("  self-test: asked the body to move 5 cm ahead and 2 cm down - it moved " + (p1 - p0).magnitude.ToString("F3") + " m, flags " + flags + ", grounded " + cc.isGrounded + (error != null ? ", error " + error : ""));
            yield return null;
            Vector3 next = t.position;
            // Put back means the body moved over 1 mm and is again within 1 mm of where it began
            // one frame on.
            bool putBack = (p1 - p0).sqrMagnitude > 1e-6f && (next - p0).sqrMagnitude < 1e-6f;
            Logger.LogInfo("  self-test, next frame: " + (next - p0).magnitude.ToString("F3") + " m from the start, " + (next - p1).magnitude.ToString("F3") + " m from where the test put it" + (putBack ? " - PUT BACK by something" : ""));
            yield return new WaitForSeconds(0.5f);
            Vector3 later = t.position;
            Logger.LogInfo("  self-test, half a second on: " + (later - p0).magnitude.ToString("F3") + " m from the start. " + MoveSettings(cc));
        }

        // Up to 10 colliders the body's capsule (3 cm larger) overlaps.
        private static string PinnedBy(CharacterController cc)
        {
            if (cc == null) return "?";
            Transform t = cc.transform;
            // A radius 3 cm over the body's, with ends from the capsule's own centre, so surfaces
            // that touch show up as well as ones that overlap.
            float r = cc.radius + 0.03f;
            float h = Mathf.Max(cc.height, 2f * cc.radius);
            Vector3 mid = t.TransformPoint(cc.center);
            Vector3 top = mid + t.up * (h * 0.5f - cc.radius);
            Vector3 bottom = mid - t.up * (h * 0.5f - cc.radius);
            List<string> found = new List<string>();
            foreach (Collider col in Physics.OverlapCapsule(top, bottom, r, ~0, QueryTriggerInteraction.Ignore))
            {
                // The player's own colliders and any CharacterController are left out, and the
                // list stops at 10.
                if (col == null || IsUnder(col.transform, t) || col is CharacterController) continue;
                found.Add("'" + col.name + "' (layer " + col.gameObject.layer + ", " + (col.transform.parent != null ? col.transform.parent.name : "-") + ")");
                if (found.Count >= 10) break;
            }
            return found.Count > 0 ? string.Join(", ", found.ToArray()) : "nothing";
        }

        // Removes the faces at the forward edge of the aft hatch opening from the walk meshes.
        private void Trim(Transform root, Transform walk)
        {
            // Faces are tested in the mesh's own frame: x along the ship, z up and y across, as
            // the setting describes.
            float edge = _edgeX.Value;
            foreach (MeshCollider mc in walk.GetComponentsInChildren<MeshCollider>(true))
            {
                if (mc == null || mc.sharedMesh == null) continue;
                Mesh src = mc.sharedMesh;
                // Only the two target meshes, matched by mesh name, and each collider only once.
                if (Array.IndexOf(Targets, src.name) < 0 || Done.Contains(mc.GetInstanceID())) continue;
                Done.Add(mc.GetInstanceID());
                if (!src.isReadable)
                {
                    Logger.LogWarning("Gallus hold fix: walk mesh '" + src.name + "' is not readable - cannot be trimmed. (This plugin swaps a readable Gallus in at start: see the [Readable Gallus] line near the top of the log.)");
                    continue;
                }
                Vector3[] verts = src.vertices;
                int[] tris = src.triangles;
                List<int> keep = new List<int>(tris.Length);
                int removed = 0;
                // Steps one triangle at a time; a trailing partial triple of indices is skipped.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = verts[tris[i]];
                    Vector3 b = verts[tris[i + 1]];
                    Vector3 c = verts[tris[i + 2]];
                    // Example with edge −2.50: a face with corners at x −2.49, −2.52 and −2.51,
                    // whose centre lies 0.45 up and 0.1 across, is removed. Move one corner to
                    // −2.46 and it is kept.
                    bool onEdge = Mathf.Abs(a.x - edge) < 0.035f && Mathf.Abs(b.x - edge) < 0.035f && Mathf.Abs(c.x - edge) < 0.035f;
                    Vector3 mid = (a + b + c) / 3f;
                    bool inBand = mid.z > 0.3f && mid.z < 0.6f && Mathf.Abs(mid.y) < 0.6f;
                    if (onEdge && inBand) removed++;
                    else
                    {
                        keep.Add(tris[i]);
                        keep.Add(tris[i + 1]);
                        keep.Add(tris[i + 2]);
                    }
                }
                // Nothing matched, so the mesh is left as it was, but the collider stays marked as
                // done.
                if (removed == 0)
                {
                    Logger.LogWarning("Gallus hold fix: '" + src.name + "' on '" + root.name + "' - 0 faces found at x=" + edge.ToString("F2") + "; left as it was.");
                    continue;
                }
                // Object.Instantiate makes a new mesh, so the shared asset and any other user of
                // it keep all their faces. Only this collider gets the trimmed mesh, and the
                // visible model is untouched.
                Mesh trimmed = UnityEngine.Object.Instantiate(src);
                trimmed.name = src.name + "_holdfix";
                // The vertices stay as they are; only the index list shrinks.
                trimmed.triangles = keep.ToArray();
                mc.sharedMesh = trimmed;
                if (_verbose.Value)
                    Logger.LogInfo("Gallus hold fix: '" + root.name + "' walk mesh '" + src.name + "' - " + removed + " face(s) removed at the forward edge of the aft hatch opening (" + (tris.Length / 3) + " -> " + (keep.Count / 3) + ").");
            }
        }

        // Logs every surface the body touches while armed, once each, and where the body is
        // every second.
        public class HitRecorder : MonoBehaviour
        {
            private ManualLogSource _log;
            private Transform _walk;
            private float _until;
            private int _floorHits;
            private int _wallHits;
            private Vector3 _lastPos;
            private float _lastPosAt;
            /// <summary>
            /// Keys made of collider ID, triangle and floor or wall that have already been logged.
            /// </summary>
            private readonly HashSet<string> _seen = new HashSet<string>();

            public void Arm(ManualLogSource log, Transform walk, float seconds)
            {
                _log = log;
                _walk = walk;
                _until = Time.time + seconds;
                _seen.Clear();
                _floorHits = 0;
                _wallHits = 0;
                _lastPos = transform.position;
                _lastPosAt = Time.time;
                // Turns the component back on after a finished run, so each press records again.
                enabled = true;
            }

            private void Update()
            {
                if (_log == null) return;
                // When time is up it logs the totals once, drops the log and turns itself off.
                if (Time.time > _until)
                {
                    _log.LogInfo("Gallus hit recorder: done. " + _wallHits + " wall contact(s), " + _floorHits + " floor contact(s), " + _seen.Count + " distinct surface(s).");
                    _log = null;
                    enabled = false;
                    return;
                }
                if (Time.time - _lastPosAt > 1f && _walk != null)
                {
                    Vector3 local = _walk.InverseTransformPoint(transform.position);
                    // Elapsed seconds are counted against 20, the span Probe arms it with.
                    _log.LogInfo("  [t+" + (20f - (_until - Time.time)).ToString("F0") + "s] body at walk-local " + local.ToString("F2") + "  moved " + (transform.position - _lastPos).magnitude.ToString("F2") + " m in the last second");
                    _lastPos = transform.position;
                    _lastPosAt = Time.time;
                }
            }

            private void OnControllerColliderHit(ControllerColliderHit hit)
            {
                // Outside an armed span _log is null, and contacts are ignored.
                if (_log == null || hit.collider == null) return;
                CharacterController cc = hit.controller;
                float slope = Vector3.Angle(hit.normal, transform.up);
                // A floor is a contact no steeper than the controller's slope limit; every other
                // contact is a wall.
                bool floor = cc != null && slope <= cc.slopeLimit;
                if (floor) _floorHits++;
                else _wallHits++;
                string tri = "";
                RaycastHit rh;
                // A short ray back into the surface at the contact recovers the triangle index,
                // which ControllerColliderHit does not give.
                if (hit.collider is MeshCollider && hit.collider.Raycast(new Ray(hit.point + hit.normal * 0.05f, -hit.normal), out rh, 0.2f) && rh.triangleIndex >= 0)
                    tri = " triangle " + rh.triangleIndex;
                string key = hit.collider.GetInstanceID() + tri + (floor ? "F" : "W");
                // The counters above count every contact, but each key is written to the log only
                // once.
                if (!_seen.Add(key)) return;
                string where = _walk != null ? _walk.InverseTransformPoint(hit.point).ToString("F2") : hit.point.ToString("F1");
                // The contact's height over the capsule's bottom, along the body's up.
                float above = cc != null ? Vector3.Dot(hit.point - (transform.TransformPoint(cc.center) - transform.up * cc.height * 0.5f), transform.up) : 0f;
                _log.LogInfo("  " + (floor ? "floor" : "WALL ") + " '" + hit.collider.name + "' (" + hit.collider.GetType().Name + ", layer " + hit.collider.gameObject.layer + ")" + tri + "  at walk-local " + where + "  " + above.ToString("F2") + " m above feet  slope " + slope.ToString("F0") + "  normal (collider-local) " + hit.collider.transform.InverseTransformDirection(hit.normal).ToString("F2") + "  moving " + (_walk != null ? _walk.InverseTransformDirection(hit.moveDirection).ToString("F2") : ""));
            }
        }
    }
}
