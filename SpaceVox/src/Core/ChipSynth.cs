using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Renders the game's sound effects as 22.05 kHz mono buffers: the ship
    /// weapon, the thruster loop, the pickup chirp and the cue sweeps.
    /// </summary>
    public static class ChipSynth
    {
        public const int SampleRate = 22050;

        /// <summary>Amplitude quantisation steps per unit, for the lo-fi grain.</summary>
        private const float BitLevels = 24f;

        /// <summary>
        /// The ship's weapon, shaped by the ship's size. All the curves are in
        /// <see cref="AudioTuning"/>.
        /// </summary>
        public static float[] RenderWeapon(int depth, int sampleRate = SampleRate)
        {
            depth = AudioTuning.ClampDepth(depth);
            float duration = AudioTuning.WeaponDuration(depth);
            float startHz = AudioTuning.WeaponStartHz(depth);
            float endHz = AudioTuning.WeaponEndHz(depth);
            float punch = AudioTuning.WeaponPunch(depth);
            // The pulse widens from 25% towards a 50% square as the punch rises.
            float duty = Mathf.Lerp(0.25f, 0.5f, punch);

            // At least one sample, so the divisions by n below are always defined.
            int n = Mathf.Max(1, Mathf.RoundToInt(duration * sampleRate));
            var buffer = new float[n];
            // Fixed per depth: a ship shouldn't sound different shot to shot.
            var rng = new System.Random(depth * 7919);

            float phase = 0f, lowPhase = 0f;
            float hissState = 0f, peak = 0f;

            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;

                // Pulse sweep falling from the start to the end frequency.
                float frequency = Mathf.Lerp(endHz, startHz, Mathf.Pow(1f - u, 2.2f));
                phase += frequency / sampleRate;
                phase -= Mathf.Floor(phase);
                // Subtracting 2·duty−1 removes the pulse's DC offset. At a 25% duty the raw mean
                // is −0.5, so it is shifted up by 0.5.
                float pulse = (phase < duty ? 1f : -1f) - (2f * duty - 1f);

                // The punch: a slow sub-sine that only matters on bigger ships.
                float lowFrequency = Mathf.Lerp(45f, 110f, Mathf.Pow(1f - u, 1.5f));
                lowPhase += lowFrequency / sampleRate;
                float low = Mathf.Sin(lowPhase * 6.2832f);

                // Low-passed noise over the first third.
                float white = (float)rng.NextDouble() * 2f - 1f;
                hissState += (white - hissState) * 0.25f;
                float hiss = hissState * Mathf.Clamp01(1f - u * 3f);

                // A 2 ms linear attack, 44 samples at 22.05 kHz, avoids a click at the onset.
                float attack = Mathf.Clamp01(i / (0.002f * sampleRate));
                float envelope = attack * Mathf.Exp(-u * Mathf.Lerp(5f, 3f, punch));
                // Short fade-out at the tail.
                float curtain = Mathf.Clamp01((1f - u) * 12f);

                // Quantising to steps of 1/24 gives the lo-fi grain. The result is then
                // renormalised to a 0.9 peak.
                float sample = Mathf.Round(
                    (pulse * Mathf.Lerp(1f, 0.55f, punch) + low * punch * 1.3f
                     + hiss * punch * 0.9f) * envelope * curtain * BitLevels) / BitLevels;
                buffer[i] = sample;
                peak = Mathf.Max(peak, Mathf.Abs(sample));
            }

            Normalize(buffer, peak, 0.9f);
            return buffer;
        }

        /// <summary>
        /// The thruster: one looped, ongoing buzz for the engines together.
        ///
        /// A pulse and a saw under a sine flutter, plus low-passed noise for
        /// engine roar. The noise is cross-faded across the first eighth of the
        /// loop so the period has no audible seam. Pitch and volume are driven at
        /// runtime, not baked in here.
        /// </summary>
        public static float[] RenderThrusterLoop(int sampleRate = SampleRate)
        {
            // 55, 110 and 7 Hz are all whole cycles in one second, so the tonal parts join
            // seamlessly when the loop repeats.
            int n = sampleRate; // one second, repeated; long enough that the 7 Hz vibrato fits exactly
            var buffer = new float[n];
            var rng = new System.Random(4242);

            // The noise is rendered a little longer than the loop, then blended
            // over the first stretch so that roar has no seam either.
            int fadeLength = n / 8;
            var voice = new float[n + fadeLength];
            float hiss = 0f;
            for (int i = 0; i < voice.Length; i++)
            {
                float white = (float)rng.NextDouble() * 2f - 1f;
                hiss += (white - hiss) * 0.08f; // one-pole low-pass
                voice[i] = hiss;
            }

            float peak = 0f;
            for (int i = 0; i < n; i++)
            {
                float time = (float)i / sampleRate;
                float pulse = Mathf.Repeat(time * 55f, 1f) < 0.5f ? 1f : -1f;
                float saw = Mathf.Repeat(time * 110f, 1f) * 2f - 1f;
                // 0.6..1.0, seven times per loop, so both edges close on the same
                // value and one loop plays back to the next without a click.
                float flutter = 0.8f + 0.2f * Mathf.Sin(time * 6.2832f * 7f);

                float roar = voice[i];
                if (i < fadeLength)
                {
                    float t = (float)i / fadeLength;
                    // At i = 0 the roar is fully voice[n], which continues straight on from
                    // voice[n−1]. The fade then moves to voice[i] across the first eighth.
                    roar = voice[i] * t + voice[n + i] * (1f - t);
                }

                float sample = (pulse * 0.35f + saw * 0.2f) * flutter + roar * 2.2f;
                sample = Mathf.Round(sample * BitLevels) / BitLevels;
                buffer[i] = sample;
                peak = Mathf.Max(peak, Mathf.Abs(sample));
            }
            // Only the thruster and the weapon are normalised. The pickup and the sweeps keep
            // their fixed 0.8 scale.
            Normalize(buffer, peak, 0.8f);
            return buffer;
        }

        /// <summary>
        /// A pickup harvested by a ship: a quick rising three-step chirp (root,
        /// fifth, octave). <paramref name="brightness"/> 0..1 moves the root from
        /// 440 Hz to 880 Hz.
        /// </summary>
        public static float[] RenderPickup(float brightness, int sampleRate = SampleRate)
        {
            int n = Mathf.RoundToInt(0.16f * sampleRate);
            var buffer = new float[n];
            float topHz = Mathf.Lerp(440f, 880f, Mathf.Clamp01(brightness));

            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float frequency = topHz * (t < 0.35f ? 1f : t < 0.65f ? 1.5f : 2f);
                phase += frequency / sampleRate;
                phase -= Mathf.Floor(phase);
                float pulse = phase < 0.5f ? 1f : -1f;
                // One level through it, so it reads as a single hit with three
                // steps rather than three separate notes.
                float envelope = Mathf.Clamp01(i / (0.002f * sampleRate))
                                 * Mathf.Clamp01((1f - t) * 4f);
                buffer[i] = Mathf.Round(pulse * envelope * 0.8f * BitLevels) / BitLevels;
            }
            return buffer;
        }

        /// <summary>
        /// Square sweep used by the cue sounds.
        /// <paramref name="noise"/> blends a little sample-hold noise in;
        /// <paramref name="steps"/> snaps the sweep onto that many discrete
        /// notes; <paramref name="fifth"/> adds a square a fifth above for
        /// a two-voice feel.
        /// </summary>
        public static float[] RenderSweep(float startHz, float endHz, float seconds,
                                          float noise = 0f, float steps = 0f,
                                          bool fifth = false, int sampleRate = SampleRate)
        {
            // At least 8 samples, so very short or zero-second cues still produce a buffer.
            int n = Mathf.Max(8, Mathf.RoundToInt(seconds * sampleRate));
            var buffer = new float[n];
            float phase = 0f, echo = 0f;
            uint noiseState = 22695477u;
            float held = 0f;
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;
                // This quantises the sweep's progress. For example, with steps = 4, u = 0.6 plays
                // at the 0.5 point of the glide.
                float stepped = steps > 0f ? Mathf.Floor(u * steps) / steps : u;
                float frequency = Mathf.Lerp(startHz, endHz, stepped);
                phase += frequency / sampleRate;
                phase -= Mathf.Floor(phase);
                echo += frequency * 1.5f / sampleRate;
                echo -= Mathf.Floor(echo);
                float square = phase < 0.5f ? 1f : -1f;
                if (fifth)
                    square = square * 0.6f + (echo < 0.5f ? 0.4f : -0.4f);
                // Sample-and-hold: a new random level every 6 samples.
                if (i % 6 == 0)
                {
                    noiseState = noiseState * 1664525u + 1013904223u;
                    // The top 24 bits of the state are mapped onto the range −1 to 1.
                    held = (noiseState >> 8) / 8388608f - 1f;
                }
                float attack = Mathf.Clamp01(i / (0.002f * sampleRate));
                float envelope = attack * Mathf.Clamp01((1f - u) * 3f);
                float sample = Mathf.Lerp(square, held, Mathf.Clamp01(noise)) * envelope * 0.8f;
                buffer[i] = Mathf.Round(sample * BitLevels) / BitLevels;
            }
            return buffer;
        }

        /// <summary>The synthesized buffer for one cue, or null when the cue isn't ours.</summary>
        public static float[] RenderCue(SoundCue cue, int sampleRate = SampleRate)
        {
            switch (cue)
            {
                case SoundCue.SpecialMissile:
                    return RenderSweep(1100f, 260f, 0.22f, noise: 0.15f,
                        sampleRate: sampleRate);
                case SoundCue.SpecialTracker:
                    return RenderSweep(420f, 1260f, 0.34f, steps: 9f,
                        sampleRate: sampleRate);
                case SoundCue.SpecialBlink:
                    return RenderSweep(300f, 2700f, 0.16f, fifth: true,
                        sampleRate: sampleRate);
                case SoundCue.SpecialAegis:
                    return RenderSweep(1700f, 110f, 0.5f, noise: 0.45f,
                        sampleRate: sampleRate);
                case SoundCue.SpecialDrones:
                    return RenderSweep(660f, 1320f, 0.3f, steps: 4f, fifth: true,
                        sampleRate: sampleRate);
                case SoundCue.DroneLaser:
                    return RenderSweep(2200f, 900f, 0.07f, sampleRate: sampleRate);
                case SoundCue.ShieldPulse:
                    return RenderSweep(520f, 1560f, 0.28f, steps: 6f, fifth: true,
                        sampleRate: sampleRate);
                case SoundCue.ShieldDeflect:
                    return RenderSweep(1900f, 1250f, 0.09f, noise: 0.2f, fifth: true,
                        sampleRate: sampleRate);
                default:
                    return null;
            }
        }

        /// <summary>Wraps a rendered buffer in a mono clip.</summary>
        public static AudioClip ToClip(string name, float[] samples, int sampleRate = SampleRate)
        {
            var clip = AudioClip.Create(name, samples.Length, 1, sampleRate, stream: false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Fraction of the clip's energy that passes a one-pole 200 Hz low-pass.
        /// </summary>
        public static float LowEndShare(float[] samples, int sampleRate = SampleRate)
        {
            // 1256.64 is 2π × 200, which sets the coefficient for a 200 Hz one-pole filter.
            float alpha = 1f - Mathf.Exp(-1256.64f / sampleRate);
            float low = 0f;
            double below = 0, total = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                low += (samples[i] - low) * alpha;
                below += low * low;
                total += samples[i] * samples[i];
            }
            // An all-zero or empty clip reports 0 instead of dividing by zero.
            return total > 0 ? (float)(below / total) : 0f;
        }

        private static void Normalize(float[] samples, float peak, float target)
        {
            // Silent buffers are left alone, so the gain can't blow up.
            if (peak <= 1e-5f)
                return;
            float gain = target / peak;
            for (int i = 0; i < samples.Length; i++)
                samples[i] *= gain;
        }
    }

}
