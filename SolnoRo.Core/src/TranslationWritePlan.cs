/*
 * Turns a translation result into a list of text-placement items and can shift that list as one
 * block. Build emits one item per usable group and fills missing sizes with fixed fallbacks.
 * MoveToAnchor then moves every point so the first item lands on the anchor while the relative
 * offsets stay the same. Points are always copied into new three-element arrays, so no item shares
 * a caller's array.
 */
using System.Collections.Generic;

namespace SolnoRo.Core
{
    public sealed class TranslationWriteItem
    {
        public string TaskId { get; set; } = "";
        public double[] InsertPoint { get; set; } = new double[3];
        public double Width { get; set; }
        public double TextHeight { get; set; }
        public double LineSpacingFactor { get; set; }
        public double Rotation { get; set; }
        public string Style { get; set; } = "";
        public string BilingualText { get; set; } = "";
    }

    public static class TranslationWritePlan
    {
        public static List<TranslationWriteItem> Build(TranslationResult result)
        {
            var items = new List<TranslationWriteItem>();
            // A null or failed result gives an empty list, never null.
            if (result == null || !result.Ok) return items;
            foreach (TranslationResultGroup group in result.Groups)
            {
                // Groups with no source handles or blank bilingual text produce no item, so the
                // plan can be shorter than Groups.
                if (group == null || group.SourceHandles == null || group.SourceHandles.Count == 0) continue;
                if (string.IsNullOrWhiteSpace(group.BilingualText)) continue;
                // Widths of 1.0 or less fall back to 10000. Height is the group height or 250,
                // times the result scale or 0.72. For example, height 0 and scale 0 give 250 ×
                // 0.72 = 180.
                items.Add(new TranslationWriteItem
                {
                    TaskId = result.TaskId ?? "",
                    InsertPoint = NormalizePoint(group.SuggestedInsertPoint),
                    Width = group.SuggestedWidth > 1.0 ? group.SuggestedWidth : 10000.0,
                    TextHeight = (group.SuggestedTextHeight > 0.0 ? group.SuggestedTextHeight : 250.0) * (result.OriginalTextHeightScale > 0.0 ? result.OriginalTextHeightScale : 0.72),
                    LineSpacingFactor = result.LineSpacingFactor > 0.0 ? result.LineSpacingFactor : 0.69,
                    Rotation = group.Rotation,
                    Style = group.Style ?? "",
                    BilingualText = group.BilingualText
                });
            }
            return items;
        }

        public static void MoveToAnchor(List<TranslationWriteItem> plan, double[] anchor)
        {
            // An empty plan or an anchor with fewer than three coordinates leaves every item
            // unchanged.
            if (plan == null || plan.Count == 0 || anchor == null || anchor.Length < 3) return;
            double[] first = NormalizePoint(plan[0].InsertPoint);
            foreach (TranslationWriteItem item in plan)
            {
                double[] point = NormalizePoint(item.InsertPoint);
                // Example: with the first item at (5,5,0), an item at (8,5,0) and anchor
                // (100,200,0), the item moves to (103,200,0) and the first item to (100,200,0).
                item.InsertPoint = new double[]
                {
                    point[0] - first[0] + anchor[0],
                    point[1] - first[1] + anchor[1],
                    point[2] - first[2] + anchor[2]
                };
            }
        }

        static double[] NormalizePoint(double[] point)
        {
            // A null or short array becomes the origin (0,0,0), and coordinates past the third are
            // dropped.
            if (point == null || point.Length < 3) return new double[3];
            return new[] { point[0], point[1], point[2] };
        }
    }
}
