using System;
using UnityEngine;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;

namespace SpaceVox.Core
{
    /// <summary>
    /// Set-and-match progression over a Polar Payload session.
    ///
    /// A round is one duel. Several rounds make a <b>set</b>; when a
    /// set ends the match returns through the Shipyard with every player's
    /// salvage paid into their credit budget. The budget is denominated in the
    /// same units the build-cost rule uses, and that is the whole point: what a
    /// player earns converts directly into ships they are allowed to field.
    /// </summary>
    [Serializable]
    public class ProgressionRules
    {
        public const StartTier DefaultTier = StartTier.Open;

        [Tooltip("Credits each player starts a game with, by start tier.")]
        public int[] tierCredits = {
            400, 700, 1000
        };

        /// <summary>Credits every player has in the Open tier, at the start and after every set.</summary>
        [Tooltip("Credits every player has in the Open tier, at the start and after every set.")]
        public int openCredits = 10000;

        /// <summary>The credits a player starts with at the given tier.</summary>
        public int CreditsFor(StartTier tier)
        {
            if (tier == StartTier.Open) return openCredits;
            // Tiers past the end of the table use its last entry; the clamp also stops a negative
            // tier going below index 0.
            int index = Mathf.Clamp((int)tier, 0, tierCredits.Length - 1);
            return tierCredits[index];
        }

        [Tooltip("Rounds in a set. After this many the match goes back to the" +
                 " Shipyard. 0 plays rounds forever.")]
        public int roundsPerSet = 3;

        [Tooltip("Credits every player gains for each completed set, on top of what" +
                 " they salvaged.")]
        public int creditsPerSet = 200;

        [Tooltip("No player's budget grows past this.")]
        public int maxCredits = 1500;

        [Tooltip("What a scooped Core cube is worth. A Core costs nothing to build, so it needs its own price.")]
        public int coreSalvageValue = 100;
    }

    /// <summary>
    /// Live progression state: the players' credits and salvage.
    /// </summary>
    public class MatchProgression
    {
        public ProgressionRules Rules { get; }

        /// <summary>Rounds played in the current set.</summary>
        public int RoundsInSet { get; private set; }

        /// <summary>Sets settled since the last reset.</summary>
        public int SetsCompleted { get; private set; }

        /// <summary>
        /// This is never below 1, because Reset clamps the player count.
        /// </summary>
        public int PlayerCount => credits.Length;

        /// <summary>True once the current set's rounds are all played.</summary>
        public bool SetComplete => Rules.roundsPerSet > 0 && RoundsInSet >= Rules.roundsPerSet;

        private int[] credits = Array.Empty<int>();
        private int[] salvage = Array.Empty<int>();
        private int[] lastSalvage = Array.Empty<int>();

        /// <summary>The start tier the ledger was last reset to.</summary>
        public StartTier Tier { get; private set; } = StartTier.Open;

        public MatchProgression(int players, ProgressionRules rules = null)
        {
            Rules = rules ?? new ProgressionRules();
            // Tier still holds its Open initial value here, so a new ledger starts in the Open
            // tier.
            Reset(players, Tier);
        }

        public void Reset(int players, StartTier tier)
        {
            // Starts the ledger fresh at the given tier.
            Tier = tier;
            RoundsInSet = 0;
            SetsCompleted = 0;
            // At least one slot is always kept, even for zero or negative counts.
            players = Mathf.Max(1, players);
            credits = new int[players];
            salvage = new int[players];
            lastSalvage = new int[players];
            for (int i = 0; i < players; i++)
            {
                credits[i] = Rules.CreditsFor(tier);
            }
        }

        public void SetTier(StartTier tier)
        {
            Reset(PlayerCount, tier);
        }

        public int GetCredits(int player)
        {
            // An out-of-range player reads as holding the tier's starting credits, not zero.
            return InRange(player) ? credits[player] : Rules.CreditsFor(Tier);
        }

        public int GetSalvage(int player)
        {
            return InRange(player) ? salvage[player] : 0;
        }

        /// <summary>What each ship earned in the most recently settled set.</summary>
        public int GetLastSalvage(int player)
        {
            return InRange(player) ? lastSalvage[player] : 0;
        }

        /// <summary>
        /// What a cube is worth in credits, at the given prices.
        ///
        /// <para>
        /// Uses the cost of the cube's family, so salvaging what you bought is a wash.
        /// A Core has its own price.
        /// </para>
        /// </summary>
        public int SalvageValue(VoxelType type, ShipBudget prices)
        {
            if (type == VoxelType.Core) return Rules.coreSalvageValue;
            // Cubes that cannot be scooped are worth nothing, even if they have a build cost.
            if (!DebrisScoop.IsScoopable(type)) return 0;
            // Slave crew is valued as Crew.
            if (type == VoxelType.SlaveCrew) type = VoxelType.Crew;
            // Null prices fall back to the default ones.
            return (prices ?? ShipBudget.Default).CostOf(type);
        }

        /// <summary>
        /// Adds one scooped cube's worth to a ship's salvage.
        /// </summary>
        /// <returns>The salvage it was worth, so the caller can raise a pickup cue.</returns>
        public int RecordSalvage(int player, VoxelType type, ShipBudget prices)
        {
            if (!InRange(player)) return 0;
            int value = SalvageValue(type, prices);
            salvage[player] += value;
            return value;
        }

        /// <summary>Marks a round as played. True when that completes the set.</summary>
        public bool RecordRound()
        {
            // This keeps counting past the set's length until AdvanceSet, so SetComplete stays
            // true.
            RoundsInSet++;
            return SetComplete;
        }

        /// <summary>
        /// Settles the set: everyone's salvage becomes credits, bounded by the
        /// cap, and the next set begins.
        /// </summary>
        public void AdvanceSet()
        {
            for (int i = 0; i < credits.Length; i++)
            {
                lastSalvage[i] = salvage[i];
                // Salvage and the per-set bonus are added, then capped, but a budget already above
                // the cap is never lowered. With a cap of 1500, 1400 credits, a 200 bonus and 300
                // salvage gives 1500; 10000 Open credits stay 10000.
                credits[i] = Mathf.Max(credits[i], Mathf.Min(Rules.maxCredits, credits[i]
                    + Rules.creditsPerSet + salvage[i]));
                // Salvage resets each set, while lastSalvage keeps the settled amount for display.
                salvage[i] = 0;
            }
            RoundsInSet = 0;
            SetsCompleted++;
        }

        private bool InRange(int player)
        {
            return player >= 0 && player < credits.Length;
        }
    }
}
