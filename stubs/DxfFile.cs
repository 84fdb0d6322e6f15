// Stands in for AutoCAD's drawing files. The stand-in reads and writes one plain ASCII DXF subset for
// .dwg and .dxf alike: group code and value on alternate lines; section BLOCKS (BLOCK with its name
// in 2, its description, the block's Comments, in 4, its entities, ENDBLK) and section ENTITIES
// (model space); entities LINE (10/20/30, 11/21/31), CIRCLE (10/20/30, radius 40) and INSERT (block
// name 2, position 10/20/30), each with its layer in 8. Anything else in a file is skipped.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DxfFile
    {
        /// <summary>
        /// Only blocks and model space are written, with no HEADER or TABLES section, so layer and
        /// linetype records are lost on saving, unlike a file that AutoCAD writes.
        /// </summary>
        public static void Write(Database db, string path)
        {
            StringBuilder text = new StringBuilder();
            void Pair(int code, object value) => text.Append(code).Append('\n').Append(System.Convert.ToString(value, CultureInfo.InvariantCulture)).Append('\n');
            void Point(int code, Point3d p) { Pair(code, p.X); Pair(code + 10, p.Y); Pair(code + 20, p.Z); }
            void Entities(BlockTableRecord owner)
            {
                foreach (Entity entity in owner.Entities)
                {
                    Pair(0, entity.DxfName);
                    Pair(8, entity.Layer);
                    if (entity is Line line) { Point(10, line.StartPoint); Point(11, line.EndPoint); }
                    if (entity is Circle circle) { Point(10, circle.Center); Pair(40, circle.Radius); }
                    if (entity is BlockReference reference) { Pair(2, reference.Definition.Name); Point(10, reference.Position); }
                }
            }

            Pair(0, "SECTION");
            Pair(2, "BLOCKS");
            foreach (BlockTableRecord block in db.Blocks.Records.Cast<BlockTableRecord>().Where(b => b != db.ModelSpace))
            {
                Pair(0, "BLOCK");
                Pair(2, block.Name);
                Pair(4, block.Comments);
                Entities(block);
                Pair(0, "ENDBLK");
            }
            Pair(0, "ENDSEC");
            Pair(0, "SECTION");
            Pair(2, "ENTITIES");
            Entities(db.ModelSpace);
            Pair(0, "ENDSEC");
            Pair(0, "EOF");
            File.WriteAllText(path, text.ToString());
        }

        public static void Read(Database db, string path)
        {
            string[] lines = File.ReadAllLines(path);
            if (db.ModelSpace == null) db.BuildDefaultDrawing();
            BlockTableRecord owner = null;
            for (int i = 0; i + 1 < lines.Length;)
            {
                string type = lines[i + 1].Trim();
                Dictionary<int, string> values = new Dictionary<int, string>();
                for (i += 2; i + 1 < lines.Length && lines[i].Trim() != "0"; i += 2)
                    values[int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture)] = lines[i + 1].Trim();
                string Text(int code) => values.TryGetValue(code, out string value) ? value : "";
                double Number(int code) => values.TryGetValue(code, out string value) ? double.Parse(value, CultureInfo.InvariantCulture) : 0;
                Point3d Point(int code) => new Point3d(Number(code), Number(code + 10), Number(code + 20));

                Entity entity = null;
                switch (type)
                {
                    case "SECTION": owner = Text(2) == "ENTITIES" ? db.ModelSpace : null; break;
                    case "BLOCK": owner = db.GetOrAddBlock(Text(2)); owner.Comments = Text(4); break;
                    case "ENDBLK": owner = null; break;
                    case "LINE": entity = new Line(Point(10), Point(11)); break;
                    case "CIRCLE": entity = new Circle(Point(10), new Vector3d(0, 0, 1), Number(40)); break;
                    case "INSERT": entity = new BlockReference(Point(10), db.GetOrAddBlock(Text(2)).ObjectId); break;
                }
                if (entity == null || owner == null) continue;
                if (values.ContainsKey(8)) entity.Layer = Text(8);
                owner.Append(entity);
            }
        }
    }
}
