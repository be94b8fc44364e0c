using System;
using System.Collections;
using System.Drawing;
using Xunit;

namespace Segmentation.Tests
{
    public class PyramidTests
    {
        const int W = 64, H = 48;

        static Pyramid Build(int w, int h)
        {
            return new Pyramid(Photos.Make(w, h), Math.Max(w, h), 1);
        }

        // the pixels under a node, through the child lists
        static ArrayList Pixels(Pyramid p, int node)
        {
            ArrayList pixels = new ArrayList();
            // Level 0 nodes come first. Their children are pixels linked through baseSib; higher
            // nodes recurse into their children.
            if (node < p.width0 * p.height0)
                for (int q = p.pyramidChild[node]; q != -1; q = p.baseSib[q]) pixels.Add(q);
            else
                for (int c = p.pyramidChild[node]; c != -1; c = p.pyramidSib[c]) pixels.AddRange(Pixels(p, c));
            return pixels;
        }

        // the node of the level above each pixel
        static int[] NodeOf(Pyramid p, int level)
        {
            int[] nodeOf = new int[p.width * p.height];
            for (int q = 0; q < nodeOf.Length; q++)
            {
                // baseParent leads from a pixel to its level 0 node; each further level is one
                // pyramidParent step.
                int n = p.baseParent[q];
                for (int l = 0; l < level; l++) n = p.pyramidParent[n];
                nodeOf[q] = n;
            }
            return nodeOf;
        }

        [Fact]
        public void NodesOfALevelAreConnectedRegionsThatFollowTheShapes()
        {
            Pyramid p = Build(W, H);
            int level = 3, offset = p.levelOffset[level], count = p.levelSize[level].Width * p.levelSize[level].Height;
            int[] nodeOf = NodeOf(p, level);
            int covered = 0, mixed = 0;
            for (int node = offset; node < offset + count; node++)
            {
                ArrayList pixels = Pixels(p, node);
                // A node is empty exactly when no pixel lies under it.
                Assert.Equal(p.pyramidEmpty[node], pixels.Count == 0);
                if (pixels.Count == 0) continue;
                covered += pixels.Count;

                // one connected region
                bool[] seen = new bool[W * H];
                Stack stack = new Stack();
                stack.Push(pixels[0]);
                seen[(int)pixels[0]] = true;
                int reached = 0;
                int[] shapes = new int[4];
                while (stack.Count > 0)
                {
                    int q = (int)stack.Pop();
                    reached++;
                    shapes[Photos.Shape(q % W, q / W, W, H)]++;
                    foreach (int o in new[] { q - 1, q + 1, q - W, q + W })
                        if (o >= 0 && o < W * H && Math.Abs(o % W - q % W) <= 1 && !seen[o] && nodeOf[o] == node)
                        {
                            seen[o] = true;
                            stack.Push(o);
                        }
                }
                Assert.Equal(pixels.Count, reached);
                // After sorting, shapes[3] counts the most common shape, and the rest count as
                // mixed.
                Array.Sort(shapes);
                mixed += reached - shapes[3];

                // area and mean colour of the pixels
                Assert.Equal(pixels.Count, p.pyramidArea[node]);
                float red = 0;
                foreach (int q in pixels) red += p.baseValue[3 * q];
                Assert.Equal(red / pixels.Count, p.pyramidValue[3 * node], 2);
            }
            // Every pixel is counted once over the level's nodes.
            Assert.Equal(W * H, covered);
            // For 64 × 48 this allows at most 61 pixels, under 2%.
            Assert.True(mixed < W * H / 50, mixed + " pixels lie in a region of another shape");
        }
    
        [Fact]
        public void NodesHaveEdgesExactlyToTheNodesTheirPixelsTouch()
        {
            Pyramid p = Build(W, H);
            for (int level = 0; level < p.levelCount; level++)
            {
                int[] nodeOf = NodeOf(p, level);
                Hashtable touching = new Hashtable();
                for (int q = 0; q < W * H; q++)
                    foreach (int o in new[] { q + 1, q + W })
                        if (o < W * H && (o == q + W || o % W != 0) && nodeOf[o] != nodeOf[q])
                        {
                            touching[nodeOf[q] + " " + nodeOf[o]] = true;
                            touching[nodeOf[o] + " " + nodeOf[q]] = true;
                        }

                Hashtable edges = new Hashtable();
                int offset = p.levelOffset[level], width = p.levelSize[level].Width;
                for (int node = offset; node < offset + width * p.levelSize[level].Height; node++)
                {
                    for (int i = 0; i < 8; i++)
                        if (p.mainEdges[9 * node + i] > 0)
                            edges[node + " " + p.builder.EdgeEnd(node, i, width)] = true;
                    if (p.mainEdges[9 * node + 8] > 0)
                        foreach (Point edge in (ArrayList)p.additionalEdges[node])
                        {
                            // Stored contact counts must be positive.
                            Assert.True(edge.Y > 0);
                            edges[node + " " + edge.X] = true;
                        }
                }
                // Equal counts plus containment make the two sets the same.
                Assert.Equal(touching.Count, edges.Count);
                foreach (string pair in touching.Keys) Assert.True(edges.ContainsKey(pair), "level " + level + ": " + pair);
            }
        }

        [Fact]
        public void DownscaledPhotoGivesEveryLevel0NodeThePixelsAtItsPlace()
        {
            Pyramid p = new Pyramid(Photos.Make(100, 40), 64, 1);
            // A 100-wide photo with limit 64 must be scaled down to width0 64.
            Assert.True(p.level0Scale < 1);
            Assert.Equal(64, p.width0);
            int covered = 0;
            for (int node = 0; node < p.width0 * p.height0; node++)
            {
                ArrayList pixels = Pixels(p, node);
                Assert.NotEmpty(pixels);
                covered += pixels.Count;
                foreach (int q in pixels)
                {
                    Assert.Equal(node, p.baseParent[q]);
                    // Each pixel's node lies within one column and one row of the pixel's scaled
                    // place, which allows for integer rounding.
                    Assert.True(Math.Abs(q % 100 * 64 / 100 - node % 64) <= 1 && Math.Abs(q / 100 * p.height0 / 40 - node / 64) <= 1);
                }
            }
            Assert.Equal(100 * 40, covered);

            // the level 0 node at the disc's centre has the disc's colour
            int centre = 30 * 64 / 100 + 14 * p.height0 / 40 * 64;
            Color red = Photos.Colors[1];
            Assert.True(Photos.Distance(red, Color.FromArgb((int)p.pyramidValue[3 * centre], (int)p.pyramidValue[3 * centre + 1], (int)p.pyramidValue[3 * centre + 2])) < 40);
        }
    }
}
