/*
 * Serializes a translation request to JSON text: drawing identity, the CAD text items and the
 * layout settings go into a private data contract whose Order values fix the key order. Task type
 * and source language "zh" are fixed, while target language and output mode are normalized before
 * writing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SolnoRo.Core
{
    public static class TranslationInputBuilder
    {
        /// <summary>
        /// Wire shape of the request; its snake_case names are the keys written to the JSON.
        /// </summary>
        [DataContract]
        private sealed class TranslationInputDocument
        {
            [DataMember(Name = "task_type", Order = 1)] public string TaskType { get; set; }
            [DataMember(Name = "task_id", Order = 2)] public string TaskId { get; set; }
            [DataMember(Name = "dwg_name", Order = 3)] public string DwgName { get; set; }
            [DataMember(Name = "dwg_dir", Order = 4)] public string DwgDir { get; set; }
            [DataMember(Name = "source_lang", Order = 5)] public string SourceLang { get; set; }
            [DataMember(Name = "target_lang", Order = 6)] public string TargetLang { get; set; }
            [DataMember(Name = "items", Order = 7)] public List<CadTextInputItem> Items { get; set; }
            [DataMember(Name = "line_spacing_factor", Order = 8)] public double LineSpacingFactor { get; set; }
            [DataMember(Name = "original_text_height_scale", Order = 9)]
            public double OriginalTextHeightScale { get; set; }
            [DataMember(Name = "translation_text_height_scale", Order = 10)]
            public double TranslationTextHeightScale { get; set; }
            [DataMember(Name = "output_mode", Order = 11)]
            public string OutputMode { get; set; }
        }

        /// <summary>
        /// Throws only for null items; a null task id, name or folder becomes "", and the numeric
        /// factors are written as given with no range check, so 0 or a negative value reaches the
        /// JSON unchanged.
        /// </summary>
        public static string Build(
            string taskId,
            string dwgName,
            string dwgDir,
            IEnumerable<CadTextInputItem> items,
            string targetLang = "en",
            double lineSpacingFactor = 0.69,
            double originalTextHeightScale = 0.72,
            double translationTextHeightScale = 0.72,
            string outputMode = TranslationSettings.BilingualOutputMode)
        {
            if (items == null) throw new ArgumentNullException("items");
            // NormalizeTarget turns an unknown code into "en" and NormalizeOutputMode any unknown
            // mode into "bilingual"; the items are copied into a new list, so the sequence is
            // enumerated once, though the items themselves stay the caller's objects.
            var document = new TranslationInputDocument
            {
                TaskType = "translate_cad_notes",
                TaskId = taskId ?? "",
                DwgName = dwgName ?? "",
                DwgDir = dwgDir ?? "",
                SourceLang = "zh",
                TargetLang = TranslationLanguageCatalog.NormalizeTarget(targetLang),
                Items = new List<CadTextInputItem>(items),
                LineSpacingFactor = lineSpacingFactor,
                OriginalTextHeightScale = originalTextHeightScale,
                TranslationTextHeightScale = translationTextHeightScale,
                OutputMode = TranslationSettings.NormalizeOutputMode(outputMode)
            };
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(TranslationInputDocument));
                serializer.WriteObject(stream, document);
                // The serializer writes UTF-8, so the bytes are decoded the same way.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
