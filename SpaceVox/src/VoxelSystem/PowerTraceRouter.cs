using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Runs a wire through the hull's cells and lets it turn.
    ///
    /// The search is Dijkstra over (cell, incoming direction) states, so that a
    /// turn can be priced: the cost of a move depends on the move before it.
    /// Each step costs <see cref="StepCost"/>, each change of direction adds
    /// <see cref="BendCost"/>, and crossing a cell that earlier wires already
    /// use adds <see cref="ReuseCost"/> per wire there.
    /// </summary>
    public class PowerTraceRouter
    {
        struct Node { public int cost; public int state; }

        /// <summary>Cost of one grid step. Kept at 10 so bend and reuse stay small next to it.</summary>
        public const int StepCost = 10;

        /// <summary>Cost of changing direction.</summary>
        public const int BendCost = 4;

        /// <summary>
        /// Cost of crossing a cell that already carries a wire, so later wires
        /// use different cells where they can.
        /// </summary>
        public const int ReuseCost = 6;

        static readonly Vector2Int[] Moves =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0),
            new Vector2Int(0, 1), new Vector2Int(0, -1),
        };

        /// <summary>
        /// Direction index 4 marks the start state, which has no incoming move, so the first step
        /// never pays a bend.
        /// </summary>
        const int NoDirection = 4;
        const int Unreached = int.MaxValue;

        readonly List<Node> heap = new List<Node>();
        readonly List<Vector2Int> cellScratch = new List<Vector2Int>();
        /// <summary>
        /// These buffers must hold at least width * height * 5 states, or width * height cells for
        /// reuse; TryRoute writes into them without resizing.
        /// </summary>
        int[] best = new int[0];
        int[] previous = new int[0];
        int[] reuse = new int[0];

        /// <summary>
        /// One trace per link, in link order: routed through the hull where a path exists,
        /// else the straight fallback. Reuse counts start fresh on every call.
        /// </summary>
        public void Route(VoxelGrid grid, List<PowerLink> links, List<PowerTrace> results)
        {
            results.Clear();
            int width = grid.size.x, height = grid.size.y;
            int states = width * height * 5;
            if (best.Length < states)
            {
                best = new int[states];
                previous = new int[states];
            }
            if (reuse.Length < width * height) reuse = new int[width * height];
            System.Array.Clear(reuse, 0, reuse.Length);

            for (int i = 0; i < links.Count; i++)
            {
                var trace = new PowerTrace { link = links[i] };
                if (!TryRoute(grid, width, height, links[i].energyCell, links[i].systemCell, trace))
                    Fallback(links[i].energyCell, links[i].systemCell, trace);
                results.Add(trace);
            }
        }

        bool TryRoute(VoxelGrid grid, int width, int height, Vector3Int from, Vector3Int to, PowerTrace trace)
        {
            if (from.x < 0 || from.y < 0 || from.x >= width || from.y >= height) return false;
            if (to.x < 0 || to.y < 0 || to.x >= width || to.y >= height) return false;

            // Five states per cell: one per incoming move plus the start state.
            int states = width * height * 5;
            for (int i = 0; i < states; i++) best[i] = Unreached;
            heap.Clear();

            int start = StateOf(from.x, from.y, NoDirection, width);
            best[start] = 0;
            previous[start] = -1;
            Push(0, start);

            int goal = -1;
            while (heap.Count > 0)
            {
                Node node = Pop();
                // Skips stale heap entries that a cheaper path to the same state has since
                // replaced.
                if (node.cost > best[node.state]) continue;

                int cell = node.state / 5;
                int dir = node.state % 5;
                int x = cell % width, y = cell / width;
                // The first pop at the goal cell is cheapest over every incoming direction, so the
                // search ends there.
                if (x == to.x && y == to.y) { goal = node.state; break; }

                for (int m = 0; m < Moves.Length; m++)
                {
                    int nx = x + Moves[m].x, ny = y + Moves[m].y;
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                    // Empty cells are walls; only occupied cells carry a wire. The start cell
                    // itself is not checked.
                    if (grid.TypeAt(new Vector3Int(nx, ny, from.z)) == VoxelType.Empty) continue;

                    // Reuse is read before this wire is counted, so a wire does not pay for
                    // itself. Example: a straight step into a cell two wires already use costs 10
                    // + 2 * 6 = 22.
                    int cost = node.cost + StepCost + reuse[ny * width + nx] * ReuseCost;
                    // A turn is any move differing from the incoming one; a full reversal also
                    // pays just one BendCost.
                    if (dir != NoDirection && dir != m) cost += BendCost;
                    int state = StateOf(nx, ny, m, width);
                    if (cost >= best[state]) continue;

                    best[state] = cost;
                    previous[state] = node.state;
                    Push(cost, state);
                }
            }
            if (goal < 0) return false;

            cellScratch.Clear();
            // The start state's previous is -1, which ends the walk back.
            for (int state = goal; state >= 0; state = previous[state])
            {
                int cell = state / 5;
                cellScratch.Add(new Vector2Int(cell % width, cell / width));
            }
            cellScratch.Reverse();

            for (int i = 0; i < cellScratch.Count; i++)
                reuse[cellScratch[i].y * width + cellScratch[i].x]++;

            // Corners only: drop every cell that lies straight between its two
            // neighbours. Cells visit in sequence, so comparing the step into a
            // cell with the step out of it is exact.
            trace.insideHull = true;
            trace.corners.Clear();
            for (int i = 0; i < cellScratch.Count; i++)
            {
                // Endpoints are always kept, so a one-cell route still has a corner.
                if (i != 0 && i != cellScratch.Count - 1)
                {
                    Vector2Int step = cellScratch[i] - cellScratch[i - 1];
                    Vector2Int next = cellScratch[i + 1] - cellScratch[i];
                    if (step == next) continue;
                }
                // The search works in the plane of from; every corner takes its z.
                trace.corners.Add(new Vector3Int(cellScratch[i].x, cellScratch[i].y, from.z));
            }
            return true;
        }

        static void Fallback(Vector3Int from, Vector3Int to, PowerTrace trace)
        {
            trace.insideHull = false;
            trace.corners.Clear();
            trace.corners.Add(from);
            // Fallback path is an L: along x first, then y, and it may leave the hull.
            if (from.x != to.x && from.y != to.y)
                trace.corners.Add(new Vector3Int(to.x, from.y, from.z));
            // When both ends coincide the trace is a single corner with zero segments.
            if (from != to) trace.corners.Add(to);
        }

        static int StateOf(int x, int y, int direction, int width)
            => (y * width + x) * 5 + direction;

        void Push(int cost, int state)
        {
            heap.Add(new Node { cost = cost, state = state });
            for (int i = heap.Count - 1; i > 0;)
            {
                int parent = (i - 1) / 2;
                if (!Less(heap[i], heap[parent])) break;
                Node swap = heap[parent]; heap[parent] = heap[i]; heap[i] = swap;
                i = parent;
            }
        }

        Node Pop()
        {
            Node top = heap[0];
            int last = heap.Count - 1;
            heap[0] = heap[last];
            heap.RemoveAt(last);
            for (int i = 0; ;)
            {
                int left = i * 2 + 1, right = left + 1, pick = i;
                if (left < heap.Count && Less(heap[left], heap[pick])) pick = left;
                if (right < heap.Count && Less(heap[right], heap[pick])) pick = right;
                if (pick == i) break;
                Node swap = heap[pick]; heap[pick] = heap[i]; heap[i] = swap;
                i = pick;
            }
            return top;
        }

        /// <summary>
        /// Ties on cost break by state index, so pop order, and the route chosen among equal costs,
        /// stays deterministic.
        /// </summary>
        static bool Less(Node a, Node b)
            => a.cost < b.cost || (a.cost == b.cost && a.state < b.state);
    }
}
