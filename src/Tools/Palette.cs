/*
 * Turns a palette file into a C header and source pair that declare and define a const array of
 * its colours. ProcessFile reads the parameters to pick the variable name and one of three
 * layouts, gets the colours from ReadPaletteFile, builds the header and source text in two
 * StringBuilders and returns both in an OutputCode. In the default struct layout it also writes a
 * shared colour.h beside the header. HandleFile accepts .psppalette and .gpl, while
 * ReadPaletteFile also reads .png images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;

namespace embedconv2.Tools {

  class Palette : ITool {

    public bool HandleFile(FileInfo File){
      switch (File.Extension.ToLower()){
        case ".psppalette":
        case ".gpl":
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Chooses the layout: an array of Colour structs, one flat uint8_t array with three entries
    /// per colour, or a uint8_t array of three-element rows.
    /// </summary>
    public enum OutputFormat {
      ColourStruct,
      RawRGBArray,
      RawRGB2DArray
    }

    public OutputCode ProcessFile(FileInfo Input, FileInfo OutputC, FileInfo OutputH, List<string> Parameters){
      var c = new List<Color>();
      // The default name is the file name without its extension, lowercased; Level.One.GPL gives
      // level.one, which becomes level_one further down.
      string varname = Input.Name.Replace(Input.Extension,"").ToLower();

      var outputFormat = OutputFormat.ColourStruct;
      var outputFormatType = "Colour";
      var outputFormatStructDef = true;
      var structDefInclude = "colour.h";

      // Flags apply left to right, so a later layout flag overrides an earlier one; -name and
      // -structdef take the following parameter as their value, and only -name lowercases it.
      for (int i=0; i<Parameters.Count(); i++){
        switch (Parameters[i].ToLower()){
          case "-name":
            varname = Parameters[i+1].ToLower();
            break;
          case "-rgb":
            outputFormat = OutputFormat.RawRGBArray;
            outputFormatType = "uint8_t";
            break;
          case "-rgb2d":
            outputFormat = OutputFormat.RawRGB2DArray;
            outputFormatType = "uint8_t";
            break;
          case "-struct":
            outputFormat = OutputFormat.ColourStruct;
            outputFormatType = "Colour";
            break;
          case "-nostructdef":
            outputFormatStructDef = false;
            break;
          case "-structdef":
            structDefInclude = Parameters[i+1];
            break;
        }
      }

      varname = varname.Replace(".","_");

      c = ReadPaletteFile(Input);

      Program.Log("  Read "+c.Count().ToString()+" Colours");

      var sh = new System.Text.StringBuilder();
      var sc = new System.Text.StringBuilder();

      // colour.h is written only for the struct layout when the definition is not suppressed and
      // the include name is still the default. It goes straight to disk next to the header instead
      // of into the returned code, and the builder is reset so the typedef does not also end up in
      // the palette header.
      if (outputFormat == OutputFormat.ColourStruct && outputFormatStructDef && structDefInclude == "colour.h")
      {
        sh.AppendLine();
        sh.AppendLine("#pragma once");
        sh.AppendLine();
        sh.AppendLine("#include <stddef.h>");
        sh.AppendLine("#include <stdint.h>");
        sh.AppendLine();
        sh.AppendLine("#ifdef __cplusplus");
        sh.AppendLine("extern \"C\" {");
        sh.AppendLine("#endif");
        sh.AppendLine();
        sh.AppendLine("typedef struct Colour {");
        sh.AppendLine("  uint8_t R;");
        sh.AppendLine("  uint8_t G;");
        sh.AppendLine("  uint8_t B;");
        sh.AppendLine("} Colour;");
        sh.AppendLine();
        sh.AppendLine("#ifdef __cplusplus");
        sh.AppendLine("}");
        sh.AppendLine("#endif");

        File.WriteAllText(Path.Combine(OutputH.Directory.FullName, "colour.h"), sh.ToString());

        sh = new System.Text.StringBuilder();
      }

      sh.AppendLine();
      sh.AppendLine("#pragma once");
      sh.AppendLine();
      sh.AppendLine("#include <stddef.h>");
      sh.AppendLine("#include <stdint.h>");
      // Only the struct layout needs the Colour type, included from colour.h or from the name
      // given with -structdef.
      if (outputFormat == OutputFormat.ColourStruct) sh.AppendLine("#include \"" + structDefInclude + "\"");
      sh.AppendLine();
      sh.AppendLine("#ifdef __cplusplus");
      sh.AppendLine("extern \"C\" {");
      sh.AppendLine("#endif");
      sh.AppendLine();
      if (outputFormat == OutputFormat.ColourStruct && !outputFormatStructDef)
      {
        sh.AppendLine("struct Colour;");
      }
      // The count macro takes the variable's name, e.g. level_one_len, and holds the number of
      // colours read.
      sh.AppendLine("#define " + varname + "_len " + c.Count.ToString());
      if (outputFormat == OutputFormat.RawRGB2DArray){
        sh.AppendLine("extern const " + outputFormatType + " " + varname + "[][3];");
      } else {
        sh.AppendLine("extern const " + outputFormatType + " " + varname + "[];");
      }
      sh.AppendLine();
      sh.AppendLine("#ifdef __cplusplus");
      sh.AppendLine("}");
      sh.AppendLine("#endif");
      sc.AppendLine();
      sc.AppendLine("#include \"" + OutputH.Name + "\"");
      sc.AppendLine();
      if (outputFormat == OutputFormat.RawRGB2DArray){
        sc.AppendLine("const " + outputFormatType + " " + varname + "[][3] = {");
      } else {
        sc.AppendLine("const " + outputFormatType + " " + varname + "[] = {");
      }

      // Struct and 2D layouts wrap each colour in braces; the flat layout writes the three
      // components back to back, so colour i sits at indices 3i to 3i+2.
      for (int i=0; i<c.Count; i++){
        if (outputFormat == OutputFormat.RawRGB2DArray || outputFormat == OutputFormat.ColourStruct){
          sc.Append(" { ");
        } else {
          sc.Append(" ");
        }
        sc.Append(Program.FormatNumber(c[i].R) + ", ");
        sc.Append(Program.FormatNumber(c[i].G) + ", ");
        sc.Append(Program.FormatNumber(c[i].B) + ", ");
        if (outputFormat == OutputFormat.RawRGB2DArray || outputFormat == OutputFormat.ColourStruct){
          sc.Append(" },");
        }
        // A line break follows every eighth colour: with 20 colours, breaks come after the 8th and
        // 16th.
        if (i%8==7) sc.AppendLine();
      }

      sc.AppendLine();
      sc.AppendLine("};");
      sc.AppendLine();

      return new OutputCode(sc,sh);
    }

    public string ToolName(){
      return "Palette File";
    }

    /// <summary>
    /// Returns colours in file order; an unknown extension throws, and Color.FromArgb throws on a
    /// component outside 0 to 255.
    /// </summary>
    public static List<Color> ReadPaletteFile(FileInfo Input)
    {
      var c = new List<Color>();

      switch (Input.Extension.ToLower())
      {
        case ".psppalette":
          var ppfile = File.ReadAllLines(Input.FullName);
          if (ppfile[0] != "JASC-PAL" || ppfile[1] != "0100") throw new Exception("Unsupported PSP Palette Format");
          var ppcolours = Int32.Parse(ppfile[2]);
          for (int i=3; i<3+ppcolours; i++){
            var p = ppfile[i].Split(' ');
            c.Add(Color.FromArgb(Int32.Parse(p[0]),Int32.Parse(p[1]),Int32.Parse(p[2])));
          }
          break;
        case ".gpl":
          var gpfile = File.ReadAllLines(Input.FullName);
          if (gpfile[0] != "GIMP Palette") throw new Exception("Unsupported GIMP Palette Format");
          for (int i=1; i<gpfile.Count(); i++){
            // Tabs become spaces and runs of spaces collapse to one, so Split gives clean fields.
            // Lines with fewer than three fields, and header lines such as "Name: My Palette",
            // are skipped. Another non-numeric line throws on Int32.Parse.
            gpfile[i] = gpfile[i].Replace("\t"," ").Trim();
            while (gpfile[i].Contains("  ")) gpfile[i] = gpfile[i].Replace("  "," ");
            // Lines starting with # are comments in the GIMP format.
            if (!gpfile[i].StartsWith("#"))
            {
              var g = gpfile[i].Split(' ');
              if (g.Count() < 3 || g[0].EndsWith(":")) continue;
              c.Add(Color.FromArgb(Int32.Parse(g[0]), Int32.Parse(g[1]), Int32.Parse(g[2])));
            }
          }
          break;
        case ".png":
          // The bytes are read into memory first, so the Bitmap reads from the MemoryStream and
          // not from the open file.
          using (var ms = new MemoryStream(File.ReadAllBytes(Input.FullName)))
          {
            using (var srcimg = new System.Drawing.Bitmap(ms))
            {
              for (int y=0; y<srcimg.Height; y++){
                for (int x=0; x<srcimg.Width; x++){
                  var c1 = srcimg.GetPixel(x,y);
                  // Distinct colours are kept in row-major order of first appearance, compared by
                  // full ARGB, so equal RGB with different alpha counts twice; each pixel scans
                  // the list built so far.
                  if (c.Where(pc => pc.ToArgb() == c1.ToArgb()).Count() == 0){
                    c.Add(c1);
                  }
                }
              }
            }
          }
          break;
        default:
          throw new Exception("Unknown palette format: "+Input.Extension.ToLower());
      }

      return c;
    }

  }
}
