using System;
using System.Drawing;

namespace Segmentation.Tests
{
    // Photos made for the tests: a red disc, a blue square with a hole and a green
    // wedge on a pale background, with some noise.
    static class Photos
    {
        /// <summary>
        /// The index is the value Shape returns: 0 background, 1 disc, 2 square, 3 wedge.
        /// </summary>
        public static readonly Color[] Colors =
        {
            Color.FromArgb(230, 230, 200), Color.FromArgb(200, 30, 30),
            Color.FromArgb(30, 60, 200), Color.FromArgb(40, 160, 40)
        };

        public static int Shape(int x, int y, int w, int h)
        {
            double r = Math.Min(w, h) * 0.18;
            // The disc is tested first and wins where shapes overlap; the hole in the square
            // returns background.
            if (Math.Pow(x - w * 0.3, 2) + Math.Pow(y - h * 0.35, 2) < r * r) return 1;
            if (x > w * 0.55 && x < w * 0.85 && y > h * 0.2 && y < h * 0.6)
                return x > w * 0.65 && x < w * 0.75 && y > h * 0.33 && y < h * 0.47 ? 0 : 2;
            if (y > h * 0.7 && x < w * 0.6 && y - h * 0.7 > (x - w * 0.1) * 0.5) return 3;
            return 0;
        }

        public static Bitmap Make(int w, int h)
        {
            // A fixed seed gives the same photo on every run.
            Random random = new Random(1);
            Bitmap photo = new Bitmap(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = Colors[Shape(x, y, w, h)];
                    // One noise value from -12 to 12 goes on all three channels.
                    int n = random.Next(-12, 13);
                    photo.SetPixel(x, y, Color.FromArgb(Clamp(c.R + n), Clamp(c.G + n), Clamp(c.B + n)));
                }
            return photo;
        }

        public static int Distance(Color a, Color b)
        {
            // Ranges from 0 to 765.
            return Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);
        }

        static int Clamp(int v)
        {
            return Math.Max(0, Math.Min(255, v));
        }
    }
}
