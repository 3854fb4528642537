using System;
using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// A hostile saucer that appears at the edge of the arena, circles the most valuable ship,
    /// fires short lasers at it and drops a cube when destroyed.
    /// </summary>
    /// <remarks>
    /// Flies its own course (arcade velocity, not Rigidbody physics), keeps clear of the planet,
    /// and does not fire when the shot would pass through the planet.
    /// </remarks>
    public partial class AlienUfo : MonoBehaviour
    {
        private const string UnlitShaderName = "Universal Render Pipeline/Unlit";
        private const float depth = -0.3f;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        // Every live saucer, so probes and steering can see what is out there.
        private static readonly List<AlienUfo> activeUfos = new List<AlienUfo>();

        /// <summary>The saucers currently in play.</summary>
        public static IReadOnlyList<AlienUfo> Active => activeUfos;

        [Header("Timing")]
        [SerializeField]
        private float graceMin = 10f;
        [SerializeField]
        private float graceMax = 15f;

        [SerializeField]
        private float respawnMin = 15f;
        [SerializeField]
        private float respawnMax = 20f;

        [Header("Body")]
        [SerializeField]
        private float maxHealth = 6f;

        [SerializeField]
        // The collider radius it takes hits within.
        private float hitRadius = 0.7f;

        [Header("Flight")]
        [SerializeField]
        private float speed = 11f;

        [Tooltip("How far from its target the saucer likes to circle.")]
        [SerializeField]
        private float orbitRange = 9f;

        [Tooltip("Seconds between reversals of its circling direction.")]
        [SerializeField]
        private float flipInterval = 1.3f;

        [Tooltip("How far above the planet's surface it stays.")]
        [SerializeField]
        private float planetClearance = 2.5f;
        [Tooltip("Radius of the slow circle it flies around the planet when it has no target.")]
        [SerializeField]
        private float idleOrbitRadius = 11f;

        [SerializeField]
        private float retargetInterval = 0.4f;

        [Tooltip("A ship must be worth this much more (fraction) than the current target before the saucer switches.")]
        [Range(0f, 0.5f)]
        [SerializeField] private float switchMargin = 0.1f;

        [Header("Laser")]
        [SerializeField]
        private float laserRange = 12f;

        [SerializeField]
        private float laserCooldown = 0.45f;

        [Tooltip("Damage per hit: enough to nag, nowhere near enough to kill a ship on its own.")]
        [SerializeField]
        private float laserDamage = 0.4f;

        [SerializeField]
        private float laserSpeed = 24f;

        [SerializeField]
        private float laserLifetime = 0.5f;

        [Header("Look")]
        [SerializeField]
        private float appearDuration = 0.4f;

        [SerializeField]
        private float cubeSize = 0.5f;

        [Header("Fragile")]
        [Tooltip("Flying a ship through the saucer destroys it, once it has finished arriving.")]
        [SerializeField]
        private bool ramKills = true;

        [Tooltip("What it can drop when it dies: one of these, at random.")]
        [SerializeField]
        private VoxelType[] drops = { VoxelType.Energy, VoxelType.Weapon, VoxelType.Thruster };

        private IReadOnlyList<ShipVoxelBody> ships;
        private MeshRenderer meshRenderer;

        private MeshFilter meshFilter;
        private Mesh mesh;
        private Material[] materials;
        private Material cubeMaterial;

        private Vector2 position;
        private Vector2 velocity;
        private float health;
        private float timer;
        private float retargetTimer;
        private float laserTimer;
        private float appearedAt;
        private float flipOffset;
        private bool running;
        private bool alive;

        private int targetIndex = -1;

        // Which ships have had a working thruster, so the loss of the last one is noticed once.
        private readonly bool[] hadEngines = new bool[8];
        private readonly List<int> valueScratch = new List<int>();

        /// <summary>True while it is on screen.</summary>
        public bool IsRunning => running;

        /// <summary>True if it should currently be at large.</summary>
        public bool IsAlive => alive;

        /// <summary>Where it is in the arena, in world units, on the play plane.</summary>
        public Vector2 Position => this.position;

        /// <summary>Current velocity.</summary>
        public Vector2 Velocity => this.velocity;

        /// <summary>Top cruising speed, in world units per second.</summary>
        public float Speed => this.speed;

        /// <summary>Collider radius: anything shot at it must pass within this, grown by the shot's own.</summary>
        public float HitRadius => this.hitRadius;

        /// <summary>Remaining hit points.</summary>
        public float Health => this.health;

        /// <summary>Full hit points, for health readouts.</summary>
        public float MaxHealth => this.maxHealth;

        /// <summary>Damage per laser hit.</summary>
        public float LaserDamage => this.laserDamage;

        /// <summary>How far the laser reaches, in world units.</summary>
        public float LaserRange => this.laserRange;

        /// <summary>The range it holds against its target once close.</summary>
        public float OrbitRange => this.orbitRange;

        /// <summary>The grace period's lower bound, in seconds.</summary>
        public float GraceMin => this.graceMin;

        /// <summary>The grace period's upper bound, in seconds.</summary>
        public float GraceMax => this.graceMax;

        /// <summary>The respawn wait's lower bound, in seconds.</summary>
        public float RespawnMin => this.respawnMin;

        /// <summary>The respawn wait's upper bound, in seconds.</summary>
        public float RespawnMax => this.respawnMax;

        /// <summary>Length of the appearance animation, in seconds.</summary>
        public float AppearDuration => this.appearDuration;

        /// <summary>Seconds until it next becomes eligible to appear; 0 while it is up or the round has not begun.</summary>
        public float TimeUntilAppearance => (!alive && running) ? Mathf.Max(0f, timer) : 0f;

        /// <summary>The seat it is chasing, or -1.</summary>
        public int TargetIndex => this.targetIndex;

        /// <summary>The ship it is chasing, or null.</summary>
        public ShipVoxelBody Target
        {
            get
            {
                // The index is range-checked because the ship list can shrink after the target was
                // chosen.
                return ships != null && targetIndex >= 0 && targetIndex < ships.Count
                    ? ships[targetIndex]
                    : null;
            }
        }

        /// <summary>How many times it has appeared.</summary>
        public int Appearances { get; private set; }

        /// <summary>How many of those appearances were prompted by a ship losing its last thruster.</summary>
        public int EngineLossArrivals { get; private set; }

        /// <summary>How many times it has been destroyed.</summary>
        public int Kills { get; private set; }

        /// <summary>How many lasers it has fired.</summary>
        public int LasersFired { get; private set; }

        /// <summary>How many ships it has flown into.</summary>
        public int Rams { get; private set; }

        /// <summary>The type of cube this one dropped on its last death.</summary>
        public VoxelType LastDrop { get; private set; }

        /// <summary>The saucer's renderer.</summary>
        public MeshRenderer Renderer => this.meshRenderer;

        /// <summary>Fires when it appears, at its new position.</summary>
        public event Action<Vector3> OnAppeared;

        /// <summary>Fires when it dies, with the world position of the death.</summary>
        public event Action<Vector3> OnDestroyed;

        /// <summary>Fires when it picks a different target; the argument is null when it loses its target.</summary>
        public event Action<ShipVoxelBody> OnTargetChanged;

        /// <summary>Fires when it destroys a ship by flying into it.</summary>
        public event Action<ShipVoxelBody> OnRammed;

        /// <summary>Sets which voxel types it may drop on death; ignored when empty.</summary>
        public void SetDrops(params VoxelType[] types)
        {
            if (types != null && types.Length > 0)
            {
                drops = types;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // A stale list from the previous run would leave saucers that nothing updates.
            activeUfos.Clear();
        }

        /// <summary>Points it at the ships it hunts.</summary>
        public void SetShips(IReadOnlyList<ShipVoxelBody> hunted)
        {
            ships = hunted;
        }

        /// <summary>Sets how long it waits between appearances, and the grace given at the start of a round.</summary>
        public void SetTimings(float graceLow, float graceHigh, float respawnLow, float respawnHigh)
        {
            // Each upper bound is raised to at least its lower bound, so Random.Range never
            // receives a reversed range, and negative times become zero.
            graceMin = Mathf.Max(0f, graceLow);
            graceMax = Mathf.Max(graceMin, graceHigh);
            respawnMin = Mathf.Max(0f, respawnLow);
            respawnMax = Mathf.Max(respawnMin, respawnHigh);
        }

        /// <summary>Sets the material of the cube it drops.</summary>
        public void SetCubeMaterial(Material material)
        {
            cubeMaterial = material;
        }

        /// <summary>Starts a round: away, full health, some way off.</summary>
        public void BeginRound()
        {
            Hide();
            running = true;
            health = maxHealth;
            targetIndex = -1;
            velocity = Vector2.zero;
            timer = UnityEngine.Random.Range(graceMin, graceMax);

            Appearances = 0;
            EngineLossArrivals = 0;
            Array.Clear(hadEngines, 0, hadEngines.Length);
            Kills = 0;
            LasersFired = 0;
            Rams = 0;
        }

        /// <summary>Ends the round: off screen until the next one.</summary>
        public void EndRound()
        {
            Hide();
            running = false;
            targetIndex = -1;
            velocity = Vector2.zero;
        }

        /// <summary>
        /// Brings it on screen now, at the edge of the arena. Returns false if it was already
        /// up, so two of them never share the screen.
        /// </summary>
        public bool Appear()
        {
            if (!running || alive)
            {
                return false;
            }

            // targetIndex is cleared before Retarget so the switch margin does not favour a target
            // left over from the last visit. The target has to be known before ChooseEntryPoint,
            // which places the entry across the arena from it.
            targetIndex = -1;
            retargetTimer = 0f;
            Retarget();

            position = ChooseEntryPoint();
            health = maxHealth;
            velocity = Vector2.zero;
            // A full cooldown on arrival gives pilots a moment before the first shot.
            laserTimer = laserCooldown;
            appearedAt = Time.fixedTime;
            alive = true;
            Appearances++;
            Show();
            if (GameAudio.Instance != null)
            {
                GameAudio.Instance.Play(SoundCue.UfoArrive);
            }

            transform.position = new Vector3(position.x, position.y, depth);
            OnAppeared?.Invoke(transform.position);
            return true;
        }

        /// <summary>Moves it at once.</summary>
        public void Teleport(Vector2 to)
        {
            position = to;
            transform.position = new Vector3(to.x, to.y, depth);
        }

        /// <summary>Takes damage from a player shot.</summary>
        public void TakeHit(float damage, Vector3 point)
        {
            if (!alive)
            {
                return;
            }

            health -= damage;
            BlastField.GetOrCreate().ShowFlash(point, new Color(0.5f, 1f, 0.8f), 5f, 1.2f, 0.18f, 0.5f, 0.6f, default(Vector3));

            if (health <= 0f)
            {
                Die();
            }
        }

        /// <summary>
        /// Whether a shot segment passes through it, within hitRadius plus the shot's own radius.
        /// </summary>
        public bool Intersects(Vector2 origin, Vector2 direction, float distance, float shotRadius, out float hitDistance)
        {
            hitDistance = 0f;
            if (!alive)
            {
                return false;
            }

            float reach = hitRadius + shotRadius;
            Vector2 toCentre = position - origin;
            // The closest approach is clamped to the segment, so a saucer behind the origin or
            // beyond the shot's end is measured from that endpoint.
            float along = Mathf.Clamp(Vector2.Dot(toCentre, direction), 0f, distance);
            float miss = (toCentre - direction * along).sqrMagnitude;
            if (miss > reach * reach)
            {
                return false;
            }

            // hitDistance is where the shot first enters the grown circle, backed off from the
            // closest approach by the half-chord. For example, reach 1, miss squared 0.36 and
            // along 5 give 5 − 0.8 = 4.2. It is never negative when the origin already lies
            // inside.
            hitDistance = Mathf.Max(0f, along - Mathf.Sqrt(reach * reach - miss));
            return true;
        }

        private void Awake()
        {
            BuildVisual();
            Hide();
        }

        private void OnDestroy()
        {
            // Meshes and materials made at runtime are not freed with the object, so they are
            // destroyed by hand here.
            activeUfos.Remove(this);
            if (mesh != null)
            {
                Destroy(mesh);
            }

            if (materials != null)
            {
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null)
                    {
                        Destroy(materials[i]);
                    }
                }
            }
        }

        private void FixedUpdate()
        {
            if (!running)
            {
                return;
            }

            float step = Time.fixedDeltaTime;

            // Losing a last engine calls it in at once, overriding the respawn timer, but Appear
            // refuses while it is already up, so a second loss during a visit is not counted.
            // EngineLost runs first on every tick so each loss is consumed even when no arrival
            // follows.
            if (EngineLost() && !alive && Appear())
            {
                EngineLossArrivals++;
            }

            if (!alive)
            {
                timer -= step;
                // The timer keeps falling below zero while there are no ships in play, so it
                // appears on the first tick a ship is back rather than waiting out a fresh delay.
                if (timer <= 0f && HasShips())
                {
                    Appear();
                }

                return;
            }

            retargetTimer -= step;
            if (retargetTimer <= 0f)
            {
                retargetTimer = retargetInterval;
                Retarget();
            }

            velocity = DesiredVelocity();
            position += velocity * step;
            Vector3 wrapped = ToroidalWrap.WrapPosition(new Vector3(position.x, position.y, 0f), ToroidalWrap.ArenaHalfExtents);
            position = new Vector2(wrapped.x, wrapped.y);
            transform.position = new Vector3(position.x, position.y, depth);

            // Ramming stays off until the appearance animation has run, so a ship sitting where
            // the saucer arrives is not killed by something that has only just appeared. CheckRam
            // returning true ends the step, so no laser is fired in the same tick.
            if (ramKills && Time.fixedTime - appearedAt >= appearDuration && CheckRam())
            {
                return;
            }

            laserTimer -= step;
            if (laserTimer <= 0f && TryFireLaser())
            {
                laserTimer = laserCooldown;
            }
        }

        private void Update()
        {
            if (!alive)
            {
                return;
            }

            float lived = Time.fixedTime - appearedAt;
            // appearDuration of zero would divide by zero here, so the scale snaps straight to
            // full size instead. Growth is measured on fixed time, the same clock Appear stamps,
            // so the animation and the ram guard finish together.
            float grow = appearDuration > 0f ? Mathf.Clamp01(lived / appearDuration) : 1f;
            transform.localScale = Vector3.one * Mathf.SmoothStep(0.2f, 1f, grow);
            transform.rotation = Quaternion.Euler(0f, 0f, Time.time * 140f);
        }

        private bool EngineLost()
        {
            if (ships == null)
            {
                return false;
            }

            bool lost = false;
            // Only the first eight seats are tracked, because hadEngines is fixed at eight; a
            // ninth ship never calls it in.
            for (int i = 0; i < ships.Count && i < hadEngines.Length; i++)
            {
                // A ship out of play keeps its flag, so if it comes back without thrusters it
                // still counts as a loss on its return.
                if (!IsInPlay(ships[i]))
                {
                    continue;
                }

                if (ships[i].WorkingThrusterCount > 0)
                {
                    hadEngines[i] = true;
                }
                else if (hadEngines[i])
                {
                    // Only a ship that had engines calls it in, and only once.
                    hadEngines[i] = false;
                    lost = true;
                }
            }
            return lost;
        }

        private bool HasShips()
        {
            if (ships == null)
            {
                return false;
            }

            for (int i = 0; i < ships.Count; i++)
            {
                if (IsInPlay(ships[i]))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsInPlay(ShipVoxelBody ship)
        {
            return ship != null && !ship.IsDestroyed && ship.Grid != null && ship.gameObject.activeInHierarchy;
        }

        private void Retarget()
        {
            if (ships == null || ships.Count == 0)
            {
                SetTarget(-1);
                return;
            }

            ShipBudget prices = MatchManager.Instance != null
                ? MatchManager.Instance.SalvagePrices
                : ShipBudget.Default;
            valueScratch.Clear();
            for (int i = 0; i < ships.Count; i++)
            {
                valueScratch.Add(IsInPlay(ships[i]) ? ShipValue.Of(ships[i].Grid, prices) : -1);
            }

            // Out-of-play ships are scored −1 so Leader passes them by; the current index and
            // margin stop it from switching on a near tie.
            SetTarget(ShipValue.Leader(valueScratch, targetIndex, switchMargin));
        }

        private void SetTarget(int index)
        {
            // OnTargetChanged fires only on a real change, even though Retarget runs every
            // interval.
            if (index == targetIndex)
            {
                return;
            }

            targetIndex = index;
            OnTargetChanged?.Invoke(Target);
        }

        private Vector2 DesiredVelocity()
        {
            GravityWell well = GravityWell.Instance;
            Vector2 desired = Vector2.zero;
            ShipVoxelBody target = Target;

            if (target != null && IsInPlay(target))
            {
                // The delta is the shortest way round the wrapping arena, so a target just across
                // an edge is chased through the edge and not the long way round.
                Vector2 toTarget = ToroidalWrap.ShortestDelta(new Vector3(position.x, position.y, 0f), target.Body.worldCenterOfMass, ToroidalWrap.ArenaHalfExtents);
                float distance = toTarget.magnitude;
                if (distance > 0.001f)
                {
                    Vector2 away = toTarget / distance;
                    Vector2 tangent = new Vector2(-away.y, away.x) * CirclingSign();
                    // Closer than the orbit range it backs off along the radial; further, it closes.
                    float radialError = distance - orbitRange;
                    Vector2 radial = Mathf.Clamp(radialError * 0.35f, -1.2f, 1.2f) * away;
                    // Normalizing keeps the speed constant whatever the mix of circling and
                    // closing.
                    desired = (tangent + radial).normalized * speed;
                }
            }
            else if (well != null)
            {
                // Nothing to chase: holds a loose circle around the planet.
                Vector2 fromPlanet = position - (Vector2)well.Center;
                float outLength = Mathf.Max(fromPlanet.magnitude, 0.001f);
                Vector2 away = fromPlanet / outLength;
                Vector2 tangent = new Vector2(-away.y, away.x);
                // The sign is flipped so that being outside the idle radius pulls it inward. For
                // example, at 14 from the centre the pull is −0.9; at 8 it is +0.9 outward.
                Vector2 radial = -Mathf.Clamp((outLength - idleOrbitRadius) * 0.3f, -1f, 1f) * away;
                desired = (tangent + radial).normalized * (speed * 0.6f);
            }

            if (well != null)
            {
                desired = SlideAroundPlanet(well, desired);
            }

            return desired;
        }

        // Reverses on a timer, so its pursuit is never a straight line for a pilot to simply
        // fly away from.
        private float CirclingSign()
        {
            // The interval is floored at 0.1 so a zero setting cannot divide by zero or flip every
            // tick. flipOffset is randomized on each appearance so two visits do not reverse in
            // step.
            int phase = Mathf.FloorToInt((Time.fixedTime + flipOffset) / Mathf.Max(flipInterval, 0.1f));
            return (phase & 1) == 0 ? 1f : -1f;
        }

        // Skims over the planet rather than flying into it.
        private Vector2 SlideAroundPlanet(GravityWell well, Vector2 desired)
        {
            Vector2 fromPlanet = position - (Vector2)well.Center;
            float length = fromPlanet.magnitude;
            float clearance = well.SurfaceRadius + planetClearance;
            // Beyond three units over the clearance the planet is ignored, and at the exact centre
            // there is no outward direction to use.
            if (length > clearance + 3f || length < 0.001f)
            {
                return desired;
            }

            Vector2 outward = fromPlanet / length;
            float into = Vector2.Dot(desired, outward);
            // Only the inward part of the motion is removed, so motion along the surface is kept.
            if (into < 0f)
            {
                desired -= outward * into;
            }

            // Rises back above the clearance when it has sunk below it.
            if (length < clearance + 1f)
            {
                // The push grows from nothing at one unit above the clearance to full speed at the
                // clearance itself and below.
                desired += outward * (speed * Mathf.Clamp01((clearance + 1f - length) / 1f));
            }

            // The outward push can take it over cruising speed, so the result is capped at speed.
            return Vector2.ClampMagnitude(desired, speed);
        }

        private bool TryFireLaser()
        {
            ShipVoxelBody target = Target;
            if (target == null || !IsInPlay(target))
            {
                return false;
            }

            Vector2 toTarget = ToroidalWrap.ShortestDelta(new Vector3(position.x, position.y, 0f), target.Body.worldCenterOfMass, ToroidalWrap.ArenaHalfExtents);
            if (toTarget.magnitude > laserRange)
            {
                return false;
            }

            // Aims at the intercept point and only fires if the shot lives long enough to get there.
            GravityWell well = GravityWell.Instance;
            // arrive is the flight time to the intercept. For example, at laserSpeed 24 and
            // laserLifetime 0.5, a shot can only land within about 12 units, which matches
            // laserRange.
            Vector2 aim = AiSteering.Intercept(toTarget, target.Body.linearVelocity, laserSpeed, out float arrive);
            if (arrive > laserLifetime)
            {
                return false;
            }
            // The test uses the surface radius alone, not the clearance, so shots that only skim
            // the atmosphere band still fire.
            if (well != null && AiSteering.SegmentHitsCircle(position, position + aim, well.Center, well.SurfaceRadius))
            {
                return false; // Would carry straight through the planet.
            }

            Vector2 direction = aim.normalized;
            var laser = new ProjectileSpec
            {
                damage = laserDamage,
                splashFraction = 0f,
                selfHitGrace = 0f,
                lifetime = laserLifetime,
                radius = 0.08f,
                visualScale = 0.7f,
                impactImpulse = 0.02f,
                brightness = 0.8f,
                stackDepth = 1,
                fromUfo = true,
            };
            // The muzzle is placed 0.2 beyond the hit radius so the laser starts outside its own
            // body.
            Vector2 muzzle = position + direction * (hitRadius + 0.2f);
            ProjectilePool.GetOrCreate().Fire(null, new Vector3(muzzle.x, muzzle.y, 0f), new Vector3(direction.x, direction.y, 0f) * laserSpeed, laser);
            LasersFired++;
            if (GameAudio.Instance != null)
            {
                GameAudio.Instance.Play(SoundCue.UfoLaser);
            }
            return true;
        }

        /// <summary>
        /// Passing false for shove gives a death with no impulse, as when it dies by ramming,
        /// presumably; the flash is the same either way.
        /// </summary>
        private void Die(bool shove = true)
        {
            alive = false;
            Kills++;
            Vector3 where = new Vector3(position.x, position.y, 0f);

            // Hide also clears alive and takes it off the Active list, so probes stop seeing it
            // before the blast and the event fire.
            Hide();
            timer = UnityEngine.Random.Range(respawnMin, respawnMax);

            BlastField.GetOrCreate().Detonate(where, new BlastSpec
            {
                radius = 1.4f,
                impulse = shove ? 1.2f : 0f,
                damage = 0f,
                flashColor = new Color(0.35f, 1f, 0.75f),
                flashIntensity = 8f,
                flashSize = 6.5f,
                flashDuration = 0.5f,
                flashRing = 1.4f,
                flashRays = 1.1f,
            });
            DropEnergyCube(where);
            if (GameAudio.Instance != null)
            {
                GameAudio.Instance.Play(SoundCue.ExplosionEnergy);
            }
            OnDestroyed?.Invoke(where);
        }

        private void DropEnergyCube(Vector3 where)
        {
            DebrisPool pool = DebrisPool.Instance;
            if (pool == null)
            {
                return;
            }

            // drops is never empty here, because SetDrops ignores empty input, though the
            // serialized array could still be emptied in the inspector.
            VoxelType type = drops[UnityEngine.Random.Range(0, drops.Length)];
            LastDrop = type;

            Material material = cubeMaterial;
            // With no material set, it borrows the first ship that can provide one for this voxel
            // type, so the cube matches ships' own.
            if (material == null && ships != null)
            {
                for (int i = 0; i < ships.Count && material == null; i++)
                {
                    if (ships[i] != null && ships[i].Grid != null)
                    {
                        material = ships[i].MaterialOf(type);
                    }
                }
            }

            // The cube inherits a little of the saucer's drift.
            Vector3 inflight = new Vector3(velocity.x, velocity.y, 0f) * 0.15f;
            pool.Spawn(
                where,
                Quaternion.identity,
                cubeSize,
                material,
                inflight,
                Vector3.zero,
                UnityEngine.Random.insideUnitCircle,
                0.5f,
                type,
                null);
        }

        private Vector2 ChooseEntryPoint()
        {
            Vector2 half = ToroidalWrap.ArenaHalfExtents;
            Vector2 aim = Vector2.zero;
            ShipVoxelBody target = Target;
            if (target != null)
            {
                aim = target.Body.worldCenterOfMass;
            }

            // On the side of the arena across from its target.
            var entry = new Vector2(
                -Mathf.Sign(aim.x == 0f ? UnityEngine.Random.value - 0.5f : aim.x) * (half.x - 2f),
                UnityEngine.Random.Range(-half.y + 2f, half.y - 2f));

            // Never into the planet.
            GravityWell well = GravityWell.Instance;
            // The entry is moved above the planet with 4 units of margin, more than the 2 that
            // triggered the move, so the new point never re-triggers the test.
            if (well != null && Vector2.Distance(entry, well.Center) < well.SurfaceRadius + planetClearance + 2f)
            {
                entry = (Vector2)well.Center + Vector2.up * (well.SurfaceRadius + planetClearance + 4f);
            }

            flipOffset = UnityEngine.Random.value * flipInterval * 2f;
            return entry;
        }

        private void Show()
        {
            if (meshRenderer != null)
            {
                meshRenderer.enabled = true;
            }
            if (!activeUfos.Contains(this))
            {
                activeUfos.Add(this);
            }
        }

        private void Hide()
        {
            alive = false;
            if (meshRenderer != null)
            {
                meshRenderer.enabled = false;
            }
            activeUfos.Remove(this);
        }

        private void BuildVisual()
        {
            if (!TryGetComponent(out meshFilter))
            {
                meshFilter = gameObject.AddComponent<MeshFilter>();
            }

            if (!TryGetComponent(out meshRenderer))
            {
                meshRenderer = gameObject.AddComponent<MeshRenderer>();
            }
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;

            mesh = new Mesh { name = "AlienUfoMesh" };
            var vertices = new List<Vector3>();
            var body = new List<int>();
            var dome = new List<int>();
            var windows = new List<int>();

            // The three discs step toward the camera by 0.01 each so the dome and windows draw
            // over the body without z-fighting.
            AddDisc(vertices, body, 20, hitRadius * 1.25f, 0f);
            AddDisc(vertices, dome, 20, hitRadius * 0.85f, -0.01f);
            AddDisc(vertices, windows, 20, hitRadius * 0.42f, -0.02f);

            // One extra triangle on the windows submesh, at the front of the canopy.
            int first = vertices.Count;
            vertices.Add(new Vector3(-0.12f, hitRadius * 1.1f, -0.025f));
            vertices.Add(new Vector3(0.12f, hitRadius * 1.1f, -0.025f));
            vertices.Add(new Vector3(0f, hitRadius * 1.65f, -0.025f));
            windows.Add(first);
            windows.Add(first + 2);
            windows.Add(first + 1);

            mesh.SetVertices(vertices);
            mesh.subMeshCount = 3;
            mesh.SetTriangles(body, 0);
            mesh.SetTriangles(dome, 1);
            mesh.SetTriangles(windows, 2);
            mesh.RecalculateBounds();
            meshFilter.sharedMesh = mesh;

            materials = new[]
            {
                MakeMaterial(new Color(0.2f, 0.95f, 0.65f) * 1.4f),
                MakeMaterial(new Color(0.08f, 0.35f, 0.55f)),
                MakeMaterial(new Color(0.9f, 1f, 0.85f) * 1.6f),
            };
            meshRenderer.sharedMaterials = materials;

            // WrapGhost is added at most once, even if Awake runs on an object that already has
            // one.
            if (gameObject.GetComponent<WrapGhost>() == null)
            {
                gameObject.AddComponent<WrapGhost>();
            }
        }

        private static void AddDisc(List<Vector3> verts, List<int> tris, int segments, float radius, float z)
        {
            int start = verts.Count;
            verts.Add(new Vector3(0f, 0f, z));
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                verts.Add(new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, z));
            }

            for (int i = 0; i < segments; i++)
            {
                tris.Add(start);
                // The winding is reversed from increasing angle so the faces point toward the
                // camera along −z.
                tris.Add(start + 1 + (i + 1) % segments);
                tris.Add(start + 1 + i);
            }
        }

        private static Material MakeMaterial(Color color)
        {
            Shader shader = Shader.Find(UnlitShaderName);
            if (shader == null)
            {
                // A fallback for when the URP unlit shader is not in the build. The colour then
                // goes through material.color, since that shader lacks _BaseColor.
                shader = Shader.Find("Unlit/Color");
            }
            var material = new Material(shader) { name = "AlienUfo_Runtime" };
            if (material.HasProperty(BaseColorId))
            {
                material.SetColor(BaseColorId, color);
            }
            else
            {
                material.color = color;
            }
            return material;
        }
    }
}
