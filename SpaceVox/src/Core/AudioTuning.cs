using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// How a ship's sounds react to its size (depth) and to the thrust asked for.
    /// Everything that differs between ships is derived here and nowhere else, so
    /// the rules are testable without an audio device.
    /// </summary>
    public static class AudioTuning
    {
        /// <summary>Depth at which the curves stop changing. Ships clamp to it.</summary>
        public const int MaxWeaponDepth = 8;

        // --- Weapon: one ship sound, tuned by depth. -----------------

        /// <summary>Starting frequency of the sweep at depth 1.</summary>
        public const float WeaponBaseHz = 1500f;
        public const float WeaponHzPerVoxel = 0.68f;

        /// <summary>Length at depth 1.</summary>
        public const float WeaponBaseDuration = 0.1f;
        public const float WeaponDurationPerVoxel = 0.085f;
        public const float WeaponMaxDuration = 0.7f;

        public const float WeaponBaseVolume = 0.45f;
        public const float WeaponVolumePerVoxel = 0.11f;

        // --- Thrusters: one ongoing drone for the engines together, driven by
        // how much thrust the player is asking for. ---------------------------------

        public const float ThrusterMaxVolume = 0.5f;
        /// <summary>Fraction of the drone that's present with boosters off.</summary>
        public const float ThrusterIdleLevel = 0.15f;
        /// <summary>
        /// Active-thruster count at which the sound has reached half of its
        /// possible rise.
        /// </summary>
        public const float ThrustersForHalfRoar = 2.8f;

        /// <summary>Depth clamped to the range the curves were specified over.</summary>
        public static int ClampDepth(int depth)
        {
            return Mathf.Clamp(depth, 1, MaxWeaponDepth);
        }

        /// <summary>Where the weapon's pitch sweep starts: falls with depth.</summary>
        public static float WeaponStartHz(int depth)
        {
            // The start frequency falls geometrically: for example, depth 3 gives 1500 × 0.68² ≈
            // 694 Hz.
            return WeaponBaseHz * Mathf.Pow(WeaponHzPerVoxel, ClampDepth(depth) - 1);
        }

        /// <summary>Where the weapon's pitch sweep ends.</summary>
        public static float WeaponEndHz(int depth)
        {
            // The end frequency is a fixed 22% of the start, so every depth sweeps the same
            // musical interval.
            return WeaponStartHz(depth) * 0.22f;
        }

        /// <summary>Playback pitch of the weapon relative to depth 1.</summary>
        public static float WeaponPitch(int depth)
        {
            return WeaponStartHz(depth) / WeaponBaseHz;
        }

        /// <summary>Length of the weapon sound.</summary>
        public static float WeaponDuration(int depth)
        {
            // The length grows linearly with depth: for example, depth 8 gives 0.1 + 0.085 × 7 =
            // 0.695 s, just under the 0.7 cap.
            return Mathf.Min(WeaponMaxDuration,
                WeaponBaseDuration + WeaponDurationPerVoxel * (ClampDepth(depth) - 1));
        }

        /// <summary>
        /// 0 for a tiny ship's weapon, 1 for a large one's. Drives the low tap,
        /// which is what makes larger ships read as heavier.
        /// </summary>
        public static float WeaponPunch(int depth)
        {
            // Punch saturates at depth 5, so depths 5 to 8 all have full punch.
            return Mathf.Clamp01((ClampDepth(depth) - 1) / 4f);
        }

        public static float WeaponVolume(int depth)
        {
            // The volume reaches the cap of 1 at depth 6 (0.45 + 0.11 × 5 = 1.0).
            return Mathf.Min(1f, WeaponBaseVolume + WeaponVolumePerVoxel * (ClampDepth(depth) - 1));
        }

        /// <summary>0..1 roar level for a given number of lit, powered thrusters.</summary>
        public static float ThrusterStrength(int activeThrusters)
        {
            if (activeThrusters <= 0)
                return 0f;
            // 0 at none, half way at ThrustersForHalfRoar, approaching 1.
            return 1f - Mathf.Exp(-activeThrusters / ThrustersForHalfRoar * 0.6931f);
        }

        /// <summary>
        /// Drone volume. <paramref name="thrustLevel"/> is 0..1 of how hard the
        /// player is asking for thrust, so at rest the drone settles to a faint
        /// hiss rather than cutting out.
        /// </summary>
        public static float ThrusterVolume(int activeThrusters, float thrustLevel)
        {
            float strength = ThrusterStrength(activeThrusters);
            // No active thrusters means silence, even with thrust asked for. The idle level
            // applies only when some thrusters are lit.
            return ThrusterMaxVolume * strength
                   * Mathf.Lerp(ThrusterIdleLevel, 1f, Mathf.Clamp01(thrustLevel));
        }

        /// <summary>
        /// Drone pitch. Drops as more thrusters fire and rises with the thrust
        /// asked for.
        /// </summary>
        public static float ThrusterPitch(int activeThrusters, float thrustLevel)
        {
            float strength = ThrusterStrength(activeThrusters);
            return Mathf.Lerp(1.3f, 0.7f, strength)
                   * Mathf.Lerp(0.8f, 1.3f, Mathf.Clamp01(thrustLevel));
        }
    }
}
