/*
 * Turns one pilot's ship events into the values a portrait renderer reads each frame. Start takes
 * the configured match or the singleton and listens for rounds; each round start binds to ship
 * number `player`, whose damage, grid-rebuild and destruction events feed hull figures, shake and
 * flinch state. Mood is recomputed through PilotPortraitLogic whenever hull, flinch or victory
 * changes, and OnMoodChanged fires only on a real change. Update ends flinches, decays shake into
 * a random offset, moves the particle pool, and while the pilot is critical keeps spawning sparks
 * and flickering arcs.
 */
using System;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Cosmetic expression and impact-flinch state for one pilot's cockpit portrait.
    /// Listens to the existing match/damage events and exposes mood plus a 2D shake
    /// offset, particles and arcs in 0..1 card space - a pure readout layered over the
    /// portrait that does not touch simulation or network state.
    /// </summary>
    public class PilotPortraitController : MonoBehaviour
    {
        /// <summary>
        /// Size of the particle ring buffer. Emit overwrites slots in order whether or not they are
        /// still alive, so a 44-particle burst landing on top of live sparks can cut the oldest
        /// ones short.
        /// </summary>
        public const int MaxParticles = 72;
        /// <summary>
        /// Arcs are stored flat in arcPoints at index arc * ArcPoints + i, so 3 arcs of 6 points
        /// take 18 entries.
        /// </summary>
        public const int ArcCount = 3;
        public const int ArcPoints = 6;

        [SerializeField] private MatchManager match;
        /// <summary>
        /// Index into match.Ships; an index out of range binds no ship, and the hull then reads as
        /// full.
        /// </summary>
        [SerializeField] private int player;

        public int Player => player;

        [Tooltip("The art for this pilot. Empty slots show generated placeholders.")]
        [SerializeField] private PilotPortraitSet portraits;
        public PilotPortraitSet Portraits => portraits;

        [SerializeField, Tooltip(
             "Length of the flinch when the art has no flinch animation. With one, "
             + "the flinch lasts one pass of it.")]
        private float flinchDuration = 0.3f;

        /// <summary>
        /// Strength is damage divided by this value, clamped to 0..1: 9 damage gives 0.3. Zero or a
        /// negative value turns shake off.
        /// </summary>
        [SerializeField, Tooltip(
             "Damage in one moment that shakes the card as hard as it goes. A base "
             + "shot with splash is about 9.")]
        private float fullShakeDamage = 30f;

        /// <summary>
        /// Seconds for shake to fall linearly from 1 to 0; zero or less clears it on the next
        /// frame.
        /// </summary>
        [SerializeField] private float shakeDecayTime = 0.35f;

        public ShipVoxelBody Ship => ship;
        private ShipVoxelBody ship;

        private bool flinching;
        private bool victorious;
        private float flinchUntil;
        /// <summary>
        /// Start time of the current flinch; FrameIndex counts the one-shot flinch animation from
        /// here.
        /// </summary>
        private float flinchStart;
        private float signalLostAt;
        private float nextSparkTime;
        private float nextArcTime;
        private float arcsOnUntil;
        private int nextParticle;

        public PilotMood Mood { get; private set; }
        /// <summary>
        /// Once the signal is lost, no effect is shown whatever the mood.
        /// </summary>
        public PortraitFx Fx => SignalLost ? PortraitFx.None : PilotPortraitLogic.FxFor(Mood);
        public bool SignalLost { get; private set; }

        public float SignalLostAge => SignalLost ? Time.time - signalLostAt : 0f;
        public float HullFraction { get; private set; } = 1f;
        public float FlinchGlow
        {
            get
            {
                if (!flinching) return 0f;
                // Share of the flinch still to run, from 1 at the hit down to 0: with a 0.3 s
                // flinch, 0.15 s in gives 0.5. The Max only guards against dividing by a zero
                // duration.
                return Mathf.Clamp01(
                    (flinchUntil - Time.time) / Mathf.Max(FlinchDuration, 0.0001f));
            }
        }
        public int CrackStage { get; private set; }
        public int VoxelsLost { get; private set; }
        public float DamageGlow =>
            SignalLost ? 0f : PilotPortraitLogic.DamageGlow(HullFraction, VoxelsLost);

        /// <summary>Critical = the base mood is Panicked, unless the signal is lost or
        /// the pilot has won.</summary>
        public bool IsCritical =>
            !SignalLost
            && Mood != PilotMood.Victory
            && PilotPortraitLogic.BaseMood(HullFraction, VoxelsLost) == PilotMood.Panicked;

        /// <summary>The flinch runs for exactly one pass of the sheet, so swapping in
        /// a longer or faster one cannot cut it off or leave it held.</summary>
        public float FlinchDuration
        {
            get
            {
                // One pass of the flinch frames, e.g. 6 frames at 12 fps gives 0.5 s; with no
                // frames or no set, the serialized flinchDuration is used.
                float clip = portraits != null ? portraits.Duration(PilotMood.Flinch) : 0f;
                return clip > 0f ? clip : flinchDuration;
            }
        }

        public int FrameIndex
        {
            get
            {
                if (portraits == null) return 0;
                int count = portraits.FrameCount(Mood);
                bool loop = PilotPortraitSet.Loops(Mood);
                // Looping moods run on absolute time, so a mood switch does not restart them; the
                // flinch counts from its own start so it always opens on frame 0.
                float elapsed = loop ? Time.time : Time.time - flinchStart;
                return PilotPortraitSet.FrameAt(elapsed, portraits.framesPerSecond, count, loop);
            }
        }

        public Vector2 ShakeOffset { get; private set; }
        public float Shake { get; private set; }
        public float LastImpactStrength { get; private set; }
        public int ImpactCount { get; private set; }

        public bool ArcsVisible { get; private set; }

        /// <summary>Read-only view of the particle pool for the renderer.</summary>
        public PortraitParticle[] Particles => particles;
        public Vector2[] ArcPointBuffer => arcPoints;

        public event Action<PilotMood> OnMoodChanged;
        public event Action<float> OnImpact;
        public event Action OnSignalLost;

        public int LiveParticleCount
        {
            get
            {
                // Walks the whole pool on every read, so the cost is MaxParticles checks per call.
                int live = 0;
                for (int i = 0; i < particles.Length; i++) if (particles[i].life > 0f) live++;
                return live;
            }
        }

        /// <param name="owner">MatchManager to listen to; pass null to fall back to the
        /// singleton at Start (the normal cockpit/pilot-test case).</param>
        public void Configure(MatchManager owner, int playerIndex, PilotPortraitSet set)
        {
            // Start reads match only once, so this has to be called before Start to take effect.
            match = owner;
            player = playerIndex;
            portraits = set;
        }

        /// <summary>
        /// Swap in an art set. Frames of the old set are never cached, so a new one is
        /// simply read the moment it is assigned.
        /// </summary>
        public void SetPortraits(PilotPortraitSet set)
        {
            portraits = set;
        }

        public void Bind(ShipVoxelBody target)
        {
            // Removes the previous ship's handlers first, so binding the same ship again on a new
            // round does not subscribe twice.
            Unbind();

            ship = target;
            if (ship != null)
            {
                ship.OnDamaged += HandleDamaged;
                ship.OnGridRebuilt += RefreshHull;
                ship.OnShipDestroyed += HandleShipDestroyed;
            }

            // Per-ship state is reset for the new ship; ImpactCount and LastImpactStrength are
            // left untouched, and RefreshHull below settles the mood.
            SignalLost = false;
            flinching = false;
            victorious = false;
            Shake = 0f;
            ShakeOffset = Vector2.zero;
            ArcsVisible = false;
            for (int i = 0; i < particles.Length; i++) particles[i].life = 0f;
            RefreshHull();
        }

        private void Unbind()
        {
            if (ship == null) return;
            ship.OnDamaged -= HandleDamaged;
            ship.OnGridRebuilt -= RefreshHull;
            ship.OnShipDestroyed -= HandleShipDestroyed;
            ship = null;
        }

        private void Start()
        {
            if (match == null) match = MatchManager.Instance;
            if (match == null) return;
            match.OnRoundStarted += HandleRoundStarted;
            match.OnRoundEnded += HandleRoundEnded;

            // A round may already be running or even finished by the time this object
            // becomes active; bind immediately rather than waiting for the next event so
            // shake/flinch respond on the very first impact.
            if (match.Ships.Count > player) HandleRoundStarted();
        }

        private void OnDestroy()
        {
            Unbind();
            if (match == null) return;
            match.OnRoundStarted -= HandleRoundStarted;
            match.OnRoundEnded -= HandleRoundEnded;
        }

        private void HandleRoundStarted()
        {
            // A null ship makes RefreshHull report a full hull with no losses.
            Bind(player >= 0 && player < match.Ships.Count ? match.Ships[player] : null);
        }

        private void HandleRoundEnded(int winner)
        {
            // Any other winner clears victory. A win ends a running flinch so the Victory mood can
            // show.
            victorious = winner == player;
            if (victorious) flinching = false;
            RefreshMood();
        }

        private void HandleShipDestroyed()
        {
            // Ignores repeat destruction events, so signalLostAt keeps the first moment and
            // OnSignalLost fires once per binding.
            if (SignalLost) return;
            SignalLost = true;
            signalLostAt = Time.time;
            flinching = false;
            ArcsVisible = false;
            for (int i = 0; i < particles.Length; i++) particles[i].life = 0f;
            RefreshMood();
            OnSignalLost?.Invoke();
        }

        private void HandleDamaged(float damage, Vector3 position)
        {
            if (SignalLost) return;
            float strength = PilotPortraitLogic.ShakeForDamage(damage, fullShakeDamage);
            LastImpactStrength = strength;
            ImpactCount++;
            // Hits add up but are capped at 1: two hits of 0.3 in one frame give 0.6. OnImpact
            // still fires after a win; only the flinch is skipped.
            Shake = Mathf.Min(1f, Shake + strength);
            OnImpact?.Invoke(strength);

            if (victorious) return;

            // A flinch already in flight plays out; further hits during it only
            // add shake.
            if (flinching)
            {
                return;
            }
            flinching = true;
            flinchStart = Time.time;
            // The length is read at the hit, so changing the art mid-flinch does not stretch a
            // flinch already running.
            flinchUntil = flinchStart + FlinchDuration;
            RefreshMood();
            // Burst strength ranges from 0.35 to 1; a 0.3 hit gives 0.545, which Burst turns into
            // 34 particles.
            Burst(0.35f + strength * 0.65f);
        }

        private void RefreshHull()
        {
            if (ship == null || ship.Grid == null)
            {
                HullFraction = 1f;
                VoxelsLost = 0;
            }
            else
            {
                // A ship with no starting voxels reads as 0%, which is Panicked.
                HullFraction = ship.StartingVoxelCount > 0
                    ? (float)ship.Grid.Count / ship.StartingVoxelCount
                    : 0f;
                // Clamped so a grid that grows past its start counts as no loss.
                VoxelsLost = Mathf.Max(0, ship.StartingVoxelCount - ship.Grid.Count);
            }

            CrackStage = PilotPortraitLogic.CrackStage(HullFraction, VoxelsLost);
            RefreshMood();
        }

        private void RefreshMood()
        {
            var next = PilotPortraitLogic.Resolve(HullFraction, VoxelsLost, flinching, victorious);
            if (next == Mood) return;
            Mood = next;
            OnMoodChanged?.Invoke(next);
        }

        private void Update()
        {
            float now = Time.time;
            float dt = Time.deltaTime;

            // The flinch ends on the first frame at or past flinchUntil, and the mood drops back
            // to the base or victory mood.
            if (flinching && now >= flinchUntil)
            {
                flinching = false;
                RefreshMood();
            }

            if (Shake > 0f)
            {
                // A fresh random offset each frame, within a circle whose radius is the current
                // shake, in card units.
                ShakeOffset = UnityEngine.Random.insideUnitCircle * Shake;
                Shake = shakeDecayTime > 0f
                    ? Mathf.MoveTowards(Shake, 0f, dt / shakeDecayTime)
                    : 0f;
            }
            else
            {
                ShakeOffset = Vector2.zero;
            }

            StepParticles(dt);

            bool critical = IsCritical;
            if (critical && now >= nextSparkTime)
            {
                // While critical, sparks come in bursts every 0.05 to 0.22 seconds.
                nextSparkTime = now + UnityEngine.Random.Range(0.05f, 0.22f);
                EmitSparks();
            }

            if (critical && now >= nextArcTime)
            {
                // Arcs are checked every 0.05 s, and their points are rolled again on every check
                // while they show, so they crackle.
                nextArcTime = now + 0.05f;
                // Roll gaps after an on-window so the electricity flickers on and off
                // instead of holding steady.
                if (now >= arcsOnUntil + 0.12f && UnityEngine.Random.value < 0.45f)
                {
                    // A new window of 0.08 to 0.25 s opens only once the last one has ended and
                    // 0.12 s have passed, and then only with a 45% chance per check.
                    arcsOnUntil = now + UnityEngine.Random.Range(0.08f, 0.25f);
                }
                ArcsVisible = now < arcsOnUntil;
                if (ArcsVisible) RollArcs();
            }
            else if (!critical)
            {
                ArcsVisible = false;
            }
        }

        private void StepParticles(float dt)
        {
            for (int i = 0; i < particles.Length; i++)
            {
                if (particles[i].life <= 0f) continue;
                particles[i].life -= dt;
                particles[i].velocity.y += 1.6f * dt; // light gravity so sparks fall
                particles[i].position += particles[i].velocity * dt;
                // Card-space bounds (0..1, same space as particle.position): sparks
                // leaving the portrait card die instead of drawing over the scene.
                var p = particles[i].position;
                // Any particle leaving the 0..1 card on either axis dies at once.
                if (p.x < 0f || p.x > 1f || p.y < 0f || p.y > 1f)
                {
                    particles[i].life = 0f;
                }
            }
        }

        /// <summary>
        /// Allocated once and reused; emitting never allocates.
        /// </summary>
        private readonly PortraitParticle[] particles = new PortraitParticle[MaxParticles];

        private void Emit(Vector2 position, Vector2 velocity, float life, float size, Color color)
        {
            particles[nextParticle] = new PortraitParticle
            {
                position = position,
                velocity = velocity,
                life = life,
                maxLife = life,
                size = size,
                color = color,
            };
            // Wraps to slot 0 after the last slot, so the oldest particle is always the next to be
            // replaced.
            nextParticle = (nextParticle + 1) % particles.Length;
        }

        private void Burst(float strength)
        {
            int count = Mathf.RoundToInt(Mathf.Lerp(22f, 44f, strength));
            // A burst starts at the left or right edge of the card, picked at random, somewhere
            // between 30% and 60% of its height.
            var origin = new Vector2(UnityEngine.Random.value < 0.5f ? 0.12f : 0.88f,
                                     UnityEngine.Random.Range(0.30f, 0.60f));
            for (int i = 0; i < count; i++)
            {
                var direction = UnityEngine.Random.insideUnitCircle.normalized;
                // Harder hits throw sparks faster: the multiplier runs from 0.95 at the weakest
                // burst to 1.6 at the strongest.
                float speed = UnityEngine.Random.Range(0.6f, 2.2f) * (0.6f + strength);
                var color = Color.Lerp(new Color(1f, 0.55f, 0.1f), Color.white,
                                       UnityEngine.Random.value);
                Emit(origin, direction * speed, UnityEngine.Random.Range(0.20f, 0.45f),
                     UnityEngine.Random.Range(0.03f, 0.075f), color);
            }
        }

        private void EmitSparks()
        {
            var origin = new Vector2(UnityEngine.Random.Range(0.7f, 0.95f),
                                     UnityEngine.Random.Range(0.45f, 0.8f));
            // The integer Range excludes its upper bound, so each spark burst has 4 to 9
            // particles.
            int count = UnityEngine.Random.Range(4, 10);
            for (int i = 0; i < count; i++)
            {
                // The horizontal speed leans left, and the vertical speed is set against the
                // direction the per-frame gravity pushes, so sparks shoot off and then fall back.
                var velocity = new Vector2(UnityEngine.Random.Range(-0.9f, 0.3f),
                                           UnityEngine.Random.Range(-1.1f, -0.1f));
                var color = Color.Lerp(new Color(1f, 0.9f, 0.3f), Color.white,
                                       UnityEngine.Random.value * 0.6f);
                Emit(origin, velocity, UnityEngine.Random.Range(0.3f, 0.65f),
                     UnityEngine.Random.Range(0.022f, 0.045f), color);
            }
        }

        private readonly Vector2[] arcPoints = new Vector2[ArcCount * ArcPoints];

        private void RollArcs()
        {
            for (int arc = 0; arc < ArcCount; arc++)
            {
                var start = new Vector2(UnityEngine.Random.Range(0.72f, 0.98f),
                                        UnityEngine.Random.Range(0.35f, 0.9f));
                var end = start + new Vector2(UnityEngine.Random.Range(-0.3f, 0.05f),
                                              UnityEngine.Random.Range(-0.3f, 0.3f));
                for (int i = 0; i < ArcPoints; i++)
                {
                    float t = i / (float)(ArcPoints - 1);
                    // Endpoints stay on the straight line between start and end; only the four
                    // inner points are jittered, by up to 0.06.
                    Vector2 jitter = (i == 0 || i == ArcPoints - 1)
                        ? Vector2.zero
                        : UnityEngine.Random.insideUnitCircle * 0.06f;
                    arcPoints[arc * ArcPoints + i] = Vector2.Lerp(start, end, t) + jitter;
                }
            }
        }
    }
}
