namespace SpaceVox.VoxelSystem
{
    // The pre-built hulls, kept as coded data so the shapes are easy to read.
    public static class ShipPresets
    {
        /// <summary>
        /// This order sets the order of the presets wherever All is listed.
        /// </summary>
        public static readonly ShipArchetype[] All =
        {
            ShipArchetype.Dart,
            ShipArchetype.Lance,
            ShipArchetype.Barge,
            ShipArchetype.Manta,
            ShipArchetype.Bastion
        };

        public static string Describe(ShipArchetype archetype)
        {
            switch (archetype)
            {
                case ShipArchetype.Dart: return "Tiny, cheap interceptor";
                case ShipArchetype.Lance: return "Long hull, stacked cannon";
                case ShipArchetype.Barge: return "Huge cannon, weak engines";
                case ShipArchetype.Manta: return "Wide wings, twin nacelles";
                case ShipArchetype.Bastion: return "Armoured dreadnought";
                // Undefined archetype values get no description rather than an exception.
                default: return string.Empty;
            }
        }

        public static ShipBlueprint Create(ShipArchetype archetype)
        {
            switch (archetype)
            {
                case ShipArchetype.Dart: return Dart();
                case ShipArchetype.Lance: return Lance();
                case ShipArchetype.Barge: return Barge();
                case ShipArchetype.Manta: return Manta();
                // Any archetype not listed, including undefined enum values, falls back to
                // Bastion. Describe returns an empty string for the same input, so the two can
                // disagree.
                default: return Bastion();
            }
        }

        // The smallest hull.
        public static ShipBlueprint Dart()
        {
            return ShipBlueprint.FromRows("Dart",
                ".W.",
                "SSS",
                "SCS",
                "SSS",
                "ERE",
                ".T.",
                ".T.",
                ".T.");
        }

        // A needle with a stacked cannon.
        public static ShipBlueprint Lance()
        {
            return ShipBlueprint.FromRows("Lance",
                ".W.",
                ".W.",
                "SSS",
                "SCS",
                "SCS",
                "SSS",
                "SES",
                "SRS",
                "SES",
                "SES",
                "T.T",
                "T.T");
        }

        // A huge cannon on a broad hull with weak engines.
        public static ShipBlueprint Barge()
        {
            return ShipBlueprint.FromRows("Barge",
                "..W..",
                "..W..",
                "..W..",
                "..W..",
                ".SWS.",
                "SESES",
                "SSSSS",
                "SCSCS",
                "SSSSS",
                "SERES",
                ".SSS.",
                ".T.T.");
        }

        // Wings and twin nacelles. The silhouette is wide rather than long.
        public static ShipBlueprint Manta()
        {
            return ShipBlueprint.FromRows("Manta",
                "..W...W..",
                "..SSESS..",
                "SSCSRSCSS",
                "SESSESSES",
                "T.......T",
                "T.......T");
        }

        // The armoured dreadnought.
        public static ShipBlueprint Bastion()
        {
            return ShipBlueprint.FromRows("Bastion",
                "..W..",
                "W.W.W",
                "SSSSS",
                "ESCSE",
                "SSCSS",
                "ESCSE",
                "SSSSS",
                "SERES",
                "STSTS",
                ".T.T.");
        }
    }

    // A ship's worth is the value of its cells. The Core has a fixed value.
    public static class ShipValue
    {
        public const int CoreValue = 100;

        public static int Of(VoxelGrid grid, ShipBudget prices = null)
        {
            if (grid == null)
            {
                // A missing grid is worth nothing, which keeps Leader comparisons well defined.
                return 0;
            }

            // A null budget falls back to the default prices, so callers can leave it out.
            prices = prices ?? ShipBudget.Default;
            int total = 0;
            // Only types in SolidTypes are priced. A cell of any other type adds nothing to the
            // worth.
            foreach (VoxelType type in VoxelMesher.SolidTypes)
            {
                int count = grid.CellsOfType(type).Count;
                if (count > 0)
                {
                    total += count * PriceOf(type, prices);
                }
            }

            return total;
        }

        public static int PriceOf(VoxelType type, ShipBudget prices)
        {
            // The Core ignores the budget and is always worth CoreValue, whatever the prices say.
            if (type == VoxelType.Core)
            {
                return CoreValue;
            }

            // Slave crew cells are priced as crew cells.
            if (type == VoxelType.SlaveCrew)
            {
                type = VoxelType.Crew;
            }

            return prices.CostOf(type);
        }

        // The index of the fleet that leads, or -1 when nobody does. The
        // incumbent stays unless a challenger is worth more than it by more
        // than the given margin. Equal values are never a lead change.
        public static int Leader(System.Collections.Generic.IReadOnlyList<int> values, int current, float margin)
        {
            // -1 means no eligible fleet has been seen yet, and the later checks rely on that.
            int best = -1;
            int size = values.Count;
            for (int i = 0; i < size; i++)
            {
                // A negative value means the fleet is out of the running.
                if (values[i] < 0)
                {
                    continue;
                }

                // Strict greater-than keeps the earliest index among equal top values, so a tie
                // for first never moves the pick to a later fleet.
                if (best < 0 || values[i] > values[best])
                {
                    best = i;
                }
            }

            // An empty list, or one where every value is negative, has no leader.
            if (best < 0)
            {
                return -1;
            }

            // No valid incumbent: the wealthiest fleet leads.
            if (current < 0 || current >= size || values[current] < 0 || best == current)
            {
                return best;
            }

            // Strictly greater, and by more than the margin, to unseat.
            return values[best] > values[current] * (1f + margin) ? best : current;
        }
    }
}
