/*
 * Converts an image into a C array of pixels, stored either as palette indexes (4 or 8 bits) or as
 * RGB triples, plus a header with sizes and counts. ProcessFile reads options from the passed
 * parameters and walks the bitmap in sprite blocks, tiles and pixels. For each pixel it builds one
 * text entry while growing or checking a palette, then formats those entries into the header and C
 * text. For the Colour struct format it can also write a separate colour.h beside the header.
 * HandleFile only checks that the image library can decode the file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace embedconv2.Tools
{
    class Image : ITool
    {

        /// <summary>
        /// Selects how each pixel is written: BPP4 and BPP8 write palette indexes, and the other
        /// formats write red, green and blue, dropping alpha.
        /// </summary>
        public enum OutputFormat
        {
            BPP4, BPP8, ColourStruct, RawRGBArray, RawRGB2DArray
        }

        /// <summary>
        /// Decodes an in-memory copy of the file and returns false on any exception, so files that
        /// cannot be decoded pass to the next tool in the list.
        /// </summary>
        public bool HandleFile(FileInfo File)
        {

            MemoryStream imagestream = null;
            byte[] imagebinary;

            try
            {
                imagebinary = System.IO.File.ReadAllBytes(File.FullName);
                imagestream = new MemoryStream(imagebinary);
                System.Drawing.Image x = System.Drawing.Image.FromStream(imagestream);
                x.Dispose();
                imagestream.Dispose();
            } catch (Exception)
            {
                if (imagestream != null) imagestream.Dispose();
                return false;
            }

            return true;

        }

        public OutputCode ProcessFile(FileInfo Input, FileInfo OutputC, FileInfo OutputH, List<string> Parameters)
        {

            // Settings
            string classname = (Input.Extension == "" ? Input.Name : Input.Name.Replace(Input.Extension, "")).ToLower();

            // Struct output is the default, and the last format switch in the parameters wins.
            OutputFormat format = OutputFormat.ColourStruct;
            string datatype = "Colour";

            // A negative size marks that no tile size was given; it is replaced by the whole image
            // size below.
            Size tilesize = new Size(-1, -1);
            Size spritesize = new Size(1, 1);
            bool swapbits = false;

            // Without -palette this list fills in first-seen order as pixels are scanned, so index
            // numbers depend on the scan order.
            List<System.Drawing.Color> palette = new List<System.Drawing.Color>();
            bool paletteset = false;

            // Holds one formatted entry per scanned pixel, in output order.
            List<string> idata = new List<string>();

            bool produceStruct = true;
            // The default name both decides whether colour.h is written and is the file the header
            // includes.
            string structheaderfile = "colour.h";

            // Read Parameters
            for (int c = 0; c < Parameters.Count(); c++)
            {

                switch (Parameters[c].ToLower())
                {
                    case "-name":
                        classname = Parameters[c + 1].ToLower();
                        break;
                    case "-4bpp":
                        format = OutputFormat.BPP4;
                        datatype = "uint8_t";
                        break;
                    case "-8bpp":
                        format = OutputFormat.BPP8;
                        datatype = "uint8_t";
                        break;
                    case "-rgb":
                        format = OutputFormat.RawRGBArray;
                        datatype = "uint8_t";
                        break;
                    case "-rgb2d":
                        format = OutputFormat.RawRGB2DArray;
                        datatype = "uint8_t";
                        break;
                    case "-struct":
                        format = OutputFormat.ColourStruct;
                        datatype = "Colour";
                        break;
                    case "-nostructdef":
                        produceStruct = false;
                        break;
                    // Matches "-tilesize" as shown in the help and the shorter "-tile", and
                    // likewise "-spritesize" and "-sprite". The value words are not skipped, and
                    // non-numeric values throw FormatException.
                    case "-tilesize":
                    case "-tile":
                        tilesize = new Size(
                            Int32.Parse(Parameters[c + 1]),
                            Int32.Parse(Parameters[c + 2])
                        );
                        break;
                    case "-spritesize":
                    case "-sprite":
                        spritesize = new Size(
                            Int32.Parse(Parameters[c + 1]),
                            Int32.Parse(Parameters[c + 2])
                        );
                        break;
                    case "-swap":
                        swapbits = true;
                        break;
                    case "-palette":
                        // The value word is not skipped; the list returned by
                        // Palette.ReadPaletteFile becomes the fixed palette checked below.
                        palette = Palette.ReadPaletteFile(new FileInfo(Parameters[c + 1]));
                        paletteset = true;
                        break;
                    case "-structdef":
                        structheaderfile = Parameters[c + 1];
                        break;
                }

            }

            classname = classname.Replace(".", "_");

            System.Drawing.Bitmap image = new System.Drawing.Bitmap(Input.FullName);

            Program.Log("  Image is " + image.Width.ToString() + " x " + image.Height.ToString() + " pixels");

            // if no tile size then use the image size
            if ((tilesize.Width < 0 || tilesize.Height < 0))
            {
                tilesize = new Size(image.Width, image.Height);
            }

            Program.Log("  Using tile size of " + tilesize.Width.ToString() + " x " + tilesize.Height.ToString());
            Program.Log("  Using sprite size of " + spritesize.Width.ToString() + " x " + spritesize.Height.ToString());

            int imgx = 0;
            int imgy = 0;

            // Blocks of spritesize tiles are scanned left to right, then downward. A block that
            // would cross the right or bottom edge is skipped: for example, width 20 with 8-pixel
            // blocks scans x 0 and 8 and drops the last 4 columns.
            while (imgy <= image.Height - (tilesize.Height * spritesize.Height))
            {

                while (imgx <= image.Width - (tilesize.Width * spritesize.Width))
                {

                    // Within a block, tiles go row by row, and each tile's pixels go row by row.
                    // So a 16x8 image with 8x8 tiles emits all 64 pixels of the left tile before
                    // the right one. With a 2x1 sprite size, each pair of tiles stays adjacent in
                    // the output.
                    for (int iy = 0; iy < spritesize.Height; iy++)
                    {

                        for (int ix = 0; ix < spritesize.Width; ix++)
                        {

                            for (int y = 0; y < tilesize.Height; y++)
                            {

                                for (int x = 0; x < tilesize.Width; x++)
                                {

                                    System.Drawing.Color srcpixel = image.GetPixel(
                                        imgx + (ix * tilesize.Width) + x,
                                        imgy + (iy * tilesize.Height) + y
                                    );

                                    // Colours are compared by ToArgb, so alpha counts, and two
                                    // colours differing only in alpha are separate entries.
                                    if (paletteset)
                                    {

                                        // With a fixed palette, any pixel outside it stops the
                                        // conversion with an exception before anything is written.
                                        if ((from c in palette where c.ToArgb() == srcpixel.ToArgb() select c).Count() == 0)
                                        {
                                            throw new Exception("Colour {" + srcpixel.R.ToString() + ", " + srcpixel.G.ToString() + ", " + srcpixel.B.ToString() + "} is not present in palette");
                                        
                                        }

                                    } else
                                    {

                                        if ((from c in palette where c.ToArgb() == srcpixel.ToArgb() select c).Count() == 0)
                                        {

                                            //add it to the palette!  
                                            palette.Add(srcpixel);

                                        }

                                    }

                                    switch (format)
                                    {

                                        case OutputFormat.BPP4:
                                            // Only the low four bits of the index are kept, so
                                            // index 17 is stored as 1. Entries stay plain decimal
                                            // text so they can be parsed back when bytes are
                                            // packed below.
                                            idata.Add(((palette.FindIndex(c => c.ToArgb() == srcpixel.ToArgb())) % 16).ToString());
                                            break;
                                        case OutputFormat.BPP8:
                                            // The index is written through FormatNumber, so it
                                            // follows -hex and is not limited to a byte.
                                            idata.Add(Program.FormatNumber(palette.FindIndex(c => c.ToArgb() == srcpixel.ToArgb())));
                                            break;
                                        case OutputFormat.ColourStruct:
                                        case OutputFormat.RawRGB2DArray:
                                            // Struct and 2D formats share the braced triple form;
                                            // only the declared element type differs.
                                            idata.Add("{ " + Program.FormatNumber(srcpixel.R) + ", " + Program.FormatNumber(srcpixel.G) + ", " + Program.FormatNumber(srcpixel.B) + " }");
                                            break;
                                        case OutputFormat.RawRGBArray:
                                            idata.Add(
                                                Program.FormatNumber(srcpixel.R) + ", " + 
                                                Program.FormatNumber(srcpixel.G) + ", " + 
                                                Program.FormatNumber(srcpixel.B)
                                            );
                                            break;

                                    }

                                }

                            }

                        }

                    }

                    // next tile
                    imgx += (tilesize.Width * spritesize.Width);

                }

                // reset scanline
                imgx = 0;

                // next scanline
                imgy += (tilesize.Height * spritesize.Height);

            }

            // Output Code
            StringBuilder codeH = new StringBuilder();
            StringBuilder codeP = new StringBuilder();

            // colour.h is written only for struct output, without -nostructdef, and with the
            // default header name. It goes into the header's directory and overwrites any existing
            // file. The builder is then reset for the main header.
            if (format == OutputFormat.ColourStruct && produceStruct && structheaderfile == "colour.h")
            {
                codeH.AppendLine();
                codeH.AppendLine("#pragma once");
                codeH.AppendLine();
                codeH.AppendLine("#include <stddef.h>");
                codeH.AppendLine("#include <stdint.h>");
                codeH.AppendLine();
                codeH.AppendLine("#ifdef __cplusplus");
                codeH.AppendLine("extern \"C\" {");
                codeH.AppendLine("#endif");
                codeH.AppendLine();
                codeH.AppendLine("typedef struct Colour {");
                codeH.AppendLine("  uint8_t R;");
                codeH.AppendLine("  uint8_t G;");
                codeH.AppendLine("  uint8_t B;");
                codeH.AppendLine("} Colour;");
                codeH.AppendLine();
                codeH.AppendLine("#ifdef __cplusplus");
                codeH.AppendLine("}");
                codeH.AppendLine("#endif");

                File.WriteAllText(Path.Combine(OutputH.Directory.FullName, "colour.h"), codeH.ToString());

                codeH = new StringBuilder();

            }

            codeH.AppendLine();
            codeH.AppendLine("#pragma once");
            codeH.AppendLine();
            codeH.AppendLine("#include <stddef.h>");
            codeH.AppendLine("#include <stdint.h>");
            // Struct output includes the Colour header even when -nostructdef is given.
            if (format == OutputFormat.ColourStruct)
            {
                codeH.AppendLine("#include \"" + structheaderfile + "\"");
            }
            codeH.AppendLine();
            codeH.AppendLine("#ifdef __cplusplus");
            codeH.AppendLine("extern \"C\" {");
            codeH.AppendLine("#endif");
            codeH.AppendLine();

            if (format == OutputFormat.ColourStruct && !produceStruct)
            {
                // -nostructdef only adds this forward declaration next to that include.
                codeH.AppendLine("struct Colour;");
            }

            // In 4bpp two pixels pack into one byte, so 64 pixels give _len 32 and 9 give 5.
            codeH.AppendLine("#define " + classname + "_len " + ((format == OutputFormat.BPP4 ? (idata.Count + 1) / 2 : idata.Count).ToString()));
            // Width and height are those of the whole image, not of the scanned area.
            codeH.AppendLine("#define " + classname + "_width " + image.Width.ToString());
            codeH.AppendLine("#define " + classname + "_height " + image.Height.ToString());
            codeH.AppendLine("#define " + classname + "_tile_width " + tilesize.Width.ToString());
            codeH.AppendLine("#define " + classname + "_tile_height " + tilesize.Height.ToString());
            // Counts whole tiles from pixel entries: 16x8 with 8x8 tiles gives 128 / 64 = 2.
            codeH.AppendLine("#define " + classname + "_tile_count " + ((idata.Count / (tilesize.Width * tilesize.Height)).ToString()));
            // Sprite defines appear only for a sprite size other than 1x1. For example, 32x32 with
            // 8x8 tiles in 2x2 sprites gives 1024 / 256 = 4 sprites.
            if ((spritesize.Width != 1 || spritesize.Height != 1))
            {
                codeH.AppendLine("#define " + classname + "_sprite_width " + spritesize.Width.ToString());
                codeH.AppendLine("#define " + classname + "_sprite_height " + spritesize.Height.ToString());
                codeH.AppendLine("#define " + classname + "_sprite_count " + ((idata.Count / (spritesize.Width * tilesize.Width * (spritesize.Height * tilesize.Height))).ToString()));
            }

            // 2D output declares rows of three bytes, so _len counts rows. For flat RGB output,
            // _len counts pixels although the array holds three values per pixel.
            if (format == OutputFormat.RawRGB2DArray)
            {
                codeH.AppendLine("extern const " + datatype + " " + classname + "[][3];");
            } else
            {
                codeH.AppendLine("extern const " + datatype + " " + classname + "[];");
            }
            
            codeH.AppendLine();
            codeH.AppendLine("#ifdef __cplusplus");
            codeH.AppendLine("}");
            codeH.AppendLine("#endif");

            codeP.AppendLine();
            codeP.AppendLine("#include \"" + OutputH.Name + "\"");
            codeP.AppendLine();

            if (format == OutputFormat.RawRGB2DArray)
            {
                codeP.AppendLine("const " + datatype + " " + classname + "[][3] = {");
            }
            else
            {
                codeP.AppendLine("const " + datatype + " " + classname + "[] = {");
            }

            for (int c = 0; c < idata.Count; c++)
            {

                // Pixels are read as pairs at even indexes. With an odd pixel count the last byte
                // is padded with index 0.
                if (format == OutputFormat.BPP4)
                {
                    if (c % 2 == 0)
                    {

                        // create byte
                        int n1 = Int32.Parse(idata[c]);
                        int n2 = c + 1 < idata.Count ? Int32.Parse(idata[c + 1]) : 0;
                        int val = 0;

                        // By default the first pixel of a pair takes the low nybble, so pixels 3
                        // and 5 give (5<<4)+3 = 83. With -swap the first pixel goes high, giving
                        // (3<<4)+5 = 53.
                        if (swapbits)
                        {
                            val = (n1 << 4) + (n2);
                        } else
                        {
                            val = (n2 << 4) + (n1);
                        }

                        codeP.Append(" " + Program.FormatNumber(val) + ",");

                    }
                } else codeP.Append(" " + idata[c] + ",");

                // The break counts pixels, not bytes, so 4bpp rows hold 4 bytes and the other
                // formats hold 8 entries. Every entry, including the last, is followed by a comma.
                if (c % 8 == 7)
                {
                    codeP.AppendLine();
                }

            }

            codeP.AppendLine();
            codeP.AppendLine("};");
            codeP.AppendLine();

            image.Dispose();

            return new OutputCode(codeP, codeH);

        }

        public string ToolName()
        {
            return "Image File Conversion";
        }

    }
}
