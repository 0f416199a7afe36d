/*
 * Builds the bracketed detail text for a translation task. It holds a character count and, only
 * when the status is "completed" (in any letter case) and AvailableChars has a value, the
 * remaining balance. A missing state or a blank TaskId gives an empty string.
 */
using System;
using System.Globalization;
using SolnoRo.Core;

namespace SolnoRo.Palette
{
    internal static class RenletroPaletteTaskSummary
    {
        public static string FormatDetails(TranslationPanelState state)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.TaskId))
            {
                return "";
            }

            var charText = FormatCharCount(state);
            var balanceText = string.Equals(state.Status, "completed", StringComparison.OrdinalIgnoreCase) && state.AvailableChars.HasValue
                ? string.Format("，余额{0}字", state.AvailableChars.Value)
                : "";
            return string.Format("（{0}{1}）", charText, balanceText);
        }

        private static string FormatCharCount(TranslationPanelState state)
        {
            if (!state.SourceCharCount.HasValue)
            {
                return "-字";
            }

            var sourceChars = state.SourceCharCount.Value;
            // The sourceChars <= 0 test also keeps the division below from dividing by zero.
            if (!state.BillableCharCount.HasValue || sourceChars <= 0 || state.BillableCharCount.Value == sourceChars)
            {
                return sourceChars.ToString() + "字";
            }

            var billableChars = state.BillableCharCount.Value;
            // For example, 1000 source chars and 1500 billable chars give "1000*1.5=1500字", and
            // 2000 billable chars give "1000*2=2000字". The "0.##" format rounds to two places, so
            // 1333 billable chars show as 1.33.
            var multiplier = (decimal)billableChars / sourceChars;
            var multiplierText = multiplier == decimal.Truncate(multiplier)
                ? multiplier.ToString("0", CultureInfo.InvariantCulture)
                : multiplier.ToString("0.##", CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, "{0}*{1}={2}字", sourceChars, multiplierText, billableChars);
        }
    }
}
