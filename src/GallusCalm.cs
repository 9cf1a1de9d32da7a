using BepInEx.Logging;
using UnityEngine;

namespace GallusHoldFix
{
    /// <summary>Calms Gallus after she is placed or jumps: heavy drag and a capped rise for a few seconds.</summary>
    public class GallusCalm : MonoBehaviour
    {
        internal static ManualLogSource Log;

        private const float Seconds = 8f;           // how long the calmed lift lasts
        private const float JumpMetres = 5f;        // a placement moving more than this counts as a jump
        private const float MaxRise = 1f;           // m/s: the gentle cap
        private const float MaxSink = 3f;           // if it is already falling, just stop making it worse
        private const float CalmDrag = 3f;

        private Rigidbody _rb;
        private Vector3 _lastLocal;
        private bool _haveLast;
        private bool _calming;
        private float _calmUntil;
        private float _nextLogAt;
        private float _calmStart;
        private float _drag, _angDrag;

        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
        }

        private void FixedUpdate()
        {
            if (_rb == null) return;

            // Watch how far Gallus has been moved from where she last was.
            Vector3 here = transform.localPosition;
            // On the first physics step there is no earlier position to compare, so the calm
            // always starts here and nothing is capped until the next step.
            if (!_haveLast)
            {
                _haveLast = true;
                _lastLocal = here;
                Begin("she has just been placed");
                return;
            }
            else
            {
                // This is local position compared across one fixed step, so only a move of more
                // than 5 m within a single step starts a new calm. Each new start resets the 8 s
                // from that moment.
                float moved = (here - _lastLocal).magnitude;
                _lastLocal = here;
                if (moved > JumpMetres) Begin($"she jumped {moved:F0} m");
            }

            if (!_calming) return;

            if (Time.time > _calmUntil)
            {
                End();
                return;
            }

            // During the hold we are kinematic and not ours to change.
            if (_rb.isKinematic) return;

            // Soak up motion by heavy drag.
            _rb.drag = Mathf.Max(_drag, CalmDrag);
            // Max keeps any drag that is already above the calm level instead of lowering it.
            _rb.angularDrag = Mathf.Max(_angDrag, CalmDrag);

            Vector3 v = _rb.velocity;
            // Only vertical speed is limited. For example, 2.5 m/s up becomes 1, 5 m/s down
            // becomes -3, and 2 m/s down is left alone.
            float capped = Mathf.Clamp(v.y, -MaxSink, MaxRise);
            if (capped != v.y) _rb.velocity = new Vector3(v.x, capped, v.z);

            if (Time.time >= _nextLogAt)
            {
                _nextLogAt = Time.time + 1f;
                Log?.LogInfo(
                    $"Gallus calm launch: t+{Time.time - _calmStart:F0} s  height {transform.position.y:F2} m  " +
                    $"rising {v.y:F2} m/s" + (capped != v.y ? $" (capped to {capped:F2})" : ""));
            }
        }

        private void Begin(string why)
        {
            // Drag is saved only when a calm is not already running. A jump during a calm would
            // otherwise save the raised calm drag, and End would put that back instead of her own.
            if (!_calming)
            {
                _drag = _rb.drag;
                _angDrag = _rb.angularDrag;
            }
            _calming = true;
            _calmStart = Time.time;
            _calmUntil = Time.time + Seconds;
            // Setting this to now makes the first progress line log on the next step that is not
            // kinematic, then at most once a second.
            _nextLogAt = Time.time;
            Log?.LogInfo(
                $"Gallus calm launch: {why} - heavy water and a {MaxRise} m/s rise for {Seconds:F0} s " +
                $"(height {transform.position.y:F2} m).");
        }

        private void End()
        {
            _calming = false;
            // The drag saved in Begin is handed back even when the calm ends early through
            // OnDisable.
            if (_rb != null)
            {
                _rb.drag = _drag;
                _rb.angularDrag = _angDrag;
            }
            Log?.LogInfo($"Gallus calm launch: done - settled at height {transform.position.y:F2} m, drag back to {_drag:F2}.");
        }

        private void OnDisable()
        {
            // Going away: hand drag back.
            if (_calming) End();
        }
    }
}
