// Stand-in of the CAD host's drawing database API (see README): only the members the plug-in calls.
// A drawing holds TEXT and MTEXT entities in model space; DrawingFile reads and writes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; }
    }

    public struct Handle
    {
        internal Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }
        public override string ToString() { return Value.ToString("X"); }
    }

    public struct Extents3d
    {
        internal Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public abstract class DBObject
    {
        public ObjectId ObjectId { get { return new ObjectId(this); } }
        public Handle Handle { get; internal set; }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public string TextStyleName { get; set; } = "Standard";
        public ObjectId TextStyleId
        {
            get { return new ObjectId(new TextStyleTableRecord(TextStyleName)); }
            set { TextStyleName = ((TextStyleTableRecord)value.Target).Name; }
        }
        public abstract Extents3d GeometricExtents { get; }

        /// <summary>
        /// The host draws CJK characters a full text height wide and others 0.6 of it.
        /// </summary>
        internal static double MeasureLine(string line, double height)
        {
            return line.Sum(c => c >= '\u2E80' ? height : height * 0.6);
        }
    }

    public sealed class DBText : Entity
    {
        public Point3d Position { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public string TextString { get; set; } = "";

        public override Extents3d GeometricExtents
        {
            get
            {
                // Rotation is ignored in this stub, so the box is always the unrotated one; the
                // host's extents bound the text as it is drawn rotated.
                return new Extents3d(Position, new Point3d(Position.X + MeasureLine(TextString, Height), Position.Y + Height, Position.Z));
            }
        }
    }

    public sealed class MText : Entity
    {
        public Point3d Location { get; set; }
        public double TextHeight { get; set; }
        public double Width { get; set; }
        public double LineSpacingFactor { get; set; } = 1.0;
        public double Rotation { get; set; }
        public string Contents { get; set; } = "";
        /// <summary>
        /// The contents without format codes: a paragraph break \P becomes a line break.
        /// </summary>
        public string Text { get { return Contents.Replace("\\P", "\n"); } }

        /// <summary>
        /// Location is the top-left corner; lines are 5/3 of the text height apart, times the
        /// spacing factor.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                // Text here only turns \P into line breaks, unlike the host's MText.Text, which
                // strips all format codes, so other codes are measured as characters; rotation is
                // ignored as well.
                string[] lines = Text.Split('\n');
                double width = Width > 0 ? Width : lines.Max(line => MeasureLine(line, TextHeight));
                double height = TextHeight + (lines.Length - 1) * TextHeight * 5.0 / 3.0 * LineSpacingFactor;
                return new Extents3d(
                    new Point3d(Location.X, Location.Y - height, Location.Z),
                    new Point3d(Location.X + width, Location.Y, Location.Z));
            }
        }
    }

    public sealed class Database
    {
        internal Database(IEnumerable<Entity> entities)
        {
            ModelSpace = new BlockTableRecord(this);
            foreach (Entity entity in entities) ModelSpace.Add(entity);
            BlockTableId = new ObjectId(new BlockTable(ModelSpace));
            TextStyleTableId = new ObjectId(new TextStyleTable(this));
            Modified = false;
        }

        internal BlockTableRecord ModelSpace { get; }
        internal bool Modified { get; set; }
        public ObjectId BlockTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public TransactionManager TransactionManager { get { return new TransactionManager(); } }
    }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public sealed class Transaction : IDisposable
    {
        /// <summary>
        /// The open mode is ignored, so an object opened ForRead can still be changed here, where
        /// the host throws on writing to an object not opened for write.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.Target ?? throw new ArgumentNullException("id");
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        /// <summary>
        /// Commit and Dispose do nothing in this stub: edits take effect at once and stay, whereas
        /// the host rolls back a transaction that is disposed without Commit.
        /// </summary>
        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class BlockTable : DBObject
    {
        private readonly BlockTableRecord _modelSpace;

        internal BlockTable(BlockTableRecord modelSpace)
        {
            _modelSpace = modelSpace;
        }

        public ObjectId this[string name]
        {
            get
            {
                if (!string.Equals(name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase))
                    throw new KeyNotFoundException(name);
                return new ObjectId(_modelSpace);
            }
        }
    }

    public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        private readonly Database _database;
        internal readonly List<Entity> Entities = new List<Entity>();

        internal BlockTableRecord(Database database)
        {
            _database = database;
        }

        public ObjectId AppendEntity(Entity entity)
        {
            entity.Handle = new Handle(Entities.Count == 0 ? 0x20 : Entities.Max(e => e.Handle.Value) + 1);
            Add(entity);
            _database.Modified = true;
            return entity.ObjectId;
        }

        internal void Add(Entity entity)
        {
            Entities.Add(entity);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Entities.Select(e => e.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The drawing's text styles: Standard and every style its entities use.
    /// </summary>
    public sealed class TextStyleTable : DBObject
    {
        private readonly Database _database;

        internal TextStyleTable(Database database)
        {
            _database = database;
        }

        public bool Has(string name)
        {
            return string.Equals(name, "Standard", StringComparison.OrdinalIgnoreCase) ||
                _database.ModelSpace.Entities.Any(e => string.Equals(e.TextStyleName, name, StringComparison.OrdinalIgnoreCase));
        }

        public ObjectId this[string name]
        {
            get
            {
                if (!Has(name)) throw new KeyNotFoundException(name);
                return new ObjectId(new TextStyleTableRecord(name));
            }
        }
    }

    public sealed class TextStyleTableRecord : DBObject
    {
        internal TextStyleTableRecord(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
