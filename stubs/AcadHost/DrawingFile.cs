// Stand-in of the CAD host's drawing file (see README). A stand-in drawing is plain UTF-8 text:
// lines starting with # are comments, every other line is one model-space entity, tab-separated:
//   TEXT|MTEXT  handle(hex)  x,y,z  height  rotation(radians)  layer  style  width  text
// An MTEXT's text keeps its format codes (\P is a paragraph break); width 0 means no wrap width.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class DrawingFile
    {
        private const string Header =
            "# Stand-in drawing (see stubs/AcadHost/DrawingFile.cs): TEXT|MTEXT handle x,y,z height rotation layer style width text";

        public static Database Load(string path)
        {
            var entities = new List<Entity>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] f = line.Split('\t');
                if (f.Length < 9) throw new InvalidDataException("图纸行格式错误：" + line);
                double[] p = f[2].Split(',').Select(Number).Concat(new double[3]).Take(3).ToArray();
                var point = new Point3d(p[0], p[1], p[2]);
                Entity entity;
                if (string.Equals(f[0], "MTEXT", StringComparison.OrdinalIgnoreCase))
                    entity = new MText { Location = point, TextHeight = Number(f[3]), Rotation = Number(f[4]), Width = Number(f[7]), Contents = f[8] };
                else
                    entity = new DBText { Position = point, Height = Number(f[3]), Rotation = Number(f[4]), TextString = f[8] };
                entity.Handle = new Handle(long.Parse(f[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                entity.Layer = f[5];
                entity.TextStyleName = f[6];
                entities.Add(entity);
            }
            return new Database(entities);
        }

        public static void Save(string path, Database database)
        {
            var lines = new List<string> { Header };
            foreach (Entity entity in database.ModelSpace.Entities)
            {
                var text = entity as DBText;
                var mtext = entity as MText;
                Point3d point = text != null ? text.Position : mtext.Location;
                lines.Add(string.Join("\t",
                    text != null ? "TEXT" : "MTEXT",
                    entity.Handle.ToString(),
                    Format(point.X) + "," + Format(point.Y) + "," + Format(point.Z),
                    Format(text != null ? text.Height : mtext.TextHeight),
                    Format(text != null ? text.Rotation : mtext.Rotation),
                    entity.Layer,
                    entity.TextStyleName,
                    Format(text != null ? 0 : mtext.Width),
                    (text != null ? text.TextString : mtext.Contents).Replace("\r", "").Replace("\n", "\\P").Replace("\t", " ")));
            }
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
            database.Modified = false;
        }

        private static double Number(string value)
        {
            return double.Parse(value.Trim(), CultureInfo.InvariantCulture);
        }

        private static string Format(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
