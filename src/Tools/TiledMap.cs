/*
 * Converts a Tiled .tmx map into C: each layer element becomes a width, a height and a uint16_t
 * array of tile indices, named from the map and layer names. The header and source text are built
 * in two StringBuilders. The extern "C" block is opened before the layer loop and closed after it,
 * so every layer declaration falls inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace embedconv2.Tools {

  class TiledMap: ITool {

    public bool HandleFile(FileInfo File){
      return File.Extension.ToLower() == ".tmx";
    }

    public OutputCode ProcessFile(FileInfo Input, FileInfo OutputC, FileInfo OutputH, List<string> Parameters){
      // The default name is the file name without its extension, lowercased; -name overrides it,
      // and dots then become underscores.
      string varname = Input.Name.Replace(Input.Extension,"").ToLower();

      for (int i=0; i<Parameters.Count(); i++){
        switch (Parameters[i].ToLower()){
          case "-name":
            varname = Parameters[i+1].ToLower();
            break;
        }
      }

      varname = varname.Replace(".","_");

      var sh = new System.Text.StringBuilder();
      var sc = new System.Text.StringBuilder();

      var doc = new XmlDocument();
      // With no resolver, Load fetches no external DTDs or entities that the map refers to.
      doc.XmlResolver = null;
      doc.Load(Input.FullName);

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
      sc.AppendLine();
      sc.AppendLine("#include \"" + OutputH.Name + "\"");
      sc.AppendLine();

      // The last top-level node is taken as the map element; only its layer children are
      // converted, in document order.
      var root = doc.LastChild;

      foreach (XmlNode node in root.ChildNodes)
      {
        if (node.Name != "layer") continue;

        // Layer names are lowercased and spaces, dots and apostrophes become underscores, so layer
        // Back Ground.1 in map level gives level_back_ground_1_width, _height and _data.
        var nodename = node.Attributes["name"].Value.ToLower().Replace(" ","_").Replace(".","_").Replace("'","_");
        var nodewidth = Int32.Parse(node.Attributes["width"].Value.ToString());
        var nodeheight = Int32.Parse(node.Attributes["height"].Value.ToString());

        sh.AppendLine("extern const uint8_t " + varname + "_" + nodename + "_width;");
        sh.AppendLine("extern const uint8_t " + varname + "_" + nodename + "_height;");
        sh.AppendLine("extern const uint16_t " + varname + "_" + nodename + "_data[];");
        sh.AppendLine();

        sc.AppendLine("const uint8_t " + varname + "_" + nodename + "_width = " + nodewidth.ToString() + ";");
        sc.AppendLine("const uint8_t " + varname + "_" + nodename + "_height = " + nodeheight.ToString() + ";");
        sc.AppendLine("const uint16_t " + varname + "_" + nodename + "_data[] = {");

        // The layer's data element is read as CSV tile data, and line breaks are removed
        // before splitting.
        var nodedata = node["data"].InnerText.Replace("\n","").Replace("\r","");
        var tileids = nodedata.Split(',');
        for (int di=0; di<tileids.Length; di++)
        {
          // Tiled keeps the flip and rotation flags in the top four bits of an id; they are cleared.
          var d = (int)(UInt32.Parse(tileids[di]) & 0x0FFFFFFF);
          // Ids shift down by one so the first tile becomes 0, while 0 stays 0; raw 0x80000005
          // masks to 5 and is written as 4.
          if (d > 0) d--;
          sc.AppendFormat(" {0},", Program.FormatNumber(d));
          // A line break ends each map row: with width 4, after indices 3, 7, 11 and so on.
          if (di%nodewidth==nodewidth-1)
          {
            sc.AppendLine();
          }
        }
        sc.AppendLine("};");
        sc.AppendLine();
      }

      sh.AppendLine();
      sh.AppendLine("#ifdef __cplusplus");
      sh.AppendLine("}");
      sh.AppendLine("#endif");

      return new OutputCode(sc,sh);
    }

    public string ToolName(){
      return "Tiled Map Converter";
    }

  }
}
