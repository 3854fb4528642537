/*
 * Holds a ship layout as a map from 2D cell to voxel type, and any cell missing from the map is
 * empty. Edits go through Set, Remove, Clear, CopyFrom and Recenter, which raise OnChanged only
 * when the contents change, except CopyFrom, which raises it every time. Clone and FromRows fill
 * the map directly and raise nothing. The bounds feed Span, Recenter and ToGrid; ToGrid shifts the
 * cells so the minimum corner lands at grid index zero on a single layer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Pure authoring data: a flat cell-to-voxel map with no Unity scene objects, so a
    /// whole ship is a small piece of plain data. ToGrid turns it into the grid a ship
    /// is built from at runtime.
    /// </summary>
    public class ShipBlueprint
    {
        /// <summary>
        /// Empty is never stored: Set turns it into a removal and FromRows skips it, so Count is
        /// the number of filled cells.
        /// </summary>
        readonly Dictionary<Vector2Int, VoxelType> cells = new Dictionary<Vector2Int, VoxelType>();

        public string Name = "Unnamed";

        public event Action OnChanged;

        public ShipBlueprint()
        {
        }

        public ShipBlueprint(string name)
        {
            Name = name;
        }

        public IReadOnlyDictionary<Vector2Int, VoxelType> Cells
        {
            get
            {
                return cells;
            }
        }

        public int Count
        {
            get
            {
                return cells.Count;
            }
        }

        /// <summary>
        /// Hands out the dictionary's struct enumerator, so a foreach over a blueprint works
        /// directly and yields cell/type pairs.
        /// </summary>
        public Dictionary<Vector2Int, VoxelType>.Enumerator GetEnumerator()
        {
            return cells.GetEnumerator();
        }

        public VoxelType TypeAt(Vector2Int cell)
        {
            return cells.TryGetValue(cell, out VoxelType type) ? type : VoxelType.Empty;
        }

        /// <summary>
        /// Returns true only when the stored type actually changed; writing the same type again, or
        /// writing Empty to an empty cell, returns false and raises nothing.
        /// </summary>
        public bool Set(Vector2Int cell, VoxelType type)
        {
            if (type == VoxelType.Empty)
            {
                return Remove(cell);
            }
            if (cells.TryGetValue(cell, out VoxelType existing) && existing == type)
            {
                return false;
            }
            cells[cell] = type;
            OnChanged?.Invoke();
            return true;
        }

        public bool Remove(Vector2Int cell)
        {
            if (!cells.Remove(cell))
            {
                return false;
            }
            OnChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// No event fires when the map is already empty, so listeners hear only about real changes.
        /// </summary>
        public void Clear()
        {
            if (cells.Count == 0)
            {
                return;
            }
            cells.Clear();
            OnChanged?.Invoke();
        }

        public int CountOf(VoxelType type)
        {
            int n = 0;
            foreach (KeyValuePair<Vector2Int, VoxelType> kv in cells)
            {
                if (kv.Value == type)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// With several matches, the cell returned is whichever one the dictionary enumerates
        /// first, and that order is not defined.
        /// </summary>
        public bool TryFind(VoxelType type, out Vector2Int cell)
        {
            foreach (KeyValuePair<Vector2Int, VoxelType> kv in cells)
            {
                if (kv.Value == type)
                {
                    cell = kv.Key;
                    return true;
                }
            }
            cell = default(Vector2Int);
            return false;
        }

        /// <summary>
        /// Component-wise min and max over all keys, both inclusive. Example: cells (2,1) and
        /// (-3,4) give min (-3,1) and max (2,4). An empty blueprint reports zero for both and
        /// returns false.
        /// </summary>
        public bool TryGetBounds(out Vector2Int min, out Vector2Int max)
        {
            min = new Vector2Int(int.MaxValue, int.MaxValue);
            max = new Vector2Int(int.MinValue, int.MinValue);
            if (cells.Count == 0)
            {
                min = max = Vector2Int.zero;
                return false;
            }
            foreach (KeyValuePair<Vector2Int, VoxelType> kv in cells)
            {
                min = Vector2Int.Min(min, kv.Key);
                max = Vector2Int.Max(max, kv.Key);
            }
            return true;
        }

        /// <summary>
        /// Inclusive size, so the example above spans (6,4) and a single cell spans (1,1).
        /// </summary>
        public Vector2Int Span
        {
            get
            {
                return TryGetBounds(out Vector2Int min, out Vector2Int max) ? max - min + Vector2Int.one : Vector2Int.zero;
            }
        }

        /// <summary>
        /// The copy shares no storage with this blueprint, gets no OnChanged subscribers, and is
        /// built without raising any event.
        /// </summary>
        public ShipBlueprint Clone()
        {
            var copy = new ShipBlueprint(Name);
            foreach (KeyValuePair<Vector2Int, VoxelType> kv in cells)
            {
                copy.cells[kv.Key] = kv.Value;
            }
            return copy;
        }

        /// <summary>
        /// Replaces this blueprint's name and cells in place while keeping its own subscribers, and
        /// raises OnChanged even when nothing differed.
        /// </summary>
        public void CopyFrom(ShipBlueprint other)
        {
            Name = other.Name;
            cells.Clear();
            foreach (KeyValuePair<Vector2Int, VoxelType> kv in other.cells)
            {
                cells[kv.Key] = kv.Value;
            }
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Compares cells only, not Name; equal counts plus every cell matching is enough because
        /// neither map stores Empty.
        /// </summary>
        public bool ContentEquals(ShipBlueprint other)
        {
            if (other == null || other.cells.Count != cells.Count)
            {
                return false;
            }
            foreach (KeyValuePair<Vector2Int, VoxelType> kv in cells)
            {
                if (other.TypeAt(kv.Key) != kv.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shifts every cell (and moves the core to match) so the bounding box is
        /// centred on the origin. This keeps mirroring and the cockpit seat band
        /// aligned with the visual centre of the ship.
        /// </summary>
        public void Recenter()
        {
            if (!TryGetBounds(out Vector2Int min, out Vector2Int max))
            {
                return;
            }
            // The shift is minus the floored midpoint of the bounds on each axis. Example: x from
            // 0 to 4 has midpoint 2 and becomes -2..2; x from 0 to 3 floors 1.5 to 1 and becomes
            // -1..2; x from -3 to 0 floors -1.5 to -2 and also becomes -1..2, so an even width
            // always ends one cell further right than left.
            var shift = new Vector2Int(-Mathf.FloorToInt((min.x + max.x) * 0.5f), -Mathf.FloorToInt((min.y + max.y) * 0.5f));
            if (shift == Vector2Int.zero)
            {
                return;
            }
            // The pairs are copied out before clearing because shifted keys can land on keys not
            // yet moved, and the dictionary can't be rewritten while it is being enumerated.
            var moved = new List<KeyValuePair<Vector2Int, VoxelType>>(cells);
            cells.Clear();
            for (int i = 0; i < moved.Count; i++)
            {
                cells[moved[i].Key + shift] = moved[i].Value;
            }
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Bridge to the grid-driven build path. The 2D cell layout becomes a
        /// single-layer grid; empty cells inside the bounding box stay empty.
        /// </summary>
        public VoxelGrid ToGrid()
        {
            if (!TryGetBounds(out Vector2Int min, out Vector2Int max))
            {
                // An empty blueprint still yields a 1x1x1 grid rather than null.
                return new VoxelGrid(Vector3Int.one);
            }
            // The grid is the bounding box with depth 1. Subtracting min puts the lowest cell at
            // index 0, so a cell at (-2,3) with min (-2,1) lands at (0,2,0).
            var grid = new VoxelGrid(new Vector3Int(max.x - min.x + 1, max.y - min.y + 1, 1));
            foreach (KeyValuePair<Vector2Int, VoxelType> kv in cells)
            {
                grid.Set(new Vector3Int(kv.Key.x - min.x, kv.Key.y - min.y, 0), kv.Value, VoxelGrid.DefaultThrusterFacing);
            }
            return grid;
        }

        // ----- authoring notation --------------------------------------------

        /// <summary>
        /// Builds from ASCII art, top row first for readability:
        ///   '.' empty   'H'/'L'/'S' hull   'C' crew   'R' core
        ///   'E' energy   'W' weapon   'T' thruster
        /// </summary>
        public static ShipBlueprint FromRows(string name, params string[] rows)
        {
            var result = new ShipBlueprint(name);
            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                // Rows come top first, so the first row gets the highest y: with three rows, row 0
                // becomes y = 2 and row 2 becomes y = 0. x is the character index, so the layout
                // starts at the origin corner and is not centred.
                int y = rows.Length - 1 - rowIndex;
                string row = rows[rowIndex];
                for (int x = 0; x < row.Length; x++)
                {
                    // Unknown characters, '.' included, map to Empty and leave the cell absent,
                    // and rows may differ in length.
                    VoxelType type = TypeOfSymbol(row[x]);
                    if (type != VoxelType.Empty)
                    {
                        result.cells[new Vector2Int(x, y)] = type;
                    }
                }
            }
            return result;
        }

        public static VoxelType TypeOfSymbol(char symbol)
        {
            // Upper-casing makes the symbols case-insensitive, so 'w' also reads as a weapon and
            // 'h', 'l' or 's' as shell.
            switch (char.ToUpperInvariant(symbol))
            {
                case 'H':
                case 'L':
                case 'S':
                {
                    return VoxelType.Shell;
                }

                case 'C':
                {
                    return VoxelType.Crew;
                }

                case 'R':
                {
                    return VoxelType.Core;
                }

                case 'E':
                {
                    return VoxelType.Energy;
                }

                case 'W':
                {
                    return VoxelType.Weapon;
                }

                case 'T':
                {
                    return VoxelType.Thruster;
                }

                default:
                {
                    return VoxelType.Empty;
                }
            }
        }
    }
}
