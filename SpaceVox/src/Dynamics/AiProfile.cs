namespace SpaceVox.Dynamics
{
    /// <summary>
    /// How a computer pilot aims and pulls the trigger at one difficulty. A value type, so the
    /// pilot and its trigger each keep their own copy.
    /// </summary>
    public struct AiProfile
    {
        /// <summary>Degrees the aim drifts either side of the true lead.</summary>
        public float aimError;
        /// <summary>Degrees off the nose inside which the pilot is willing to fire.</summary>
        public float fireCone;
        /// <summary>Degrees off the wanted heading at which the pilot turns at full rate.</summary>
        public float fullTurnAngle;
        /// <summary>Seconds the pilot has to want a shot before the first one goes.</summary>
        public float reaction;
        /// <summary>Seconds the trigger stays down in one burst.</summary>
        public float burstLength;
        /// <summary>Seconds between bursts.</summary>
        public float burstGap;

        /// <summary>
        /// Easy misses a lot and fires in slow bursts, Normal has some scatter and steady bursts,
        /// Hard aims tight on a fast trigger.
        /// </summary>
        public static AiProfile For(AiDifficulty difficulty)
        {
            switch (difficulty)
            {
                case AiDifficulty.Easy:
                    return new AiProfile { aimError = 12f, fireCone = 14f, fullTurnAngle = 60f, reaction = 0.6f, burstLength = 0.4f, burstGap = 1.4f };
                case AiDifficulty.Hard:
                    return new AiProfile { aimError = 1.5f, fireCone = 6f, fullTurnAngle = 25f, reaction = 0.12f, burstLength = 1.2f, burstGap = 0.25f };
                default:
                    return new AiProfile { aimError = 5f, fireCone = 9f, fullTurnAngle = 40f, reaction = 0.3f, burstLength = 0.8f, burstGap = 0.7f };
            }
        }
    }
}
