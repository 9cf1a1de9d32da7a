/*
 * Harmony postfixes on the item push-out step and the pointer update replace vectors that are not
 * finite, so a held item is not sent to an invalid place. Install looks up the private collider
 * list and both methods by reflection, then patches whichever it finds. AfterDecollision rebuilds
 * the push-out from Unity's ComputePenetration for each listed collider, and Name, Path and What
 * turn a failing collider into one log line. Log output is limited by shared static timestamps and
 * a set of collider IDs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix {
    // PickupableItemCollisionChecker.GetDecollision() returns a vector to move the item by. When that answer is
    // not a number, it is worked out again collider by collider: the collider's answer is kept; where it is not
    // a number the collider is left out like any the item does not overlap, so the item stays in your hand.
    //
    // For a held big item whose pointer place is not a number, the place it was picked up is put back instead.
    internal static class GallusItemGuard {
        /// <summary>
        /// Set by Install; each postfix checks it for null before logging.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Reflected handle on the checker's private collidedCols list. If the lookup gives null,
        /// AfterDecollision sums nothing and returns zero.
        /// </summary>
        private static System.Reflection.FieldInfo _cols;
        /// <summary>
        /// Instance IDs of colliders already named. Together with MaxNamed, each collider is logged
        /// at most once and no more than 24 are named.
        /// </summary>
        private static readonly HashSet<int> _said = new HashSet<int>();
        private const int MaxNamed = 24;
        /// <summary>
        /// Starting at -99 lets the first warning through at once, since Time.time minus -99 is
        /// already past both the 10 and the 5 second gaps.
        /// </summary>
        private static float _lastSaidAt = -99f, _lastPointerSaidAt = -99f;

        /// <summary>
        /// A missing method leaves out only its own patch, and the info line tells which one was
        /// not found. An exception from lookup or patching is logged as a warning instead of being
        /// thrown.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource log) {
            _log = log;
            try {
                _cols = AccessTools.Field(typeof(PickupableItemCollisionChecker), "collidedCols");
                var decollision = AccessTools.Method(typeof(PickupableItemCollisionChecker), "GetDecollision");
                var lateUpdate = AccessTools.Method(typeof(GoPointer), "LateUpdate");
                if (decollision != null) harmony.Patch(decollision, postfix: new HarmonyMethod(typeof(GallusItemGuard), "AfterDecollision"));
                if (lateUpdate != null) harmony.Patch(lateUpdate, postfix: new HarmonyMethod(typeof(GallusItemGuard), "AfterPointer"));
                log.LogInfo("Gallus item guard: " + ((decollision != null && lateUpdate != null)
                    ? "a held barrel or crate can no longer be put nowhere by a bad push-out answer (the game's 'easy cargo placing'); the collider that gives one is named here."
                    : "not fully fitted - GetDecollision " + (decollision != null ? "found" : "NOT found") + ", GoPointer.LateUpdate " + (lateUpdate != null ? "found" : "NOT found") + "."));
            } catch (Exception e) { log.LogWarning("Gallus item guard: " + e.Message); }
        }

        /// <summary>
        /// A vector counts as finite only when all three parts are neither NaN nor an infinity.
        /// </summary>
        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        private static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }

        /// <summary>
        /// A finite answer from the original is left untouched, so the rebuild below happens only
        /// on NaN or infinity.
        /// </summary>
        private static void AfterDecollision(PickupableItemCollisionChecker __instance, ref Vector3 __result) {
            if (Finite(__result)) return;
            var dir = Vector3.zero;
            int bad = 0;
            try {
                var self = __instance.GetComponent<Collider>();
                var t = __instance.transform;
                var cols = _cols != null ? _cols.GetValue(__instance) as List<Collider> : null;
                if (self != null && cols != null) foreach (var c in cols) {
                    if (c == null) continue;
                    Vector3 d; float dist;
                    Physics.ComputePenetration(self, t.position, t.rotation, c, c.transform.position, c.transform.rotation, out d, out dist);
                    // The direction is scaled by depth and 1.8, so d = (0,1,0) with dist 0.1 adds
                    // (0,0.18,0). A NaN in either one makes add non-finite, so it is counted as
                    // bad and kept out of the sum.
                    var add = d * dist * 1.8f;
                    if (Finite(add)) dir += add;
                    else { bad++; Name(c, self, d, dist); }
                }
                // __result gets the sum in the item's local space, while decollisionVector below
                // keeps it in world space.
                var localDir = t.InverseTransformVector(dir);
                // bad == 0 with a non-finite original means no single collider explains it. This
                // warning and the exception warning share _lastSaidAt, so together they log at
                // most once in 10 seconds.
                if (bad == 0 && _log != null && Time.time - _lastSaidAt > 10f) {
                    _lastSaidAt = Time.time;
                    _log.LogWarning("Gallus item guard: the push-out for '" + __instance.name + "' was not a number, yet no single collider gave a bad answer (" + (cols != null ? cols.Count : 0) + " overlapped) - its own place " + t.position.ToString("F2") + ", world scale " + t.lossyScale.ToString("F3") + ", its collider " + What(self) + ". Left where it is held.");
                }
                // If the sum itself overflowed, each value falls back to zero, and the item stays
                // where it is.
                __result = Finite(localDir) ? localDir : Vector3.zero;
                __instance.decollisionVector = Finite(dir) ? dir : Vector3.zero;
            } catch (Exception e) {
                // Any exception in the rebuild also gives a zero push-out, and decollisionVector
                // is left as it was.
                __result = Vector3.zero;
                if (_log != null && Time.time - _lastSaidAt > 10f) { _lastSaidAt = Time.time; _log.LogWarning("Gallus item guard: " + e.Message); }
            }
        }

        /// <summary>
        /// Harmony fills the triple-underscore parameters from the pointer's private fields, and
        /// ref lets the postfix write decolLocalPos back. If the pick-up place is not finite
        /// either, the bad value stays and is only logged.
        /// </summary>
        private static void AfterPointer(GoPointer __instance, PickupableItem ___heldItem, ref Vector3 ___decolLocalPos, Vector3 ___bigItemLocalPos) {
            if (___heldItem == null || !___heldItem.big || Finite(___decolLocalPos)) return;
            bool bigFine = Finite(___bigItemLocalPos);
            if (bigFine) ___decolLocalPos = ___bigItemLocalPos;
            // Throttled to one warning in 5 seconds, apart from the decollision throttle, and
            // logged whether or not the place was put back.
            if (_log == null || Time.time - _lastPointerSaidAt < 5f) return;
            _lastPointerSaidAt = Time.time;
            try {
                _log.LogWarning("Gallus item guard: the pointer's place for the held '" + ___heldItem.name + "' was not a number" + (bigFine ? " - put back to where it was picked up." : ", and neither is where it was picked up (" + ___bigItemLocalPos.ToString("F2") + "): pointer '" + Path(__instance.transform) + "' at " + __instance.transform.position.ToString("F2") + ", world scale " + __instance.transform.lossyScale.ToString("F3") + "."));
            } catch (Exception) { }
        }

        private static void Name(Collider c, Collider own, Vector3 dir, float dist) {
            // HashSet.Add returns false for an ID already present, so a repeat collider is
            // skipped.
            if (_log == null || _said.Count >= MaxNamed || !_said.Add(c.GetInstanceID())) return;
            try {
                _log.LogWarning("Gallus item guard: 'easy cargo placing' got an answer that is not a number (direction " + dir.ToString("F3") + ", depth " + dist.ToString("F3") + ") pushing '" + own.name + "' [" + What(own) + "] out of '" + Path(c.transform) + "' [" + What(c) + "]. That one is left out, so the item stays in your hand.");
            } catch (Exception e) { _log.LogWarning("Gallus item guard: a collider gave a bad answer and could not be described - " + e.Message); }
        }

        private static string Path(Transform t) {
            // Prepends at most 12 ancestors, so a collider under Ship/Hold gives 'Ship/Hold/Box',
            // while a deeper path loses its top names.
            string s = t.name; int n = 0;
            for (Transform p = t.parent; p != null && n < 12; p = p.parent, n++) s = p.name + "/" + s;
            return s;
        }

        private static string What(Collider c) {
            if (c == null) return "no collider";
            var sb = new System.Text.StringBuilder();
            try {
                sb.Append(c.GetType().Name);
                // Each cast gives null for the other types, so only the matching shape's details
                // follow the type name.
                var mc = c as MeshCollider; var bx = c as BoxCollider; var cap = c as CapsuleCollider; var sp = c as SphereCollider; var ch = c as CharacterController;
                if (mc != null) sb.Append(mc.sharedMesh != null ? " mesh '" + mc.sharedMesh.name + "' " + mc.sharedMesh.vertexCount + " corners, mesh size " + mc.sharedMesh.bounds.size.ToString("F3") : " NO MESH").Append(mc.convex ? ", convex" : ", not convex");
                if (bx != null) sb.Append(" size ").Append(bx.size.ToString("F3")).Append(" centre ").Append(bx.center.ToString("F2"));
                if (cap != null) sb.Append(" radius ").Append(cap.radius.ToString("F3")).Append(" height ").Append(cap.height.ToString("F3")).Append(" axis ").Append(cap.direction);
                if (sp != null) sb.Append(" radius ").Append(sp.radius.ToString("F3"));
                if (ch != null) sb.Append(" radius ").Append(ch.radius.ToString("F3")).Append(" height ").Append(ch.height.ToString("F3")).Append(" centre ").Append(ch.center.ToString("F2"));
                sb.Append(c.isTrigger ? "; trigger" : "; solid").Append(c.enabled ? "" : ", switched off").Append(c.gameObject.activeInHierarchy ? "" : ", hidden");
                sb.Append("; tag ").Append(c.tag).Append(", layer ").Append(c.gameObject.layer).Append(" ").Append(LayerMask.LayerToName(c.gameObject.layer));
                sb.Append("; at ").Append(c.transform.position.ToString("F2")).Append(", world scale ").Append(c.transform.lossyScale.ToString("F4"));
                sb.Append(", fills ").Append(c.bounds.size.ToString("F3")).Append(" round ").Append(c.bounds.center.ToString("F2"));
                if (c.attachedRigidbody != null) sb.Append("; body '").Append(c.attachedRigidbody.name).Append("'");
            } catch (Exception e) { sb.Append(" (").Append(e.Message).Append(")"); }
            return sb.ToString();
        }
    }
}
