using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// The authoritative voxel structure for one ship or one detached island.
    /// Plain C#: MonoBehaviours talk to it, the grid never reaches into Unity objects.
    /// </summary>
    public partial class VoxelGrid
    {
        /// <summary>Facing given to a thruster placed without a valid axis-aligned one.</summary>
        public static readonly Vector3Int DefaultThrusterFacing = Vector3Int.down;

        public readonly Vector3Int size;
        private readonly Voxel[,,] cells;
        private readonly Dictionary<VoxelType, HashSet<Vector3Int>> byType =
            new Dictionary<VoxelType, HashSet<Vector3Int>>();

        private readonly List<ThrusterStack> thrusterStacks = new List<ThrusterStack>();
        private readonly List<WeaponStack> weaponStacks = new List<WeaponStack>();
        private readonly HashSet<Vector3Int> stackScratch = new HashSet<Vector3Int>();
        private readonly List<Vector3Int> breachScratch = new List<Vector3Int>();

        /// <summary>
        /// Indexed by the enum's integer value, which assumes VoxelType values run from zero
        /// without gaps.
        /// </summary>
        private readonly VoxelTypeDef[] defs = new VoxelTypeDef[Enum.GetValues(typeof(VoxelType)).Length];

        /// <summary>Passed to VoxelValidator when thruster stacks are found.</summary>
        private float stackBonus = 0.5f;
        /// <summary>
        /// Starts dirty so the first read of either stack list builds it.
        /// </summary>
        private bool stacksDirty = true;

        /// <summary>Raised after a cell changes, once its own and its neighbours' exposure flags are refreshed.</summary>
        public event Action<Vector3Int, Voxel> OnVoxelChanged;

        /// <summary>Raised after any change. Stack lists are marked dirty before this fires.</summary>
        public event Action OnGridDirty;

        public VoxelGrid(Vector3Int size)
        {
            // Each axis is clamped to at least 1, so a zero or negative size still yields a usable
            // one-cell grid.
            this.size = new Vector3Int(Mathf.Max(1, size.x), Mathf.Max(1, size.y), Mathf.Max(1, size.z));
            cells = new Voxel[this.size.x, this.size.y, this.size.z];

            foreach (VoxelType t in Enum.GetValues(typeof(VoxelType)))
            {
                // Empty has no set, so byType never tracks empty cells.
                if (t != VoxelType.Empty) { byType[t] = new HashSet<Vector3Int>(); }
                defs[(int)t] = new VoxelTypeDef { type = t };
            }
            // Entries from the defaults replace the bare placeholders made just above; a type
            // without one keeps zero stats.
            foreach (VoxelTypeDef d in VoxelTypeDefaults.Create()) { defs[(int)d.type] = d; }
        }

        /// <summary>Overrides gameplay stats per voxel type (health, mass and the like).</summary>
        public void SetTypeDefs(IEnumerable<VoxelTypeDef> typeDefs)
        {
            // Later entries for the same type win; existing voxels keep the health they had.
            foreach (VoxelTypeDef d in typeDefs) { defs[(int)d.type] = d; }
            stacksDirty = true;
            OnGridDirty?.Invoke();
        }

        /// <summary>
        /// The grid's own array entry is returned, so callers see later overrides.
        /// </summary>
        public VoxelTypeDef GetTypeDef(VoxelType type) => defs[(int)type];

        public int Count { get; private set; }

        // ---- cell access ---------------------------------------------------------------

        public ref Voxel At(Vector3Int c)
        {
            // Unlike Set, TypeAt and TryGet, this throws for out-of-bounds cells because it
            // returns a reference into the array.
            if (!InBounds(c))
            {
                throw new ArgumentOutOfRangeException(nameof(c), c.ToString());
            }
            return ref cells[c.x, c.y, c.z];
        }

        public bool TryGet(Vector3Int c, out Voxel v)
        {
            if (!InBounds(c))
            {
                v = default;
                return false;
            }
            v = cells[c.x, c.y, c.z];
            // An in-bounds empty cell returns false with the empty voxel still written out.
            return v.type != VoxelType.Empty;
        }

        public VoxelType TypeAt(Vector3Int c) => InBounds(c) ? cells[c.x, c.y, c.z].type : VoxelType.Empty;

        /// <summary>
        /// Places a voxel, overwriting whatever was there. Out-of-bounds is ignored rather
        /// than thrown.
        /// </summary>
        public void Set(Vector3Int c, VoxelType type, Vector3Int facing = default)
        {
            if (!InBounds(c)) { return; }
            if (type == VoxelType.Empty)
            {
                // Setting Empty goes through Remove, so the count and the type sets stay
                // consistent.
                Remove(c, out _);
                return;
            }

            ref Voxel v = ref cells[c.x, c.y, c.z];
            if (v.type != VoxelType.Empty)
            {
                // Overwriting a solid cell moves it between type sets but leaves Count unchanged.
                byType[v.type].Remove(c);
            }
            else
            {
                Count++;
            }

            // A thruster needs an axis-aligned facing; anything else falls back to the default.
            if (type == VoxelType.Thruster && !VoxelDirections.IsAxisAligned(facing))
            {
                facing = DefaultThrusterFacing;
            }

            v.type = type;
            // Placing always restores full health, even when the type is unchanged.
            v.health = defs[(int)type].maxHealth;
            // Only thrusters carry a facing.
            v.facing = type == VoxelType.Thruster ? facing : Vector3Int.zero;
            byType[type].Add(c);
            // Exposure is refreshed before listeners are told, so handlers see current face flags.
            RefreshExposure(c);
            MarkChanged(c);
        }

        public bool Remove(Vector3Int c, out Voxel removed)
        {
            removed = default;
            if (!InBounds(c)) { return false; }

            ref Voxel v = ref cells[c.x, c.y, c.z];
            if (v.type == VoxelType.Empty) { return false; }

            removed = v;
            byType[v.type].Remove(c);
            // Clearing to default also resets health, facing and face flags.
            v = default;
            Count--;
            RefreshExposure(c);
            MarkChanged(c);
            return true;
        }

        /// <summary>
        /// Finds the crew cells that a destroyed cell breaches, without mutating the grid.
        /// </summary>
        public void CollectCrewBreaches(
            Vector3Int destroyedCell,
            VoxelType destroyedType,
            BreachRules rules,
            List<Vector3Int> results)
        {
            // With breaching off nothing is reported, whatever the destroyed type.
            if (!rules.breachOnAnyNeighbor) { return; }
            // A destroyed crew cell breaches its neighbours only when cascading is allowed.
            if (destroyedType == VoxelType.Crew && !rules.cascadeCrewBreach) { return; }

            var dirs = VoxelDirections.All;
            for (int i = 0; i < dirs.Length; i++)
            {
                var cell = destroyedCell + dirs[i];
                // Only Crew is breached; SlaveCrew next to the destroyed cell is left.
                if (TypeAt(cell) == VoxelType.Crew) { results.Add(cell); }
            }
        }

        /// <summary>
        /// Removes one cell and the crew its loss breaches, cascading as the rules allow.
        /// Every removed cell is appended to <paramref name="destroyed"/>.
        /// </summary>
        public void DestroyWithBreaches(Vector3Int cell, BreachRules rules, List<Vector3Int> destroyed)
        {
            if (!Remove(cell, out Voxel target)) { return; }

            destroyed.Add(cell);
            // breachScratch is a shared field, so this method must not re-enter itself from an
            // event handler.
            CollectCrewBreaches(cell, target.type, rules, breachScratch);
            while (breachScratch.Count > 0)
            {
                var crewCell = breachScratch[breachScratch.Count - 1];
                breachScratch.RemoveAt(breachScratch.Count - 1);
                // A crew cell reached twice was already removed; the failed Remove skips it.
                if (!Remove(crewCell, out _)) { continue; }
                destroyed.Add(crewCell);
                // Cascades from each breached cell; with cascading off this adds nothing, so only
                // the first ring is lost.
                CollectCrewBreaches(crewCell, VoxelType.Crew, rules, breachScratch);
            }
        }

        public IReadOnlyCollection<Vector3Int> CellsOfType(VoxelType type)
            => type == VoxelType.Empty ? Array.Empty<Vector3Int>() : byType[type];

        // ---- derived data ---------------------------------------------------------------

        public IReadOnlyList<ThrusterStack> ThrusterStacks
        {
            get
            {
                // Rebuilt lazily on the first read after any change, not on every edit.
                if (stacksDirty) { RebuildDerivedData(); }
                return thrusterStacks;
            }
        }

        public IReadOnlyList<WeaponStack> WeaponStacks
        {
            get
            {
                if (stacksDirty) { RebuildDerivedData(); }
                return weaponStacks;
            }
        }

        public void RebuildDerivedData()
        {
            thrusterStacks.Clear();
            // Thruster stacks are found with the current stack bonus, so changing it marks the
            // lists dirty.
            VoxelValidator.FindThrusterStacks(this, thrusterStacks, stackBonus);
            weaponStacks.Clear();
            VoxelValidator.FindWeaponStacks(this, VoxelDirections.Forward, weaponStacks);
            stacksDirty = false;
        }

        public float StackBonus
        {
            get => stackBonus;
            set
            {
                // Negative bonuses clamp to 0.
                stackBonus = Mathf.Max(0f, value);
                stacksDirty = true;
                OnGridDirty?.Invoke();
            }
        }

        /// <summary>Living crew count, the gameplay "am I still alive" measure.</summary>
        public int LivingCrewCount => byType[VoxelType.Crew].Count + byType[VoxelType.SlaveCrew].Count;

        // ---- exposure and physical properties ------------------------------------------

        public bool IsFaceExposed(Vector3Int c, Vector3Int dir) => TypeAt(c + dir) == VoxelType.Empty;

        public FaceMask ComputeExposedFaces(Vector3Int c)
        {
            FaceMask mask = FaceMask.None;
            var dirs = VoxelDirections.All;
            for (int i = 0; i < dirs.Length; i++)
            {
                if (IsFaceExposed(c, dirs[i])) { mask |= VoxelDirections.ToMask(dirs[i]); }
            }
            return mask;
        }

        /// <summary>Mass-weighted centre in cell space; zero when the grid has no mass.</summary>
        public Vector3 CenterOfMassCells()
        {
            float total = 0f;
            Vector3 weighted = Vector3.zero;
            // Types with zero or negative mass add no weight and do not move the centre.
            foreach (var pair in byType)
            {
                float mass = defs[(int)pair.Key].mass;
                if (mass <= 0f) { continue; }
                foreach (var c in pair.Value)
                {
                    weighted += mass * (Vector3)c;
                    total += mass;
                }
            }
            // Example: masses 1 at x=0 and 3 at x=4 give x = 12 / 4 = 3.
            return total > 0f ? weighted / total : Vector3.zero;
        }

        public float TotalMass()
        {
            float total = 0f;
            // Types with negative mass would lower the total here, while the centre-of-mass sum
            // skips them.
            foreach (var pair in byType) { total += defs[(int)pair.Key].mass * pair.Value.Count; }
            return total;
        }

        // ---- internals -----------------------------------------------------------------

        /// <summary>Recomputes the changed cell and its up-to-six neighbours; nothing else can be affected.</summary>
        private void RefreshExposure(Vector3Int c)
        {
            if (InBounds(c) && cells[c.x, c.y, c.z].type != VoxelType.Empty)
            {
                cells[c.x, c.y, c.z].exposedFaces = ComputeExposedFaces(c);
            }
            var dirs = VoxelDirections.All;
            for (int i = 0; i < dirs.Length; i++)
            {
                var n = c + dirs[i];
                if (InBounds(n) && cells[n.x, n.y, n.z].type != VoxelType.Empty)
                {
                    cells[n.x, n.y, n.z].exposedFaces = ComputeExposedFaces(n);
                }
            }
        }

        private void MarkChanged(Vector3Int c)
        {
            stacksDirty = true;
            OnVoxelChanged?.Invoke(c, cells[c.x, c.y, c.z]);
            OnGridDirty?.Invoke();
        }
    }
}
