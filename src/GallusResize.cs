using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix
{
    // Makes her the size of a real East Coast smack: her seen model and her walk copy are grown by the
    // Length, Beam and Depth factors (in her mesh frame: x along her, y across, z up), so everything fitted
    // under them grows with her, and her weight by the Weight factor (0: by her volume), her buoyancy with it.
    internal static class GallusResize
    {
        // 1 until she is enlarged, then her depth factor: the crouch body grows with her headroom.
        internal static float AppliedHeightFactor = 1f;

        private static readonly HashSet<int> _done = new HashSet<int>();

        internal static void Apply(Transform root, Transform walk, ManualLogSource log, float kL, float kW, float kH, float weight)
        {
            try
            {
                if (root == null || !_done.Add(root.GetInstanceID())) return;
                MeshFilter hull = GallusMesh.HullFilter(root);
                if (hull == null || hull.sharedMesh == null)
                {
                    log.LogWarning("Gallus size: '" + root.name + "' has no hull found - left at her own size.");
                    return;
                }
                // her model is the hull's parent, posed in her mesh frame, and the walk copy shares that frame
                Transform model = hull.transform.parent != null && hull.transform.parent != root ? hull.transform.parent : hull.transform;
                Vector3 k = new Vector3(kL, kW, kH);
                Vector3 was = Size(root, hull);
                model.localScale = Vector3.Scale(model.localScale, k);
                if (walk != null) walk.localScale = Vector3.Scale(walk.localScale, k);
                Vector3 now = Size(root, hull);
                AppliedHeightFactor = kH;

                string mass = "no Rigidbody on her - her weight left alone";
                Rigidbody rb = root.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    float by = weight > 0f ? weight : kL * kW * kH;
                    float before = rb.mass;
                    rb.mass = before * by;
                    mass = "mass " + before.ToString("F0") + " -> " + rb.mass.ToString("F0") + " (x" + by.ToString("F2")
                        + (weight > 0f ? " by the Weight factor" : " by her volume") + ")";
                }
                log.LogInfo("Gallus size: '" + root.name + "' enlarged x" + kL.ToString("F3") + " long, x" + kW.ToString("F3") + " in the beam, x"
                    + kH.ToString("F3") + " deep - " + now.x.ToString("F2") + " x " + now.y.ToString("F2") + " x " + now.z.ToString("F2")
                    + " m (was " + was.x.ToString("F2") + " x " + was.y.ToString("F2") + " x " + was.z.ToString("F2") + ")"
                    + (walk != null ? ", her walk copy with her" : ", NO walk copy found") + "; " + mass
                    + "; no buoyancy component of her own to scale: the water lifts her by her grown hull, so her buoyancy follows.");
            }
            catch (Exception ex) { log.LogWarning("Gallus size: " + ex.Message); }
        }

        // Her hull's length, beam and depth in metres as she now stands.
        private static Vector3 Size(Transform root, MeshFilter hull)
        {
            Vector3 mb = hull.sharedMesh.bounds.size;
            Func<Vector3, float> along = v => root.InverseTransformVector(hull.transform.TransformVector(v)).magnitude;
            return new Vector3(along(new Vector3(mb.x, 0f, 0f)), along(new Vector3(0f, mb.y, 0f)), along(new Vector3(0f, 0f, mb.z)));
        }
    }
}
