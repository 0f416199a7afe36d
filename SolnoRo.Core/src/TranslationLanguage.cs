/*
 * Holds the target languages the user can pick: a built-in list of sixteen applies until
 * SetTargetLanguages stores a non-empty list, which then replaces it for every later caller
 * through a static field. NormalizeTarget and FindTarget map free input to a listed code or
 * option.
 */
using System;
using System.Collections.Generic;

namespace SolnoRo.Core
{
    public sealed class TranslationLanguageOption
    {
        /// <summary>
        /// A null display name falls back to the code, and Direction defaults to "ltr"; the
        /// built-in list marks only "ar" and "fa" as "rtl".
        /// </summary>
        public TranslationLanguageOption(string code, string displayName, string direction = "ltr")
        {
            Code = code ?? "";
            DisplayName = displayName ?? code ?? "";
            Direction = direction ?? "ltr";
        }
        public string Code { get; private set; }
        public string DisplayName { get; private set; }
        public string Direction { get; private set; }
        public override string ToString() { return DisplayName; }
    }

    public static class TranslationLanguageCatalog
    {
        private static IList<TranslationLanguageOption> _serverTargetLanguages;

        public static IList<TranslationLanguageOption> TargetLanguages
        {
            get
            {
                // Each read returns a new list, so callers can reorder or add entries without
                // touching the stored one.
                if (_serverTargetLanguages != null) return new List<TranslationLanguageOption>(_serverTargetLanguages);
                return new List<TranslationLanguageOption>
                {
                        new TranslationLanguageOption("en", "英语"),
                        new TranslationLanguageOption("ru", "俄语"),
                        new TranslationLanguageOption("fr", "法语"),
                        new TranslationLanguageOption("zh", "简体中文"),
                        new TranslationLanguageOption("zh-TW", "繁体中文"),
                        new TranslationLanguageOption("ja", "日语"),
                        new TranslationLanguageOption("ko", "韩语"),
                        new TranslationLanguageOption("es", "西班牙语"),
                        new TranslationLanguageOption("pt", "葡萄牙语"),
                        new TranslationLanguageOption("ar", "阿拉伯语", "rtl"),
                        new TranslationLanguageOption("fa", "波斯语", "rtl"),
                        new TranslationLanguageOption("kk", "哈萨克语"),
                        new TranslationLanguageOption("uz-Latn", "乌兹别克语"),
                        new TranslationLanguageOption("tk-Latn", "土库曼语"),
                        new TranslationLanguageOption("ky-Cyrl", "吉尔吉斯语"),
                        new TranslationLanguageOption("vi", "越南语")
                    };
            }
        }

        public static void SetTargetLanguages(IList<TranslationLanguageOption> languages)
        {
            // Null or empty input is ignored, which keeps the list non-empty for FindTarget.
            if (languages == null || languages.Count == 0) return;
            _serverTargetLanguages = new List<TranslationLanguageOption>(languages);
        }

        /// <summary>
        /// A listed code matches in any case and comes back in the list's spelling, e.g. "zh-tw"
        /// gives "zh-TW"; "zh-CN" and "zh-Hans" map to "zh", and anything else gives "en", even
        /// when a server list holds neither.
        /// </summary>
        public static string NormalizeTarget(string code)
        {
            var raw = (code ?? "").Trim();
            foreach (var lang in TargetLanguages)
                if (string.Equals(lang.Code, raw, StringComparison.OrdinalIgnoreCase)) return lang.Code;
            if (string.Equals(raw, "zh-CN", StringComparison.OrdinalIgnoreCase)) return "zh";
            if (string.Equals(raw, "zh-Hans", StringComparison.OrdinalIgnoreCase)) return "zh";
            return "en";
        }

        public static TranslationLanguageOption FindTarget(string code)
        {
            var normalized = NormalizeTarget(code);
            foreach (var lang in TargetLanguages)
                if (string.Equals(lang.Code, normalized, StringComparison.Ordinal)) return lang;
            // When the normalized code is not listed, as with "en" missing from a server list, the
            // first option is returned.
            return TargetLanguages[0];
        }
    }
}
