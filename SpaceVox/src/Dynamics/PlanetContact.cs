using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// The planet's surface. Touching it is fatal: a ship that reaches it is destroyed, a drifting
    /// chunk shatters, and loose debris pops. Sits beside the planet's GravityWell and collider,
    /// which is also how a round that stops on the planet knows it hit rock.
    /// </summary>
    [RequireComponent(typeof(GravityWell))]
    public class PlanetContact : MonoBehaviour
    {
        [Tooltip("Seconds after touching the surface before a loose cube pops.")]
        [SerializeField] private float popDelay = 0.05f;

        private static readonly Collider[] Touching = new Collider[96];
        private GravityWell well;

        private void Awake()
        {
            well = GetComponent<GravityWell>();
        }

        private void FixedUpdate()
        {
            int count = Physics.OverlapSphereNonAlloc(well.Center, well.SurfaceRadius, Touching,
                Physics.AllLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Rigidbody body = Touching[i].attachedRigidbody;
                // The planet's own collider carries no body.
                if (body == null) continue;
                if (body.TryGetComponent(out ShipVoxelBody ship))
                {
                    ship.Kill();
                }
                else if (body.TryGetComponent(out VoxelChunk chunk))
                {
                    chunk.Shatter();
                }
                else if (DebrisPool.Instance != null)
                {
                    DebrisPool.Instance.TryIgnite(body, popDelay);
                }
            }
        }
    }

    /// <summary>
    /// Flares thrown up where something strikes the planet: a bright burst on the surface,
    /// at most one every <see cref="MinInterval"/> seconds unless forced, so a stream of rounds
    /// into the rock does not white out the screen.
    /// </summary>
    public static class PlanetFlares
    {
        public const float MinInterval = 0.08f;
        private static readonly Color FlareColor = new Color(1f, 0.55f, 0.2f);
        private static float lastRaised = float.NegativeInfinity;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => lastRaised = float.NegativeInfinity;

        /// <param name="point">Where the surface was struck.</param>
        /// <param name="direction">The way the striking thing was travelling; the flare rises against it.</param>
        /// <param name="scale">Size relative to a single round's flare.</param>
        /// <param name="forced">Raise it even inside the interval.</param>
        /// <param name="source">What struck, for whoever follows it; may be null.</param>
        /// <returns>False when the interval held it back.</returns>
        public static bool TryRaise(Vector3 point, Vector3 direction, float scale, bool forced, object source)
        {
            if (!forced && Time.time - lastRaised < MinInterval) return false;
            lastRaised = Time.time;
            BlastField.GetOrCreate().ShowFlash(point - direction.normalized * 0.2f, FlareColor,
                4f * scale, 1.6f * scale, 0.35f, 0.6f * scale, 0.8f * scale);
            return true;
        }
    }
}
