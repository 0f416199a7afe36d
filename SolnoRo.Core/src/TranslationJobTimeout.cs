/*
 * Gives the translator timeout in seconds from an environment variable: a missing or non-integer
 * value gives 1800, others are clamped to 60–7200, e.g. "30" gives 60 and " 9000 " gives 7200.
 */
using System;

namespace SolnoRo.Core
{
    public static class TranslationJobTimeout
    {
        public const int DefaultSeconds = 1800;
        public const int MinimumSeconds = 60;
        public const int MaximumSeconds = 7200;

        public static int Resolve(string configuredValue)
        {
            int seconds;
            if (!int.TryParse(configuredValue?.Trim(), out seconds)) return DefaultSeconds;
            return Math.Max(MinimumSeconds, Math.Min(MaximumSeconds, seconds));
        }

        public static int FromEnvironment()
        {
            return Resolve(Environment.GetEnvironmentVariable("RENLETRO_TRANSLATOR_TIMEOUT_SECONDS"));
        }
    }
}
