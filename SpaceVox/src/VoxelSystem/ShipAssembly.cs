using System;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// The "print bed" of the game: it owns the blueprint being designed, restricts it to
    /// a square cell grid, mirrors every placement, enforces the resource budget, and
    /// keeps the validation report up to date after every edit.
    /// 
    /// This contains no Unity scene code and no UI code.
    /// </summary>
    public class ShipAssembly
    {
        /// <summary>
        /// Never null. Both the constructor and SetBudget fall back to ShipBudget.Default.
        /// </summary>
        ShipBudget budget;
        readonly ShipBlueprint blueprint = new ShipBlueprint("Custom");
        /// <summary>
        /// Validate fills this same report object in place after every edit. Place reads its cost
        /// and voxelCount as the current totals.
        /// </summary>
        readonly BlueprintReport report = new BlueprintReport();

        public VoxelType Brush = VoxelType.Shell;
        public bool Mirror = true;
        public string LastRefusal { get; private set; } = string.Empty;

        public event Action OnChanged;
        public event Action OnRefused;

        public ShipAssembly(ShipBudget budget = null)
        {
            this.budget = budget ?? ShipBudget.Default;
            // The report has to be filled before the first Place, because Place works out the new
            // totals from it.
            Revalidate();
        }

        public ShipBlueprint Blueprint
        {
            get
            {
                return blueprint;
            }
        }

        public BlueprintReport Report
        {
            get
            {
                return report;
            }
        }

        public ShipBudget Budget
        {
            get
            {
                return budget;
            }
        }

        public int HalfSpan
        {
            get
            {
                // With maxSpan 21, HalfSpan is 10 and the cells run from -10 to 10. An even
                // maxSpan rounds down, so 20 also gives HalfSpan 9 and a grid 19 wide.
                return (budget.maxSpan - 1) / 2;
            }
        }

        /// <summary>
        /// Swaps in a new budget (or the default one) and revalidates the blueprint
        /// against it.
        /// </summary>
        public void SetBudget(ShipBudget newBudget)
        {
            budget = newBudget ?? ShipBudget.Default;
            Changed();
        }

        /// <summary>
        /// The whole designable area, always square. Odd span = true centre stripe, so
        /// the cockpit seat band always lands in a real middle.
        /// </summary>
        public int GridSpan
        {
            get
            {
                return HalfSpan * 2 + 1;
            }
        }

        public bool InGrid(Vector2Int cell)
        {
            return Mathf.Abs(cell.x) <= HalfSpan && Mathf.Abs(cell.y) <= HalfSpan;
        }

        public static Vector2Int MirrorOf(Vector2Int cell)
        {
            return new Vector2Int(-cell.x, cell.y);
        }

        /// <summary>
        /// Paint one cell with the current brush, plus its left/right mirror. Returns
        /// false and leaves the blueprint untouched if the budget refuses.
        /// </summary>
        public bool Place(Vector2Int cell)
        {
            // The refusal text is cleared on every call. That way it only ever describes the most
            // recent attempt.
            LastRefusal = string.Empty;
            if (!InGrid(cell) || Brush == VoxelType.Empty)
            {
                return false;
            }
            bool coreBrush = Brush == VoxelType.Core;
            // A core sits ON the centre line, so it has no separate mirrored twin.
            bool mirrored = Mirror && !coreBrush && cell.x != 0;
            Vector2Int twin = MirrorOf(cell);
            // If the cell and its twin already hold this type, nothing would change. The method
            // returns false with no refusal message.
            bool alreadyBuilt = blueprint.TypeAt(cell) == Brush;
            if (alreadyBuilt && (!mirrored || blueprint.TypeAt(twin) == Brush))
            {
                return false;
            }
            // A ship has one core: painting a core somewhere new moves it, so its
            // old cell is given back rather than leaving two cores behind.
            bool movingCore = coreBrush && blueprint.TryFind(VoxelType.Core, out Vector2Int oldCore) && oldCore != cell;
            // The cost change is the difference between the new type and whatever the cell holds
            // now, so painting over a block only charges the difference. The count only goes up
            // for cells that are empty now.
            int costAfter = report.cost + CostChange(cell);
            int countAfter = report.voxelCount + CountChange(cell);
            if (mirrored)
            {
                costAfter += CostChange(twin);
                countAfter += CountChange(twin);
            }
            // The old core's cell is about to be emptied, so its cost and its one voxel are given
            // back.
            if (movingCore)
            {
                costAfter -= budget.CostOf(VoxelType.Core);
                countAfter -= 1;
            }
            // The cap only refuses edits that raise the total. A ship that is already over a
            // budget it was just given can still be swapped or trimmed down.
            if (countAfter > budget.maxVoxels && countAfter > report.voxelCount)
            {
                LastRefusal = "Voxel cap reached (" + budget.maxVoxels + ")";
                OnRefused?.Invoke();
                return false;
            }
            if (costAfter > budget.credits && costAfter > report.cost)
            {
                LastRefusal = "Not enough credits";
                OnRefused?.Invoke();
                return false;
            }
            // The old core is removed before the new one is set. This way, at no point does the
            // blueprint hold two cores.
            if (movingCore && blueprint.TryFind(VoxelType.Core, out Vector2Int oldCoreCell))
            {
                blueprint.Remove(oldCoreCell);
            }
            blueprint.Set(cell, Brush);
            if (mirrored)
            {
                blueprint.Set(twin, Brush);
            }
            Changed();
            return true;
        }

        public bool Erase(Vector2Int cell)
        {
            LastRefusal = string.Empty;
            bool changed = blueprint.Remove(cell);
            // Erasing ignores the brush. With Mirror on, the twin cell is cleared whatever it
            // holds. A cell on the centre line has no twin.
            if (Mirror && cell.x != 0)
            {
                changed |= blueprint.Remove(MirrorOf(cell));
            }
            if (changed)
            {
                Changed();
            }
            return changed;
        }

        public void Clear()
        {
            LastRefusal = string.Empty;
            blueprint.Clear();
            Changed();
        }

        public void Load(ShipBlueprint source)
        {
            LastRefusal = string.Empty;
            blueprint.CopyFrom(source);
            // Loaded layouts are recentred, so their left/right halves line up with the x = 0
            // mirror axis.
            blueprint.Recenter();
            Changed();
        }

        /// <summary>
        /// Throw away the current layout and build a fresh one of the requested
        /// archetype, centred so mirroring and the cockpit seat band line up.
        /// </summary>
        public void Randomize(ShipArchetype archetype, int seed)
        {
            Load(ShipGenerator.Generate(archetype, seed, budget));
        }

        /// <summary>
        /// Reroll the hull. With anyClass the archetype is chosen per seed from the
        /// whole roster; otherwise it is varied within the chosen class.
        /// </summary>
        public void RandomizeVaried(bool anyClass, ShipArchetype archetype, int seed)
        {
            Load(anyClass ? ShipGenerator.GenerateAny(seed, budget) : ShipGenerator.GenerateVaried(archetype, seed, budget));
        }

        /// <summary>
        /// Changing the name does not affect cost or validity, so the report is not rebuilt.
        /// </summary>
        public void Rename(string name)
        {
            blueprint.Name = name;
            OnChanged?.Invoke();
        }

        int CostChange(Vector2Int cell)
        {
            // An empty cell costs 0, so painting onto empty costs the brush's full price.
            return budget.CostOf(Brush) - budget.CostOf(blueprint.TypeAt(cell));
        }

        int CountChange(Vector2Int cell)
        {
            return blueprint.TypeAt(cell) == VoxelType.Empty ? 1 : 0;
        }

        void Changed()
        {
            Revalidate();
            OnChanged?.Invoke();
        }

        void Revalidate()
        {
            BlueprintValidator.Validate(blueprint, budget, report);
        }
    }
}
