/*
 * Turns a ship's loadout and weapon-block layout into combat numbers. ForArchetype picks a primary
 * and a special for each hull class. Primary, Special and TriggerHint are pure lookups that build
 * a fresh value on every call, and a default case covers anything unlisted. EffectivePrimary swaps
 * the equipped primary for the Blaster when too few weapon blocks back it. WeaponLoad sums
 * StackFirepower over the exposed weapon rows and scales the sum by the primary's Firepower, and
 * ShieldFor maps that load onto a shield band between LightLoad and HeavyLoad; nothing here holds
 * state, so calls may come in any order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// The numbers behind every weapon, special and shield. A ship's shield comes from
    /// what it is made of: the more exposed rows of weapon blocks it carries, the
    /// harder its primary hits and the weaker its shield.
    /// </summary>
    public static class Armaments
    {
        /// <summary>
        /// What the second barrel on a row adds, relative to a lone barrel (see
        /// StackFirepower).
        /// </summary>
        public const float StackDamageStep = 0.9f;
        /// <summary>
        /// Each further barrel adds this fraction of what the barrel before it added, so the
        /// additions run 0.9, 0.72, 0.576 and so on.
        /// </summary>
        public const float StackDamageDecay = 0.8f;
        /// <summary>
        /// Each barrel after the first adds this much to the divisor that StackFirepower applies to
        /// the row's summed damage, standing for the slower fire of a long row.
        /// </summary>
        public const float StackCooldownStep = 0.3f;
        /// <summary>
        /// The weapon load at or below which a ship keeps its full shield.
        /// </summary>
        public const float LightLoad = 1;
        /// <summary>
        /// The weapon load at or above which a ship is down to its weakest shield.
        /// </summary>
        public const float HeavyLoad = 7;

        /// <summary>
        /// Primary weapons offered for selection, in this order; Primary has its own case for each
        /// of them except Blaster, which it handles in its default case.
        /// </summary>
        public static readonly PrimaryWeapon[] Primaries = new PrimaryWeapon[]
        {
            PrimaryWeapon.Blaster, PrimaryWeapon.PulseLaser, PrimaryWeapon.TwinCannons, 
            PrimaryWeapon.PlasmaLance, PrimaryWeapon.FusionOrb, PrimaryWeapon.FocusBeam
        };
        /// <summary>
        /// Specials offered for selection; None comes last and reads as the No Special entry
        /// through Special's default case.
        /// </summary>
        public static readonly SpecialAbility[] Specials = new SpecialAbility[]
        {
            SpecialAbility.RearMissile, SpecialAbility.TrackerMissile, SpecialAbility.MicroBlink, 
            SpecialAbility.AegisPulse, SpecialAbility.MiniDrones, SpecialAbility.None
        };

        /// <summary>
        /// Fixed loadout per hull class: each of the five listed archetypes gets its own primary
        /// and special.
        /// </summary>
        public static ShipArmament ForArchetype(ShipArchetype archetype)
        {
            switch (archetype)
            {
                case ShipArchetype.Dart:
                {
                    return new ShipArmament(PrimaryWeapon.PulseLaser, SpecialAbility.RearMissile);
                }

                case ShipArchetype.Lance:
                {
                    return new ShipArmament(PrimaryWeapon.TwinCannons, SpecialAbility.TrackerMissile);
                }

                case ShipArchetype.Manta:
                {
                    return new ShipArmament(PrimaryWeapon.PlasmaLance, SpecialAbility.MicroBlink);
                }

                case ShipArchetype.Bastion:
                {
                    return new ShipArmament(PrimaryWeapon.FusionOrb, SpecialAbility.AegisPulse);
                }

                case ShipArchetype.Barge:
                {
                    return new ShipArmament(PrimaryWeapon.FocusBeam, SpecialAbility.MiniDrones);
                }

                // Any other archetype value falls back to ShipArmament.Plain.
                default:
                {
                    return ShipArmament.Plain;
                }
            }
        }

        /// <summary>
        /// The floor of 1 means a weapon whose stats ask for zero blocks still needs one, so a ship
        /// with no weapon blocks is never treated as armed with it.
        /// </summary>
        public static int MinWeaponBlocks(PrimaryWeapon weapon)
        {
            return Mathf.Max(1, Primary(weapon).minBlocks);
        }

        /// <summary>
        /// Example: TwinCannons needs 2 blocks, so a ship with 1 weapon block fires the Blaster
        /// instead; with 0 blocks the result is the Blaster whatever is equipped.
        /// </summary>
        public static PrimaryWeapon EffectivePrimary(PrimaryWeapon equipped, int weaponBlocks)
        {
            if (weaponBlocks < MinWeaponBlocks(equipped))
            {
                return PrimaryWeapon.Blaster;
            }
            return equipped;
        }

        /// <summary>
        /// Each entry sets only the fields it needs, so fields it leaves out, such as shrapnel on
        /// every weapon but FusionOrb or minBlocks on the Blaster and PulseLaser, keep their
        /// default.
        /// </summary>
        public static PrimaryStats Primary(PrimaryWeapon weapon)
        {
            switch (weapon)
            {
                case PrimaryWeapon.PulseLaser:
                {
                    return new PrimaryStats
                    {
                        name = "Rapid Pulse Laser", 
                        summary = "Light bolts, twice as often.", 
                        damage = 0.55f, 
                        cooldown = 0.5f, 
                        speed = 1.2f, 
                        lifetime = 1, 
                        radius = 0.85f, 
                        brightness = 1.1f, 
                        bolts = 1
                    };
                }

                case PrimaryWeapon.TwinCannons:
                {
                    return new PrimaryStats
                    {
                        name = "Twin-Linked Laser Cannons", 
                        summary = "Two bolts side by side from every gun.", 
                        damage = 0.6f, 
                        cooldown = 1, 
                        speed = 1, 
                        lifetime = 1, 
                        radius = 0.9f, 
                        brightness = 1, 
                        bolts = 2, 
                        minBlocks = 2
                    };
                }

                case PrimaryWeapon.PlasmaLance:
                {
                    return new PrimaryStats
                    {
                        name = "High-Velocity Plasma Lance", 
                        summary = "A fast, hard bolt that is slow to recharge.", 
                        damage = 1.25f, 
                        cooldown = 1.3f, 
                        speed = 1.6f, 
                        lifetime = 0.9f, 
                        radius = 1.1f, 
                        brightness = 1.5f, 
                        bolts = 1, 
                        minBlocks = 2
                    };
                }

                case PrimaryWeapon.FusionOrb:
                {
                    return new PrimaryStats
                    {
                        name = "Detonatable Fusion Orb", 
                        summary = "A slow heavy orb. Let go of fire, or hit something, and it bursts into shrapnel.", 
                        damage = 1.8f, 
                        cooldown = 2.4f, 
                        speed = 0.45f, 
                        lifetime = 2.2f, 
                        radius = 2.2f, 
                        brightness = 1.6f, 
                        bolts = 1, 
                        shrapnel = 6, 
                        shrapnelDamage = 0.35f, 
                        minBlocks = 2
                    };
                }

                case PrimaryWeapon.FocusBeam:
                {
                    return new PrimaryStats
                    {
                        name = "Heavy Focus Beam", 
                        summary = "A near-continuous stream of fast, short-lived bolts.", 
                        damage = 0.4f, 
                        cooldown = 0.3f, 
                        speed = 2.6f, 
                        lifetime = 0.45f, 
                        radius = 0.8f, 
                        brightness = 1.4f, 
                        bolts = 1, 
                        minBlocks = 2
                    };
                }

                // Covers Blaster and any value without its own case, so an unknown weapon behaves
                // like the plain bolt.
                default:
                {
                    return new PrimaryStats
                    {
                        name = "Standard Blaster", 
                        summary = "The plain bolt.", 
                        damage = 1, 
                        cooldown = 1, 
                        speed = 1, 
                        lifetime = 1, 
                        radius = 1, 
                        brightness = 1, 
                        bolts = 1
                    };
                }
            }
        }

        /// <summary>
        /// Only FusionOrb and FocusBeam get hold-style prompts; every other weapon, unknown values
        /// included, shows the tap prompt.
        /// </summary>
        public static string TriggerHint(PrimaryWeapon weapon)
        {
            switch (weapon)
            {
                case PrimaryWeapon.FusionOrb:
                {
                    return "HOLD & RELEASE TO DETONATE";
                }

                case PrimaryWeapon.FocusBeam:
                {
                    return "HOLD FOR BEAM";
                }

                default:
                {
                    return "TAP FIRE";
                }
            }
        }

        /// <summary>
        /// Like Primary, this returns a new stats value on each call rather than a shared instance.
        /// </summary>
        public static SpecialStats Special(SpecialAbility ability)
        {
            switch (ability)
            {
                case SpecialAbility.RearMissile:
                {
                    return new SpecialStats
                    {
                        name = "Rear Micro-Missile", 
                        tag = "REAR MISSILE", 
                        summary = "Fires out of the back, then homes in on the enemy.", 
                        cooldown = 2.5f, 
                        energyCost = 1, 
                        drawSeconds = 0.6f, 
                        damage = 3.3f, 
                        range = 38
                    };
                }

                case SpecialAbility.TrackerMissile:
                {
                    return new SpecialStats
                    {
                        name = "Tracker Missile", 
                        tag = "TRACKER", 
                        summary = "A homing bolt that curves toward the enemy.", 
                        cooldown = 4, 
                        energyCost = 2, 
                        drawSeconds = 0.8f, 
                        damage = 4, 
                        range = 54
                    };
                }

                case SpecialAbility.MicroBlink:
                {
                    return new SpecialStats
                    {
                        name = "Phase Micro-Blink", 
                        tag = "BLINK", 
                        summary = "A short jump straight ahead. Speed and heading are kept.", 
                        cooldown = 5, 
                        energyCost = 2, 
                        drawSeconds = 1, 
                        damage = 0, 
                        range = 8
                    };
                }

                case SpecialAbility.AegisPulse:
                {
                    return new SpecialStats
                    {
                        name = "Aegis Point-Defense Pulse", 
                        tag = "AEGIS PULSE", 
                        summary = "A ring that wipes out nearby shots, wreckage and drones.", 
                        cooldown = 6, 
                        energyCost = 3, 
                        drawSeconds = 1, 
                        damage = 0, 
                        range = 6
                    };
                }

                case SpecialAbility.MiniDrones:
                {
                    return new SpecialStats
                    {
                        name = "Interceptor Mini-Drones", 
                        tag = "DRONES", 
                        summary = "Two drones that chase and sting the enemy for 8 seconds.", 
                        cooldown = 12, 
                        energyCost = 2, 
                        drawSeconds = 1, 
                        damage = 0.4f, 
                        range = 9
                    };
                }

                // Reached by SpecialAbility.None and by any unlisted value; every number here is
                // zero.
                default:
                {
                    return new SpecialStats
                    {
                        name = "No Special", 
                        tag = "NO SPECIAL", 
                        summary = "Nothing on the second trigger.", 
                        cooldown = 0, 
                        energyCost = 0, 
                        drawSeconds = 0, 
                        damage = 0, 
                        range = 0
                    };
                }
            }
        }

        /// <summary>
        /// Contribution of a row of barrels that reaches a given depth, relative to a
        /// single barrel right on the nose of the hull.
        /// </summary>
        public static float StackFirepower(int depth)
        {
            // The front-most barrel is worth a single barrel, each barrel behind it
            // a little less, and the whole row fires a little more slowly the more
            // barrels there are.
            if (depth <= 0)
            {
                // A missing or zero-length row adds nothing to the weapon load.
                return 0;
            }
            float barrel = 1;
            float contribution = StackDamageStep;
            // Worked example: depth 2 sums 1 + 0.9 = 1.9 and divides by 1.3, giving about 1.46;
            // depth 3 sums 1 + 0.9 + 0.72 = 2.62 over 1.6, about 1.64. Depth 1 skips the loop and
            // returns exactly 1.
            for (int i = 1; i < depth; i++)
            {
                barrel += contribution;
                contribution *= StackDamageDecay;
            }
            // The divisor grows linearly while the additions shrink geometrically, so with these
            // constants depth 4 gives about 1.68 (3.196 over 1.9) and depth 5 about 1.66 (3.657
            // over 2.2).
            return barrel / (1 + StackCooldownStep * (depth - 1));
        }

        /// <summary>
        /// Only rows flagged exposed count, and a null list gives a load of 0. Example: exposed
        /// rows of depth 1 and 2 add up to about 2.46 before the primary's Firepower factor scales
        /// the sum.
        /// </summary>
        public static float WeaponLoad(IReadOnlyList<WeaponStack> stacks, PrimaryWeapon primary)
        {
            float rows = 0;
            if (stacks != null)
            {
                for (int i = 0; i < stacks.Count; i++)
                {
                    if (stacks[i].exposed)
                    {
                        rows += StackFirepower(stacks[i].depth);
                    }
                }
            }
            return rows * Primary(primary).Firepower;
        }

        public static float WeaponLoad(VoxelGrid grid, PrimaryWeapon primary)
        {
            // A null grid counts as carrying no weapons.
            return grid == null ? 0 : WeaponLoad(grid.WeaponStacks, primary);
        }

        public static float WeaponLoad(ShipBlueprint blueprint, PrimaryWeapon primary)
        {
            // A null or empty blueprint short-circuits to 0; otherwise a fresh VoxelGrid is built
            // from it through ToGrid on every call.
            return blueprint == null || blueprint.Count <= 0 ? 0 : WeaponLoad(blueprint.ToGrid(), primary);
        }

        public static ShieldStats ShieldFor(float weaponLoad)
        {
            // Up to the light load: full shield (100 rating, 12 charge, holds 1.6 s,
            // recharges in 2.5 s). Heavier loads bring it down; at the heavy load a
            // ship is down to a 20 rating, 3 charge, 0.6 s shield that takes 6 s.
            float t = Mathf.InverseLerp(LightLoad, HeavyLoad, weaponLoad);
            // InverseLerp clamps t to 0..1, so every load at or below LightLoad gives t = 0 and
            // every load at or above HeavyLoad gives t = 1. Example: a load of 2.5 gives t = 0.25,
            // which yields rating 80, capacity 9.75, duration 1.35 s, cooldown 3.375 s and energy
            // cost RoundToInt(1.75) = 2.
            return new ShieldStats
            {
                rating = Mathf.RoundToInt(Mathf.Lerp(100, 20, t)), 
                capacity = Mathf.Lerp(12, 3, t), 
                duration = Mathf.Lerp(1.6f, 0.6f, t), 
                cooldown = Mathf.Lerp(2.5f, 6, t), 
                energyCost = Mathf.RoundToInt(Mathf.Lerp(1, 4, t))
            };
        }

        public static ShieldStats ShieldFor(ShipBlueprint blueprint, PrimaryWeapon primary)
        {
            // A null or empty blueprint has zero load and so gets the full shield.
            return ShieldFor(WeaponLoad(blueprint, primary));
        }
    }
}
