using UnityEngine;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;

namespace SpaceVox.Core
{
    /// <summary>
    /// Per-ship feedback mapping: listens to controller/weapon state and the
    /// weapon stack's fire events, throttled by <see cref="AudioTuning"/>.
    /// </summary>
    [RequireComponent(typeof(ShipController), typeof(ShipWeapons))]
    public class ShipAudio : MonoBehaviour
    {
        ShipController controller;
        ShipWeapons weapons;
        DebrisScoop scoop;
        ShipVoxelBody voxelBody;
        AudioSource thrusterSource;
        [SerializeField] float thrusterResponse = 6f; // volume lerp units/sec
        float lastShotSound = -1f;
        // Distinct-depth play-through: a chord fires several depths in one
        // tick and each should still be heard, but the same depth in a second
        // tick waits out the gap — so the gap filters repeats, not the chord.
        public const float MinShotGap = 0.14f;
        int lastShotSoundFrame = -1;
        int shotFrame = -1;
        /// <summary>
        /// A bitmask of the clamped depths already handled in shotFrame; it is cleared on the first
        /// shot of each new frame.
        /// </summary>
        int depthsThisFrame;
        public float TargetThrusterVolume { get; private set; }
        public float TargetThrusterPitch { get; private set; } = 1f;
        public AudioSource ThrusterSource => thrusterSource;

        public int ActiveThrusters =>
            controller != null && controller.Power != null
                ? controller.Power.ThrusterSystems
                : 0;

        void Awake()
        {
            controller = GetComponent<ShipController>();
            weapons = GetComponent<ShipWeapons>();
            scoop = GetComponent<DebrisScoop>();
            voxelBody = GetComponent<ShipVoxelBody>();
            // Silent at rest: no import-settings or scene-placement dependency.
            thrusterSource = gameObject.AddComponent<AudioSource>();
            thrusterSource.playOnAwake = false;
            thrusterSource.loop = true;
            thrusterSource.spatialBlend = 0f;
            thrusterSource.volume = 0f;
        }

        void OnEnable()
        {
            weapons.OnStackFired += HandleStackFired;
            if (scoop != null) scoop.OnScooped += HandleScooped;
            if (voxelBody != null) voxelBody.OnChunkSevered += HandleChunkSevered;
        }

        void HandleChunkSevered(VoxelChunk chunk)
        {
            if (GameAudio.Instance != null)
                GameAudio.Instance.Play(SoundCue.ChunkSevered);
        }

        void HandleScooped(VoxelType type, Vector3 position)
        {
            if (GameAudio.Instance != null)
                GameAudio.Instance.PlayPickup(type);
        }

        void OnDisable()
        {
            weapons.OnStackFired -= HandleStackFired;
            if (scoop != null) scoop.OnScooped -= HandleScooped;
            if (voxelBody != null) voxelBody.OnChunkSevered -= HandleChunkSevered;
            // StopAll() omits the bed (GameAudio note), so a pooled ship
            // returns silent rather than mid-hum.
            if (thrusterSource != null) thrusterSource.Stop();
        }

        void HandleStackFired(Vector3 position, Vector3 direction, int depth)
        {
            GameAudio audio = GameAudio.Instance;
            if (audio == null) return;
            if (shotFrame != Time.frameCount)
            {
                shotFrame = Time.frameCount;
                depthsThisFrame = 0;
            }
            // Depth is clamped before shifting so the bit stays inside the int mask.
            int bit = 1 << AudioTuning.ClampDepth(depth);
            // A second event at the same depth in one frame is dropped before it can refresh the
            // gap timestamp.
            if ((depthsThisFrame & bit) != 0) return; // same depth twice this tick
            depthsThisFrame |= bit;
            // New depths in the same tick always play; a later tick waits out the gap.
            if (Time.frameCount != lastShotSoundFrame &&
                Time.time - lastShotSound < MinShotGap)
                return;
            lastShotSound = Time.time;
            lastShotSoundFrame = Time.frameCount;
            audio.PlayWeapon(depth);
        }

        void Update()
        {
            int thrusters = ActiveThrusters;
            float level = Mathf.Clamp01(controller.ThrustLevel);
            TargetThrusterVolume = AudioTuning.ThrusterVolume(thrusters, level);
            TargetThrusterPitch = AudioTuning.ThrusterPitch(thrusters, level);

            GameAudio audio = GameAudio.Instance;
            if (audio == null) return;
            // Volume and pitch share one step, so each moves at most thrusterResponse units per
            // second. At 6 and 60 fps that is 0.1 per frame.
            float step = thrusterResponse * Time.deltaTime;
            thrusterSource.volume = Mathf.MoveTowards(
                thrusterSource.volume, TargetThrusterVolume * audio.SfxVolume, step);
            thrusterSource.pitch = Mathf.MoveTowards(
                thrusterSource.pitch, TargetThrusterPitch, step);
            // Playback starts and stops from the eased volume, not the target, so a fade-out
            // finishes before Stop and the clip is only fetched when it becomes audible.
            bool audible = thrusterSource.volume > 0.001f;
            if (audible && !thrusterSource.isPlaying)
            {
                thrusterSource.clip = audio.ThrusterLoop;
                thrusterSource.Play();
            }
            else if (!audible && thrusterSource.isPlaying)
            {
                thrusterSource.Stop();
            }
        }
    }
}
