using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Effects drawn around a pilot's portrait.
    /// </summary>
    public enum PortraitFx
    {
        /// <summary>
        /// Escalating light colours, then sparks, then a particle burst.
        /// </summary>
        None,
        GreenLights,
        YellowLights,
        RedLights,
        RedLightsSparksAndArcs,
        ParticleBurst,
    }

    /// <summary>One particle of a portrait effect.</summary>
    public struct PortraitParticle
    {
        /// <summary>
        /// Position and velocity are in portrait space. The particle lives while life is under
        /// maxLife.
        /// </summary>
        public Vector2 position;
        public Vector2 velocity;
        public float life, maxLife, size;
        public Color color;
    }
}
