using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// A fixed point mass the ships can orbit.
    ///
    /// A singleton by design: gravity is a property of the space the rounds are
    /// fought in, not of any ship.
    ///
    /// Applied from FixedUpdate on purpose, so it acts in step with the physics.
    /// </summary>
    public class GravityWell : MonoBehaviour
    {
        public static GravityWell Instance { get; private set; }

        [SerializeField] private float gravitationalConstant = 10f;
        [SerializeField] private float mass = 90f;

        /// <summary>
        /// Inside this radius the pull stops rising, so a ship on a grazing line is
        /// not flung out the far side by the 1/r^2 blow-up. It is a lid, not a floor.
        /// </summary>
        [SerializeField] private float surfaceRadius = 2f;
        [SerializeField] private Vector3 centerOffset = Vector3.zero;

        // A set, so a body registered twice is still pulled once. Static and reset
        // on load so no stale references survive a reload.
        private static readonly HashSet<Rigidbody> bodies = new HashSet<Rigidbody>();

        /// <summary>
        /// World-space centre. Read every physics step rather than cached, so moving
        /// the well moves its pull.
        /// </summary>
        public Vector3 Center { get { return transform.position + centerOffset; } }

        /// <summary>GM: the gravitational PARAMETER (mass times G), m^3/s^2. Zero in either constant disables the well.</summary>
        public float GravitationalParameter { get { return gravitationalConstant * mass; } }

        /// <summary>Radius inside which the pull stops stiffening; see the field docs above.</summary>
        public float SurfaceRadius { get { return surfaceRadius; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            bodies.Clear();
            Instance = null;
        }

        public static void Register(Rigidbody body) { if (body != null) bodies.Add(body); }
        public static void Unregister(Rigidbody body) { if (body != null) bodies.Remove(body); }

        /// <summary>
        /// The acceleration a body at <paramref name="worldPos"/> feels, as a
        /// ForceMode.Acceleration vector. Public so tests can pin the inverse
        /// square law directly instead of inferring it from whether something flew.
        /// </summary>
        public Vector3 AccelerationAt(Vector3 worldPos)
        {
            Vector3 toward = Center - worldPos;
            toward.z = 0f;
            float sqr = toward.sqrMagnitude;
            // A body within 1e-4 of the centre feels no pull, which avoids dividing by zero.
            if (sqr < 1e-8f) return Vector3.zero;

            // Below surfaceRadius the strength stays at GM/surfaceRadius², but the direction still
            // points at the centre. For example, GM 900 and radius 2 caps the pull at 225.
            float effective = Mathf.Max(sqr, surfaceRadius * surfaceRadius);
            return toward / Mathf.Sqrt(sqr) * (GravitationalParameter / effective);
        }

        /// <summary>
        /// Circular-orbit speed at a radius, for whatever gives a ship its
        /// tangential push.
        /// </summary>
        public float OrbitSpeedAt(float radius)
        {
            // This is v = sqrt(GM/r), with r floored at surfaceRadius and at 1e-3 so it never
            // divides by zero. For example, GM 900 at radius 9 gives 10.
            return Mathf.Sqrt(GravitationalParameter / Mathf.Max(radius, surfaceRadius, 1e-3f));
        }

        /// <summary>
        /// The most recently enabled well takes over Instance. A disabled well only clears Instance
        /// if it still holds it.
        /// </summary>
        private void OnEnable() { Instance = this; }
        private void OnDisable() { if (Instance == this) Instance = null; }

        private void FixedUpdate()
        {
            // Iteration order over a HashSet does not matter here: each body is
            // pulled independently of every other.
            foreach (var body in bodies)
            {
                if (body == null || body.isKinematic) continue;
                // The force is scaled by mass so every body gets the same acceleration, whatever
                // its mass.
                body.AddForce(AccelerationAt(body.position) * body.mass, ForceMode.Force);
            }
        }
    }
}
