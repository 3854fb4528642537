using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Pure mood, effect and colour rules for the cockpit pilot portraits. The runtime
    /// controller supplies time, health and hit state; these decide which mood, effect
    /// and colour win, so the decisions are testable without a scene.
    /// </summary>
    public static class PilotPortraitLogic
    {
        /// <summary>Hull fractions separating the visual states. <see cref="BaseMood(float)"/>
        /// resolves exactly one for any input; the values below are its boundaries.</summary>
        public const float FocusedBelow = 0.75f;
        public const float StressedBelow = 0.5f;
        public const float PanickedBelow = 0.25f;

        /// <summary>Number of glass crack stages.</summary>
        public const int CrackStages = 3;

        /// <summary>Number of <see cref="PilotMood"/> values.</summary>
        public const int MoodCount = 6;

        /// <summary>Where the opening flash of signal loss ends.</summary>
        public const float SignalFlashEnd = 0.12f;

        /// <summary>Where the horizontal scan line closes down to a dot.</summary>
        public const float SignalLineEnd = 0.30f;

        /// <summary>Where the dot has shrunk to its smallest.</summary>
        public const float SignalDotEnd = 0.45f;

        /// <summary>Where the dot has faded out.</summary>
        public const float SignalFadeEnd = 0.95f;

        /// <summary>The signal-loss collapse at <paramref name="age"/> seconds: a flash,
        /// then the picture squashes to a horizontal line, narrows to a dot and fades.
        /// <paramref name="size"/> is a scale pair in card space.</summary>
        public static void SignalCollapse(float age, out Vector2 size, out float brightness)
        {
            brightness = 1f;
            if (age < SignalFlashEnd)
            {
                size = Vector2.one;
                return;
            }
            if (age < SignalLineEnd)
            {
                // Ease-in, so the thin line is reached fast and held briefly: a linear
                // crush reads as a slow fade rather than a collapse.
                float t = Mathf.InverseLerp(SignalFlashEnd, SignalLineEnd, age);
                // Only the height shrinks; at the midpoint t is 0.5, t*t is 0.25 and the height is
                // about 0.76.
                size = new Vector2(1f, Mathf.Lerp(1f, 0.025f, t * t));
                return;
            }
            if (age < SignalDotEnd)
            {
                float t = Mathf.InverseLerp(SignalLineEnd, SignalDotEnd, age);
                // Now the width shrinks to the same 0.025, leaving a square dot.
                size = new Vector2(Mathf.Lerp(1f, 0.025f, t), 0.025f);
                return;
            }
            size = new Vector2(0.025f, 0.025f);
            // InverseLerp clamps, so brightness holds at 0 after 0.95 s.
            brightness = 1f - Mathf.InverseLerp(SignalDotEnd, SignalFadeEnd, age);
        }

        /// <summary>
        /// The expression for a hull fraction alone, ignoring the flinch and victory
        /// overlays. Each band edge belongs to the healthier side: exactly 75% is
        /// Healthy, exactly 50% Focused and exactly 25% Stressed.
        /// </summary>
        public static PilotMood BaseMood(float hullFraction)
        {
            if (hullFraction < PanickedBelow) return PilotMood.Panicked;
            if (hullFraction < StressedBelow) return PilotMood.Stressed;
            if (hullFraction < FocusedBelow) return PilotMood.Focused;
            return PilotMood.Healthy;
        }

        /// <summary>
        /// The expression with the voxel count as well: once any voxel is lost, a
        /// Healthy or Focused pilot shows Stressed, so a hit reads even when the
        /// fraction barely moves. Stressed and Panicked are unchanged.
        /// </summary>
        public static PilotMood BaseMood(float hullFraction, int voxelsLost)
        {
            PilotMood mood = BaseMood(hullFraction);
            if (voxelsLost <= 0) return mood;
            // Any lost voxel floors the mood at Stressed: a 1000-voxel ship that loses 1 is at
            // 99.9% hull but shows Stressed.
            return mood == PilotMood.Healthy || mood == PilotMood.Focused
                ? PilotMood.Stressed
                : mood;
        }

        /// <summary>Victory wins over a flinch in progress.</summary>
        public static PilotMood Resolve(float hullFraction, bool flinching, bool victorious)
        {
            // Treats the ship as having lost no voxels, so a flat fraction alone decides the mood.
            return Resolve(hullFraction, 0, flinching, victorious);
        }

        /// <summary>The resolution every caller uses. Victory wins over a flinch in
        /// progress, and a flinch wins over the base mood.</summary>
        public static PilotMood Resolve(float hullFraction, int voxelsLost, bool flinching, bool victorious)
        {
            if (victorious) return PilotMood.Victory;
            return flinching ? PilotMood.Flinch : BaseMood(hullFraction, voxelsLost);
        }

        /// <summary>How many glass cracks to show, 0..<see cref="CrackStages"/>. The
        /// hull fraction decides the stage; a ship that has lost any voxel shows at
        /// least the first crack.</summary>
        public static int CrackStage(float hullFraction, int voxelsLost)
        {
            int stage = CrackStage(hullFraction);
            return stage == 0 && voxelsLost > 0 ? 1 : stage;
        }

        /// <summary>
        /// How dirty the glass tint is, 0..1. Zero on a ship that never lost a voxel;
        /// otherwise the lost share of the hull, but never less than 0.35.
        /// </summary>
        public static float DamageGlow(float hullFraction, int voxelsLost)
        {
            if (voxelsLost <= 0) return 0f;
            // With voxels lost, 0.9 hull gives 0.35 and 0.2 hull gives 0.8.
            return Mathf.Clamp01(Mathf.Max(0.35f, 1f - hullFraction));
        }

        public static int CrackStage(float hullFraction)
        {
            // Half open on the right, like the mood bands: a ship at exactly 50.0% is
            // on the lighter stage, one at 49.99 is on the next.
            if (hullFraction < PanickedBelow) return 3;
            if (hullFraction < StressedBelow) return 2;
            return hullFraction < FocusedBelow ? 1 : 0;
        }

        public static PortraitFx FxFor(PilotMood mood)
        {
            switch (mood)
            {
                case PilotMood.Healthy: return PortraitFx.GreenLights;
                case PilotMood.Focused: return PortraitFx.YellowLights;
                case PilotMood.Stressed: return PortraitFx.RedLights;
                case PilotMood.Panicked: return PortraitFx.RedLightsSparksAndArcs;
                case PilotMood.Flinch: return PortraitFx.ParticleBurst;
                default: return PortraitFx.None;
            }
        }

        /// <summary>Whether <paramref name="fx"/> includes the green, yellow or red
        /// cabin lights.</summary>
        public static bool HasLights(PortraitFx fx)
        {
            return fx == PortraitFx.GreenLights
                || fx == PortraitFx.YellowLights
                || fx == PortraitFx.RedLights
                || fx == PortraitFx.RedLightsSparksAndArcs;
        }

        public static Color LightColor(PortraitFx fx)
        {
            switch (fx)
            {
                case PortraitFx.GreenLights: return new Color(0.25f, 1f, 0.45f);
                case PortraitFx.YellowLights: return new Color(1f, 0.85f, 0.2f);
                case PortraitFx.RedLights:
                case PortraitFx.RedLightsSparksAndArcs: return new Color(1f, 0.15f, 0.12f);
                default: return Color.clear;
            }
        }

        /// <summary>
        /// Twinkle rate of the cabin lights, rising with severity. Zero for effects
        /// without lights.
        /// </summary>
        public static float LightRate(PortraitFx fx)
        {
            switch (fx)
            {
                case PortraitFx.GreenLights: return 0.8f;
                case PortraitFx.YellowLights: return 1.6f;
                case PortraitFx.RedLights: return 2.6f;
                case PortraitFx.RedLightsSparksAndArcs: return 4.5f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Glass-shake magnitude for one impact, saturating at
        /// <paramref name="fullShakeDamage"/>.
        /// </summary>
        public static float ShakeForDamage(float damage, float fullShakeDamage)
        {
            // A zero or negative full-shake value turns shaking off rather than dividing by it.
            return fullShakeDamage <= 0f ? 0f : Mathf.Clamp01(damage / fullShakeDamage);
        }
    }
}
