using System;
using UnityEngine;

namespace GallusHoldFix
{
    // Keeps rain splashes from gathering inside the Gallus.
    //
    // Whenever a splash particle of the game's rain sits inside her interior
    // trigger, it is handed back to the simulation as dead. Only the splashes
    // inside her are touched; everything outside her is the game's own.
    //
    // Camera.onPreCull runs before the camera draws, once per frame here, so
    // no rain is seen inside her, without touching the game's own code.
    // Faults are logged and swallowed.
    internal class GallusRainGuard : MonoBehaviour
    {
        private static BepInEx.Logging.ManualLogSource _log;
        private static System.Reflection.FieldInfo _splashField;

        private Collider _inside;
        private ParticleSystem _splash;
        private ParticleSystem.Particle[] _buf;
        private float _nextLook = 0f;
        private float _lastSaid = -99f;
        private bool _said;
        private int _taken;
        private int _frame = -1;

        internal static void Fit(Transform root, BepInEx.Logging.ManualLogSource log)
        {
            // At most one guard is added per root. The log is static, so the most recent call's
            // log is used by every guard.
            if (root == null || root.GetComponent<GallusRainGuard>() != null) return;
            _log = log;
            root.gameObject.AddComponent<GallusRainGuard>();
        }

        private void OnEnable()
        {
            // The subscribe here and the unsubscribe in OnDisable are paired. Without the pair,
            // the static camera event would keep calling a disabled or destroyed guard.
            Camera.onPreCull += BeforeDrawing;
        }

        private void OnDisable()
        {
            Camera.onPreCull -= BeforeDrawing;
        }

        // The volume and the splash system are looked for now and again until
        // both exist.
        private void Look()
        {
            // A search runs at most every 3 seconds, because both searches walk the scene.
            _nextLook = Time.time + 3f;
            if (_inside == null)
            {
                foreach (var c in GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || !c.name.StartsWith("interior_trigger")) continue;
                    // non-convex mesh colliders are skipped
                    var meshCol = c as MeshCollider;
                    // Collider.ClosestPoint only supports box, sphere, capsule and convex mesh
                    // colliders, so the inside test below needs one of these.
                    if (meshCol == null || meshCol.convex) { _inside = c; break; }
                }
            }
            if (_splash == null)
            {
                var rain = FindObjectOfType<Rain>();
                if (rain != null)
                {
                    // The field is looked up once, public or not, and the result is shared by all
                    // guards.
                    if (_splashField == null)
                        _splashField = typeof(Rain).GetField("rainSplash",
                            System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.Public
                            | System.Reflection.BindingFlags.NonPublic);
                    _splash = _splashField != null
                        ? _splashField.GetValue(rain) as ParticleSystem : null;
                }
            }
            // This is said once only: as soon as the volume is found, or after 30 s of game time
            // without it. If the splash is found later, nothing more is logged.
            if (!_said && _log != null &&
                (_inside != null || Time.time > 30f))
            {
                _said = true;
                _log.LogInfo("Gallus rain: "
                    + (_inside != null && _splash != null
                        ? "rain splashes are kept out of her hold (inside '"
                          + _inside.name + "', " + _inside.GetType().Name + ")"
                        : "not watching the rain's splashes - "
                          + (_inside == null
                              ? "her interior box was not found"
                              : "the game's rain splash was not found yet"))
                    + ".");
            }
        }

        private void BeforeDrawing(Camera cam)
        {
            // onPreCull fires once for every camera, so this check keeps the work to one pass per
            // frame.
            if (Time.frameCount == _frame) return;
            _frame = Time.frameCount;
            try
            {
                if (_inside == null || _splash == null)
                {
                    if (Time.time < _nextLook) return;
                    Look();
                    if (_inside == null || _splash == null) return;
                }
                int count = _splash.particleCount;
                if (count == 0) return;
                if (!_inside.enabled || !_inside.gameObject.activeInHierarchy)
                    return;   // she is switched off, nothing is in her
                // The buffer holds at least 1024 particles and never shrinks, so it is only
                // reallocated when the count outgrows it.
                if (_buf == null || _buf.Length < count)
                    _buf = new ParticleSystem.Particle[Mathf.Max(1024, count)];
                // The loop and SetParticles use n rather than count, because n is what was
                // actually copied.
                int n = _splash.GetParticles(_buf);
                var bounds = _inside.bounds;
                // The bounds test is a cheap prefilter; ClosestPoint below gives the exact answer.
                bounds.Expand(0.2f);   // a little tolerance before she counts as inside
                bool world =
                    _splash.main.simulationSpace == ParticleSystemSimulationSpace.World;
                var tr = _splash.transform;
                int hit = 0;
                for (int i = 0; i < n; i++)
                {
                    // Particles simulated in local space are moved to world space, because the
                    // collider's bounds and ClosestPoint work in world space.
                    Vector3 p = world ? _buf[i].position
                                      : tr.TransformPoint(_buf[i].position);
                    if (!bounds.Contains(p)) continue;
                    // The closest point on her is the point itself only when
                    // the point lies inside her.
                    if ((_inside.ClosestPoint(p) - p).sqrMagnitude > 0.000001f)
                        continue;
                    // A negative remaining lifetime makes the system drop the particle once it is
                    // written back.
                    _buf[i].remainingLifetime = -1f;
                    hit++;
                }
                if (hit == 0) return;
                // Particles are written back only when at least one changed.
                _splash.SetParticles(_buf, n);
                _taken += hit;
                // A summary is logged at most once a minute. _lastSaid is shared with the 30 s
                // throttle on warnings.
                if (_log != null && Time.time - _lastSaid > 60f)
                {
                    _lastSaid = Time.time;
                    _log.LogInfo("Gallus rain: " + _taken + " splash(es) taken out "
                                 + "of her hold so far (" + count + " on the sea "
                                 + "just now).");
                }
            }
            catch (Exception e)
            {
                if (_log != null && Time.time - _lastSaid > 30f)
                {
                    _lastSaid = Time.time;
                    _log.LogWarning("Gallus rain: " + e.Message);
                }
            }
        }
    }
}
