using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Segmentation.Tests
{
    public class SegmentatorTests
    {
        const int W = 64, H = 48, Level = 3;
        // points inside the disc, the square, its hole and the background
        static readonly Point Disc = new Point(19, 17), Square = new Point(39, 12), Hole = new Point(45, 19), Background = new Point(5, 5);

        static Segmentator Segment(int level)
        {
            Segmentator s = new Segmentator(Photos.Make(W, H), 1);
            s.MakePyramid();
            s.SetLevel(level);
            s.SetSmoothness(1);
            s.SetImage();
            return s;
        }

        static Color At(Segmentator s, Point p)
        {
            return s.GetImage().GetPixel(p.X, p.Y);
        }

        /// <summary>
        /// Pixels are compared by ToArgb because Color equality also checks the name, and a named
        /// colour such as Color.Black never equals the unnamed colour GetPixel returns.
        /// </summary>
        static int Count(Bitmap image, Color color)
        {
            int n = 0;
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                    if (image.GetPixel(x, y).ToArgb() == color.ToArgb()) n++;
            return n;
        }

        [Fact]
        public async Task EveryLevelIsSetAndPaintsEachRegionInItsMeanColour()
        {
            Segmentator s = new Segmentator(Photos.Make(W, H), 1);
            s.MakePyramid();
            Task levels = Task.Run(() =>
            {
                for (int level = 0; level < s.LevelCount(); level++) s.SetLevel(level);
            });
            // Racing against a delay makes a SetLevel that never returns fail the test instead of
            // hanging the run; the abandoned task keeps running.
            Assert.True(await Task.WhenAny(levels, Task.Delay(TimeSpan.FromMinutes(2))) == levels, "SetLevel did not return");

            // the finest level of a larger photo takes seconds, not minutes
            Segmentator large = new Segmentator(Photos.Make(200, 150), 1);
            large.MakePyramid();
            Task finest = Task.Run(() => large.SetLevel(0));
            Assert.True(await Task.WhenAny(finest, Task.Delay(TimeSpan.FromSeconds(30))) == finest, "SetLevel(0) took over 30 s");

            s = Segment(Level);
            Assert.True(Photos.Distance(Photos.Colors[1], At(s, Disc)) < 20);
            Assert.True(Photos.Distance(Photos.Colors[2], At(s, Square)) < 20);
            Assert.True(Photos.Distance(Photos.Colors[0], At(s, Hole)) < 20);
            Assert.True(Photos.Distance(Photos.Colors[0], At(s, Background)) < 20);

            // a zoomed image is painted at its scale with no call to SetSmoothness
            Segmentator zoomed = new Segmentator(Photos.Make(W, H), 2);
            zoomed.MakePyramid();
            zoomed.SetLevel(Level);
            zoomed.SetImage();
            foreach (Point p in new[] { Disc, Square, Hole, Background })
                Assert.Equal(At(s, p), zoomed.GetImage().GetPixel(2 * p.X, 2 * p.Y));
        }

        [Fact]
        public void SmoothnessMovesOnlyTheBordersAndKeepsEachShapesColour()
        {
            Segmentator s = Segment(Level);
            s.SetSmoothness(0);
            s.SetImage();
            // The snapshot is cloned so the later SetImage cannot alter it if GetImage hands back
            // the same bitmap.
            Bitmap sharp = (Bitmap)s.GetImage().Clone();
            s.SetSmoothness(10);
            s.SetImage();
            Bitmap smooth = s.GetImage();

            int changed = 0;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (smooth.GetPixel(x, y) != sharp.GetPixel(x, y))
                    {
                        changed++;
                        // a changed pixel lies near a pixel of another region in the sharp image
                        bool nearBorder = false;
                        // A 7 by 7 window: a changed pixel must be within 3 pixels of another
                        // region in the sharp image.
                        for (int dy = -3; dy <= 3; dy++)
                            for (int dx = -3; dx <= 3; dx++)
                                if (x + dx >= 0 && x + dx < W && y + dy >= 0 && y + dy < H
                                    && sharp.GetPixel(x + dx, y + dy) != sharp.GetPixel(x, y)) nearBorder = true;
                        Assert.True(nearBorder, "changed far from a border at " + x + "," + y);
                    }
            Assert.True(changed > 0);
            // The sample points sit well inside their shapes, so smoothing must leave them alone.
            foreach (Point p in new[] { Disc, Square, Hole, Background })
                Assert.Equal(sharp.GetPixel(p.X, p.Y), smooth.GetPixel(p.X, p.Y));
        }

        [Fact]
        public void OutlinesAloneAreBlackOnWhite()
        {
            Segmentator s = Segment(Level);
            s.colors = false;
            s.outlines = true;
            s.SetImage();
            int black = Count(s.GetImage(), Color.Black), white = Count(s.GetImage(), Color.White);
            Assert.True(black > 0 && white > 0);
            // Every pixel must be one of the two colours, with no leftover region colour.
            Assert.Equal(W * H, black + white);
        }

        [Fact]
        public void SelectOutlinesTheRegionInBlueAndUnSelectPaintsItAway()
        {
            Segmentator s = Segment(Level);
            s.Select(Disc.X, Disc.Y);
            Bitmap image = s.GetImage();
            int blue = 0;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (image.GetPixel(x, y).ToArgb() == Color.Blue.ToArgb())
                    {
                        blue++;
                        // Blue may appear only within 12 pixels of the disc point, i.e. around the
                        // disc and nowhere else.
                        Assert.True(Math.Abs(x - Disc.X) < 12 && Math.Abs(y - Disc.Y) < 12);
                    }
            Assert.True(blue > 0);

            s.UnSelect(Disc.X, Disc.Y);
            // UnSelect alone is not checked; the image is read only after UpdateImage repaints it.
            s.UpdateImage();
            Assert.Equal(0, Count(s.GetImage(), Color.Blue));
        }

        [Fact]
        public void SetColorRepaintsTheRegionAndUndoRedoSwitchIt()
        {
            Segmentator s = Segment(Level);
            Color red = s.GetColor(Disc.X, Disc.Y), background = At(s, Background);
            Assert.True(Photos.Distance(Photos.Colors[1], red) < 20);
            Assert.False(s.Undoable());

            // at scale 2 each image pixel, up to the last, reads the photo pixel under it
            Segmentator zoomed = new Segmentator(Photos.Make(W, H), 2);
            zoomed.MakePyramid();
            zoomed.SetLevel(Level);
            // The loop runs to 2W by 2H so the last zoomed row and column are covered too; (x, y)
            // maps to (x / 2, y / 2), e.g. 127 to 63.
            for (int y = 0; y < 2 * H; y++)
                for (int x = 0; x < 2 * W; x++)
                    Assert.Equal(s.GetColor(x / 2, y / 2), zoomed.GetColor(x, y));

            s.SetColor(Color.Yellow, Disc.X, Disc.Y);
            s.UpdateImage();
            Assert.Equal(Color.Yellow.ToArgb(), s.GetColor(Disc.X, Disc.Y).ToArgb());
            Assert.Equal(Color.Yellow.ToArgb(), At(s, Disc).ToArgb());
            Assert.Equal(background, At(s, Background));

            Assert.True(s.Undoable());
            s.Undo();
            s.UpdateImage();
            Assert.Equal(red, s.GetColor(Disc.X, Disc.Y));
            // The painted colour may differ from the region colour by up to 3, so only the region
            // colour is compared exactly.
            Assert.True(Photos.Distance(red, At(s, Disc)) <= 3);

            Assert.True(s.Redoable());
            s.Redo();
            s.UpdateImage();
            Assert.Equal(Color.Yellow.ToArgb(), At(s, Disc).ToArgb());
            Assert.False(s.Redoable());
        }

        [Fact]
        public void UndoOfALevelChangeBringsBackTheEarlierRegions()
        {
            Segmentator s = Segment(Level);
            s.SetLevel(Level - 1);
            s.SetSmoothness(10);
            s.SetImage();

            // the regions that come back are smoothed as last set
            Assert.Equal(Level, s.Undo());
            s.UpdateImage();
            AssertRepainted(Rendered(Level, 10), s.GetImage());
            // Smoothness is changed before Redo so the test shows that redone regions take the
            // current value.
            s.SetSmoothness(0);
            Assert.Equal(Level - 1, s.Redo());
            s.UpdateImage();
            AssertRepainted(Rendered(Level - 1, 0), s.GetImage());
        }

        static Bitmap Rendered(int level, float smoothness)
        {
            Segmentator s = Segment(level);
            s.SetSmoothness(smoothness);
            s.SetImage();
            return s.GetImage();
        }

        // UpdateImage repaints the regions; pixels that no region covered keep what was there
        static void AssertRepainted(Bitmap expected, Bitmap image)
        {
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (expected.GetPixel(x, y).ToArgb() != Color.White.ToArgb())
                        Assert.Equal(expected.GetPixel(x, y), image.GetPixel(x, y));
        }

        [Fact]
        public void TutorialGetsALinePerOutline()
        {
            Segmentator s = Segment(Level);
            StringWriter tw = new StringWriter();
            s.generateTutorial = true;
            s.tw = tw;
            s.stringScale = 1;
            s.SetImage();
            string[] lines = tw.ToString().Trim().Split('\n');
            foreach (string line in lines)
                Assert.Matches(@"^1[56] 0 \d+ \d+ \d+ [01]( \d+ \d+)+ *\r?$", line);
            Color red = s.GetColor(Disc.X, Disc.Y);
            Assert.Contains(lines, l => l.StartsWith("16 0 " + red.R + " " + red.G + " " + red.B + " 1 "));

            s.Select(Disc.X, Disc.Y);
            // Only the last written line is checked; Select must append an 18 line in blue, 0 0
            // 255.
            Assert.StartsWith("18 0 0 0 255 1 ", tw.ToString().Substring(tw.ToString().TrimEnd().LastIndexOf('\n') + 1));
        }

        [Fact]
        public void MergeJoinsTouchingRegionsOnlyAndUndoRedoStepThrough()
        {
            Segmentator s = Segment(Level);
            Color disc = s.GetColor(Disc.X, Disc.Y), square = s.GetColor(Square.X, Square.Y);
            // Disc and square do not touch, so this merge must leave both colours as they were.
            s.Merge(Disc.X, Disc.Y, Square.X, Square.Y);
            s.UpdateImage();
            Assert.Equal(disc, s.GetColor(Disc.X, Disc.Y));
            Assert.Equal(square, s.GetColor(Square.X, Square.Y));
            // a merge that joins nothing keeps a recoloured region's colour
            s.SetColor(Color.Yellow, Disc.X, Disc.Y);
            s.Merge(Disc.X, Disc.Y, Square.X, Square.Y);
            Assert.Equal(Color.Yellow.ToArgb(), s.GetColor(Disc.X, Disc.Y).ToArgb());
            // The loop below looks for the disc's first colour, so the recolouring must be undone
            // first.
            s.Undo();
            s.Undo();

            // two neighbouring pixels in different regions
            int x = Disc.X;
            while (s.GetColor(x + 1, Disc.Y) == disc) x++;
            Color other = s.GetColor(x + 1, Disc.Y);
            s.Merge(x, Disc.Y, x + 1, Disc.Y);
            s.UpdateImage();
            Color joint = s.GetColor(x, Disc.Y);
            Assert.Equal(joint, s.GetColor(x + 1, Disc.Y));
            // The joint red lies strictly between the two reds, so the two regions must differ in
            // red for this to hold.
            Assert.True(joint.R > Math.Min(disc.R, other.R) && joint.R < Math.Max(disc.R, other.R));
            Color painted = At(s, Disc);
            Assert.True(Photos.Distance(joint, painted) <= 3);
            Assert.Equal(painted, s.GetImage().GetPixel(x + 1, Disc.Y));

            s.Undo();
            s.UpdateImage();
            Assert.Equal(disc, s.GetColor(Disc.X, Disc.Y));
            Assert.Equal(other, s.GetColor(x + 1, Disc.Y));
            Assert.NotEqual(At(s, Disc), s.GetImage().GetPixel(x + 1, Disc.Y));
            s.Redo();
            s.UpdateImage();
            Assert.Equal(painted, s.GetImage().GetPixel(x + 1, Disc.Y));
        }

        [Fact]
        public void SplitMakesThePartUnderThePointARegionAndUndoRedoStepThrough()
        {
            // At the top level one region covers the whole image, so the disc and the far corner
            // share a colour.
            Segmentator s = Segment(TopLevel());
            Color whole = s.GetColor(Disc.X, Disc.Y);
            Assert.Equal(whole, s.GetColor(W - 1, H - 1));

            s.Split(Disc.X, Disc.Y);
            s.UpdateImage();
            Color part = s.GetColor(Disc.X, Disc.Y);
            Assert.NotEqual(whole, part);
            Assert.NotEqual(part, s.GetColor(W - 1, H - 1));
            Color painted = At(s, Disc);
            Assert.NotEqual(painted, At(s, new Point(W - 1, H - 1)));

            s.Undo();
            s.UpdateImage();
            Assert.Equal(whole, s.GetColor(Disc.X, Disc.Y));
            Assert.Equal(At(s, new Point(W - 1, H - 1)), At(s, Disc));
            Assert.True(s.Redoable());
            s.Redo();
            s.UpdateImage();
            Assert.Equal(painted, At(s, Disc));
        }

        static int TopLevel()
        {
            // The level count is read from a blank bitmap of the same size, so this relies on it
            // depending on size, not content.
            Segmentator s = new Segmentator(new Bitmap(W, H), 1);
            s.MakePyramid();
            return s.LevelCount() - 1;
        }
    }
}
