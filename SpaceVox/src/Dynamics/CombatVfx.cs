using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// All combat particles, sparks and muzzle flashes.
    ///
    /// One pooled particle system, so a hundred simultaneous shots are a single
    /// draw call.
    ///
    /// It listens to the projectile pool and the blast field rather than being
    /// called from weapons, so nothing that fires has to know it exists.
    /// </summary>
    public class CombatVfx : MonoBehaviour
    {
        public const string SparkShaderName = "SpaceVox/Spark";

        // INSPECTOR FIELDS

        [SerializeField] private Material sparkMaterial;
        [SerializeField] private int maxSparks = 3000;

        [Tooltip("Sparks are drawn this far along Z, in front of the hulls.")]
        [SerializeField] private float sparkDepth = -0.5f;

        [Header("Bolt trail")]
        [SerializeField] private float trailSparksPerSecond = 24f;
        [SerializeField] private float trailSpread = 0.7f;
        [SerializeField] private float trailLifetime = 0.55f;
        [SerializeField] private float trailSize = 0.1f;

        [SerializeField] private Color[] trailColors = new Color[]
        {
            new Color(0.35f, 0.45f, 1.0f),
            new Color(0.65f, 0.30f, 1.0f),
            new Color(1.00f, 0.25f, 0.75f),
            new Color(1.00f, 0.60f, 0.20f),
        };

        [Header("Muzzle burst")]
        [SerializeField] private Color muzzleColor = new Color(1.0f, 0.55f, 0.15f);
        [SerializeField] private float muzzleIntensity = 8f;
        [SerializeField] private float muzzleSize = 2.4f;
        [SerializeField] private float muzzleDuration = 0.18f;
        [SerializeField] private int muzzleSparks = 8;

        [Header("Impact burst")]
        [SerializeField] private Color impactColor = new Color(1.0f, 0.5f, 0.2f);
        [SerializeField] private float impactIntensity = 5f;
        [SerializeField] private float impactSize = 2.2f;
        [SerializeField] private float impactDuration = 0.22f;
        [SerializeField] private int impactSparks = 14;

        [Tooltip("Small white-hot sparks thrown by every projectile impact, whatever it hits.")]
        [SerializeField] private int impactWhiteSparks = 12;
        [SerializeField] private float impactWhiteSparkSize = 0.08f;
        [SerializeField] private float impactWhiteSparkSpeed = 10f;

        [Header("Voxel pops: every destroyed voxel bursts in its own colour")]
        [SerializeField] private float popIntensity = 4f;
        [SerializeField] private float popSize = 1.7f;

        [Tooltip("Each pop's size is the base size times a random factor in this range.")]
        [SerializeField] private Vector2 popSizeRange = new Vector2(0.55f, 1.7f);

        [Tooltip("The same, for debris blowing up on the planet. These run bigger.")]
        [SerializeField] private Vector2 planetPopSizeRange = new Vector2(0.9f, 2.8f);
        [SerializeField] private float popDuration = 0.24f;
        [SerializeField] private int popSparks = 5;

        [Tooltip("How far a dark colour such as the hull is lifted toward its full-brightness hue so it still reads as light.")]
        [SerializeField, Range(0f, 1f)] private float popBrighten = 0.75f;

        [Header("Explosions")]
        [Tooltip("Sparks thrown by a detonation, per unit of its flash size.")]
        [SerializeField] private float sparksPerFlashSize = 6f;

        [Tooltip("Size of the pop when a ship scoops up a cube, as a fraction of a normal voxel pop.")]
        [SerializeField] private Vector2 scoopPopSizeRange = new Vector2(0.5f, 0.75f);

        // STATE

        public static CombatVfx Instance { get; private set; }

        private ParticleSystem sparks;
        private ParticleSystem.EmitParams emit;

        private ProjectilePool pool;
        private BlastField blasts;
        private DebrisPool debris;
        private Material runtimeMaterial;

        private float trailDebt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clears the static reference at load so a stale instance does not survive when play
            // mode starts without a domain reload.
            Instance = null;
        }

        public static CombatVfx GetOrCreate()
        {
            // Awake sets Instance as soon as the component is added, so the new component is
            // returned already registered.
            if (Instance != null) return Instance;

            GameObject go = new GameObject("CombatVfx");
            return go.AddComponent<CombatVfx>();
        }

        private void Awake()
        {
            // The last one to wake wins; an earlier instance keeps running but is no longer
            // reachable through Instance.
            Instance = this;
            BuildSparks();
        }

        private void Start()
        {
            pool = ProjectilePool.GetOrCreate();
            blasts = BlastField.GetOrCreate();

            pool.OnProjectileFired += HandleFired;
            pool.OnProjectileHit += HandleHit;
            blasts.OnDetonated += HandleDetonated;
            ShipVoxelBody.OnVoxelPopped += HandleVoxelPopped;
            DebrisScoop.OnAnyScooped += HandleScooped;

            // DebrisPool is not created here. If it does not exist yet at Start, debris pops are
            // never subscribed to.
            debris = DebrisPool.Instance;
            if (debris != null)
            {
                debris.OnDebrisPopped += HandleDebrisPopped;
            }
        }

        private void OnDestroy()
        {
            // Only clears Instance if it still points to this object, so destroying a replaced
            // instance leaves the current one in place.
            if (Instance == this) Instance = null;

            if (pool != null)
            {
                pool.OnProjectileFired -= HandleFired;
                pool.OnProjectileHit -= HandleHit;
            }

            if (blasts != null)
            {
                blasts.OnDetonated -= HandleDetonated;
            }

            ShipVoxelBody.OnVoxelPopped -= HandleVoxelPopped;
            DebrisScoop.OnAnyScooped -= HandleScooped;

            if (debris != null)
            {
                debris.OnDebrisPopped -= HandleDebrisPopped;
            }

            if (runtimeMaterial != null) Destroy(runtimeMaterial);
        }

        private void FixedUpdate()
        {
            if (pool == null || trailColors.Length == 0) return;

            // Trail emission is paced by fixed steps, not frame rate: the fractional remainder
            // carries over between steps. At 24 per second and a 0.02 s step, each step adds 0.48,
            // so about one step in two emits a spark per bolt.
            trailDebt += trailSparksPerSecond * Time.fixedDeltaTime;
            // Truncation keeps the fraction in trailDebt, so no spark is lost to rounding over
            // time. The same count is applied to every active bolt in this step.
            int count = (int)trailDebt;
            if (count <= 0) return;
            trailDebt -= count;

            IReadOnlyList<Projectile> active = pool.Active;
            for (int i = 0; i < active.Count; i++)
            {
                Projectile projectile = active[i];
                Vector3 velocity = projectile.Body.linearVelocity;
                float speed = velocity.magnitude;
                if (speed < 0.001f) continue;

                Vector3 heading = velocity / speed;
                // Perpendicular to the heading within the xy-plane, used to scatter sparks across
                // the bolt's width.
                Vector3 across = new Vector3(-heading.y, heading.x, 0f);

                for (int s = 0; s < count; s++)
                {
                    // Spread along the bolt so the streak reads as a line rather
                    // than a pin point.
                    Vector3 position = projectile.Body.position
                        - heading * (projectile.VisualLength * Random.Range(0.35f, 1.0f))
                        + across * (projectile.VisualWidth * Random.Range(-0.3f, 0.3f));

                    // A small share of the bolt's own velocity keeps the trail drifting with it,
                    // while the random disc term spreads it out.
                    Vector3 vel = velocity * 0.06f + (Vector3)(Random.insideUnitCircle * trailSpread);
                    Color color = trailColors[Random.Range(0, trailColors.Length)];

                    Emit(position, vel, color, trailLifetime * Random.Range(0.6f, 1.0f), trailSize * Random.Range(0.5f, 1f));
                }
            }
        }

        // PUBLIC API

        public int SparksEmitted { get; private set; } = 0;
        public int MuzzleBursts { get; private set; } = 0;

        public int ImpactBursts { get; private set; } = 0;
        public int ExplosionBursts { get; private set; } = 0;
        public int VoxelPops { get; private set; } = 0;

        public int DebrisPops { get; private set; } = 0;
        public int ScoopPops { get; private set; } = 0;
        public int SparksPerImpact => impactSparks + impactWhiteSparks;

        /// <summary>Colour of the most recent voxel pop, after lifting. Lets a test confirm it comes from the popped voxel rather than a fixed value.</summary>
        public Color LastPopColor { get; private set; }

        /// <summary>Velocity the most recent muzzle flash was carried at, from the ship firing it.</summary>
        public Vector3 LastMuzzleVelocity { get; private set; }

        /// <summary>Size of the most recent pop after it is scaled by its random factor. Lets a test confirm the size varies from pop to pop.</summary>
        public float LastPopSize { get; private set; }

        /// <summary>Sparks currently alive, for testing that a burst actually emitted.</summary>
        public int LiveSparks => sparks == null ? 0 : sparks.particleCount;

        public Material SparkMaterial => ResolveMaterial();

        // BURSTS

        /// <summary>
        /// Throws a cone of sparks from a point.
        ///
        /// Bodies are the flat xy-plane, so angles are measured about the z axis
        /// and come out as a disc rather than a sphere.
        /// </summary>
        public void Burst(Vector3 origin, Vector3 direction, float halfAngle,
                          int count, float minSpeed, float maxSpeed,
                          Color color, float lifetime, float size, float whiteMix = 0.3f)
        {
            Spray(origin, direction, halfAngle, count, minSpeed, maxSpeed,
                  color, lifetime, size, whiteMix);
        }

        // EVENT HANDLERS

        private void HandleFired(Vector3 position, Vector3 velocity)
        {
            MuzzleBursts++;

            // The most recently fired bolt is this shot, and it records the ship
            // doing the firing. Reading its velocity here means a test can fire
            // weapons from a ship moving at a set speed and confirm the flash
            // was carried as well as sent, without puppeting the weapon itself.
            Vector3 ownerVelocity = Vector3.zero;
            IReadOnlyList<Projectile> active = pool.Active;
            // Relies on the pool appending the new bolt before raising OnProjectileFired. With no
            // active bolt or no owner, the flash is not carried and stays at rest.
            if (active.Count > 0 && active[active.Count - 1].Owner != null)
            {
                ownerVelocity = active[active.Count - 1].Owner.Body.linearVelocity;
            }
            LastMuzzleVelocity = ownerVelocity;

            blasts.ShowFlash(position, muzzleColor, muzzleIntensity, muzzleSize,
                             muzzleDuration, 0f, 1f, ownerVelocity);

            // Throw the sparks out ahead of the muzzle, along the shot.
            Vector3 dir = velocity.sqrMagnitude > 1e-6f ? velocity.normalized : Vector3.up;
            Spray(position, dir, 35f, muzzleSparks, 2f, 6f, muzzleColor, 0.25f, 0.09f, 0.6f,
                  ownerVelocity);
        }

        private void HandleHit(Vector3 point, Vector3 direction)
        {
            ImpactBursts++;
            blasts.ShowFlash(point, impactColor, impactIntensity, impactSize,
                             impactDuration, 0.4f, 1f);

            // Toward the incoming shot, so the sparks visibly fly back the way
            // it came.
            Spray(point, -direction, 80f, impactSparks, 2f, 7f, impactColor, 0.45f, 0.11f, 0.6f);

            // A small, faster white-hot volley on every impact, whatever it
            // strikes: the shot vaporising into the target and forcing through
            // as light. Rides on the same event from every projectile kind, so
            // it is one drain that grows in proportion to the firepower in use.
            Spray(point, -direction, 110f, impactWhiteSparks, 3f, impactWhiteSparkSpeed,
                  Color.white, 0.5f, impactWhiteSparkSize, 0f);
        }

        private void HandleDetonated(Vector3 position, BlastSpec spec)
        {
            ExplosionBursts++;

            // Spark count scales with the blast's flash size. A flash size of 2 at 6 sparks per
            // unit throws 12.
            int count = Mathf.RoundToInt(spec.flashSize * sparksPerFlashSize);
            Spray(position, Vector3.up, 180f, count, 1.5f, 3f + spec.flashSize,
                  Brighten(spec.flashColor), 0.4f + spec.flashDuration, 0.14f, 0.3f);
        }

        private void HandleVoxelPopped(Vector3 position, VoxelType type, Color color)
        {
            // Pops need the blast field for their flash. Before Start has run, blasts is still
            // null, so an early event is dropped and not counted.
            if (blasts == null) return;
            VoxelPops++;
            Pop(position, color, popSizeRange);
        }

        private void HandleScooped(ShipVoxelBody ship, VoxelType type, Vector3 position)
        {
            if (blasts == null) return;
            ScoopPops++;
            Pop(position, VoxelPalette.ColorOf(type), scoopPopSizeRange);
        }

        private void HandleDebrisPopped(Vector3 position, Color color)
        {
            if (blasts == null) return;
            DebrisPops++;
            Pop(position, color, planetPopSizeRange);
        }

        /// <summary>
        /// The burst a single voxel makes when it leaves its ship or planet.
        ///
        /// A hull voxel's colour is mostly dark, so used as-is it would go out
        /// as a near-black flash. Lifting it toward its full-brightness hue
        /// keeps the hue and restores the brightness.
        ///
        /// The size is scaled by a random factor, so voxels that pop together do
        /// not all go out on the same scale.
        /// </summary>
        private void Pop(Vector3 position, Color color, Vector2 sizeRange)
        {
            // Size factor drawn from the range given by the caller: ship voxels, planet debris and
            // scoops each use their own range.
            float scale = Random.Range(sizeRange.x, sizeRange.y);

            Color colour = Brighten(color);
            LastPopColor = colour;
            LastPopSize = popSize * scale;

            // Duration and intensity move with the size a little, so bigger
            // pops also last and read as bigger rather than only wider.
            blasts.ShowFlash(
                position,
                colour,
                popIntensity * Mathf.Lerp(0.8f, 1.3f, Random.value),
                popSize * scale,
                popDuration * Mathf.Lerp(0.7f, 1.5f, Mathf.InverseLerp(sizeRange.x, sizeRange.y, scale)),
                0.35f * scale,
                0.5f);

            // Mostly the voxel's own colour, with a little white mixed in.
            Spray(position, Vector3.up, 180f,
                  Mathf.Max(2, Mathf.RoundToInt(popSparks * scale)),
                  1f, 3f + 2f * scale,
                  colour, 0.4f, 0.11f, 0.15f);
        }

        /// <summary>
        /// Scales the colour so its largest channel becomes 1, then blends toward that by
        /// popBrighten. For (0.2, 0.1, 0.05) the full-brightness hue is (1, 0.5, 0.25), and at 0.75
        /// the result is (0.8, 0.4, 0.2). Alpha is forced to 1 on the full colour.
        /// </summary>
        private Color Brighten(Color color)
        {
            // Floor of 0.05 keeps a black or near-black colour from dividing by zero. Such a
            // colour is scaled by at most 20x rather than blown up without limit.
            float max = Mathf.Max(color.maxColorComponent, 0.05f);
            Color full = new Color(color.r / max, color.g / max, color.b / max, 1f);
            return Color.Lerp(color, full, popBrighten);
        }

        private void Spray(Vector3 origin, Vector3 direction, float halfAngle,
                           int count, float minSpeed, float maxSpeed,
                           Color color, float lifetime, float size, float whiteMix,
                           Vector3 carried = default)
        {
            // Only the x and y of direction are used. A direction along z alone gives Atan2(0, 0)
            // = 0, which aims along +x.
            float baseAngle = Mathf.Atan2(direction.y, direction.x);

            for (int i = 0; i < count; i++)
            {
                // halfAngle is in degrees either side of the direction. 180 covers the whole disc.
                float angle = baseAngle + Random.Range(-halfAngle, halfAngle) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);

                float speed = Random.Range(minSpeed, maxSpeed);
                // carried adds the emitter's own motion, so sparks from a moving ship travel with
                // it.
                Vector3 velocity = carried + dir * speed;

                // Each spark gets its own random white blend, from none up to whiteMix. A whiteMix
                // of 0 keeps the colour exact.
                Color c = Color.Lerp(color, Color.white, Random.Range(0f, whiteMix));

                Emit(origin, velocity, c, lifetime * Random.Range(0.5f, 1f), size * Random.Range(0.5f, 1f));
            }
        }

        private void Emit(Vector3 position, Vector3 velocity, Color color, float lifetime, float size)
        {
            // Every spark is flattened onto the fixed draw depth with no z motion, whatever
            // position and velocity the caller passed in.
            position.z = sparkDepth;
            velocity.z = 0f;

            emit.position = position;
            emit.velocity = velocity;
            emit.startColor = color;
            emit.startLifetime = lifetime;
            emit.startSize = size;

            // Once maxSparks are alive, the particle system emits nothing more, but the counter
            // below still rises.
            sparks.Emit(emit, 1);
            SparksEmitted++;
        }

        // BUILD

        private void BuildSparks()
        {
            GameObject psObj = new GameObject("Sparks");
            psObj.transform.SetParent(transform, false);

            sparks = psObj.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem may start playing under default settings. It is
            // stopped and cleared before being configured, then started again at the end.
            sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = sparks.main;
            main.playOnAwake = false;
            main.loop = true;
            // World space keeps live sparks where they were emitted when this object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = maxSparks;
            // Start speed and gravity are zeroed so motion comes only from the velocity passed to
            // each emit.
            main.startSpeed = 0f;
            main.gravityModifier = 0f;

            // Nothing is emitted automatically; every particle is added by code.
            var emission = sparks.emission;
            emission.enabled = false;

            var shape = sparks.shape;
            shape.enabled = false;

            var sizeOverLife = sparks.sizeOverLifetime;
            sizeOverLife.enabled = true;
            // Each particle shrinks linearly to 20% of its start size over its lifetime.
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(
                1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

            var colorOverLife = sparks.colorOverLifetime;
            colorOverLife.enabled = true;
            Gradient gradient = new Gradient();
            // White keys leave the per-particle start colour unchanged; only the alpha fades from
            // 1 to 0.
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            colorOverLife.color = gradient;

            ParticleSystemRenderer renderer = psObj.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Runs during Awake, so a missing inspector material already causes the runtime
            // material to be created here.
            renderer.sharedMaterial = ResolveMaterial();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            emit = new ParticleSystem.EmitParams();
            sparks.Play();
        }

        private Material ResolveMaterial()
        {
            // An assigned material is used as-is and is never destroyed here. Only the runtime
            // material is owned and cleaned up in OnDestroy.
            if (sparkMaterial != null) return sparkMaterial;

            if (runtimeMaterial == null)
            {
                Shader shader = Shader.Find(SparkShaderName);

                // Fall back to URP's own particle shader rather than vanishing
                // entirely if our shader ever fails to compile.
                if (shader == null)
                {
                    shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                }

                runtimeMaterial = new Material(shader) { name = "Spark_Runtime" };
            }

            return runtimeMaterial;
        }
    }
}
