/*
 * Converts each .xaml file in an input directory whose root object loads as a DrawingImage into a
 * PNG in an output directory. Main selects files by extension and calls ConvertFile for each one
 * inside a try block, so a failing file is reported and counted without stopping the others. The
 * exit code is 2 for a wrong argument count, 1 if any file failed, and 0 otherwise.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace xaml2image
{
    class Xaml2Image
    {
        static void ConvertFile(string inFilePath, string outFilePath)
        {
            object obj;
            using(var inFile = File.Open(inFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                obj = XamlReader.Load(inFile);
            }
            DrawingImage drawingImage = obj as DrawingImage;
            if(drawingImage != null)
            {
                // Floor drops fractional sizes, so a 10.7 by 4.2 image gives a 10 by 4 bitmap.
                int width = (int)Math.Floor(drawingImage.Width), height = (int)Math.Floor(drawingImage.Height);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                RenderTargetBitmap bitmap;
                if(drawingImage.Drawing == null)
                {
                    // With no Drawing, a 1 by 1 bitmap is still encoded, so an output file is
                    // written anyway.
                    bitmap = new RenderTargetBitmap(1, 1, 0.0, 0.0, PixelFormats.Default);
                }
                else
                {
                    bitmap = new RenderTargetBitmap(width, height, 96.0, 96.0, PixelFormats.Default);
                    Rect bounds = drawingImage.Drawing.Bounds;
                    DrawingVisual dv = new DrawingVisual();
                    DrawingContext dc = dv.RenderOpen();
                    // Shifting by the negative bounds origin moves the drawing's top-left corner
                    // to the bitmap origin; bounds starting at (5, 3) are drawn from (0, 0).
                    dc.PushTransform(new TranslateTransform(-bounds.X, -bounds.Y));
                    dc.DrawDrawing(drawingImage.Drawing);
                    // The context must be closed before Render, since the visual's content is only
                    // complete once it is closed.
                    dc.Close();
                    bitmap.Render(dv);
                }
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using(var outFile = File.Open(outFilePath, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(outFile);
                }
            }
            else
            {
                throw new Exception("Content of XAML file is " + obj.GetType().FullName + ", not a DrawingImage");
            }
        }

        static int Main(string[] args)
        {
            if(args.Length != 2)
            {
                Console.WriteLine("usage: xaml2img <in dir> <out dir>");
                return 2;
            }
            string inDir = args[0], outDir = args[1];
            int errors = 0;
            foreach(string inFilePath in Directory.GetFiles(inDir))
            {
                // The comparison is case-sensitive, so a file ending in ".XAML" is skipped.
                if(Path.GetExtension(inFilePath) == ".xaml")
                {
                    // The full input name is kept and ".png" appended, so icon.xaml becomes
                    // icon.xaml.png.
                    string outFilePath = Path.Join(outDir, Path.GetFileName(inFilePath) + ".png");
                    Console.WriteLine("    " + inFilePath + " => " + outFilePath);
                    try
                    {
                        ConvertFile(inFilePath, outFilePath);
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine("      " + inFilePath + ": " + ex.Message);
                        errors++;
                    }
                }
            }
            if(errors > 0)
            {
                Console.WriteLine($"{errors} XAML files could not be converted");
                return 1;
            }
            return 0;
        }
    }
}
