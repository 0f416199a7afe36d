/*
 * Reads a JSON language catalog and returns the languages that can be used as translation targets.
 * Entries are deserialized into catalog items, then filtered and mapped to
 * TranslationLanguageOption. Codes are trimmed, the display name falls back to the code, and the
 * direction falls back to "ltr". The reader returns null instead of an empty list when the path is
 * missing, the file fails to parse or read, or no entry passes the filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SolnoRo.Core
{
    [DataContract]
    public sealed class TranslatorLanguageCatalogItem
    {
        [DataMember(Name = "code", Order = 1)] public string Code { get; set; } = "";
        [DataMember(Name = "display_name", Order = 2)] public string DisplayName { get; set; } = "";
        [DataMember(Name = "direction", Order = 3)] public string Direction { get; set; } = "ltr";
        [DataMember(Name = "supports_target", Order = 5)] public bool SupportsTarget { get; set; } = true;

        // The serializer skips initialisers, so an entry without supports_target would read false.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SupportsTarget = true;
        }
    }

    [DataContract]
    public sealed class TranslatorLanguageCatalogSnapshot
    {
        /// <summary>
        /// Only the languages key is bound, and other keys in the file are ignored.
        /// </summary>
        [DataMember(Name = "languages", Order = 3)] public List<TranslatorLanguageCatalogItem> Languages { get; set; } = new List<TranslatorLanguageCatalogItem>();
    }

    public static class TranslatorLanguageCatalogReader
    {
        public static IList<TranslationLanguageOption> ReadTargetLanguages(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(TranslatorLanguageCatalogSnapshot));
                    var snapshot = serializer.ReadObject(stream) as TranslatorLanguageCatalogSnapshot;
                    if (snapshot == null || snapshot.Languages == null) return null;
                    var languages = new List<TranslationLanguageOption>();
                    foreach (TranslatorLanguageCatalogItem item in snapshot.Languages)
                    {
                        // Null entries, entries not flagged as targets and blank codes are
                        // skipped. Duplicate codes are kept in file order.
                        if (item == null || !item.SupportsTarget || string.IsNullOrWhiteSpace(item.Code)) continue;
                        // Only the code is trimmed; a non-blank display name or direction is
                        // passed on as written.
                        string code = item.Code.Trim();
                        languages.Add(new TranslationLanguageOption(
                            code,
                            string.IsNullOrWhiteSpace(item.DisplayName) ? code : item.DisplayName,
                            string.IsNullOrWhiteSpace(item.Direction) ? "ltr" : item.Direction));
                    }
                    // An empty result becomes null, so callers can treat null as "no catalog" in
                    // every case.
                    return languages.Count == 0 ? null : languages;
                }
            }
            catch (SerializationException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
