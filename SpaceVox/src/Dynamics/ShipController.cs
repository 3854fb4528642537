/*
 * Moves a ship each physics step from the most recent ShipInput, which SetInput stores and
 * FixedUpdate reads. The thrust points are cached from the voxel grid when the component is
 * enabled and again on each OnGridRebuilt. Decompression events are queued as they arrive and
 * turned into impulses during the next FixedUpdate. Each step writes the z angular velocity
 * directly. Spin that came from anything other than the last command is kept as a decaying knock
 * term and added on top of the commanded turn.
 */
using System.Collections.Generic;
using SpaceVox.VoxelSystem;
using UnityEngine;
using UnityEngine.Serialization;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Owns ship motion. Thrust points are computed from the current voxel grid and rebuilt
    /// whenever the grid is rebuilt. Thrust and fire demand is reported to ShipPower before
    /// thrust is applied, and thrust is scaled by its power ratio.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    [RequireComponent(typeof(ShipVoxelBody))]
    [RequireComponent(typeof(ShipPower))]
    public class ShipController : MonoBehaviour
    {
        /// <summary>
        /// Base turn speed in radians per second at full turn input, before TurnScale is applied.
        /// </summary>
        [SerializeField] float turnRate = 4f;
        /// <summary>
        /// Average mass per voxel at which a ship turns at the plain <see cref="turnRate"/>.
        /// Lighter hulls turn faster, heavier ones slower.
        /// </summary>
        [Tooltip("Average mass per voxel at which a ship turns at the plain turn rate. Lighter hulls turn faster, heavier ones slower.")]
        [SerializeField] float referenceVoxelMass = 0.3f;
        /// <summary>
        /// The x value is the lowest turn scale and the y value the highest; y also sizes the
        /// angular velocity headroom set in Awake.
        /// </summary>
        [SerializeField] Vector2 turnScaleLimits = new Vector2(0.6f, 1.25f);
        [FormerlySerializedAs("maxAngularSpeed")]
        [SerializeField] float maxKnockSpin = 6f;
        /// <summary>
        /// Time constant of the knock spin decay: after 0.35 s about 37% of a knock remains. Zero
        /// or less drops knock spin at once.
        /// </summary>
        [SerializeField] float knockDecayTime = 0.35f;
        /// <summary>
        /// Above this speed the forward part of the thrust is cancelled; zero or less turns the cap
        /// off.
        /// </summary>
        [SerializeField] float maxThrustSpeed = 14f;
        [SerializeField] float crewDecompressionImpulse = 4f;
        /// <summary>
        /// Energy voxel breaches use this impulse, and every other voxel type uses the crew
        /// impulse.
        /// </summary>
        [SerializeField] float energyDecompressionImpulse = 6f;

        /// <summary>
        /// One exposed thruster stack in ship-local space, rotated into world space each step.
        /// </summary>
        struct ThrustPoint
        {
            public Vector3 localPosition;
            public Vector3 localForce;
        }

        Rigidbody body;
        ShipVoxelBody voxelBody;
        ShipPower power;
        ShipInput input;
        readonly List<ThrustPoint> thrustPoints = new List<ThrustPoint>();
        readonly Queue<BreachInfo> pendingBreaches = new Queue<BreachInfo>();
        /// <summary>
        /// Sum of the exposed stack vectors at full throttle, before power scaling.
        /// </summary>
        Vector3 localThrust;
        float knockSpin;
        /// <summary>
        /// Angular velocity written by the last ApplyTurn, so the next step can tell how much spin
        /// came from elsewhere.
        /// </summary>
        float commandedSpin;

        public ShipInput CurrentInput => input;
        public Vector3 LocalThrust => localThrust;
        public float KnockSpin => knockSpin;
        public ShipPower Power => power;

        public float ThrustLevel
        {
            // Reads zero when no thruster is exposed, even if thrust input is held.
            get => thrustPoints.Count > 0 ? Mathf.Clamp01(input.thrust) * power.PowerRatio : 0f;
        }

        public float MaxThrustSpeed => maxThrustSpeed;
        public float TurnRate => turnRate * TurnScale;
        public float TurnScale { get; private set; } = 1f;

        /// <summary>
        /// Scales the turn rate inversely with hull mass: a ship of average voxel mass
        /// <paramref name="referenceVoxelMass"/> turns at 1.0, lighter ones faster and
        /// heavier ones slower. The result is clamped to <paramref name="limits"/>, and a
        /// scale within 0.001 of 1 is snapped to exactly 1.
        /// </summary>
        public static float TurnScaleFor(float averageVoxelMass, float referenceVoxelMass, Vector2 limits)
        {
            if (averageVoxelMass <= 0f || referenceVoxelMass <= 0f)
                return 1f;

            // With reference 0.3 and an average of 0.2, 1.5 is clamped to 1.25. With an average of
            // 0.6, 0.5 is raised to 0.6.
            float scale = Mathf.Clamp(referenceVoxelMass / averageVoxelMass, limits.x, limits.y);
            return Mathf.Abs(scale - 1f) < 0.001f ? 1f : scale;
        }

        public void SetInput(ShipInput newInput)
        {
            input = newInput;
        }

        void Awake()
        {
            body = GetComponent<Rigidbody>();
            voxelBody = GetComponent<ShipVoxelBody>();
            power = GetComponent<ShipPower>();
            if (power == null)
                power = gameObject.AddComponent<ShipPower>();
            // Raises the rigidbody's angular speed cap so the fastest turn plus a full knock is
            // not clipped: with the defaults, 4 × 1.25 + 6 = 11.
            body.maxAngularVelocity = Mathf.Max(
                body.maxAngularVelocity, turnRate * turnScaleLimits.y + maxKnockSpin);
        }

        void OnEnable()
        {
            voxelBody.OnDecompression += QueueBreach;
            voxelBody.OnGridRebuilt += CacheThrust;
            // Without a grid yet, caching waits for the first OnGridRebuilt.
            if (voxelBody.Grid != null)
                CacheThrust();
            // Seeds the commanded spin with the current spin, so spin already present is not
            // counted as a knock.
            commandedSpin = body.angularVelocity.z;
            knockSpin = 0f;
        }

        void OnDisable()
        {
            voxelBody.OnDecompression -= QueueBreach;
            voxelBody.OnGridRebuilt -= CacheThrust;
        }

        void FixedUpdate()
        {
            // Thrust demand counts only when there are thrusters to use, and it is reported before
            // ApplyThrust reads PowerRatio.
            power.SetDemand(input.thrust > 0f && thrustPoints.Count > 0, input.fire);

            // Must run before ApplyTurn, which overwrites the angular velocity that this step
            // compares against.
            AbsorbExternalSpin();
            ApplyThrust();
            ConsumePendingBreaches();
            ApplyTurn();
        }

        void CacheThrust()
        {
            int voxelCount = voxelBody.Grid.Count;
            TurnScale = voxelCount > 0
                ? TurnScaleFor(voxelBody.Grid.TotalMass() / voxelCount, referenceVoxelMass, turnScaleLimits)
                : 1f;

            localThrust = Vector3.zero;
            thrustPoints.Clear();
            IReadOnlyList<ThrusterStack> stacks = voxelBody.Grid.ThrusterStacks;
            for (int i = 0; i < stacks.Count; i++)
            {
                // Stacks that are not exposed add no force and no point.
                if (!stacks[i].exposed)
                    continue;
                localThrust += stacks[i].thrustVector;
                thrustPoints.Add(new ThrustPoint
                {
                    localPosition = voxelBody.CellToLocal(stacks[i].outermostCell),
                    localForce = stacks[i].thrustVector
                });
            }
        }

        void QueueBreach(BreachInfo breach) => pendingBreaches.Enqueue(breach);

        void AbsorbExternalSpin()
        {
            // The gap between the actual and the commanded spin is whatever else turned the ship
            // since the last step.
            knockSpin += body.angularVelocity.z - commandedSpin;
            if (knockDecayTime > 0f)
                knockSpin *= Mathf.Exp(-Time.fixedDeltaTime / knockDecayTime);
            else
                knockSpin = 0f;
            knockSpin = Mathf.Clamp(knockSpin, -maxKnockSpin, maxKnockSpin);
        }

        void ApplyThrust()
        {
            float throttle = Mathf.Clamp01(input.thrust) * power.PowerRatio;
            if (throttle <= 0f || thrustPoints.Count == 0)
                return;

            Vector3 totalWorldForce = Vector3.zero;
            for (int i = 0; i < thrustPoints.Count; i++)
            {
                Vector3 worldForce = transform.TransformDirection(thrustPoints[i].localForce) * throttle;
                body.AddForceAtPosition(
                    worldForce,
                    transform.TransformPoint(thrustPoints[i].localPosition),
                    ForceMode.Force);
                totalWorldForce += worldForce;
            }

            if (maxThrustSpeed <= 0f)
                return;

            Vector3 velocity = body.linearVelocity;
            float speed = velocity.magnitude;
            if (speed <= maxThrustSpeed)
                return;

            // Only thrust along the motion is removed. At speed 15 with 10 units of thrust along
            // the velocity, a push of 10 cancels it, while sideways thrust and other forces are
            // left alone.
            Vector3 forward = velocity / speed;
            float forwardThrust = Vector3.Dot(totalWorldForce, forward);
            if (forwardThrust > 0f)
                body.AddForce(-forward * forwardThrust, ForceMode.Force);
        }

        void ApplyTurn()
        {
            // The sign is flipped, so a positive turn input gives a negative z angular velocity.
            float signedTurn = -Mathf.Clamp(input.turn, -1f, 1f);
            float commandedAngular = signedTurn * turnRate * TurnScale;
            // Knock spin rides on top of the commanded turn, so hits still turn the ship until the
            // spin decays.
            commandedSpin = commandedAngular + knockSpin;
            body.angularVelocity = new Vector3(0f, 0f, commandedSpin);
        }

        void ConsumePendingBreaches()
        {
            while (pendingBreaches.Count > 0)
                HandleDecompression(pendingBreaches.Dequeue());
        }

        void HandleDecompression(BreachInfo breach)
        {
            float impulse = breach.type == VoxelType.Energy
                ? energyDecompressionImpulse
                : crewDecompressionImpulse;
            Vector3 worldPush = transform.TransformDirection(breach.localNormal);
            // The push acts against the breach normal at the breach point, so an off-centre breach
            // also adds spin.
            body.AddForceAtPosition(-worldPush * impulse, breach.worldPosition, ForceMode.Impulse);
        }
    }
}
