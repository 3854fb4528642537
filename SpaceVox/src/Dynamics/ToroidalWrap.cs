using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Toroidal wrap: leaving one edge of the arena re-enters from the opposite edge, on both X and Y.
    /// After each physics step a body whose position has left the half-extents box is moved back into
    /// it; only the rigidbody's position changes, so velocity and orientation are kept.
    ///
    /// The arena size is a process-wide static set through <see cref="SetArena"/>.
    /// <see cref="WrapPosition"/> and <see cref="ShortestDelta"/> are pure functions of their arguments.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class ToroidalWrap : MonoBehaviour
    {
        /// <summary>Default half extent of the arena on X and Y, in world units.</summary>
        public static readonly Vector2 DefaultHalfExtents = new(60f, 36f);

        /// <summary>The half-extents wrapping is applied against.</summary>
        public static Vector2 ArenaHalfExtents { get; private set; } = DefaultHalfExtents;

        /// <summary>
        /// Resizes the arena. Each half extent is kept at 0.01 or above.
        /// </summary>
        public static void SetArena(Vector2 halfExtents)
        {
            ArenaHalfExtents = new Vector2(Mathf.Max(0.01f, halfExtents.x), Mathf.Max(0.01f, halfExtents.y));
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            ArenaHalfExtents = DefaultHalfExtents;
        }

        /// <summary>
        /// Pure wrap of an XY position into <c>[-halfExtents, halfExtents)</c> on each axis. Z is
        /// passed through untouched.
        /// </summary>
        public static Vector3 WrapPosition(Vector3 pos, Vector2 halfExtents)
        {
            // Shifting by the half extent before Repeat maps the range onto [0, 2h). With h 60, x
            // 65 becomes Repeat(125, 120) - 60 = -55.
            pos.x = Mathf.Repeat(pos.x + halfExtents.x, 2f * halfExtents.x) - halfExtents.x;
            pos.y = Mathf.Repeat(pos.y + halfExtents.y, 2f * halfExtents.y) - halfExtents.y;
            return pos;
        }

        /// <summary>
        /// Shortest XY displacement from <paramref name="from"/> to <paramref name="to"/> around the
        /// torus, possibly across a wrapped edge. The result is in <c>[-halfExtents, halfExtents)</c>
        /// on each axis; Z is the plain difference.
        /// </summary>
        public static Vector3 ShortestDelta(Vector3 from, Vector3 to, Vector2 halfExtents)
        {
            var delta = to - from;
            // With h 60, going from x -55 to 55 gives a raw delta of 110, which wraps to -10, the
            // short way across the edge.
            delta.x = Mathf.Repeat(delta.x + halfExtents.x, 2f * halfExtents.x) - halfExtents.x;
            delta.y = Mathf.Repeat(delta.y + halfExtents.y, 2f * halfExtents.y) - halfExtents.y;
            return delta;
        }

        Rigidbody body;

        void Awake() => body = GetComponent<Rigidbody>();

        void FixedUpdate()
        {
            Vector3 p = body.position;
            // The axes are wrapped independently, so a body can wrap on both in the same step.
            // Z is never wrapped.
            Vector3 wrapped = WrapPosition(p, ArenaHalfExtents);
            // Position is written only when it changed, so bodies inside the arena are left alone
            // each step.
            if (wrapped.x != p.x || wrapped.y != p.y) body.position = wrapped;
        }
    }
}
