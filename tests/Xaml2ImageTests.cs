/*
 * Runs the xaml2img program's entry point in-process with an input and an output folder and checks
 * its exit code, its console output and the pixel sizes of the PNGs it writes. Run captures the
 * console while Main runs, Folder builds fresh temporary folders, and PngSize reads a size back
 * from a written file. Tests that need rendering carry WindowsFact so they are skipped off
 * Windows.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace xaml2image.Tests
{
    // Rendering needs WPF, which runs only on Windows; elsewhere these tests are skipped.
    public sealed class WindowsFactAttribute : FactAttribute
    {
        public WindowsFactAttribute()
        {
            // Setting Skip in the constructor makes xUnit report the test as skipped rather than
            // run it.
            if(!OperatingSystem.IsWindows())
                Skip = "needs WPF, which runs only on Windows";
        }
    }

    public class Xaml2ImageTests
    {
        const string Ns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"";
        /// <summary>
        /// The first test expects a 20 by 15 PNG from this 20.7 by 15.2 rectangle placed at 5,5.
        /// </summary>
        const string Drawing = "<DrawingImage " + Ns + "><DrawingImage.Drawing><GeometryDrawing Brush=\"Red\">"
            + "<GeometryDrawing.Geometry><RectangleGeometry Rect=\"5,5,20.7,15.2\" /></GeometryDrawing.Geometry>"
            + "</GeometryDrawing></DrawingImage.Drawing></DrawingImage>";

        // Runs the program's Main as the command line does; returns the exit code and what it printed.
        static (int code, string output) Run(params string[] args)
        {
            // Main takes one string array, so the arguments are wrapped as the single element of
            // the object array passed to Invoke.
            var main = Assembly.Load("xaml2img").EntryPoint!;
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                return ((int)main.Invoke(null, new object[] { args })!, output.ToString());
            }
            finally
            {
                // Restoring in finally keeps a throwing Main from leaving later output going into
                // this writer.
                Console.SetOut(console);
            }
        }

        static string Folder(params (string name, string content)[] files)
        {
            // Each call makes a new uniquely named folder, so tests never see each other's files.
            string dir = Directory.CreateTempSubdirectory("xaml2img").FullName;
            foreach(var (name, content) in files)
                File.WriteAllText(Path.Join(dir, name), content);
            return dir;
        }

        // A PNG's width and height stand big-endian at bytes 16 and 20 of its header.
        static (int width, int height) PngSize(string path)
        {
            byte[] png = File.ReadAllBytes(path);
            return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        }

        [WindowsFact]
        public void RendersEachDrawingImageToAPng()
        {
            // The .txt file must be ignored, and the empty DrawingImage still yields a 1 by 1 PNG.
            string inDir = Folder(("a.xaml", Drawing), ("empty.xaml", "<DrawingImage " + Ns + " />"), ("notes.txt", "text"));
            string outDir = Folder();

            Assert.Equal(0, Run(inDir, outDir).code);
            // GetFiles gives no fixed order, so names are sorted before comparing.
            Assert.Equal(new[] { "a.xaml.png", "empty.xaml.png" }, Directory.GetFiles(outDir).Select(Path.GetFileName).Order());
            Assert.Equal((20, 15), PngSize(Path.Join(outDir, "a.xaml.png")));
            Assert.Equal((1, 1), PngSize(Path.Join(outDir, "empty.xaml.png")));
        }

        [WindowsFact]
        public void ReportsAFileThatIsNoDrawingImageAndConvertsTheRest()
        {
            string inDir = Folder(("a.xaml", Drawing), ("brush.xaml", "<SolidColorBrush " + Ns + " Color=\"Red\" />"));
            string outDir = Folder();

            var (code, output) = Run(inDir, outDir);

            Assert.Equal(1, code);
            Assert.Contains("System.Windows.Media.SolidColorBrush", output);
            Assert.EndsWith("1 XAML files could not be converted", output.TrimEnd());
            Assert.Equal((20, 15), PngSize(Path.Join(outDir, "a.xaml.png")));
        }

        [Fact]
        public void RejectsAnyOtherNumberOfArguments()
        {
            string dir = Folder();

            // Only one argument is given, and the folder must stay empty afterwards.
            var (code, output) = Run(dir);

            Assert.Equal(2, code);
            Assert.Equal("usage: xaml2img <in dir> <out dir>", output.TrimEnd());
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }
    }
}
