/*
 * Cuts an image into fixed-size tiles, removes duplicate tiles, and writes the result as a Tiled
 * tileset (.tsx), tileset image (.png) and map (.tmx). ProcessFile scans the grid, and GetTile
 * copies each cell into a new bitmap. MatchTile returns the index of an identical stored tile or
 * appends the new one, which builds the map. CreateTiledFiles then lays out the unique tiles in
 * one image and writes the three files. The returned code is empty, so the C and header files Main
 * writes stay empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace embedconv2.Tools
{
    class ImageMap : ITool
    {

        /// <summary>
        /// Uses the same decode test as the Image tool. Because BinaryDump earlier in the list
        /// accepts every file, this tool is chosen only when -tool names it.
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
            }
            catch (Exception)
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

            bool generateTiled = false;
            FileInfo tilesetFile = null, tiledmapFile = null, tiledpngFile = null;
            List<Color> palette = null;
            bool paletteset = false;
            // True unless -noempty is given; while true, a blank tile is placed at index 0 before
            // scanning.
            bool skipBlankTiles = true;
            // Tiles are 8x8 pixels unless -tile sets another size.
            Size tilesize = new Size(8, 8);

            List<Bitmap> tiles;
            List<int> map;
            int mapColumns = 0;
            int mapRows = 0;

            // Read Parameters
            for (int c = 0; c < Parameters.Count(); c++)
            {

                switch (Parameters[c].ToLower())
                {
                    case "-name":
                        classname = Parameters[c + 1].ToLower();
                        break;
                    case "-tiled":
                        // The three Tiled files go in the C output's directory, named from the
                        // lower-cased value plus .tsx, .tmx and .png.
                        DirectoryInfo dir = OutputC.Directory;
                        string file = Parameters[c + 1].ToLower();
                        tilesetFile = new FileInfo(Path.Combine(dir.FullName, file + ".tsx"));
                        tiledmapFile = new FileInfo(Path.Combine(dir.FullName, file + ".tmx"));
                        tiledpngFile = new FileInfo(Path.Combine(dir.FullName, file + ".png"));
                        generateTiled = true;
                        break;
                    // Only -tile is recognised here, not -tilesize, and the two value words are
                    // not skipped.
                    case "-tile":
                        tilesize = new Size(
                            Int32.Parse(Parameters[c + 1]),
                            Int32.Parse(Parameters[c + 2])
                        );
                        break;
                    case "-palette":
                        palette = Palette.ReadPaletteFile(new FileInfo(Parameters[c + 1]));
                        paletteset = true;
                        break;
                    case "-noempty":
                        skipBlankTiles = false;
                        break;
                }

            }

            classname = classname.Replace(".", "_");

            tiles = new List<Bitmap>();
            map = new List<int>();
            mapColumns = 0;
            mapRows = 0;

            // The image is decoded from an in-memory copy of the file; the stream is disposed
            // together with the bitmap at the end.
            byte[] imagebinary = File.ReadAllBytes(Input.FullName);
            MemoryStream imagestream = new MemoryStream(imagebinary);
            Bitmap source = new Bitmap(imagestream);

            // The blank tile sits at index 0, so every source tile with exactly its pixels maps to
            // 0. Without -palette its colour is transparent black. With -palette it is the first
            // palette entry, after transparent black has been appended to the end of the list, so
            // an empty palette file still gives transparent black.
            if (skipBlankTiles)
            {
                Bitmap blankTile = new Bitmap(tilesize.Width, tilesize.Height);
                Color blankColour = Color.FromArgb(0, 0, 0, 0);
                if (paletteset)
                {
                    palette.Add(Color.FromArgb(0, 0, 0, 0));
                    blankColour = palette[0];
                }

                for (int y = 0; y < tilesize.Height; y++)
                {

                    for (int x = 0; x < tilesize.Width; x++)
                    {
                        blankTile.SetPixel(x, y, blankColour);
                    }

                }

                tiles.Add(blankTile);

            }

            // Cells are taken row by row from the top left. The width and height must be multiples
            // of the tile size, because GetTile reads a full tile and GetPixel throws outside the
            // source; for example, width 20 with 8-pixel tiles fails at x 16.
            for (int y = 0; y < source.Height; y += tilesize.Height)
            {
                mapRows++;
                for (int x = 0; x < source.Width; x += tilesize.Width)
                {

                    if (y == 0)
                    {
                        // Columns are counted on the first row only, since every row has the same
                        // count.
                        mapColumns++;
                    }

                    Bitmap tile = GetTile(source, tilesize, new Point(x, y));
                    int tileIndex = MatchTile(tile, ref tiles);
                    // map holds zero-based indexes into tiles, in scan order.
                    map.Add(tileIndex);

                }

            }

            // Without -tiled the files are still written through CreateTiledFiles to fixed names
            // in the temp folder, and deleted right after. So nothing from this tool remains on
            // disk.
            if (!generateTiled)
            {

                tiledmapFile = new FileInfo(Path.Combine(Path.GetTempPath(), "mytsx.tmx"));
                tilesetFile = new FileInfo(Path.Combine(Path.GetTempPath(), "mytsx.tsx"));
                tiledpngFile = new FileInfo(Path.Combine(Path.GetTempPath(), "mypng.png"));

            }

            CreateTiledFiles(classname, tiles, palette, map, mapColumns, mapRows, tilesetFile, tiledmapFile, tiledpngFile);

            if (!generateTiled)
            {

                tiledmapFile.Delete();
                tilesetFile.Delete();
                tiledpngFile.Delete();

            }

            // Disposes the unique tiles, including the blank one; duplicate tiles were already
            // disposed in MatchTile.
            foreach (Bitmap tile in tiles) tile.Dispose();
            imagestream.Dispose();
            source.Dispose();

            return new OutputCode(new StringBuilder(), new StringBuilder());

        }

        public string ToolName()
        {
            return "ImageMap";
        }

        private Bitmap GetTile(Bitmap source, Size tileSize, Point startPoint)
        {
            // Copies one cell pixel by pixel into a new 32-bit ARGB bitmap, which the caller then
            // owns.
            Bitmap tile = new Bitmap(tileSize.Width, tileSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            for (int y = 0; y < tileSize.Height; y++)
            {

                for (int x = 0; x < tileSize.Width; x++)
                {
                    tile.SetPixel(x, y, source.GetPixel(startPoint.X + x, startPoint.Y + y));
                }

            }

            return tile;

        }

        /// <summary>
        /// Compares the tile with each stored tile by ARGB value per pixel, stopping at the first
        /// difference. On a match the new tile is disposed and the existing index is returned.
        /// Otherwise the tile is appended and its index, the last one, is returned. The search is
        /// linear, so its cost grows with the number of unique tiles.
        /// </summary>
        private int MatchTile(Bitmap tile, ref List<Bitmap> tiles)
        {

            // does tile match an existing tile in our set?
            for (int i = 0; i < tiles.Count; i++)
            {
                Bitmap targetTile = tiles[i];

                bool mismatch = false;

                // the actual image
                for (int y = 0; y < tile.Height; y ++)
                {

                    for (int x = 0; x < tile.Width; x++)
                    {

                        if (tile.GetPixel(x, y).ToArgb() != targetTile.GetPixel(x, y).ToArgb())
                        {
                            mismatch = true;
                            break;
                        }

                    }

                    if (mismatch) break;

                }

                if (!mismatch)
                {

                    // destroy the new tile
                    tile.Dispose();

                    return i;

                }

            }

            // no matches, add a tile
            tiles.Add(tile);

            return tiles.Count - 1;

        }

        private void CreateTiledFiles(string classname, List<Bitmap> tiles, List<Color> imagepalette, List<int> map, int mapcolumns, int maprows, 
            FileInfo tsxfile, FileInfo tmxfile, FileInfo tpngfile)
        {
            // sort out tile stuff
            int tilecolumns = Math.Min(tiles.Count, 16);
            int tilerows = (int)Math.Ceiling(tiles.Count / 16f);

            // xml output
            StringBuilder tsx = new StringBuilder();
            StringBuilder tmx = new StringBuilder();

            // image output
            Bitmap tiledImage = new Bitmap(tiles[0].Width * tilecolumns, tiles[0].Height * tilerows, PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(tiledImage);
            // With a palette, the background takes its first entry, so cells after the last tile
            // show that colour.
            if (imagepalette != null && imagepalette.Count > 0) g.Clear(imagepalette[0]);

            tsx.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            tsx.AppendLine("<tileset version=\"1.9\" tiledversion=\"1.9.2\" name=\"" + classname + "_tiles\" tilewidth=\"" + tiles[0].Width.ToString() + "\" tileheight=\"" + tiles[0].Height.ToString() +
                "\" tilecount=\"" + tiles.Count.ToString() + "\" columns=\"" + tilecolumns.ToString() + "\">");
            tsx.AppendLine(" <image source=\"" + tpngfile.Name + "\" width=\"" + tiledImage.Width.ToString() + "\" height=\"" + tiledImage.Height.ToString() + "\"/>");
            tsx.AppendLine("</tileset>");

            tmx.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            tmx.AppendLine("<map version=\"1.9\" tiledversion=\"1.9.2\" orientation=\"orthogonal\" renderorder=\"right-down\" width=\"" 
                + mapcolumns.ToString() + "\" height=\"" + maprows.ToString() + "\" tilewidth=\"" + tiles[0].Width.ToString() + "\" tileheight=\"" 
                + tiles[0].Height.ToString() + "\" infinite=\"0\" nextlayerid=\"2\" nextobjectid=\"1\">");
            // firstgid 1 shifts tile numbers up by one, which the map data adds below, so 0 stays
            // Tiled's empty cell.
            tmx.AppendLine(" <tileset firstgid=\"1\" source=\"" + tsxfile.Name + "\"/>");
            tmx.AppendLine(" <layer id=\"1\" name=\"" + classname + "_map\" width=\"" + mapcolumns.ToString() + "\" height=\"" + maprows.ToString() + "\">");
            tmx.AppendLine("  <data encoding=\"csv\">");

            for (int i = 0; i < map.Count; i++)
            {
                // Each value is the tile index plus one. A line break follows every mapcolumns
                // values, and the last value has no comma.
                tmx.Append((map[i] + 1).ToString() + (i == map.Count - 1 ? "" : ","));
                if (i % mapcolumns == mapcolumns - 1)
                {
                    tmx.AppendLine();
                }

            }

            tmx.AppendLine("  </data>");
            tmx.AppendLine(" </layer>");
            tmx.AppendLine("</map>");

            // draw tiles within image
            for (int index = 0, ty = 0; ty < tilerows; ty++)
            {
                
                // Tile i lands at column i % 16 and row i / 16, which matches the order Tiled
                // numbers the tiles of a tileset with this column count.
                for (int tx = 0; tx < tilecolumns; tx++)
                {

                    if (index < tiles.Count)
                    {
                        g.DrawImage(tiles[index], tx * tiles[0].Width, ty * tiles[0].Height);
                    }

                    index++;
                }

            }

            // All three files overwrite any existing files with the same names.
            File.WriteAllText(tsxfile.FullName, tsx.ToString());
            File.WriteAllText(tmxfile.FullName, tmx.ToString());
            tiledImage.Save(tpngfile.FullName, System.Drawing.Imaging.ImageFormat.Png);
            g.Dispose();
            tiledImage.Dispose();

        }

    }
}
