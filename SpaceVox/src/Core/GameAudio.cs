using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// The game's sound. Plays weapon fire, movement, impacts and destruction,
    /// and pitch-scales weapons as they gain power.
    ///
    /// Cues come as samples from a SoundLibrary, with pitch and gain applied on
    /// top of them. A library with no clips in a cue is not an error; that cue
    /// falls back to a synthesised version, which keeps the build audible before
    /// sounds are imported.
    /// </summary>
    public class GameAudio : MonoBehaviour
    {
        public static GameAudio Instance { get; private set; }

        /// <summary>
        /// Clears the static on play-mode start so a stale instance does not survive when domain
        /// reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
        }

        /// <summary>
        /// The imported sounds. Set from the inspector or through <see cref="SetLibrary"/>;
        /// without one the game plays its synthesised cues.
        /// </summary>
        [SerializeField] private SoundLibrary library;

        public SoundLibrary Library => library;

        /// <summary>Master gain for every voice below.</summary>
        [SerializeField, Range(0f, 1f)] private float sfxVolume = 0.7f;
        public float SfxVolume => sfxVolume;

        public void SetLibrary(SoundLibrary sounds) => library = sounds;

        [Tooltip("Voices for weapons, explosions, pickups and the interface.")]
        [SerializeField] private int voices = 12;

        [Tooltip("Separate voices for pops and impacts, so a burst of them never cuts off a shot.")]
        [SerializeField] private int popVoices = 8;

        private AudioClip synthThrusterLoop;
        private AudioClip energyPickup;
        private AudioClip weaponPickup;
        private AudioClip synthShieldOn;
        private AudioClip synthShieldHit;

        private AudioSource[] sources;
        private AudioSource[] popSources;
        private int nextVoice;
        private int nextPopVoice;

        /// <summary>Synthesised weapon clips, built on first use and cached by depth.</summary>
        private readonly AudioClip[] weaponClips = new AudioClip[AudioTuning.MaxWeaponDepth + 1];

        /// <summary>How many times each cue has played.</summary>
        private readonly int[] cuePlays = new int[SoundLibrary.CueCount];

        /// <summary>When each cue last played, in unscaled time, for the rate limit.</summary>
        private readonly float[] cueLastPlayed = new float[SoundLibrary.CueCount];

        public int CuePlays(SoundCue cue) => cuePlays[(int)cue];
        public int WeaponShotsPlayed { get; private set; }
        public int PickupsPlayed { get; private set; }
        public int LastWeaponDepth { get; private set; }
        public AudioClip LastWeaponClip { get; private set; }
        public float LastWeaponPitch { get; private set; } = 1f;
        public AudioClip LastCueClip { get; private set; }

        /// <summary>Whether the library carries samples for a cue.</summary>
        public bool HasCue(SoundCue cue)
        {
            var set = library != null ? library.Cue(cue) : null;
            return set != null && set.HasClips;
        }

        /// <summary>Running engines. Loops, so it does not go through <see cref="Play"/>.</summary>
        public AudioClip ThrusterLoop
        {
            get
            {
                if (library != null && library.thrusterLoop != null)
                    return library.thrusterLoop;
                // The synthesised loop is built once, only when the library has no thruster
                // sample.
                if (synthThrusterLoop == null)
                    synthThrusterLoop = ChipSynth.ToClip("ThrusterLoop",
                        ChipSynth.RenderThrusterLoop(ChipSynth.SampleRate), ChipSynth.SampleRate);
                return synthThrusterLoop;
            }
        }

        /// <summary>
        /// The weapon voice for a depth. The point of a deeper stack is a different
        /// weapon, not just a louder one, so each depth has its own waveform and
        /// envelope rather than the same shot pitch-shifted.
        /// </summary>
        public AudioClip WeaponClip(int depth)
        {
            // Clamping keeps the index within the nine-slot cache whatever depth a caller passes.
            depth = AudioTuning.ClampDepth(depth);
            if (weaponClips[depth] == null)
                weaponClips[depth] = ChipSynth.ToClip("WeaponFire_" + depth,
                    ChipSynth.RenderWeapon(depth, ChipSynth.SampleRate),
                    ChipSynth.SampleRate);
            return weaponClips[depth];
        }

        /// <summary>
        /// Weapon fire at a depth: a sample from the library's set for that depth,
        /// or the synthesised clip when there is none.
        /// </summary>
        public void PlayWeapon(int depth)
        {
            // Depth is raised to 1 before the volume and library lookups, while LastWeaponDepth is
            // also clamped to the synth range.
            depth = Mathf.Max(1, depth);
            WeaponShotsPlayed++;
            LastWeaponDepth = AudioTuning.ClampDepth(depth);
            float volume = AudioTuning.WeaponVolume(depth);
            SoundSet set = library != null ? library.WeaponSet(depth) : null;
            AudioClip clip;
            float take;
            if (set != null)
            {
                clip = set.Pick();
                // Depths beyond the recorded sets reuse the deepest one, pitched down.
                LastWeaponPitch = DeepStackPitch(depth, library.weaponsByDepth.Length)
                                  * Jitter(set.pitchJitter);
                take = set.volume;
            }
            else
            {
                // No library: the synthesised clip with a slight pitch wobble per shot.
                clip = WeaponClip(depth);
                LastWeaponPitch = Jitter(0.03f);
                take = 1f;
            }
            LastWeaponClip = clip;
            PlayOn(sources, ref nextVoice, LastWeaponClip, volume * take, LastWeaponPitch);
        }

        /// <summary>
        /// Each depth beyond the recorded ones drops the shot by a fixed step,
        /// never below 0.6.
        /// </summary>
        public static float DeepStackPitch(int depth, int recordedDepths)
        {
            // Example: recordedDepths 3, depth 5 gives extra 2, pitch 1 - 0.12 = 0.88; from depth
            // 10 upward the result stays at the 0.6 floor.
            int extra = Mathf.Max(0, depth - Mathf.Max(1, recordedDepths));
            return Mathf.Max(0.6f, 1f - PitchPerExtraDepth * extra);
        }

        // How long each cue must rest between plays. The pops and the hull
        // impacts come in bursts - a vaporising clump fires dozens at once -
        // and without a limit the sound is grains of noise.
        private const float PopInterval = 0.045f;
        private const float ImpactInterval = 0.05f;
        private const float BlastInterval = 0.09f;
        private const float UfoLaserInterval = 0.12f;
        private const float ShieldHitInterval = 0.08f;
        private const float UiPlaceInterval = 0.04f;
        private const float PitchPerExtraDepth = 0.06f;

        /// <summary>The gain of a synthesised cue.</summary>
        public const float SynthCueVolume = 0.5f;

        /// <summary>How long each cue is held off after playing, in seconds.</summary>
        public static float MinInterval(SoundCue cue)
        {
            switch (cue)
            {
                case SoundCue.DroneLaser: return UfoLaserInterval;
                case SoundCue.ShieldDeflect: return ShieldHitInterval;
                case SoundCue.VoxelPop:
                case SoundCue.DebrisPop: return PopInterval;
                case SoundCue.Impact: return ImpactInterval;
                case SoundCue.CrewBreach:
                case SoundCue.ExplosionEnergy:
                case SoundCue.ExplosionWeapon:
                case SoundCue.ExplosionCore:
                case SoundCue.ExplosionThruster: return BlastInterval;
                case SoundCue.UfoLaser: return UfoLaserInterval;
                case SoundCue.ShieldHit: return ShieldHitInterval;
                case SoundCue.UiPlace: return UiPlaceInterval;
                default: return 0f;
            }
        }

        /// <summary>Plays a sound cue, falling back to its synthesised version when the
        /// library has no sample. Returns false when the rate limit held it back.</summary>
        public bool Play(SoundCue cue)
        {
            // Burst rate limit, in unscaled time. Only the cues listed in
            // MinInterval are capped.
            int index = (int)cue;
            float now = Time.unscaledTime;
            float limit = MinInterval(cue);
            // The first play of a cue is never held back, because cueLastPlayed starts at zero and
            // cuePlays guards it. Example: a pop at 10.00s blocks further pops until 10.045s.
            if (limit > 0f && cuePlays[index] > 0 && now - cueLastPlayed[index] < limit)
                return false;

            // A round start right after a ship-lost announcement is not layered on top of it.
            if (cue == SoundCue.RoundStart && cuePlays[(int)SoundCue.SignalLost] > 0
                                           && now - cueLastPlayed[(int)SoundCue.SignalLost] < 1f)
                return false;

            // Count and timestamp are recorded before the clip is chosen, so a cue with no sample
            // and no synth clip still counts as played and still starts its rest interval.
            cuePlays[index]++;
            cueLastPlayed[index] = now;
            SoundSet set = library != null ? library.Cue(cue) : null;
            if (set == null || !set.HasClips)
            {
                // No sample for this cue: fall back to the synthesised version, which
                // keeps the build audible before an imported sound exists.
                LastCueClip = SynthCue(cue);
                if (LastCueClip != null)
                {
                    if (cue == SoundCue.DroneLaser || cue == SoundCue.ShieldDeflect)
                        PlayOn(popSources, ref nextPopVoice, LastCueClip, 0.35f, Jitter(0.05f));
                    // Synthesised pops and impacts keep to the burst pool too, like their samples.
                    else if (cue == SoundCue.VoxelPop || cue == SoundCue.DebrisPop || cue == SoundCue.Impact)
                        PlayOn(popSources, ref nextPopVoice, LastCueClip, SynthCueVolume, Jitter(0.02f));
                    else
                        PlayOn(sources, ref nextVoice, LastCueClip, SynthCueVolume, Jitter(0.02f));
                }
                return true;
            }

            LastCueClip = set.Pick();
            // Pops and impacts are many and fire as a burst, so they take a separate
            // voice pool and never steal the voice of a weapon shot.
            if (cue == SoundCue.VoxelPop || cue == SoundCue.DebrisPop || cue == SoundCue.Impact
                || cue == SoundCue.UfoLaser || cue == SoundCue.ShieldHit)
                PlayOn(popSources, ref nextPopVoice, LastCueClip, set.volume,
                       Jitter(set.pitchJitter));
            else
                PlayOn(sources, ref nextVoice, LastCueClip, set.volume,
                       Jitter(set.pitchJitter));
            return true;
        }

        private readonly AudioClip[] synthCues = new AudioClip[SoundLibrary.CueCount];
        private readonly bool[] synthCueTried = new bool[SoundLibrary.CueCount];

        public AudioClip SynthCue(SoundCue cue)
        {
            int index = (int)cue;
            // The tried flag stops a cue whose render returns null from being re-rendered on every
            // play; it stays null for the life of this object.
            if (synthCues[index] != null || synthCueTried[index])
                return synthCues[index];
            synthCueTried[index] = true;
            float[] samples = ChipSynth.RenderCue(cue, ChipSynth.SampleRate);
            if (samples != null)
                synthCues[index] = ChipSynth.ToClip("Synth_" + cue, samples, ChipSynth.SampleRate);
            return synthCues[index];
        }

        /// <summary>Which cue a voxel of this type makes when it is destroyed.</summary>
        public static SoundCue CueForDestroyed(VoxelType type)
        {
            switch (type)
            {
                case VoxelType.Core: return SoundCue.ExplosionCore;
                case VoxelType.Energy: return SoundCue.ExplosionEnergy;
                case VoxelType.Weapon: return SoundCue.ExplosionWeapon;
                case VoxelType.Thruster: return SoundCue.ExplosionThruster;
                case VoxelType.Crew:
                case VoxelType.SlaveCrew:
                    return SoundCue.CrewBreach;
                default: return SoundCue.VoxelPop;
            }
        }

        public static SoundCue CueForPickup(VoxelType type)
        {
            switch (type)
            {
                case VoxelType.Energy: return SoundCue.PickupEnergy;
                case VoxelType.Core: return SoundCue.PickupCore;
                case VoxelType.Crew:
                case VoxelType.SlaveCrew:
                    return SoundCue.PickupCrew;
                default: return SoundCue.PickupGraft;
            }
        }

        public void PlayPickup(VoxelType type)
        {
            PickupsPlayed++;
            SoundCue cue = CueForPickup(type);
            Play(cue);
            // Play has already sounded the sample; the chime below only covers the no-sample case.
            // Play's rate limit does not apply to the chime.
            if (HasCue(cue)) return;
            // Without a sample, a synthesised chime stands in.
            if (type == VoxelType.Energy)
            {
                if (energyPickup == null)
                    energyPickup = ChipSynth.ToClip("PickupEnergy",
                        ChipSynth.RenderPickup(1f, ChipSynth.SampleRate), ChipSynth.SampleRate);
                PlayOn(sources, ref nextVoice, energyPickup, 0.6f, 1f);
                return;
            }
            // Every non-energy pickup type shares this one chime.
            if (weaponPickup == null)
                weaponPickup = ChipSynth.ToClip("PickupWeapon",
                    ChipSynth.RenderPickup(0.2f, ChipSynth.SampleRate), ChipSynth.SampleRate);
            PlayOn(sources, ref nextVoice, weaponPickup, 0.6f, 1f);
        }

        private void Awake()
        {
            // A second GameAudio would overwrite Instance; OnDestroy only clears it if it still
            // points here.
            Instance = this;
            sources = CreateVoices(voices);
            popSources = CreateVoices(popVoices);
            // Every depth has its own clip, so depths 1 to 8 are built here
            // rather than on the first shot.
            for (int d = 1; d <= AudioTuning.MaxWeaponDepth; d++)
                WeaponClip(d);
        }

        private void Start()
        {
            // Static events hold a reference to this object, so each subscription is paired with
            // the removal in OnDestroy.
            ShipVoxelBody.OnVoxelPopped += HandleVoxelPopped;
            EnergyShield.OnAnyActivated += HandleShieldOn;
            EnergyShield.OnAnyAbsorbed += HandleShieldHit;
            ShipSpecial.OnAnyUsed += HandleSpecialUsed;
            MiniDrone.OnAnyFired += HandleDroneFired;
            // The manager and pools are cached so OnDestroy unsubscribes from the same instances
            // even if their statics change later.
            match = MatchManager.Instance;
            if (match != null)
            {
                match.OnShipEliminated += HandleShipEliminated;
                match.OnRoundStarted += HandleRoundStarted;
            }
            projectiles = ProjectilePool.Instance;
            if (projectiles != null)
                projectiles.OnProjectileHit += HandleProjectileHit;
            debris = DebrisPool.Instance;
            if (debris != null)
                debris.OnDebrisPopped += HandleDebrisPopped;
        }

        private void OnDestroy()
        {
            // The static must not outlive this object.
            if (Instance == this) Instance = null;
            ShipVoxelBody.OnVoxelPopped -= HandleVoxelPopped;
            EnergyShield.OnAnyActivated -= HandleShieldOn;
            EnergyShield.OnAnyAbsorbed -= HandleShieldHit;
            ShipSpecial.OnAnyUsed -= HandleSpecialUsed;
            MiniDrone.OnAnyFired -= HandleDroneFired;

            // Clips made at runtime are not freed with this object; each cached one is destroyed
            // here.
            for (int i = 0; i < synthCues.Length; i++)
                if (synthCues[i] != null) Destroy(synthCues[i]);
            if (match != null)
            {
                match.OnShipEliminated -= HandleShipEliminated;
                match.OnRoundStarted -= HandleRoundStarted;
            }
            if (projectiles != null)
                projectiles.OnProjectileHit -= HandleProjectileHit;
            if (debris != null)
                debris.OnDebrisPopped -= HandleDebrisPopped;
            for (int i = 0; i < weaponClips.Length; i++)
                if (weaponClips[i] != null) Destroy(weaponClips[i]);
            if (synthThrusterLoop != null) Destroy(synthThrusterLoop);
            if (energyPickup != null) Destroy(energyPickup);
            if (weaponPickup != null) Destroy(weaponPickup);
            if (synthShieldOn != null) Destroy(synthShieldOn);
            if (synthShieldHit != null) Destroy(synthShieldHit);
        }

        public static SoundCue CueForSpecial(SpecialAbility ability)
        {
            switch (ability)
            {
                case SpecialAbility.TrackerMissile: return SoundCue.SpecialTracker;
                case SpecialAbility.MicroBlink: return SoundCue.SpecialBlink;
                case SpecialAbility.AegisPulse: return SoundCue.SpecialAegis;
                case SpecialAbility.MiniDrones: return SoundCue.SpecialDrones;
                default: return SoundCue.SpecialMissile;
            }
        }

        private void HandleSpecialUsed(ShipSpecial special,
                                       SpecialAbility ability, Vector3 position)
        {
            Play(CueForSpecial(ability));
        }

        private void HandleDroneFired(MiniDrone drone, Vector3 position)
        {
            Play(SoundCue.DroneLaser);
        }

        private void HandleShieldOn(EnergyShield shield)
        {
            if (!shield.IsSurge)
            {
                Play(SoundCue.ShieldPulse);
                return;
            }
            Play(SoundCue.ShieldOn);
            // Only the surge activation gets a synthesised fallback; ShieldPulse relies on Play's
            // own fallback.
            if (HasCue(SoundCue.ShieldOn)) return;
            if (synthShieldOn == null)
                synthShieldOn = ChipSynth.ToClip("ShieldOn",
                    ChipSynth.RenderPickup(2.2f, ChipSynth.SampleRate), ChipSynth.SampleRate);
            PlayOn(sources, ref nextVoice, synthShieldOn, 0.55f, 1f);
        }

        private void HandleShieldHit(EnergyShield shield, Vector3 point)
        {
            // A flare bubble absorbing a hit is the absorb working, not an impact,
            // so it gets the softer cue.
            if (!shield.IsSurge && shield.IsActive)
            {
                Play(SoundCue.ShieldDeflect);
                return;
            }
            // Rate-limited or sample-backed: nothing more to play.
            if (!Play(SoundCue.ShieldHit) || HasCue(SoundCue.ShieldHit)) return;
            if (synthShieldHit == null)
                synthShieldHit = ChipSynth.ToClip("ShieldHit",
                    ChipSynth.RenderPickup(0.5f, ChipSynth.SampleRate), ChipSynth.SampleRate);
            PlayOn(popSources, ref nextPopVoice, synthShieldHit, 0.4f,
                   Jitter(0.05f));
        }

        private void HandleVoxelPopped(Vector3 position, VoxelType type, Color color)
        {
            Play(CueForDestroyed(type));
        }

        private void HandleProjectileHit(Vector3 point, Vector3 direction)
        {
            Play(SoundCue.Impact);
        }

        /// <summary>A loose piece of debris breaking apart.</summary>
        private void HandleDebrisPopped(Vector3 position, Color color)
        {
            Play(SoundCue.DebrisPop);
        }

        private MatchManager match;

        /// <summary>A ship eliminated plays its destruction and the lost-signal announcement.</summary>
        private void HandleShipEliminated(ShipVoxelBody ship)
        {
            Play(SoundCue.ShipDestroyed);
            Play(SoundCue.SignalLost);
        }

        private void HandleRoundStarted()
        {
            Play(SoundCue.RoundStart);
        }

        private ProjectilePool projectiles;
        private DebrisPool debris;

        /// <summary>A pool of 2D audio sources on this object.</summary>
        private AudioSource[] CreateVoices(int count)
        {
            // At least one voice, so a zero or negative count in the inspector never leaves PlayOn
            // indexing an empty array.
            AudioSource[] pool = new AudioSource[Mathf.Max(1, count)];
            for (int i = 0; i < pool.Length; i++)
            {
                AudioSource source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f; // 2D
                pool[i] = source;
            }
            return pool;
        }

        /// <summary>Random pitch within +/- <paramref name="amount"/>, so repeated cues
        /// never play exactly the same; 1 when the amount is not positive.</summary>
        private static float Jitter(float amount)
        {
            // Example: amount 0.03 gives a pitch between 0.97 and 1.03.
            return amount > 0f ? Random.Range(1f - amount, 1f + amount) : 1f;
        }

        private void PlayOn(AudioSource[] pool, ref int next, AudioClip clip, float volume, float pitch)
        {
            if (clip == null || pool == null) return;
            AudioSource source = pool[next];
            // Round-robin over the pool: the oldest voice is reused, so a full pool cuts off its
            // earliest sound rather than dropping the new one.
            next = (next + 1 == pool.Length) ? 0 : next + 1;
            // Stopping first makes the reused voice restart cleanly with the new clip instead of
            // carrying the previous one's playback.
            source.Stop();
            source.clip = clip;
            source.pitch = pitch;
            // Every voice is scaled by the effects volume.
            source.volume = Mathf.Clamp01(volume * sfxVolume);
            source.Play();
        }
    }
}
