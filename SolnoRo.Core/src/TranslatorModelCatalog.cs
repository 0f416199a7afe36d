/*
 * Models and loads a JSON catalog of translator models. The reader deserializes the file, replaces
 * a null model list with an empty one, and returns null for a missing path or a serialization or
 * IO failure. Each option derives a title, falling back to the model id when the display name is
 * blank, and a rate label that appends a suffix to the trimmed multiplier or shows a fixed default
 * text. Find looks up an option by exact, case-sensitive model id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SolnoRo.Core
{
    [DataContract]
    public sealed class TranslatorModelOption
    {
        [DataMember(Name = "model", Order = 1)] public string Model { get; set; } = "";
        [DataMember(Name = "display_name", Order = 2)] public string DisplayName { get; set; } = "";
        [DataMember(Name = "description", Order = 3)] public string Description { get; set; } = "";
        [DataMember(Name = "quota_multiplier", Order = 4)] public string QuotaMultiplier { get; set; } = "";
        [DataMember(Name = "is_default", Order = 5)] public bool IsDefault { get; set; }
        public string Title { get { return string.IsNullOrWhiteSpace(DisplayName) ? Model : DisplayName; } }
        /// <summary>
        /// Example: a multiplier of " 1.5 " is trimmed to "1.5" and gets the suffix, while a blank
        /// or null multiplier gives the fixed default label.
        /// </summary>
        public string RateText { get { string rate = (QuotaMultiplier ?? "").Trim(); return string.IsNullOrWhiteSpace(rate) ? "默认" : rate + "倍"; } }
    }

    [DataContract]
    public sealed class TranslatorModelCatalog
    {
        [DataMember(Name = "schema_version", Order = 1)] public int SchemaVersion { get; set; }
        [DataMember(Name = "updated_at", Order = 2)] public string UpdatedAt { get; set; } = "";
        [DataMember(Name = "default_model", Order = 3)] public string DefaultModel { get; set; } = "";
        /// <summary>
        /// SelectedModel has no DataMember, so it is never read from the file and is left for
        /// callers to set.
        /// </summary>
        public string SelectedModel { get; set; } = "";
        [DataMember(Name = "models", Order = 4)] public List<TranslatorModelOption> Models { get; set; } = new List<TranslatorModelOption>();
        [DataMember(Name = "error", Order = 5)] public string Error { get; set; } = "";
        public TranslatorModelOption Find(string model)
        {
            string value = (model ?? "").Trim();
            // A null Models list is searched as if it were empty, so Find returns null.
            foreach (TranslatorModelOption option in Models ?? new List<TranslatorModelOption>())
            {
                // The search value is trimmed but stored ids are not, so an id with surrounding
                // spaces never matches. With duplicate ids, the first one wins.
                if (string.Equals(option.Model, value, StringComparison.Ordinal)) return option;
            }
            return null;
        }
    }

    public static class TranslatorModelCatalogReader
    {
        public static TranslatorModelCatalog Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(TranslatorModelCatalog));
                    var catalog = serializer.ReadObject(stream) as TranslatorModelCatalog;
                    if (catalog == null) return null;
                    // The serializer skips initialisers, so absent members read as null. Models
                    // and SelectedModel are reset here, but the other string fields can still be
                    // null.
                    if (catalog.Models == null) catalog.Models = new List<TranslatorModelOption>();
                    if (catalog.SelectedModel == null) catalog.SelectedModel = "";
                    return catalog;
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
