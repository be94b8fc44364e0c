namespace Segmentation
{
    /// <summary>
    /// Links the pixels of the photo to the nodes of level 0.
    /// </summary>
    public class BaseBuilder
    {
        private Pyramid pyr;

        public BaseBuilder(Pyramid pyr)
        {
            this.pyr = pyr;
        }

        /// <summary>
        /// Gives every pixel the level 0 node at its relative position, and lists
        /// the pixels of each node through pyramidChild and baseSib
        /// </summary>
        public void Build()
        {
            for (int node = 0; node < pyr.width0 * pyr.height0; node++)
            {
                pyr.pyramidChild[node] = -1;
            }

            for (int p = pyr.width * pyr.height - 1; p >= 0; p--)
            {
                int x = p % pyr.width;
                int y = p / pyr.width;
                int node = x * pyr.width0 / pyr.width + y * pyr.height0 / pyr.height * pyr.width0;
                pyr.baseParent[p] = node;
                pyr.baseSib[p] = pyr.pyramidChild[node];
                pyr.pyramidChild[node] = p;
            }
        }
    }
}
