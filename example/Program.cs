/*
 * Loads a photo, builds its segmentation pyramid, applies the given level and smoothness,
 * optionally writes a tutorial text file, and saves the result as PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Segmentation;

// Turns a photo into flat coloured regions:
// Example.exe input output.png level smoothness [tutorial.txt]
class Program
{
    static int Main(string[] args)
    {
        // A missing argument gives exit code 1 before any file is opened.
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: Example.exe input output.png level smoothness [tutorial.txt]");
            return 1;
        }
        Bitmap photo = new Bitmap(args[0]);
        Segmentator segmentator = new Segmentator(photo, 1);
        segmentator.MakePyramid();
        Console.WriteLine("levels: " + segmentator.LevelCount());
        // Malformed level or smoothness text throws here instead of printing usage.
        segmentator.SetLevel(int.Parse(args[2]));
        segmentator.SetSmoothness(float.Parse(args[3]));
        if (args.Length > 4)
        {
            segmentator.generateTutorial = true;
            segmentator.tw = new StreamWriter(args[4]);
            segmentator.stringScale = 1;
        }
        segmentator.SetImage();
        if (segmentator.tw != null)
        {
            // Closing flushes buffered tutorial text before the program exits.
            segmentator.tw.Close();
        }
        segmentator.GetImage().Save(args[1], ImageFormat.Png);
        return 0;
    }
}
