/*
 * Walks a drawing's model space inside one read transaction. Each single-line and multiline text
 * entity becomes a CadTextInputItem holding its handle, type, content, insertion point, height,
 * rotation, layer, style and bounding box. Other entities are skipped. Points become three-element
 * arrays through ToArray. The returned list is what the job service's Start checks for emptiness
 * and writes as the translator's input.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SolnoRo.Core;

namespace SolnoRo.Interop
{
    /// <summary>
    /// Reads the TEXT and MTEXT notes of a drawing's model space as job items.
    /// </summary>
    public static class AcadTextCollector
    {
        public static List<CadTextInputItem> Collect(Document document)
        {
            var items = new List<CadTextInputItem>();
            Database database = document.Database;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // Entries are visited in the record's own order, so the item list follows it. An
                // empty model space yields an empty list.
                foreach (ObjectId id in modelSpace)
                {
                    var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                    var text = entity as DBText;
                    var mtext = entity as MText;
                    // An entity that is neither DBText nor MText is skipped, and so is an id that
                    // does not open as an Entity, because both casts then give null.
                    if (text == null && mtext == null) continue;
                    Extents3d extents = entity.GeometricExtents;
                    // TEXT supplies Position and TextString. MTEXT supplies Location and the plain
                    // Text rather than the formatted Contents.
                    items.Add(new CadTextInputItem
                    {
                        Handle = entity.Handle.ToString(),
                        CadType = text != null ? "TEXT" : "MTEXT",
                        Text = text != null ? text.TextString : mtext.Text,
                        InsertPoint = ToArray(text != null ? text.Position : mtext.Location),
                        Height = text != null ? text.Height : mtext.TextHeight,
                        Rotation = text != null ? text.Rotation : mtext.Rotation,
                        Layer = entity.Layer,
                        Style = text != null ? text.TextStyleName : mtext.TextStyleName,
                        BboxMin = ToArray(extents.MinPoint),
                        BboxMax = ToArray(extents.MaxPoint)
                    });
                }
                // Nothing was changed; committing just ends the read transaction normally.
                transaction.Commit();
            }
            return items;
        }

        /// <summary>
        /// Produces the [X, Y, Z] layout that the item's point and box fields use.
        /// </summary>
        private static double[] ToArray(Point3d point)
        {
            return new[] { point.X, point.Y, point.Z };
        }
    }
}
