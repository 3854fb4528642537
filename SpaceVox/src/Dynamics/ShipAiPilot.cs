using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Drives a ship through ShipController's existing input channel instead of
    /// writing forces of its own.
    ///
    /// The pilot reads the ship's public surface (position, velocity, heading, and the
    /// Shield and Special components) and hands its decisions back through SetInput.
    /// The ship's own ShipInputReader is disabled while a pilot is enabled.
    ///
    /// What the pilot decides:
    ///   turning      towards an aim point, through AiSteering.TurnInput;
    ///   thrust       on only while the target is out of range and only inside its
    ///                thrust cone, so the ship never burns sideways or rams;
    ///   planet       if the ship is too low, or falling on an orbit whose periapsis
    ///                dips under the safe altitude, the pilot heads for an escape
    ///                direction and burns, whatever the target would otherwise make it do;
    ///   aiming       leads the target with the projectile speed the first muzzle uses,
    ///                adds a little noise, and holds fire when the planet is in the way
    ///                or the shot would expire before it arrives;
    ///   shield       raised when an enemy shot will land within the shield window;
    ///   special      spends the equipped ability when WantsSpecial says it is worth it.
    ///
    /// Every pilot keeps its own profile and trigger. A difficulty change arrives as
    /// SetDifficulty, which swaps the profile and resets the trigger.
    /// </summary>
    [RequireComponent(typeof(ShipController))]
    [RequireComponent(typeof(ShipVoxelBody))]
    public class ShipAiPilot : MonoBehaviour
    {
        /// <summary>The enemy this pilot hunts.</summary>
        [SerializeField] ShipVoxelBody target;
        /// <summary>The pilot closes in while the target is farther than this.</summary>
        [Tooltip("The pilot closes in while the target is farther than this.")]
        [SerializeField] float preferredRange = 24f;
        /// <summary>Inside this range the pilot stops thrusting at the target, so it does not ram.</summary>
        [Tooltip("Inside this range the pilot stops thrusting at the target, so it does not ram.")]
        [SerializeField] float tooClose = 8f;
        /// <summary>Degrees off its heading inside which the pilot uses its engines.</summary>
        [Tooltip("Degrees off its heading inside which the pilot uses its engines.")]
        [SerializeField] float thrustCone = 35f;
        /// <summary>Easy misses more and fires in slow bursts; Hard is tight and quick. The match sets this from the Shipyard.</summary>
        [Tooltip("Easy misses more and fires in slow bursts; Hard is tight and quick. The match sets this from the Shipyard.")]
        [SerializeField] AiDifficulty difficulty = AiDifficulty.Normal;
        /// <summary>How far above the surface an orbit must pass.</summary>
        [Tooltip("How far above the planet's surface an orbit must pass before the pilot is content.")]
        [SerializeField] float planetMargin = 4.5f;
        /// <summary>Outside this distance from the planet it is not considered at all.</summary>
        [Tooltip("The planet is ignored beyond this distance from it.")]
        [SerializeField] float avoidRange = 30f;
        /// <summary>How soon an incoming shot must land before the pilot raises its shield.</summary>
        [Tooltip("The pilot raises its shield when a shot will land within this many seconds.")]
        [SerializeField] float shieldWindow = 0.35f;

        ShipController controller;
        ShipVoxelBody voxelBody;
        ShipWeapons weapons;
        ShipInputReader reader;
        ShipShield shield;
        ShipSpecial special;
        Rigidbody body;
        float noiseSeed;
        AiProfile profile;
        AiTrigger trigger;
        /// <summary>Whether OnEnable found the input reader on, so OnDisable hands the ship back
        /// only to a reader that was driving it.</summary>
        bool readerWasEnabled;

        public AiDifficulty Difficulty => difficulty;
        public AiProfile Profile => profile;
        public AiTrigger Trigger => trigger;
        public ShipVoxelBody Target => target;
        public bool IsAvoidingPlanet { get; private set; }
        public ShipInput LastInput { get; private set; }
        public bool SeesIncomingFire { get; private set; }
        public float AimError
        {
            get => profile.aimError;
            set
            {
                // Clamped at zero because a negative error would flip the noise sign and not make
                // the aim any tighter.
                profile.aimError = Mathf.Max(0f, value);
                // The trigger keeps its own copy of the profile, so every edit has to be passed
                // on.
                trigger.SetProfile(profile);
            }
        }

        public void SetDifficulty(AiDifficulty level)
        {
            difficulty = level;
            profile = AiProfile.For(level);
            if (trigger == null)
                trigger = new AiTrigger(profile);
            else
            {
                trigger.SetProfile(profile);
                // Clears burst and timing state left over from the previous profile.
                trigger.Reset();
            }
        }

        public void SetTarget(ShipVoxelBody newTarget) => target = newTarget;

        void Awake()
        {
            controller = GetComponent<ShipController>();
            voxelBody = GetComponent<ShipVoxelBody>();
            weapons = GetComponent<ShipWeapons>();
            reader = GetComponent<ShipInputReader>();
            body = GetComponent<Rigidbody>();
            shield = GetComponent<ShipShield>();
            special = GetComponent<ShipSpecial>();
            // per instance -- it decorrelates aiming so both ships do not bias together
            noiseSeed = Random.value * 100f;
            SetDifficulty(difficulty);
        }

        void OnEnable()
        {
            readerWasEnabled = reader != null && reader.enabled;
            if (reader != null) reader.enabled = false;
        }

        void OnDisable()
        {
            IsAvoidingPlanet = false;
            LastInput = default;
            if (controller != null) controller.SetInput(default);
            if (readerWasEnabled && reader != null) reader.enabled = true;
        }

        void Update()
        {
            if (voxelBody.Grid == null || voxelBody.IsDestroyed)
                return;

            Vector2 position = body.worldCenterOfMass;
            Vector2 velocity = body.linearVelocity;
            Vector2 heading = transform.up;
            Vector2 wanted = heading;
            bool thrust = false;
            bool fire = false;
            bool special = false;

            // Looked up again each frame so that shield or special components added after Awake
            // are still found.
            if (this.shield == null) this.shield = GetComponent<ShipShield>();
            if (this.special == null) this.special = GetComponent<ShipSpecial>();

            // Without a shield, a 2-unit radius stands in for the hull when judging incoming fire.
            float hitRadius = this.shield != null ? this.shield.Barrier.Radius : 2f;
            SeesIncomingFire = IncomingFire(position, velocity, hitRadius, shieldWindow);

            GravityWell well = GravityWell.Instance;
            IsAvoidingPlanet = well != null && MustAvoid(well, position, velocity, out wanted);
            if (IsAvoidingPlanet)
                thrust = Vector2.Angle(heading, wanted) < thrustCone * 2f;

            if (target != null && !target.IsDestroyed && target.gameObject.activeInHierarchy)
            {
                // The arena wraps, so the target may be nearer across an edge than in a straight
                // line.
                Vector2 toTarget = ToroidalWrap.ShortestDelta(position,
                    target.Body.worldCenterOfMass, ToroidalWrap.ArenaHalfExtents);
                Vector2 targetVelocity = target.Body.linearVelocity;

                Vector2 aim = AiSteering.Intercept(toTarget, targetVelocity, ShotSpeed(), out float time);
                // PerlinNoise lies in 0..1. Mapping it to -1..1 and scaling gives a slowly
                // drifting offset within ±aimError.
                float noise = (Mathf.PerlinNoise(Time.time * 0.6f, noiseSeed) - 0.5f) * 2f * profile.aimError;
                aim = AiSteering.Rotate(aim, noise + trigger.AimBias);

                // Only the straight segment to the aim point is tested, not the curved path the
                // shot would take.
                bool blocked = well != null && AiSteering.SegmentHitsCircle(
                    position, position + aim, well.Center, well.SurfaceRadius);
                bool shotExpires = weapons == null || time < weapons.ProjectileLifetime;

                // A shot that would expire before it could reach the target is held.
                fire = !blocked && shotExpires
                    && Vector2.Angle(heading, aim) < profile.fireCone;

                float distance = toTarget.magnitude;
                // Planet escape overrides both heading and thrust; the target only sets them when
                // the ship is safe.
                if (!IsAvoidingPlanet)
                {
                    wanted = aim;
                    // Thrust is on only beyond preferredRange. The tooClose check matters only if
                    // tooClose is set above preferredRange.
                    thrust = distance > preferredRange
                        && distance > tooClose
                        && Vector2.Angle(heading, aim) < thrustCone;
                }

                special = this.special != null && this.special.IsReady && WantsSpecial(
                    this.special.Ability, heading, toTarget, aim,
                    distance, blocked, preferredRange,
                    IsAvoidingPlanet, SeesIncomingFire);
            }

            // The trigger turns the raw wish to fire into bursts. The random value varies the
            // timing each frame.
            bool firing = trigger.Update(
                fire, Time.time, Time.deltaTime, Random.Range(-1f, 1f));

            var input = new ShipInput
            {
                turn = AiSteering.TurnInput(heading, wanted, profile.fullTurnAngle),
                thrust = thrust ? 1f : 0f,
                fire = firing,
                special = special,
                shield = SeesIncomingFire && shield != null && shield.IsReady,
            };

            LastInput = input;
            controller.SetInput(input);
        }

        bool IncomingFire(Vector2 position, Vector2 velocity, float radius, float window)
        {
            var pool = ProjectilePool.Instance;
            if (pool == null)
                return false;

            var shots = pool.Active;
            Vector2 arena = ToroidalWrap.ArenaHalfExtents;
            for (int i = 0; i < shots.Count; i++)
            {
                Projectile shot = shots[i];
                // The ship's own shots are skipped, so it never shields against its own fire.
                if (shot.Owner == voxelBody) continue;

                Vector2 relative = ToroidalWrap.ShortestDelta(position, shot.Body.position, arena);
                // Motion is taken relative to this ship, because both the ship and the shot are
                // moving.
                float closest = AiSteering.ClosestApproach(
                    relative, (Vector2)shot.Body.linearVelocity - velocity, out float at);

                // at <= 0 means the closest approach is already past, so that shot is ignored.
                if (at > 0f && at <= window && closest <= radius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether spending the ability right now is worth more than keeping it. A blink
        /// waits for calm, a shield waits for a threat, a drone wing waits for presence.
        /// </summary>
        public static bool WantsSpecial(
            SpecialAbility ability, Vector2 forward, Vector2 toTarget, Vector2 aim,
            float distance, bool blocked, float preferredRange,
            bool avoidingPlanet, bool incomingFire)
        {
            switch (ability)
            {
                case SpecialAbility.RearMissile:
                    // Rear missile fires only when the target is nearly behind, more than 150° off
                    // the nose.
                    return !blocked && distance < 30f && Vector2.Angle(forward, toTarget) > 150f;
                case SpecialAbility.TrackerMissile:
                    return !blocked && distance < 45f && Vector2.Angle(forward, toTarget) < 100f;
                case SpecialAbility.MicroBlink:
                    // Blink only when far (over 1.4 × preferredRange, 33.6 at the default) and
                    // already lined up, and never while escaping the planet.
                    return !avoidingPlanet && distance > preferredRange * 1.4f && Vector2.Angle(forward, aim) < 15f;
                case SpecialAbility.AegisPulse:
                    return incomingFire;
                case SpecialAbility.MiniDrones:
                    return distance < 40f;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The first muzzle's configured speed, or the weapons' plain muzzle speed when the
        /// ship has no muzzles.
        /// </summary>
        float ShotSpeed()
        {
            // Without a weapons component, a plain speed of 28 is used for leading.
            if (weapons == null) return 28f;
            return weapons.MuzzleCount > 0
                ? weapons.MuzzleSpeedFor(weapons.GetMuzzleDepth(0))
                : weapons.MuzzleSpeed;
        }

        /// <summary>
        /// Decides, from this frame's position and velocity, whether this ship must steer
        /// away from the planet -- and if so which way to head.
        ///
        /// Beyond the avoid range the planet is ignored. Inside it, the ship avoids when it
        /// is already below the safe altitude, or when it is falling inward on an orbit whose
        /// periapsis passes below that altitude.
        /// </summary>
        bool MustAvoid(GravityWell well, Vector2 position, Vector2 velocity, out Vector2 heading)
        {
            Vector2 relative = position - (Vector2)well.Center;
            float distance = relative.magnitude;
            float surface = well.SurfaceRadius + planetMargin;
            // The default heading is the current nose, so a caller that gets false sees no change
            // of direction.
            heading = transform.up;

            // Far from the planet the pilot does not bother.
            if (distance > avoidRange)
                return false;

            // A negative dot means the velocity points towards the planet centre.
            bool falling = Vector2.Dot(relative, velocity) < 0f;
            bool grazing = AiSteering.Periapsis(relative, velocity, well.GravitationalParameter) < surface;
            // Already below the safe altitude forces avoidance. Above it, avoidance is needed only
            // when the ship is both falling inward and on an orbit that dips low.
            if (distance >= surface && !(falling && grazing))
                return false;

            heading = AiSteering.EscapeDirection(relative, velocity);
            return true;
        }
    }
}
