/*
 * Turns a configured apply-mode string into TranslationApplyMode: "user_location" or "manual", in
 * any case and with outer spaces, give UserLocation; anything else, null and empty included, gives
 * OriginalLocation, the only mode IsAutomatic accepts.
 */
using System;

namespace SolnoRo.Core
{
    public static class TranslationApplyModeParser
    {
        public static TranslationApplyMode Resolve(string value)
        {
            var raw = (value ?? "").Trim();
            if (string.Equals(raw, "user_location", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "manual", StringComparison.OrdinalIgnoreCase))
                return TranslationApplyMode.UserLocation;
            return TranslationApplyMode.OriginalLocation;
        }

        public static bool IsAutomatic(TranslationApplyMode mode)
        {
            return mode == TranslationApplyMode.OriginalLocation;
        }
    }
}
