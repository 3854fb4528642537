using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// One camera for a two-ship match. Frames both ships with a dynamic orthographic
    /// size, and keeps the framing correct across the toroidal wrap: when the two ships
    /// are closer "the long way round", the view stays put and simply aims across the
    /// seam instead of sweeping across the whole arena.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class ArenaCamera : MonoBehaviour
    {
        /// <summary>
        /// When assigned, this replaces the targets array entirely: only the match's alive ships
        /// are framed, even if none are alive.
        /// </summary>
        [SerializeField] private MatchManager match;
        [SerializeField] private Transform[] targets;

        [SerializeField] private float minOrthoSize = 13f;
        [SerializeField] private float maxOrthoSize = 34f;
        [SerializeField] private float padding = 5f;
        [SerializeField] private float positionSmoothTime = 0.45f;
        [SerializeField] private float zoomSmoothTime = 0.7f;
        [Tooltip("The zoom target only moves once the wanted size is this far from it.")]
        [SerializeField] private float zoomDeadzone = 1.5f;
        [Tooltip("Fraction of the arena size by which the other way round must be shorter " +
                 "before the view switches to it.")]
        [SerializeField, Range(0f, 0.5f)] private float wrapHysteresis = 0.4f;

        [Header("Impact shake")]
        [Tooltip("World units of shake added per point of damage a ship takes.")]
        [SerializeField] private float shakePerDamage = 0.025f;
        [SerializeField] private float maxShake = 0.55f;
        [SerializeField] private float shakeDecayTime = 0.25f;

        /// <summary>
        /// Starts true so the first framed frame cuts straight to the ships, with no easing in from
        /// wherever the camera was placed.
        /// </summary>
        private bool snapNext = true;

        // SmoothDamp state persists across wrap updates so framing glides across
        // the seam instead of snapping.
        private Camera cam;
        private Vector2 centerVelocity;
        private float sizeVelocity;
        private float zoomTarget;
        /// <summary>
        /// Whole-arena shifts, -1, 0 or +1, that the second ship's delta got last frame. They are
        /// kept between frames so the hysteresis has something to hold on to.
        /// </summary>
        private int wrapX;
        private int wrapY;
        private Vector3 shakeOffset = Vector3.zero;
        private float shake;

        public float MinSize => minOrthoSize;
        public float MaxSize => maxOrthoSize;
        public float ZoomTarget => zoomTarget;
        public float Padding => padding;
        public float Shake => shake;
        public float MaxShake => maxShake;

        /// <summary>Shake magnitude for a number of points of damage.</summary>
        public static float ShakeForDamage(float damage, float perDamage, float max)
        {
            // Negative damage gives zero shake. For example, 40 damage at 0.025 per point gives
            // 1.0, capped to the 0.55 maximum.
            return Mathf.Clamp(damage * perDamage, 0f, max);
        }

        /// <summary>Add impact shake, capped at the configured maximum.</summary>
        public void AddShake(float amount)
        {
            // Shakes add up but never go past maxShake. Negative amounts are ignored, so they
            // can't cancel out shake already running.
            shake = Mathf.Min(maxShake, shake + Mathf.Max(0f, amount));
        }

        private void HandleShipDamaged(float damage, Vector3 position)
        {
            AddShake(ShakeForDamage(damage, shakePerDamage, maxShake));
        }

        private void HandleRoundStarted()
        {
            // Each round cuts to the new spawn positions, and shake left over from the last round
            // is dropped.
            Snap();
            shake = 0f;
            var ships = match.Ships;
            for (int i = 0; i < ships.Count; i++)
            {
                if (ships[i] != null)
                    ships[i].OnDamaged += HandleShipDamaged;
            }
        }

        /// <summary>
        /// Which way the view's displayed position gets shifted by whole arena
        /// widths: -1, 0 or +1. The view keeps its previous shift unless the other
        /// one is clearly shorter, so it never flips every frame.
        /// </summary>
        public static int ChooseWrap(float delta, float arenaSize, int previous,
                                     float hysteresis)
        {
            // Of the three candidates, delta, delta minus size and delta plus size, the one with
            // the smallest magnitude wins. On a tie, 0 is kept.
            int best = 0;
            float bestMagnitude = Mathf.Abs(delta);
            for (int sign = -1; sign <= 1; sign += 2)
            {
                float m = Mathf.Abs(delta + sign * arenaSize);
                if (m < bestMagnitude)
                {
                    bestMagnitude = m;
                    best = sign;
                }
            }

            float previousMagnitude = Mathf.Abs(delta + previous * arenaSize);
            // The previous shift is kept while it stays within hysteresis of the best. For
            // example, with a size of 100 and hysteresis 40, keeping 0 at delta 60 costs 60
            // against the best 40, so 0 is kept. At delta 81 it costs 81 against 19, so the view
            // switches to -1.
            return previousMagnitude <= bestMagnitude + hysteresis ? previous : best;
        }

        /// <summary>
        /// Keeps <paramref name="current"/> where it is while it stays within the
        /// deadzone of <paramref name="desired"/>. Lets a follow value trail behind
        /// instead of tracking every change.
        /// </summary>
        public static float FollowWithDeadzone(float current, float desired, float deadzone)
        {
            // If desired moves 2 units away with a deadzone of 1.5, current lands 1.5 from it. The
            // follow value trails behind by exactly the deadzone rather than jumping to the
            // target.
            return Mathf.Clamp(current, desired - deadzone, desired + deadzone);
        }

        /// <summary>
        /// Frames the view given the shortest delta to the second target (toroidal).
        /// Pure function of its inputs, for tests.
        /// </summary>
        public static void FrameFromDelta(Vector3 a, Vector3 delta, Vector2 halfExtents,
                                          float aspect, float padding,
                                          out Vector3 center, out float size)
        {
            // The midpoint is wrapped back into the arena, so a center found across the seam
            // becomes a real position.
            center = Dynamics.ToroidalWrap.WrapPosition(a + delta * 0.5f, halfExtents);
            float height = Mathf.Abs(delta.y) * 0.5f + padding;
            float width = Mathf.Abs(delta.x) * 0.5f + padding;
            // Orthographic camera: vertical size is half-height, width = 2 * size * aspect.
            size = Mathf.Max(height, width / Mathf.Max(aspect, 0.01f));
        }

        /// <summary>
        /// Wrap-aware framing: the center is the midpoint along the shortest
        /// toroidal path, which may fall slightly outside the arena bounds.
        /// </summary>
        public static void ComputeFrame(Vector3 a, Vector3 b, Vector2 halfExtents,
                                        float aspect, float padding,
                                        out Vector3 center, out float size)
        {
            // Uses the plain shortest delta, with no hysteresis, unlike LateUpdate.
            FrameFromDelta(a, Dynamics.ToroidalWrap.ShortestDelta(a, b, halfExtents),
                           halfExtents, aspect, padding, out center, out size);
        }

        /// <summary>Cut to the target immediately instead of easing in.</summary>
        public void Snap()
        {
            snapNext = true;
        }

        private void Awake()
        {
            cam = GetComponent<Camera>();
            cam.orthographic = true;
            // Gives a single target a starting zoom before any two-ship frame has set one.
            zoomTarget = minOrthoSize;
        }

        private void Start()
        {
            if (match == null)
                match = MatchManager.Instance;
            if (match != null)
            {
                match.OnRoundStarted += HandleRoundStarted;
                // If ships already exist before this subscription, the round-start hookup is run
                // by hand. Otherwise the first round would have no shake handlers.
                if (match.Ships.Count > 0)
                    HandleRoundStarted();
            }
        }

        private void OnDestroy()
        {
            // Unsubscribes so a destroyed camera isn't called by the match later.
            if (match != null)
                match.OnRoundStarted -= HandleRoundStarted;
        }

        private void LateUpdate()
        {
            var half = Dynamics.ToroidalWrap.ArenaHalfExtents;
            int count = CollectTargets(out var first, out var second);
            if (count == 0)
                return;

            float aspect = Mathf.Max(cam.aspect, 0.01f);
            // Never zoom out past what the arena can show.
            float limit = Mathf.Min(maxOrthoSize, half.y, half.x / aspect);
            // If the arena is smaller than minOrthoSize, the minimum drops too, so the clamp range
            // never inverts.
            float minSize = Mathf.Min(minOrthoSize, limit);

            var wantedCenter = first;
            // With a single target the current zoom is held.
            float wantedSize = zoomTarget;
            if (count == 2)
            {
                var delta = second - first;

                // Hysteresis: only switch to the other way round when it is clearly
                // shorter, so two close ships never make the view flip back and forth.
                wrapX = ChooseWrap(delta.x, half.x * 2f, snapNext ? 0 : wrapX, half.x * 2f * wrapHysteresis);
                wrapY = ChooseWrap(delta.y, half.y * 2f, snapNext ? 0 : wrapY, half.y * 2f * wrapHysteresis);

                // This is the delta after adding the chosen whole-arena shift. It can be longer
                // than the true shortest delta while the hysteresis is holding the previous shift.
                var shifted = new Vector3(delta.x + wrapX * half.x * 2f,
                                          delta.y + wrapY * half.y * 2f, 0f);
                FrameFromDelta(first, shifted, half, aspect, padding, out wantedCenter, out wantedSize);
            }
            // A single target gets clamped too, so a zoomTarget outside the range is pulled back
            // in.
            wantedSize = Mathf.Clamp(wantedSize, minSize, limit);

            // SmoothDamp wants a continuous value, so the camera's actual shake
            // offset is taken out before reading its position.
            var actual = transform.position - shakeOffset;

            // The camera moves along the shortest toroidal path to the wanted center.
            Vector2 toWanted = Dynamics.ToroidalWrap.ShortestDelta(actual, wantedCenter, half);
            Vector2 smoothed;
            if (snapNext)
            {
                snapNext = false;
                smoothed = toWanted;
                centerVelocity = Vector2.zero;
                sizeVelocity = 0f;
                zoomTarget = wantedSize;
                cam.orthographicSize = wantedSize;
            }
            else
            {
                // Zoom only follows once the wanted size leaves the deadzone, so tiny
                // wobbles don't register as zooming at all.
                zoomTarget = Mathf.Clamp(FollowWithDeadzone(zoomTarget, wantedSize, zoomDeadzone),
                                         minSize, limit);

                // This smooths the offset from zero rather than from a world position. Because the
                // path is relative, it stays continuous when the position wraps across the seam.
                smoothed = Vector2.SmoothDamp(Vector2.zero, toWanted,
                                              ref centerVelocity, positionSmoothTime);
                cam.orthographicSize = Mathf.SmoothDamp(cam.orthographicSize, zoomTarget,
                                                        ref sizeVelocity, zoomSmoothTime);
            }

            var position = Dynamics.ToroidalWrap.WrapPosition(actual + (Vector3)smoothed, half);
            // Keeps the camera's own depth. Only x and y are framed.
            position.z = actual.z;

            // Near-zero shake is treated as none, so the camera doesn't jitter forever at
            // invisible amplitude.
            shakeOffset = shake > 0.0001f
                ? (Vector3)(Random.insideUnitCircle * shake)
                : Vector3.zero;
            // The shake decays exponentially by frame time. For example, with a decay time of 0.25
            // s, about 37% of the shake is left after 0.25 s. A zero decay time cancels the shake
            // at once.
            shake = shakeDecayTime > 0f
                ? shake * Mathf.Exp(-Time.deltaTime / shakeDecayTime)
                : 0f;
            transform.position = position + shakeOffset;
        }

        /// <summary>
        /// Returns 0, 1 or 2 targets, taken in order. Any ships or targets after the first two are
        /// ignored.
        /// </summary>
        private int CollectTargets(out Vector3 first, out Vector3 second)
        {
            first = second = Vector3.zero;
            int count = 0;
            if (match != null)
            {
                // Only alive ships are framed.
                var ships = match.Ships;
                for (int i = 0; i < ships.Count && count < 2; i++)
                {
                    // Alive status comes from the match by index. The ship reference itself is not
                    // checked here.
                    if (!match.IsAlive(i))
                        continue;
                    if (count == 0) first = ships[i].transform.position;
                    else second = ships[i].transform.position;
                    count++;
                }
                // When a match exists, the targets array is never consulted, even if no ship is
                // alive.
                return count;
            }
            if (targets == null)
                return 0;
            for (int i = 0; i < targets.Length && count < 2; i++)
            {
                if (targets[i] == null || !targets[i].gameObject.activeInHierarchy)
                    continue;
                if (count == 0) first = targets[i].position;
                else second = targets[i].position;
                count++;
            }
            return count;
        }
    }
}
