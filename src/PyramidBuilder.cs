using System;
using System.Collections;
using System.Drawing;

namespace Segmentation
{
    /// <summary>
    /// Builds the hierarchy over level 0: the parents, children, areas, colours
    /// and edges of the nodes of every level.
    /// </summary>
    public class PyramidBuilder
    {
        // offsets of the 8 grid neighbours
        private static readonly int[] dx = { -1, 0, 1, -1, 1, -1, 0, 1 };
        /// <summary>
        /// Index i walks a 3×3 grid row by row with the centre left out, and AddEdge relies on this
        /// order. mainEdges keeps 9 slots per node: these 8, plus slot 8, which is set when the
        /// node has entries in additionalEdges.
        /// </summary>
        private static readonly int[] dy = { -1, -1, -1, 0, 0, 1, 1, 1 };

        // passes in which a child may move to the parent of a node it touches
        private const int passes = 3;

        private Pyramid pyr;

        // number of children of each node
        private int[] childCount;

        // mark of the last search, kept in pyramidArticulation
        private int stamp;

        public PyramidBuilder(Pyramid pyr)
        {
            this.pyr = pyr;
        }

        /// <summary>
        /// Returns the level that holds the node
        /// </summary>
        public int Level(int node)
        {
            int level = pyr.levelCount - 1;
            // Levels lie one after another with rising levelOffset, so the first level from the
            // top whose offset is not above the node holds it.
            while (node < pyr.levelOffset[level])
            {
                level--;
            }
            return level;
        }

        /// <summary>
        /// Returns the i-th of the 8 grid neighbours of the node on a level of the given width
        /// </summary>
        public int EdgeEnd(int node, int i, int width)
        {
            // No bounds check; only meaningful for a slot whose edge is set.
            return node + dx[i] + dy[i] * width;
        }

