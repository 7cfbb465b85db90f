/*
 * Each test drives the converter end to end through Runner: it writes or draws an input in its own
 * temp folder, runs the program with Convert or Start, then checks fragments of out.c, out.h or
 * other written files, and often checks that out.c compiles with gcc. Convert adds -quiet and
 * requires exit code 0. Start is used directly where standard output, standard error or a failing
 * exit code is the point. Within one test, later conversions overwrite out.c and out.h, so each
 * Read checks the run just before it.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace embedconv2.Tests
{
    /// <summary>
    /// One test per job of the command line, then the rules and error paths those jobs rest on.
    /// </summary>
    public class JobTests : Runner
    {

        /// <summary>
        /// Black, red, green and blue in that order, so a red pixel maps to index 1, green to 2 and
        /// blue to 3.
        /// </summary>
        const string Gpl = "GIMP Palette\nName: My test\n#\n  0   0   0\tBlack\n255   0   0\tRed\n  0 255   0\tGreen\n  0   0 255\tBlue\n";

        // 16x8: the left 8x8 half alternates red (x+y even) and green, the right half is blue.
        void DrawChecker()
        {
            // Color.Lime is pure green {0, 255, 0}. Row-major first-seen order makes red index 0,
            // lime 1 and blue 2.
            DrawPng("checker.png", 16, 8, (x, y) => x >= 8 ? Color.Blue : (x + y) % 2 == 0 ? Color.Red : Color.Lime);
        }

        [Fact]
        public void Help_IsShownForHelpAndForMissingInput()
        {
            Assert.Contains("embedconv2 -in <input file> -outc <output file> -outh <output file>", Start("mono", "-help").Item2);
            // A missing input file prints the same usage text as -help, and no C file is written.
            var missing = Start("mono", "-in", "missing.png", "-outc", "a.c", "-outh", "a.h");
            Assert.Contains("-tilesize <width> <height>", missing.Item2);
            Assert.False(File.Exists(PathOf("a.c")));
        }

        [Fact]
        public void Palette_GplAndPspPaletteBecomeColourStructs()
        {
            Write("pal.gpl", Gpl);
            // The symbol name is taken from the input file name, here pal.
            var header = Convert("pal.gpl");
            Assert.Contains("#define pal_len 4", header);
            Assert.Contains("extern const Colour pal[];", header);
            Assert.Contains("{   0,   0,   0,  }, { 255,   0,   0,  }, {   0, 255,   0,  }, {   0,   0, 255,  },", Read("out.c"));
            Assert.Contains("typedef struct Colour", Read("colour.h"));
            AssertCompiles("out.c");

            Write("jasc.psppalette", "JASC-PAL\r\n0100\r\n2\r\n10 20 30\r\n40 50 60\r\n");
            // -name overrides the file name, and the expected symbol shows it lowercased with the
            // dot turned into an underscore.
            Assert.Contains("#define my_pal_len 2", Convert("jasc.psppalette", "-name", "My.Pal"));
            Assert.Contains("{  10,  20,  30,  }, {  40,  50,  60,  },", Read("out.c"));
            AssertCompiles("out.c");
        }

        [Fact]
        public void Palette_RgbAndRgb2dArraysCompile()
        {
            Write("pal.gpl", Gpl);
            Convert("pal.gpl", "-rgb");
            // -rgb flattens the palette into one uint8_t array of r, g, b triples, so four colours
            // give 12 values.
            Assert.Contains("const uint8_t pal[] = {\n   0,   0,   0,  255,   0,   0,    0, 255,   0,    0,   0, 255, \n};", Read("out.c"));
            AssertCompiles("out.c");
            Assert.Contains("extern const uint8_t pal[][3];", Convert("pal.gpl", "-rgb2d"));
            Assert.Contains("{ 255,   0,   0,  }, {   0, 255,   0,  }", Read("out.c"));
            AssertCompiles("out.c");
        }

        [Fact]
        public void TiledMap_LayersBecomeArraysOfIdsLessOne()
        {
            Write("level.tmx", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<map width=\"3\" height=\"2\">\n" +
                " <layer id=\"1\" name=\"Ground Layer\" width=\"3\" height=\"2\">\n  <properties><property name=\"solid\" value=\"1\"/></properties>\n" +
                "  <data encoding=\"csv\">\n1,2,3,\n0,5,2147483649\n</data>\n </layer>\n" +
                " <layer id=\"2\" name=\"top.it's\" width=\"3\" height=\"2\">\n  <data encoding=\"csv\">\n0,0,0,\n2,2,2\n</data>\n </layer>\n</map>\n");
            var header = Convert("level.tmx");
            Assert.Contains("extern const uint16_t level_ground_layer_data[];", header);
            Assert.Contains("extern const uint8_t level_top_it_s_height;", header);
            var code = Read("out.c");
            Assert.Contains("const uint8_t level_ground_layer_width = 3;", code);
            // Each id is lowered by one, so 1, 2, 3 become 0, 1, 2 and 5 becomes 4. An id of 0
            // stays 0, and 2147483649 is expected to come out as 0.
            Assert.Contains("level_ground_layer_data[] = {\n   0,   1,   2,\n   0,   4,   0,\n};", code);
            // The name "top.it's" becomes top_it_s: the dot and the apostrophe each turn into an
            // underscore.
            Assert.Contains("level_top_it_s_data[] = {\n   0,   0,   0,\n   1,   1,   1,\n};", code);
            AssertCompiles("out.c");
        }

        [Fact]
        public void Image_8bppTilesAreIndexesInFirstSeenOrder()
        {
            DrawChecker();
            var header = Convert("checker.png", "-8bpp", "-tile", "8", "8");
            // 16 by 8 pixels at one byte each is 128 bytes, split into two 8x8 tiles.
            Assert.Contains("#define checker_len 128", header);
            Assert.Contains("#define checker_tile_count 2", header);
            var lines = Read("out.c").Split('\n').Select(l => l.Trim()).ToList();
            // The left tile has 8 rows alternating 0 and 1, and the right tile has 8 rows of index
            // 2.
            Assert.Equal(8, lines.Count(l => l == "0,   1,   0,   1,   0,   1,   0,   1," || l == "1,   0,   1,   0,   1,   0,   1,   0,"));
            Assert.Equal(8, lines.Count(l => l == "2,   2,   2,   2,   2,   2,   2,   2,"));
            AssertCompiles("out.c");

            File.Copy(PathOf("checker.png"), PathOf("sheet"));
            // A copy of the PNG with no extension still converts as an image of the same length.
            Assert.Contains("#define sheet_len 128", Convert("sheet", "-8bpp"));
        }

        [Fact]
        public void Image_4bppPacksTwoPixelsPerByte()
        {
            DrawChecker();
            var header = Convert("checker.png", "-4bpp", "-hex", "-tilesize", "8", "8");
            // Four bits per pixel halves the size: 128 pixels give 64 bytes.
            Assert.Contains("#define checker_len 64", header);
            Assert.Contains("#define checker_tile_width 8", header);
            var code = Read("out.c");
            // The first pixel of a pair goes in the low nibble. Red 0 then lime 1 gives 0x10, lime
            // then red gives 0x01, and blue, blue gives 0x22.
            Assert.Contains(" 0x0010, 0x0010, 0x0010, 0x0010,", code);
            Assert.Contains(" 0x0001, 0x0001, 0x0001, 0x0001,", code);
            Assert.Contains(" 0x0022, 0x0022, 0x0022, 0x0022,", code);
            AssertCompiles("out.c");

            Write("pal.gpl", Gpl);
            Convert("checker.png", "-4bpp", "-palette", "pal.gpl");
            // With the palette, red is 1 and green is 2, so red then green packs to 0x21 = 33, and
            // blue, blue packs to 0x33 = 51.
            Assert.Contains("  33,  33,  33,  33,", Read("out.c"));
            Assert.Contains("  51,  51,  51,  51,", Read("out.c"));
            Convert("checker.png", "-4bpp", "-palette", "pal.gpl", "-swap");
            // -swap puts the first pixel in the high nibble, so red then green gives 0x12 = 18.
            Assert.Contains("  18,  18,  18,  18,", Read("out.c"));

            // 3x3 pixels: the ninth index fills a last byte on its own.
            DrawPng("odd.png", 3, 3, (x, y) => (x + y) % 2 == 0 ? Color.Red : Color.Lime);
            // Nine indexes 0,1,0,1,0,1,0,1,0 run across row ends, so they make four pairs and one
            // leftover: five bytes.
            Assert.Contains("#define odd_len 5", Convert("odd.png", "-4bpp"));
            // Each 0,1 pair packs to 0x10 = 16, and the last 0 fills the final byte alone.
            Assert.Contains("  16,  16,  16,  16,\n   0,\n};", Read("out.c"));
        }

        [Fact]
        public void Image_SpritesAndRgbFormatsCompile()
        {
            DrawChecker();
            // 16x8 pixels in 4x4 tiles is 4 by 2 tiles, and 2x2-tile sprites give 2 sprites.
            Assert.Contains("#define checker_sprite_count 2", Convert("checker.png", "-8bpp", "-tilesize", "4", "4", "-spritesize", "2", "2"));
            AssertCompiles("out.c");
            // With no format option, pixels are written as Colour structs.
            Assert.Contains("extern const Colour checker[];", Convert("checker.png"));
            AssertCompiles("out.c");
            Convert("checker.png", "-rgb");
            Assert.Contains(" 255,   0,   0,   0, 255,   0,", Read("out.c"));
            AssertCompiles("out.c");
            Assert.Contains("extern const uint8_t checker[][3];", Convert("checker.png", "-rgb2d"));
            Assert.Contains(" { 255,   0,   0 }, {   0, 255,   0 },", Read("out.c"));
            AssertCompiles("out.c");
        }

        [Fact]
        public void BinaryDump_AnyOtherFileBecomesBytes()
        {
            File.WriteAllBytes(PathOf("blob.bin"), new byte[] { (byte)'H', (byte)'i', 10, 0, 255 });
            var header = Convert("blob.bin", "-hex", "-name", "my.blob");
            Assert.Contains("#define my_blob_len 5", header);
            Assert.Contains("extern const uint8_t my_blob[];", header);
            // -hex prints four hex digits per byte even in a uint8_t array: 'H' is 0x0048, 10 is
            // 0x000A and 255 is 0x00FF.
            Assert.Contains("const uint8_t my_blob[] = {\n   0x0048, 0x0069, 0x000A, 0x0000, 0x00FF\n};", Read("out.c"));
            AssertCompiles("out.c");

            Write("notes.txt", "some notes\n");
            var run = Start("mono", "-in", "notes.txt", "-outc", "out.c", "-outh", "out.h");
            // Without -quiet, the chosen tool is named on standard output. "some notes\n" is 11
            // bytes.
            Assert.Contains("Process: Binary Dump", run.Item2);
            Assert.Contains("#define notes_len 11", Read("out.h"));
            // -quiet leaves standard output empty.
            Assert.Equal("", Start("mono", "-in", "notes.txt", "-outc", "out.c", "-outh", "out.h", "-quiet").Item2);

            Write("LICENCE", "MIT\n");
            // A file with no extension falls back to a byte dump, and its name is lowercased.
            Assert.Contains("#define licence_len 4", Convert("LICENCE"));
        }

        [Fact]
        public void ImageMap_WritesTiledFilesWithSharedTiles()
        {
            // 16x16 in 8x8 tiles: red, blue / blue, red.
            DrawPng("map.png", 16, 16, (x, y) => (x / 8 + y / 8) % 2 == 0 ? Color.Red : Color.Blue);
            // ImageMap writes nothing to out.c and out.h. Instead it writes level.tsx, level.png
            // and level.tmx, named from the -tiled value in lowercase.
            Convert("map.png", "-tool", "ImageMap", "-tiled", "Level");
            Assert.Equal("", Read("out.c"));
            Assert.Equal("", Read("out.h"));
            // The tile sheet holds a transparent tile first, then red, then blue: three 8x8 tiles
            // side by side, 24x8.
            Assert.Contains("name=\"map_tiles\" tilewidth=\"8\" tileheight=\"8\" tilecount=\"3\" columns=\"3\"", Read("level.tsx"));
            Assert.Contains("<image source=\"level.png\" width=\"24\" height=\"8\"/>", Read("level.tsx"));
            var tmx = Read("level.tmx");
            Assert.Contains("<tileset firstgid=\"1\" source=\"level.tsx\"/>", tmx);
            // With firstgid 1, the blank tile is gid 1, red is 2 and blue is 3.
            Assert.Contains("<data encoding=\"csv\">\n2,3,\n3,2\n  </data>", tmx);
            using (var sheet = new Bitmap(PathOf("level.png")))
            {
                Assert.Equal(0, sheet.GetPixel(0, 0).A);
                Assert.Equal(Color.Red.ToArgb(), sheet.GetPixel(8, 0).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), sheet.GetPixel(16, 0).ToArgb());
            }

            Convert("map.png", "-tool", "ImageMap", "-tiled", "full", "-noempty");
            // -noempty drops the blank tile, so red becomes 1 and blue 2.
            Assert.Contains("<data encoding=\"csv\">\n1,2,\n2,1\n  </data>", Read("full.tmx"));
        }

        [Fact]
        public void Tool_IsPickedByToolNameOrClassName()
        {
            DrawChecker();
            var size = new FileInfo(PathOf("checker.png")).Length;
            Assert.Contains("Process: Image File Conversion", Start("mono", "-in", "checker.png", "-outc", "out.c", "-outh", "out.h").Item2);
            // Forcing the dump tool makes the length equal to the PNG's size in bytes.
            Assert.Contains("#define checker_len " + size, Convert("checker.png", "-tool", "BinaryDump"));
            // Deleting the header makes sure the next Read sees a header written by the lowercase,
            // spaced tool name and not the one left over from the run before.
            File.Delete(PathOf("out.h"));
            Assert.Contains("#define checker_len " + size, Convert("checker.png", "-tool", "binary dump"));
        }

        [Fact]
        public void Refused_ColourMissingFromPaletteAndGplWithoutHeader()
        {
            DrawChecker();
            Write("two.gpl", "GIMP Palette\n0 0 0\n255 0 0\n");
            // two.gpl has no green, so mapping the lime pixels must fail with a nonzero exit code.
            var missing = Start("mono", "-in", "checker.png", "-outc", "out.c", "-outh", "out.h", "-8bpp", "-palette", "two.gpl");
            Assert.NotEqual(0, missing.Item1);
            Assert.Contains("Colour {0, 255, 0} is not present in palette", missing.Item3);

            Write("bad.gpl", "Not a palette\n0 0 0\n");
            var bad = Start("mono", "-in", "bad.gpl", "-outc", "out.c", "-outh", "out.h");
            Assert.Contains("Unsupported GIMP Palette Format", bad.Item3);
            // xUnit makes a new Runner, and so a new folder, for each test, so out.c can only
            // exist here if this failed run wrote it.
            Assert.False(File.Exists(PathOf("out.c")));
        }

    }
}
