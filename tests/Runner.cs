using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace embedconv2.Tests
{
    /// <summary>
    /// Starts the built embedconv2.exe under mono in a temp folder, as a user runs it, since
    /// Program keeps -hex and -quiet in static fields.
    /// </summary>
    public class Runner : IDisposable
    {

        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "embedconv2-" + Guid.NewGuid().ToString("N"));

        public Runner()
        {
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        protected string PathOf(string Name)
        {
            return Path.Combine(Dir, Name);
        }

        protected string Read(string Name)
        {
            return File.ReadAllText(PathOf(Name)).Replace("\r", "");
        }

        protected void Write(string Name, string Text)
        {
            File.WriteAllText(PathOf(Name), Text);
        }

        /// <summary>
        /// Runs the program and returns its exit code, standard output and standard error.
        /// </summary>
        protected Tuple<int, string, string> Start(string Program, params string[] Arguments)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "embedconv2.exe");
            var info = new ProcessStartInfo(Program, (Program == "mono" ? "\"" + exe + "\" " : "") +
                string.Join(" ", Arguments.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = System.Diagnostics.Process.Start(info))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, stdout, stderr.Result);
            }
        }

        /// <summary>
        /// Converts Input into out.c and out.h, expecting success, and returns the header text.
        /// </summary>
        protected string Convert(string Input, params string[] Options)
        {
            var result = Start("mono", new[] { "-in", Input, "-outc", "out.c", "-outh", "out.h", "-quiet" }.Concat(Options).ToArray());
            Assert.True(result.Item1 == 0, result.Item3);
            return Read("out.h");
        }

        /// <summary>
        /// Checks that the generated C file compiles with its header.
        /// </summary>
        protected void AssertCompiles(string CFile)
        {
            var result = Start("gcc", "-fsyntax-only", CFile);
            Assert.True(result.Item1 == 0, result.Item3);
        }

        protected void DrawPng(string Name, int Width, int Height, Func<int, int, Color> Pixel)
        {
            using (var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                        bitmap.SetPixel(x, y, Pixel(x, y));
                bitmap.Save(PathOf(Name), ImageFormat.Png);
            }
        }

    }
}
