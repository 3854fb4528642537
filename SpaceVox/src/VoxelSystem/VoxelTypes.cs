using System;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>One cell of a voxel grid.</summary>
    [Serializable]
    public struct Voxel
    {
        public VoxelType type;
        public float health;
        public FaceMask exposedFaces;
        public Vector3Int facing;

        /// <summary>
        /// Only Crew and Energy count as pressurized; SlaveCrew does not.
        /// </summary>
        public bool IsPressurized => type == VoxelType.Crew || type == VoxelType.Energy;
        public bool IsEmpty => type == VoxelType.Empty;
    }

    /// <summary>A straight run of thrusters along one axis and the thrust it produces.</summary>
    public struct ThrusterStack
    {
        public Vector3Int axis;
        public int depth;
        public Vector3Int rootCell;
        public Vector3Int outermostCell;
        public bool exposed;
        public float baseThrust;
        public float multiplier;
        public Vector3 thrustVector;

        /// <summary>
        /// Example: a base thrust of 8 with a multiplier of 1.5 gives 12.
        /// </summary>
        public float TotalThrust => baseThrust * multiplier;
    }

    /// <summary>How destroying a cell breaches the crew next to it.</summary>
    [Serializable]
    public struct BreachRules
    {
        /// <summary>
        /// When false, destroying a cell never breaches crew.
        /// </summary>
        public bool breachOnAnyNeighbor;
        /// <summary>
        /// When true, each breached crew cell can breach the crew next to it in turn.
        /// </summary>
        public bool cascadeCrewBreach;

        public static BreachRules Default => new BreachRules
        {
            breachOnAnyNeighbor = true,
            cascadeCrewBreach = false,
        };
    }

    /// <summary>Default stats and naming for voxel types.</summary>
    public static class VoxelTypeDefaults
    {
        /// <summary>Standard projectile damage; hull blocks have a multiple of this as their health pool.</summary>
        public const float StandardShotDamage = 4f;
        /// <summary>28 = 7 standard hits.</summary>
        public const float ShellHealth = StandardShotDamage * HullHitsToBreak;
        /// <summary>
        /// Declared after ShellHealth but read at compile time, so the order does not matter.
        /// </summary>
        public const int HullHitsToBreak = 7;
        public const float CoreHealth = 8f;
        public const float ShellMass = 0.3f;

        public static bool IsHull(VoxelType type) => type == VoxelType.Shell;
        /// <summary>
        /// Matches old names case-insensitively, so "lighthull" also counts.
        /// </summary>
        public static bool IsLegacyHullName(string name) =>
            string.Equals(name, "LightHull", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "HeavyHull", StringComparison.OrdinalIgnoreCase);

        /// <summary>Human-facing name; Shell reads as "Hull".</summary>
        public static string DisplayName(VoxelType type) => type switch
        {
            VoxelType.Shell => "Hull",
            VoxelType.SlaveCrew => "Slave Crew",
            _ => type.ToString(),
        };

        /// <summary>Default gameplay stats per type.</summary>
        public static VoxelTypeDef[] Create() => new[]
        {
            new VoxelTypeDef { type = VoxelType.Shell, maxHealth = ShellHealth, mass = ShellMass },
            new VoxelTypeDef { type = VoxelType.Crew, maxHealth = 1f, mass = ShellMass },
            new VoxelTypeDef { type = VoxelType.Energy, maxHealth = 1f, mass = ShellMass, energyCapacity = 10f },
            new VoxelTypeDef { type = VoxelType.Weapon, maxHealth = 1f, mass = ShellMass },
            new VoxelTypeDef { type = VoxelType.Thruster, maxHealth = 1f, mass = ShellMass, thrust = 8f },
            new VoxelTypeDef { type = VoxelType.Core, maxHealth = CoreHealth, mass = ShellMass },
            new VoxelTypeDef { type = VoxelType.SlaveCrew, maxHealth = 1f, mass = ShellMass },
        };

        public static Color ColorOf(VoxelType type) => VoxelPalette.ColorOf(type);
    }

    /// <summary>
    /// Shared visual palette. One definition for the prefab materials and for anything
    /// that has to match a ship's look afterwards, like detached chunks and their debris.
    /// </summary>
    public static class VoxelPalette
    {
        public static readonly Color Shell = new Color(0.24f, 0.27f, 0.31f);
        public static readonly Color Crew = new Color(0.20f, 0.80f, 0.35f);
        public static readonly Color SlaveCrew = new Color(1.00f, 0.42f, 0.70f);
        public static readonly Color Energy = new Color(0.98f, 0.80f, 0.12f);
        public static readonly Color Weapon = new Color(0.90f, 0.15f, 0.15f);
        public static readonly Color Thruster = new Color(0.56f, 0.16f, 0.95f);
        public static readonly Color Core = new Color(0.10f, 0.38f, 1.00f);

        public static readonly Color CrewGlow = new Color(0.15f, 1f, 0.3f);
        public const float CrewEmission = 4f;
        public const float CoreEmission = 0.7f;

        /// <summary>Base colour of each type; magenta for anything unknown.</summary>
        public static Color ColorOf(VoxelType type) => type switch
        {
            VoxelType.Shell => Shell,
            VoxelType.Crew => Crew,
            VoxelType.SlaveCrew => SlaveCrew,
            VoxelType.Energy => Energy,
            VoxelType.Weapon => Weapon,
            VoxelType.Thruster => Thruster,
            VoxelType.Core => Core,
            _ => Color.magenta,
        };

        public static int PlayerShellCount => PlayerShells.Length;
        /// <summary>
        /// Both players share the Shell colour; ShellForPlayer falls back to Shell out of range.
        /// </summary>
        private static readonly Color[] PlayerShells = { Shell, Shell };
        private static readonly Color[] PlayerTrims =
        {
            new Color(0.30f, 0.85f, 1.00f),
            new Color(1.00f, 0.66f, 0.16f),
        };
        /// <summary>
        /// Out-of-range players clamp to the nearest slot: -1 gets the first trim, 5 the last.
        /// </summary>
        public static Color TrimForPlayer(int player) => PlayerTrims[Mathf.Clamp(player, 0, PlayerTrims.Length - 1)];
        public static Color ShellForPlayer(int player) => player >= 0 && player < PlayerShells.Length ? PlayerShells[player] : Shell;
        public static Color HullForPlayer(int player)
        {
            Color color = ShellForPlayer(player);
            // Forces full opacity whatever alpha the shell colour has.
            color.a = 1f;
            return color;
        }
    }
}