        public void Build()
        {
            childCount = new int[pyr.length];
            for (int node = 0; node < pyr.length; node++)
            {
                // pyr.length, one past the last node, marks no parent; -1 marks no child, sibling
                // or group.
                pyr.pyramidParent[node] = pyr.length;
                pyr.pyramidChild[node] = -1;
                pyr.pyramidSib[node] = -1;
                pyr.pyramidGroup[node] = -1;
            }

            // level 0: each node touches its four side neighbours
            int width = pyr.levelSize[0].Width;
            int height = pyr.levelSize[0].Height;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        int ex = x + dx[i];
                        int ey = y + dy[i];
                        // Only side neighbours inside the image get an edge, so level 0 is
                        // 4-connected.
                        if ((dx[i] == 0 || dy[i] == 0) && ex >= 0 && ex < width && ey >= 0 && ey < height)
                        {
                            pyr.mainEdges[9 * (x + y * width) + i] = 1;
                        }
                    }
                }
            }

            for (int level = 0; level < pyr.levelCount - 1; level++)
            {
                Link(level);
            }
        }

        /// <summary>
        /// Links the nodes of the level to the nodes of the level above
        /// </summary>
        private void Link(int level)
        {
            int width = pyr.levelSize[level].Width;
            int height = pyr.levelSize[level].Height;
            int offset = pyr.levelOffset[level];
            int parentWidth = pyr.levelSize[level + 1].Width;
            int parentOffset = pyr.levelOffset[level + 1];
            int end = offset + width * height;

            // every child starts under its regular parent
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int node = offset + x + y * width;
                    // The regular parent is the 2×2 block: (5,3) goes under (2,1). Empty nodes get
                    // a parent but add nothing to its sums.
                    pyr.pyramidParent[node] = parentOffset + x / 2 + y / 2 * parentWidth;
                    if (!pyr.pyramidEmpty[node])
                    {
                        Add(node, pyr.pyramidParent[node], 1);
                    }
                }
            }

            // children of one parent that do not touch each other: all but the larger part
            // go to the parent of a node they touch, until the children of each parent are connected
            bool moved = true;
            while (moved)
            {
                moved = false;
                // Stamp rises with every Component call, so a mark of pass or more was set in this
                // sweep; such a node already belongs to a part looked at.
                int pass = stamp + 1;
                for (int node = offset; node < end; node++)
                {
                    if (pyr.pyramidEmpty[node] || pyr.pyramidArticulation[node] >= pass)
                    {
                        continue;
                    }
                    int parent = pyr.pyramidParent[node];
                    ArrayList part = Component(node, parent, -1, width);
                    // A part with more than half the children stays. With two equal halves, the
                    // first one reached moves.
                    if (2 * part.Count > childCount[parent])
                    {
                        continue;
                    }
                    int other = OtherParent(part, parent, width);
                    for (int i = 0; i < part.Count; i++)
                    {
                        Move((int)part[i], other);
                    }
                    // A move can split or join other parts, so the sweep repeats until none moves.
                    moved = true;
                }
            }

            // a child moves to the parent of a node it touches, when that parent is next to
            // its regular parent, its colour is closer and the other children stay connected
            for (int pass = 0; pass < passes; pass++)
            {
                moved = false;
                for (int node = offset; node < end; node++)
                {
                    if (pyr.pyramidEmpty[node])
                    {
                        continue;
                    }
                    // Column and row of the regular parent on the parent grid.
                    int x = (node - offset) % width / 2;
                    int y = (node - offset) / width / 2;
                    int parent = pyr.pyramidParent[node];
                    int best = parent;
                    float bestDistance = Distance(node, parent);
                    foreach (int neighbour in Neighbours(node, width))
                    {
                        int other = pyr.pyramidParent[neighbour];
                        int ox = (other - parentOffset) % parentWidth;
                        int oy = (other - parentOffset) / parentWidth;
                        // Parents more than one step from the regular parent are skipped, which
                        // keeps each parent's region near its block.
                        if (other == best || Math.Abs(ox - x) > 1 || Math.Abs(oy - y) > 1)
                        {
                            continue;
                        }
                        float distance = Distance(node, other);
                        if (distance < bestDistance)
                        {
                            best = other;
                            bestDistance = distance;
                        }
                    }
                    // The node touches a child of best, so best's children stay connected. The
                    // articulation test keeps the old parent's children connected.
                    if (best != parent && !IsArticulation(node, parent, width))
                    {
                        Move(node, best);
                        moved = true;
                    }
                }
                if (!moved)
                {
                    break;
                }
            }

            // Walking down and prepending leaves every child list in ascending node order.
            for (int node = end - 1; node >= offset; node--)
            {
                if (!pyr.pyramidEmpty[node])
                {
                    int parent = pyr.pyramidParent[node];
                    pyr.pyramidSib[node] = pyr.pyramidChild[parent];
                    pyr.pyramidChild[parent] = node;
                }
            }

            for (int parent = parentOffset; parent < parentOffset + parentWidth * pyr.levelSize[level + 1].Height; parent++)
            {
                // Sums become means only here, after all moves; Distance still divides sums by
                // area. Empty parents have zero area and are not divided.
                pyr.pyramidEmpty[parent] = childCount[parent] == 0;
                for (int k = 0; k < 3 && !pyr.pyramidEmpty[parent]; k++)
                {
                    pyr.pyramidValue[3 * parent + k] /= pyr.pyramidArea[parent];
                }
            }

            // parents touch when their children do
            for (int node = offset; node < end; node++)
            {
                if (pyr.pyramidEmpty[node])
                {
                    continue;
                }
                foreach (int neighbour in Neighbours(node, width))
                {
                    if (pyr.pyramidParent[node] != pyr.pyramidParent[neighbour])
                    {
                        AddEdge(pyr.pyramidParent[node], pyr.pyramidParent[neighbour], parentWidth, parentOffset);
                    }
                }
            }
        }

        /// <summary>
        /// Adds (sign 1) or takes away (sign -1) the child's count, area and colour from the parent's sums
        /// </summary>
        private void Add(int node, int parent, int sign)
        {
            childCount[parent] += sign;
            pyr.pyramidArea[parent] += sign * pyr.pyramidArea[node];
            for (int k = 0; k < 3; k++)
            {
                // Colour is weighted by area, so the parent holds the sum of area × mean and Move
                // can take away exactly what was added.
                pyr.pyramidValue[3 * parent + k] += sign * pyr.pyramidArea[node] * pyr.pyramidValue[3 * node + k];
            }
        }

        private void Move(int node, int parent)
        {
            Add(node, pyr.pyramidParent[node], -1);
            Add(node, parent, 1);
            pyr.pyramidParent[node] = parent;
        }

        /// <summary>
        /// Square distance between the colour of the node and the mean colour of the parent's children
        /// </summary>
        private float Distance(int node, int parent)
        {
            float sum = 0;
            for (int k = 0; k < 3; k++)
            {
                // The parent value is still a sum here. For the current parent, the mean includes
                // the node itself.
                float d = pyr.pyramidValue[3 * node + k] - pyr.pyramidValue[3 * parent + k] / pyr.pyramidArea[parent];
                sum += d * d;
            }
            return sum;
        }

        /// <summary>
        /// Nodes the node touches, on a level of the given width
        /// </summary>
        private ArrayList Neighbours(int node, int width)
        {
            ArrayList neighbours = new ArrayList();
            for (int i = 0; i < 8; i++)
            {
                if (pyr.mainEdges[9 * node + i] > 0)
                {
                    neighbours.Add(EdgeEnd(node, i, width));
                }
            }
            // Each extra entry holds the other node in X and its contact count in Y.
            if (pyr.mainEdges[9 * node + 8] > 0)
            {
                foreach (Point edge in (ArrayList)pyr.additionalEdges[node])
                {
                    neighbours.Add(edge.X);
                }
            }
            return neighbours;
        }

        /// <summary>
        /// Children of the parent that are connected to the start node, leaving out the skipped node
        /// </summary>
        private ArrayList Component(int start, int parent, int skip, int width)
        {
            // A fresh stamp marks a new search without clearing pyramidArticulation.
            stamp++;
            ArrayList found = new ArrayList();
            found.Add(start);
            pyr.pyramidArticulation[start] = stamp;
            for (int i = 0; i < found.Count; i++)
            {
                foreach (int neighbour in Neighbours((int)found[i], width))
                {
                    if (neighbour != skip && pyr.pyramidParent[neighbour] == parent && pyr.pyramidArticulation[neighbour] != stamp)
                    {
                        pyr.pyramidArticulation[neighbour] = stamp;
                        found.Add(neighbour);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Whether the other children of the parent fall apart without the node
        /// </summary>
        private bool IsArticulation(int node, int parent, int width)
        {
            // A sole child leaves its parent empty, which splits nothing.
            if (childCount[parent] == 1)
            {
                return false;
            }
            foreach (int neighbour in Neighbours(node, width))
            {
                if (pyr.pyramidParent[neighbour] == parent)
                {
                    // Any neighbour under the same parent can start the search. Reaching fewer
                    // than the other children means they split.
                    return Component(neighbour, parent, node, width).Count < childCount[parent] - 1;
                }
            }
            // Returning true keeps a node that touches no sibling where it is.
            return true;
        }

        /// <summary>
        /// Parent of a node that the part touches, other than the given parent
        /// </summary>
        private int OtherParent(ArrayList part, int parent, int width)
        {
            for (int i = 0; i < part.Count; i++)
            {
                foreach (int neighbour in Neighbours((int)part[i], width))
                {
                    if (pyr.pyramidParent[neighbour] != parent)
                    {
                        return pyr.pyramidParent[neighbour];
                    }
                }
            }
            // Returns the given parent when the part touches no other parent.
            return parent;
        }

        /// <summary>
        /// Adds one to the edge from the node to the other node of its level
        /// </summary>
        private void AddEdge(int node, int other, int width, int offset)
        {
            int ex = (other - offset) % width - (node - offset) % width;
            int ey = (other - offset) / width - (node - offset) / width;
            if (Math.Abs(ex) <= 1 && Math.Abs(ey) <= 1)
            {
                // The neighbour one column right in the same row gives i = 5, which is slot 4 (dx
                // 1, dy 0). Slots past the centre shift down by one.
                int i = (ey + 1) * 3 + ex + 1;
                pyr.mainEdges[9 * node + (i < 4 ? i : i - 1)]++;
                return;
            }
            // Farther nodes are kept as (node, count) entries; an existing entry is counted up,
            // never duplicated.
            pyr.mainEdges[9 * node + 8] = 1;
            ArrayList list = (ArrayList)pyr.additionalEdges[node];
            if (list == null)
            {
                list = new ArrayList();
                pyr.additionalEdges[node] = list;
            }
            for (int j = 0; j < list.Count; j++)
            {
                Point edge = (Point)list[j];
                if (edge.X == other)
                {
                    list[j] = new Point(other, edge.Y + 1);
                    return;
                }
            }
            list.Add(new Point(other, 1));
        }
    }
}
