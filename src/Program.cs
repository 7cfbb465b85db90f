/*
 * Parses the command line, picks one conversion tool and writes what it returns to the header and
 * C output files. Program's own switches are consumed here. Every other argument, including the
 * values that follow tool switches, is passed on in order for the tools to read. The -hex and
 * -quiet switches set static flags that Log and FormatNumber read later. They reach the tools only
 * because Main parses every argument before any tool runs. Tools are tried in the fixed order of
 * _toollist, and only the first one that accepts the input and matches -tool, if given, is used.
 */
using embedconv2.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace embedconv2 
{
    class Program
    {

        /// <summary>
        /// Shared with every tool through Log, and set once by -quiet before any processing starts.
        /// </summary>
        static bool _quiet = false;
        /// <summary>
        /// Read by FormatNumber, so -hex changes every number the tools format through it.
        /// </summary>
        static bool _usehex = false;

        static void Main(string[] args)
        {

            FileInfo outputCfile = null;
            FileInfo outputHfile = null;
            FileInfo inputfile = null;

            bool wait = false;
            bool help = false;
            string tool = "";
            List<string> parameters = new List<string>();

            // Processed those args!
            for (int c = 0; c < args.Count(); c++)
            {
                // Only the switch word is lower-cased, so values taken from the next argument keep
                // their case. A value switch given as the last argument reads past the end of args
                // and throws IndexOutOfRangeException.
                switch (args[c].ToLower())
                {
                    case "-tool":
                        tool = args[c + 1];
                        // Skips the value so it is not read again as a switch or a parameter.
                        c++;
                        break;
                    case "-in":
                        inputfile = new FileInfo(args[c + 1]);
                        c++;
                        break;
                    case "-outc":
                        outputCfile = new FileInfo(args[c + 1]);
                        c++;
                        break;
                    case "-outh":
                        outputHfile = new FileInfo(args[c + 1]);
                        c++;
                        break;
                    case "-hex":
                        _usehex = true;
                        break;
                    case "-quiet":
                        _quiet = true;
                        break;
                    case "-wait":
                        wait = true;
                        break;
                    case "-help":
                        help = true;
                        break;
                    // Anything not recognised goes to the tools unchanged, such as -name, -4bpp or
                    // a tool switch's value. For example, "-tile 8 8" adds three entries.
                    default:
                        parameters.Add(args[c]);
                        break;
                }
            }

            // All three paths are required and the input must exist; otherwise help is shown and
            // nothing is converted. -wait has no effect on this path because of the return.
            if (outputCfile == null || outputHfile == null || inputfile == null || !inputfile.Exists)
            {
                help = true;
            }

            if (help)
            {
                WriteHelp();
                return;
            }

            Log("Embedded Converter v2");
            Log("");
            Log("Input File    : " + inputfile.FullName);
            Log("Output C File : " + outputCfile.FullName);
            Log("Output H File : " + outputHfile.FullName);
            if (!String.IsNullOrEmpty(tool)) Log("Specific Tool : " + tool);
            Log("");


            // BinaryDump accepts every file and comes before ImageMap, so with no -tool ImageMap
            // is never reached. A -tool name that matches nothing leaves both outputs unwritten
            // and prints no message.
            foreach (ITool currenttool in _toollist)
            {

                // -tool matches either the display name from ToolName or the class name, both
                // case-insensitively, so "Binary Dump" and "binarydump" select the same tool.
                // HandleFile must still return true.
                if (currenttool.HandleFile(inputfile) && (
                    (tool == "" || (currenttool.ToolName().ToLower() == tool.ToLower())) ||
                    (currenttool.GetType().Name.ToLower() == tool.ToLower())
                    ))
                {

                    Log("Process: " + currenttool.ToolName());
                    OutputCode outcode = currenttool.ProcessFile(inputfile, outputCfile, outputHfile, parameters);
                    // The header is written before the C file; if ProcessFile throws, neither is
                    // written here.
                    File.WriteAllText(outputHfile.FullName, outcode.HFile.ToString());
                    File.WriteAllText(outputCfile.FullName, outcode.CFile.ToString());
                    break; // just do the first thing we can

                }

            }

            if (wait)
            {
                Console.ReadKey();
            }

        }

        /// <summary>
        /// The order of this list sets priority when no -tool is given.
        /// </summary>
        static private ITool[] _toollist = 
            new ITool[] {
                new Tools.Palette(),
                new Tools.TiledMap(),
                new Tools.Image(),
                new Tools.BinaryDump(),
                new Tools.ImageMap()
            };

        /// <summary>
        /// Writes straight to the console, so -quiet does not hide it.
        /// </summary>
        public static void WriteHelp()
        {

            Console.WriteLine("Embedded Converter v2");
            Console.WriteLine("");
            Console.WriteLine(" embedconv2 -in <input file> -outc <output file> -outh <output file> [-parameters...]");
            Console.WriteLine("");
            Console.WriteLine("Parameters:");
            Console.WriteLine("  -tool <tool name>             Specific tool for processing");
            Console.WriteLine("  -in <file>                    Input source file for processing");
            Console.WriteLine("  -outc <file>                  C code file for containing the data");
            Console.WriteLine("  -outh <file>                  C header file for including in your project");
            Console.WriteLine("  -name <name>                  Variable name for the output object");

            Console.WriteLine("");
            Console.WriteLine("Palette File Parameters:");
            Console.WriteLine("  -name <name>                  Names the palette in the output file");
            Console.WriteLine("  -rgb                          Outputs an array { r, g, b, r, g, b, ... }");
            Console.WriteLine("  -rgb2d                        Outputs 2D array { { r, g, b }, { r, g, b }, ...}");
            Console.WriteLine("  -struct                       Outputs using a 'Colour' struct array");
            Console.WriteLine("  -nostructdef                  Does not define the 'Colour' struct type");
            Console.WriteLine("  -structdef <path>             Path to a file already defining 'Colour' struct type");

            Console.WriteLine("");
            Console.WriteLine("Image File Parameters:");
            Console.WriteLine("  -tilesize <width> <height>    Size of each 'tile' in pixels");
            Console.WriteLine("  -spritesize <width> <height>  Size of a sprite in 'tiles', these will be reordered sequentially");
            Console.WriteLine("  -palette <file>               Match Colours to Palette for Index purposes");
            Console.WriteLine("  -4bpp                         Outputs array of 4 bits per pixel, mapped to a palette");
            Console.WriteLine("  -8bpp                         Outputs array of 8 bits per pixel, mapped to a palette");
            Console.WriteLine("  -rgb                          Outputs an array { r, g, b, r, g, b, ... }");
            Console.WriteLine("  -rgb2d                        Outputs 2D array { { r, g, b }, { r, g, b }, ...}");
            Console.WriteLine("  -struct                       Outputs using a 'Colour' struct array");
            Console.WriteLine("  -swap                         Swaps the nybble order in 4bpp mode");
            Console.WriteLine("  -nostructdef                  Does not define the 'Colour' struct type");
            Console.WriteLine("  -structdef <path>             Path to a file already defining 'Colour' struct type");

            Console.WriteLine("");
            Console.WriteLine("Tiled TMX File Parameters:");
            Console.WriteLine("");

            Console.WriteLine("");
            Console.WriteLine("");


        }

        /// <summary>
        /// Prints progress messages to the console, or drops them when -quiet was given.
        /// </summary>
        public static void Log(string Text)
        {

            if (_quiet) return;

            Console.WriteLine(Text);

        }

        /// <summary>
        /// With -hex the value is printed as at least four hex digits, so 255 gives 0x00FF.
        /// Otherwise it is right-aligned to at least three characters: 7 gives "  7" and 1234 stays
        /// "1234". This keeps the generated arrays in columns.
        /// </summary>
        public static string FormatNumber(int Number)
        {

            if (_usehex)
            {
                return String.Format("0x{0:X4}", Number);
            } else
            {

                string Output = Number.ToString();

                while (Output.Length < 3)
                {
                    Output = " " + Output;
                }

                return Output;

            }

        }

    }
}
