namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Turns a pilot's wish to fire into bursts: a reaction delay before the first shot, then the
    /// trigger held for a burst and let go for a gap. Each burst carries its own aim bias, so a
    /// loose profile scatters from burst to burst.
    /// </summary>
    public class AiTrigger
    {
        AiProfile profile;
        float wantedFor;
        bool inBurst;
        float burstEnds;
        float nextBurstAt;

        public AiTrigger(AiProfile profile)
        {
            this.profile = profile;
        }

        /// <summary>Degrees this burst's aim is off, within half the profile's aim error.</summary>
        public float AimBias { get; private set; }

        public void SetProfile(AiProfile newProfile) => profile = newProfile;

        public void Reset()
        {
            wantedFor = 0f;
            inBurst = false;
            burstEnds = 0f;
            nextBurstAt = 0f;
            AimBias = 0f;
        }

        /// <param name="random">A value in -1..1 that varies this frame's timing and bias.</param>
        /// <returns>Whether the trigger is down this frame.</returns>
        public bool Update(bool wantFire, float time, float deltaTime, float random)
        {
            if (!wantFire)
            {
                // Letting go ends the burst; the gap still runs, so a flickering wish cannot
                // fire faster than the profile allows.
                wantedFor = 0f;
                if (inBurst) EndBurst(time, random);
                return false;
            }

            wantedFor += deltaTime;
            if (wantedFor < profile.reaction) return false;

            if (inBurst)
            {
                if (time < burstEnds) return true;
                EndBurst(time, random);
                return false;
            }

            if (time < nextBurstAt) return false;
            inBurst = true;
            burstEnds = time + profile.burstLength * (1f + 0.25f * random);
            AimBias = random * profile.aimError * 0.5f;
            return true;
        }

        void EndBurst(float time, float random)
        {
            inBurst = false;
            nextBurstAt = time + profile.burstGap * (1f + 0.25f * random);
        }
    }
}
