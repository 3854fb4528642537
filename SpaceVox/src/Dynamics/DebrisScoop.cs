using System;
using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.Net;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Picks up drifting cubes that touch the hull. Energy cubes refill the core;
    /// weapon, thruster, core and crew cubes are grafted back onto the hull.
    ///
    /// Each ship has one on the same object as its ShipVoxelBody, so any number of
    /// ships scoop debris at once. A crippled ship also pulls loose cubes in.
    /// </summary>
    [RequireComponent(typeof(ShipVoxelBody), typeof(ShipPower))]
    public class DebrisScoop : MonoBehaviour
    {
        [Tooltip("Seconds a fresh cube drifts before any ship can pick it up.")]
        [SerializeField] private float armDelay = 0.6f;
        [Tooltip("Seconds before a ship can pick up a cube knocked off its own hull.")]
        [SerializeField] private float ownDebrisDelay = 3f;
        [Tooltip("How close to the hull a cube has to be, in voxels.")]
        [SerializeField] private int reachCells = 1;
        [SerializeField] private string debrisLayerName = "Debris";

        [Header("Tractor pull")]
        // Only a crippled ship pulls; a ship that can still move and shoot goes after
        // the cubes itself.
        [Tooltip("Only a ship with no working engine or no working gun pulls. A loose cube this close to the hull's edge, in world units, drifts toward the ship. 0 switches the pull off.")]
        [SerializeField] private float pullRange = 9f;
        [Tooltip("The pull at the hull's edge, in units per second squared; it fades to nothing at the range.")]
        [SerializeField] private float pullAcceleration = 18f;
        [Tooltip("A crippled ship also brakes a cube against its own motion, so it is drawn in rather than shot past. Per second, at full pull.")]
        [SerializeField] private float pullDrag = 2.5f;
        [Tooltip("How close to the hull a cube has to be to be scooped while the ship is crippled, in voxels.")]
        [SerializeField] private int crippledReachCells = 2;

        private ShipVoxelBody voxelBody;
        private ShipPower power;
        private int debrisMask;
        private float boundingRadius;

        // Energy cubes taken, kept apart from the grafts so the HUD can say which it is.
        public int EnergyScooped { get; private set; }
        // Voxels grafted back onto this ship.
        public int VoxelsGrafted { get; private set; }
        // Slave crew taken off a wreck.
        public int SlaveCrewTaken { get; private set; }

        // The pull settings, exposed so other views and an inspector can read them.
        public float ArmDelay => armDelay;
        public float OwnDebrisDelay => ownDebrisDelay;
        public float PullRange => pullRange;
        public float PullAcceleration => pullAcceleration;
        // How many drifting pieces are being pulled right now — 0 while this ship is
        // still able to go after them itself. Surfaced for the HUD and for tests.
        public int PullingCount { get; private set; }

        /// <summary>
        /// Replaces the pull settings. Non-positive values switch the pull off.
        /// </summary>
        public void SetPull(float range, float acceleration)
        {
            pullRange = Mathf.Max(0f, range);
            pullAcceleration = Mathf.Max(0f, acceleration);
        }

        /// <summary>
        /// The pull at <paramref name="distance"/> beyond the hull's edge, full at the
        /// edge and gone at <paramref name="range"/>. Static so a test can pin the
        /// falloff without standing up a ship.
        /// </summary>
        public static float PullAt(float distance, float range, float acceleration)
        {
            // A zero or negative range means no pull. Anything at or past the range gets exactly
            // zero instead of a negative value.
            if (range <= 0f || distance >= range) return 0f;
            return acceleration * (1f - Mathf.Clamp01(distance / range));
        }

        /// <summary>
        /// Fires on this ship when it scoops something, with the cube and where it came from.
        /// </summary>
        public event Action<VoxelType, Vector3> OnScooped;
        /// <summary>
        /// Fires on every ship that scoops something. For the per-ship score and tests.
        /// </summary>
        public static event Action<ShipVoxelBody, VoxelType, Vector3> OnAnyScooped;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Cleared at subsystem registration so handlers and scoop registrations from a
            // previous play session don't carry into the next one.
            OnAnyScooped = null;
            Active.Clear();
        }

        /// <summary>
        /// What a ship will take off the field at all. Energy refills the core, and
        /// the cell kinds — armament, drive, core and crew — are grafted back onto
        /// the hull.
        /// </summary>
        public static bool IsScoopable(VoxelType type)
        {
            return type == VoxelType.Energy || GraftTypeFor(type) != VoxelType.Empty;
        }

        /// <summary>
        /// Which graftable cell a scoopable cube becomes. Any crew cube comes aboard
        /// as slave crew.
        /// </summary>
        public static VoxelType GraftTypeFor(VoxelType cube)
        {
            switch (cube)
            {
                case VoxelType.Weapon:
                case VoxelType.Thruster:
                case VoxelType.Core:
                    return cube;
                case VoxelType.Crew:
                case VoxelType.SlaveCrew:
                    return VoxelType.SlaveCrew;
                default:
                    return VoxelType.Empty;
            }
        }

        private void Awake()
        {
            voxelBody = GetComponent<ShipVoxelBody>();
            power = GetComponent<ShipPower>();
            var layer = LayerMask.NameToLayer(debrisLayerName);
            // If the named layer does not exist, the query falls back to the default raycast
            // layers, and the pool lookup then filters out non-debris.
            debrisMask = layer >= 0 ? 1 << layer : Physics.DefaultRaycastLayers;
        }

        private void OnEnable()
        {
            voxelBody.OnGridRebuilt += CacheBounds;
            if (voxelBody.Grid != null) CacheBounds();
            Active.Add(this);
        }

        private void OnDisable()
        {
            Active.Remove(this);
            PullingCount = 0;
            voxelBody.OnGridRebuilt -= CacheBounds;
        }

        /// <summary>
        /// Reach from the centre of mass to the hull, for the query sphere. A bound,
        /// not a bounding box: a skewed hull is overscanned, but each candidate is
        /// still filtered by the exact cube-around-the-position test.
        /// </summary>
        private void CacheBounds()
        {
            var size = voxelBody.Grid.size;
            float voxel = voxelBody.VoxelSize;
            // The query radius is half the grid's x-y diagonal plus the widest reach and one spare
            // cell. For example, a 6 by 8 grid of 0.5-unit voxels with reach 2 gives 10 * 0.5 *
            // 0.5 + 3 * 0.5 = 4.
            boundingRadius = new Vector2(size.x, size.y).magnitude * 0.5f * voxel
                + (Mathf.Max(reachCells, crippledReachCells) + 1) * voxel;
        }

        /// <summary>
        /// This buffer is shared by every scoop. Only 48 hits are seen per step, and anything
        /// beyond that is left for later steps.
        /// </summary>
        private static readonly Collider[] Nearby = new Collider[48];
        private static readonly List<DebrisScoop> Active = new List<DebrisScoop>();

        private void FixedUpdate()
        {
            // The whole pickup, tractor pull included, is the host's; a replica only
            // replays what the host reports.
            if (NetAuthority.IsReplica) return;
            var pool = DebrisPool.Instance;
            // Nothing to do when no scoopable debris exists, when the grid is not built yet, or
            // when the ship is destroyed.
            if (pool == null || pool.ScoopableCount == 0 || voxelBody.Grid == null
                || voxelBody.IsDestroyed) return;

            Vector3 centre = voxelBody.Body != null
                ? voxelBody.Body.worldCenterOfMass : transform.position;
            // The sphere covers the hull plus the whole pull range, so one query serves both
            // scooping and pulling.
            int hits = Physics.OverlapSphereNonAlloc(centre, boundingRadius + pullRange,
                Nearby, debrisMask, QueryTriggerInteraction.Ignore);
            float now = Time.fixedTime;
            // Reset on every host step, so the count only reflects pulls made in this step.
            PullingCount = 0;

            for (int i = 0; i < hits; i++)
            {
                var body = Nearby[i].attachedRigidbody;
                if (body == null) continue;
                if (!pool.TryGetPiece(body, out DebrisPiece piece)) continue;
                if (!piece.live || !IsScoopable(piece.type)) continue;
                // A nonzero popTime excludes the piece.
                if (piece.popTime > 0f) continue;
                if ((now - piece.spawnTime) < armDelay) continue;
                // A ship's own ejecta routinely lands just inside this sphere — so
                // without this it would scoop it back on the next frame.
                if (piece.source == voxelBody.Body
                    && (now - piece.spawnTime) < ownDebrisDelay) continue;

                Vector3 position = body.position;
                var cube = piece.type;
                var needs = GraftTypeFor(cube);

                // Out of reach: the tractor may draw it in instead.
                if (!TouchesHull(position))
                {
                    Pull(body, cube, needs, centre);
                    continue;
                }
                // A cube that touches the hull but can't be used stays loose and is not pulled
                // either.
                if (!CanUse(cube, needs, position)) continue;

                // The piece is collected before the graft. If no cell takes it, the cube is still
                // consumed and the events still fire.
                pool.Collect(piece);
                if (needs == VoxelType.Empty)
                {
                    EnergyScooped++;
                    power.AbsorbEnergyCube();
                }
                else if (voxelBody.Graft(needs, position, out _))
                {
                    VoxelsGrafted++;
                    if (needs == VoxelType.SlaveCrew) SlaveCrewTaken++;
                }
                OnScooped?.Invoke(cube, position);
                OnAnyScooped?.Invoke(voxelBody, cube, position);
            }
        }

        /// <summary>
        /// Applies a scoop the host already made: frees the mirrored piece nearest the
        /// position, applies the same refill or graft, and fires the scoop events so
        /// every peer sees the result.
        /// </summary>
        public void Replay(VoxelType type, Vector3 position)
        {
            var pool = DebrisPool.Instance;
            // If no mirrored piece lies within 4 units, the refill or graft is still applied so
            // the peers match the host.
            if (pool != null && pool.TryFindNear(type, position, 4f, out var piece))
                pool.Collect(piece);
            var needs = GraftTypeFor(type);
            if (needs == VoxelType.Empty)
            {
                EnergyScooped++;
                power.AbsorbEnergyCube();
            }
            else if (voxelBody.Graft(needs, position, out _))
            {
                VoxelsGrafted++;
                if (needs == VoxelType.SlaveCrew) SlaveCrewTaken++;
            }
            OnScooped?.Invoke(type, position);
            OnAnyScooped?.Invoke(voxelBody, type, position);
        }

        /// <summary>
        /// Draws a loose cube towards the ship — but only a crippled one, and only
        /// when it is the nearest crippled ship, since two ships pulling the same
        /// cube from opposite sides would cancel into nothing.
        /// </summary>
        private void Pull(Rigidbody cube, VoxelType type, VoxelType graft, Vector3 centre)
        {
            if (pullRange <= 0f || pullAcceleration <= 0f) return;
            if (!voxelBody.IsCrippled) return;
            // Energy is only drawn to a ship with a core to feed, and a core only to
            // one that has lost its own.
            if (type == VoxelType.Energy
                ? !power.HasCore
                : graft == VoxelType.Core && power.HasCore) return;

            // Distance measured from the hull's edge rather than from its centre.
            Vector3 toward = centre - cube.position;
            // Everything here runs in the x-y plane. Any z separation is ignored for both distance
            // and direction.
            toward.z = 0f;
            float distance = toward.magnitude;
            // Takes back the reach margin that CacheBounds added, so the pull is measured from
            // half the grid diagonal and not from the query edge.
            float edge = boundingRadius - (Mathf.Max(reachCells, crippledReachCells) + 1)
                * voxelBody.VoxelSize;
            // Full pull at the edge, falling linearly to zero at pullRange. For example, range 9,
            // acceleration 18 and 3 units out gives 18 * (1 - 3/9) = 12.
            float pull = PullAt(distance - edge, pullRange, pullAcceleration);
            // A cube sitting on the centre has no direction to be pulled in, so it is skipped to
            // avoid dividing by zero.
            if (pull <= 0f || distance < 0.001f) return;
            // Only the nearest crippled ship pulls: several all aiming at one cube
            // would cancel out.
            if (!IsNearestTo(cube.position, distance, type, graft)) return;

            cube.AddForce(toward / distance * pull, ForceMode.Acceleration);
            if (pullDrag > 0f && voxelBody.Body != null)
            {
                // Damp against the owner's motion too — otherwise a ship drifting past
                // flicks the cube away with it and the usable span shrinks.
                Vector3 drift = voxelBody.Body.GetPointVelocity(cube.position) - cube.linearVelocity;
                drift.z = 0f;
                // The drag scales with pull/pullAcceleration, so it is at full pullDrag at the
                // edge and fades out along with the pull.
                cube.AddForce(drift * (pullDrag * pull / pullAcceleration), ForceMode.Acceleration);
            }
            PullingCount++;
        }

        private bool IsNearestTo(Vector3 cube, float distance, VoxelType type, VoxelType graft)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                var other = Active[i];
                // Destroyed or uncrippled ships don't compete, nor do ships that would refuse
                // this cube. Ties go to this ship, so two ships at the same distance may both pull.
                if (other == this || other.voxelBody.IsDestroyed) continue;
                if (other.voxelBody.Body == null || !other.voxelBody.IsCrippled) continue;
                if (type == VoxelType.Energy
                    ? !other.power.HasCore
                    : graft == VoxelType.Core && other.power.HasCore) continue;
                Vector3 toward = other.voxelBody.Body.worldCenterOfMass - cube;
                toward.z = 0f;
                if (toward.magnitude < distance) return false;
            }
            return true;
        }

        /// <summary>
        /// Whether a cube sits within reach of a filled hull cell. A crippled ship
        /// reaches further.
        /// </summary>
        private bool TouchesHull(Vector3 world)
        {
            voxelBody.WorldToCell(world, out var cell);
            var grid = voxelBody.Grid;
            // A crippled ship scans at least reachCells, and further if crippledReachCells is
            // larger.
            int reach = voxelBody.IsCrippled
                ? Mathf.Max(reachCells, crippledReachCells) : reachCells;
            for (int dy = -reach; dy <= reach; dy++)
                for (int dx = -reach; dx <= reach; dx++)
                    if (grid.TypeAt(new Vector3Int(cell.x + dx, cell.y + dy, 0)) != VoxelType.Empty)
                        return true;
            return false;
        }

        /// <summary>
        /// Whether the scoop may take this cube now.
        /// Energy needs a core to feed; a core is not taken while the ship still has
        /// one; anything else needs a free cell on the hull to be grafted into.
        /// </summary>
        private bool CanUse(VoxelType cube, VoxelType graft, Vector3 position)
        {
            if (cube == VoxelType.Energy) return power.HasCore;
            if (graft == VoxelType.Core && power.HasCore) return false;
            return voxelBody.TryFindGraftCell(graft, position, out _);
        }
    }
}
