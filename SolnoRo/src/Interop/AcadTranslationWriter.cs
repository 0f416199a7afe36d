/*
 * Writes a translation result into a drawing as new MText entities, one per write-plan item. Check
 * turns away three cases: a result whose recorded drawing name and folder do not match the
 * document's resolved path, an empty plan, and a result whose path and task id are already in the
 * applied set. Write runs the same check, then locks the document, appends the texts in one
 * transaction and records the key. The set is static and held in memory, so it covers the current
 * session only.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SolnoRo.Core;

namespace SolnoRo.Interop
{
    /// <summary>
    /// Adds one MText per plan item to the drawing's model space.
    /// </summary>
    public static class AcadTranslationWriter
    {
        /// <summary>
        /// Drawing path and task id of each result written in this session.
        /// </summary>
        private static readonly HashSet<string> Applied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Why the plan cannot be written into the drawing, or Written when it can.
        /// </summary>
        public static AcadTranslationWriteStatus Check(Document document, TranslationResult result, List<TranslationWriteItem> plan)
        {
            // The order of checks matters: a result for another drawing reports DocumentMismatch
            // even when its plan is empty or it was already applied.
            if (!TranslationDocumentMatcher.Matches(AcadDocumentPathResolver.Resolve(document), result.DwgName, result.DwgDir))
                return AcadTranslationWriteStatus.DocumentMismatch;
            if (plan == null || plan.Count == 0)
                return AcadTranslationWriteStatus.NoContent;
            // The set ignores case, so a path that differs only in letter case counts as the same
            // drawing.
            return Applied.Contains(Key(document, result)) ? AcadTranslationWriteStatus.AlreadyApplied : AcadTranslationWriteStatus.Written;
        }

        public static AcadTranslationWriteStatus Write(Document document, TranslationResult result, List<TranslationWriteItem> plan)
        {
            // Any status other than Written returns here, before the drawing is locked or touched.
            AcadTranslationWriteStatus check = Check(document, result, plan);
            if (check != AcadTranslationWriteStatus.Written) return check;
            Database database = document.Database;
            // The transaction is opened inside the lock, so the commit happens before the lock is
            // released.
            using (document.LockDocument())
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                // Model space is opened for write because entities are appended to it; the style
                // table is opened only for lookup.
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var styles = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
                foreach (TranslationWriteItem item in plan)
                {
                    var mtext = new MText
                    {
                        Location = new Point3d(item.InsertPoint[0], item.InsertPoint[1], item.InsertPoint[2]),
                        Width = item.Width,
                        TextHeight = item.TextHeight,
                        LineSpacingFactor = item.LineSpacingFactor,
                        Rotation = item.Rotation,
                        Contents = item.BilingualText
                    };
                    // A blank style name, or one the drawing does not have, leaves TextStyleId
                    // unset instead of failing.
                    if (!string.IsNullOrWhiteSpace(item.Style) && styles.Has(item.Style))
                        mtext.TextStyleId = styles[item.Style];
                    modelSpace.AppendEntity(mtext);
                    // Registers the new entity with the transaction, so it is committed or aborted
                    // together with the rest.
                    transaction.AddNewlyCreatedDBObject(mtext, true);
                }
                transaction.Commit();
            }
            // The key is recorded only after the commit, so an exception inside the transaction
            // leaves the result open to another attempt.
            Applied.Add(Key(document, result));
            return AcadTranslationWriteStatus.Written;
        }

        /// <summary>
        /// Example: a resolved path P and task id t1 give the key "P|t1".
        /// </summary>
        private static string Key(Document document, TranslationResult result)
        {
            return AcadDocumentPathResolver.Resolve(document) + "|" + result.TaskId;
        }
    }
}
