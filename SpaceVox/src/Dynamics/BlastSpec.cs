using System;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// What a blast is, in units that describe a blast.
    /// </summary>
    [Serializable]
    public struct BlastSpec
    {
        /// <summary>Radius of the free-running blast ball, in world units.</summary>
        public float radius;

        /// <summary>Impulse at the centre, falling to zero at the radius.</summary>
        [Tooltip("Impulse at the centre, falling to zero at the radius.")]
        public float impulse;

        /// <summary>Voxel damage at the centre, falling to zero at the radius. 0 makes a harmless pop.</summary>
        [Tooltip("Voxel damage at the centre, falling to zero at the radius. 0 makes a harmless pop.")]
        public float damage;

        /// <summary>Colour of the burst.</summary>
        public Color flashColor;

        /// <summary>HDR brightness of the flash. Values above 1 bloom.</summary>
        [Tooltip("HDR brightness of the flash. Values above 1 bloom.")]
        public float flashIntensity;

        /// <summary>Diameter of the flash sprite, in world units.</summary>
        public float flashSize;

        /// <summary>How long the burst lasts, seconds.</summary>
        public float flashDuration;

        /// <summary>Strength of the shockwave ring that races outward. 0 for none.</summary>
        [Tooltip("Strength of the shockwave ring that races outward. 0 for none.")]
        public float flashRing;

        /// <summary>Strength of the star rays. 0 for none.</summary>
        [Tooltip("Strength of the star rays. 0 for none.")]
        public float flashRays;

        /// <summary>The core torpedo's free-running blast ball.</summary>
        public static BlastSpec CoreDefault => new BlastSpec
        {
            radius = 1.6f,
            impulse = 5f,
            damage = 1.5f,
            flashColor = new Color(0.16f, 0.45f, 1f),
            flashIntensity = 7f,
            flashSize = 7.5f,
            flashDuration = 0.6f,
            flashRing = 1.2f,
            flashRays = 0.9f,
        };

        /// <summary>The extra blast a direct core hit adds on the contact.</summary>
        public static BlastSpec CoreDirect => new BlastSpec
        {
            radius = 2.6f,
            impulse = 9f,
            damage = 4.5f,
            flashColor = new Color(0.16f, 0.45f, 1f),
            flashIntensity = 9f,
            flashSize = 12f,
            flashDuration = 0.85f,
            flashRing = 1.6f,
            flashRays = 1.3f,
        };

        /// <summary>A direct energy hit on a ship.</summary>
        public static BlastSpec EnergyDirect => new BlastSpec
        {
            radius = 1.2f,
            impulse = 2.2f,
            damage = 0.8f,
            flashColor = new Color(1f, 0.82f, 0.14f),
            flashIntensity = 6f,
            flashSize = 4.6f,
            flashDuration = 0.4f,
            flashRing = 1.0f,
            flashRays = 0.8f,
        };

        /// <summary>A direct weapon hit on a ship.</summary>
        public static BlastSpec WeaponDirect => new BlastSpec
        {
            radius = 1.1f,
            impulse = 2f,
            damage = 0.8f,
            flashColor = new Color(1f, 0.17f, 0.15f),
            flashIntensity = 6.5f,
            flashSize = 4.8f,
            flashDuration = 0.38f,
            flashRing = 0.7f,
            flashRays = 1.7f,
        };

        /// <summary>
        /// A flash with no radius, no force and no damage.
        /// </summary>
        public static BlastSpec Burst(Color color, float size, float intensity, float duration,
            float ring, float rays) => new BlastSpec
        {
            radius = 0f,
            impulse = 0f,
            damage = 0f,
            flashColor = color,
            flashIntensity = intensity,
            flashSize = size,
            flashDuration = duration,
            flashRing = ring,
            flashRays = rays,
        };

        /// <summary>A free-running energy cube's blast.</summary>
        public static BlastSpec EnergyDefault => new BlastSpec
        {
            radius = 0.9f,
            impulse = 1.2f,
            damage = 0f,
            flashColor = new Color(1f, 0.82f, 0.14f),
            flashIntensity = 4.5f,
            flashSize = 2.8f,
            flashDuration = 0.32f,
            flashRing = 0.7f,
            flashRays = 0.5f,
        };

        /// <summary>A free-running weapon cube's blast.</summary>
        public static BlastSpec WeaponDefault => new BlastSpec
        {
            radius = 0.8f,
            impulse = 1f,
            damage = 0f,
            flashColor = new Color(1f, 0.17f, 0.15f),
            flashIntensity = 5f,
            flashSize = 3f,
            flashDuration = 0.3f,
            flashRing = 0.4f,
            flashRays = 1.2f,
        };
    }
}
