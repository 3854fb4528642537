using System;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Watches a ship for the voxels that are dangerous to remove. Losing a
    /// Core blows the ship up; losing an Energy cube or Weapon pops a smaller
    /// burst. Any voxel destroyed head-on by a shot also bursts.
    ///
    /// The blast lands where the voxel was destroyed - the centre of the
    /// cell.
    /// </summary>
    [RequireComponent(typeof(ShipVoxelBody))]
    public class ShipReactor : MonoBehaviour
    {
        /// <summary>
        /// Blasts for losing these blocks other than by a head-on shot.
        /// </summary>
        [SerializeField] private BlastSpec coreBlast = BlastSpec.CoreDefault;
        [SerializeField] private BlastSpec energyPop = BlastSpec.EnergyDefault;
        [SerializeField] private BlastSpec weaponBurst = BlastSpec.WeaponDefault;

        [Header("Voxels destroyed head-on by a shot")]
        [SerializeField] private BlastSpec coreDirect = BlastSpec.CoreDirect;
        [SerializeField] private BlastSpec energyDirect = BlastSpec.EnergyDirect;
        [SerializeField] private BlastSpec weaponDirect = BlastSpec.WeaponDirect;

        [Tooltip("How much of a role colour is lifted toward full brightness for direct-hit bursts.")]
        [SerializeField, Range(0f, 1f)] private float burstBrighten = 0.6f;

        private ShipVoxelBody voxelBody;

        public BlastSpec CoreBlast => coreBlast;
        public BlastSpec EnergyPop => energyPop;
        public BlastSpec WeaponBurst => weaponBurst;

        public BlastSpec CoreDirectBlast => coreDirect;
        public BlastSpec EnergyDirectBlast => energyDirect;
        public BlastSpec WeaponDirectBlast => weaponDirect;

        public bool CoreDetonated { get; private set; }

        /// <summary>
        /// Direct-hit detonation spec for a destroyed voxel. Core, Energy and
        /// Weapon use their own specs; thrusters and crew burst in their
        /// role colour; hull puffs in the ship's tint.
        /// </summary>
        public BlastSpec DirectSpecFor(VoxelType type, Color hullTint)
        {
            switch (type)
            {
                case VoxelType.Core: return coreDirect;
                case VoxelType.Energy: return energyDirect;
                case VoxelType.Weapon: return weaponDirect;
                case VoxelType.Thruster:
                    // Thrusters and crew use fixed burst specs in their role colour; hull uses the
                    // ship's tint.
                    return BlastSpec.Burst(Glow(VoxelPalette.ColorOf(type)), 3.8f, 5.5f, 0.34f, 0.8f, 0.9f);
                case VoxelType.Crew:
                case VoxelType.SlaveCrew:
                    return BlastSpec.Burst(Glow(VoxelPalette.ColorOf(type)), 3.4f, 5f, 0.32f, 0.7f, 0.6f);
                default:
                    return BlastSpec.Burst(Glow(hullTint), 1.7f, 3.5f, 0.2f, 0.3f, 1.4f);
            }
        }

        /// <summary>
        /// Lifts a palette colour toward full brightness while keeping its
        /// hue, so role colours read as distinct rather than as faint pastels.
        /// </summary>
        private Color Glow(Color color)
        {
            // The 0.05 floor stops near-black colours dividing by almost zero and blowing up to
            // full white noise.
            float max = Mathf.Max(color.maxColorComponent, 0.05f);
            Color full = new Color(color.r / max, color.g / max, color.b / max, 1f);
            // Example at burstBrighten 0.6: (0.5, 0.25, 0) becomes full (1, 0.5, 0), lerped to
            // (0.8, 0.4, 0).
            return Color.Lerp(color, full, burstBrighten);
        }

        public void Configure(in BlastSpec core, in BlastSpec energy, in BlastSpec weapon)
        {
            coreBlast = core;
            energyPop = energy;
            weaponBurst = weapon;
        }

        public event Action<Vector3> OnCoreDetonated;
        public event Action<Vector3> OnEnergyPopped;
        public event Action<Vector3> OnWeaponBurst;
        public event Action<Vector3, VoxelType, BlastSpec> OnDirectHitBlast;

        private void Awake()
        {
            voxelBody = GetComponent<ShipVoxelBody>();
        }

        private void OnEnable()
        {
            voxelBody.OnVoxelDestroyed += HandleVoxelDestroyed;
        }

        private void OnDisable()
        {
            voxelBody.OnVoxelDestroyed -= HandleVoxelDestroyed;
        }

        private void HandleVoxelDestroyed(Vector3Int cell, Voxel voxel)
        {
            // Read from the body when the event arrives, so it describes the voxel being destroyed
            // now.
            bool direct = voxelBody.LastDestroyWasDirect;
            bool reactive = voxel.type == VoxelType.Core || voxel.type == VoxelType.Energy || voxel.type == VoxelType.Weapon;
            // Ordinary hull, thruster and crew voxels blow up only when a shot destroys them
            // directly.
            if (!reactive && !direct) return;

            Vector3 blastCenter = voxelBody.CellToWorld(cell);

            BlastSpec spec;
            switch (voxel.type)
            {
                case VoxelType.Core:
                    // Set on any core loss, direct or not, and never cleared here.
                    CoreDetonated = true;
                    spec = direct ? coreDirect : coreBlast;
                    break;
                case VoxelType.Energy:
                    spec = direct ? energyDirect : energyPop;
                    break;
                case VoxelType.Weapon:
                    spec = direct ? weaponDirect : weaponBurst;
                    break;
                default:
                    // Only direct hits reach here, as non-reactive types returned above.
                    spec = DirectSpecFor(voxel.type, voxelBody.ColorOf(voxel.type));
                    break;
            }

            // The blast goes off before the events, so listeners see it already started.
            BlastField.GetOrCreate().Detonate(blastCenter, spec);
            if (voxel.type == VoxelType.Core) OnCoreDetonated?.Invoke(blastCenter);
            else if (voxel.type == VoxelType.Energy) OnEnergyPopped?.Invoke(blastCenter);
            else if (voxel.type == VoxelType.Weapon) OnWeaponBurst?.Invoke(blastCenter);

            // Raised in addition to the per-type event for a direct core, energy or weapon loss.
            if (direct) OnDirectHitBlast?.Invoke(blastCenter, voxel.type, spec);
        }
    }
}
