/*
 * Reads the translator's result JSON into a TranslationResult. TranslationResultReader
 * deserializes into internal payload classes, and ToResult and ToGroup then swap missing strings,
 * lists and points for empty values and non-positive layout factors for the defaults 0.69 and
 * 0.72, so callers get no nulls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SolnoRo.Core
{
    /// <summary>
    /// One translated block: the handles of the source texts it covers, plus suggested insert
    /// point, width, text height, rotation, style and the text to place.
    /// </summary>
    public sealed class TranslationResultGroup
    {
        public string GroupId { get; set; } = "";
        public List<string> SourceHandles { get; set; } = new List<string>();
        public double[] SuggestedInsertPoint { get; set; } = new double[3];
        public double Rotation { get; set; }
        public double SuggestedWidth { get; set; }
        public double SuggestedTextHeight { get; set; }
        public string Style { get; set; } = "";
        public string BilingualText { get; set; } = "";
    }

    /// <summary>
    /// The whole outcome of one task: Ok and Error report success or failure, the three factors
    /// give the layout settings read from the file, and Groups lists the blocks.
    /// </summary>
    public sealed class TranslationResult
    {
        public bool Ok { get; set; }
        public string TaskId { get; set; } = "";
        public string DwgName { get; set; } = "";
        public string DwgDir { get; set; } = "";
        public string Error { get; set; } = "";
        /// <summary>
        /// Same defaults as TranslationSettings and TranslationInputBuilder use.
        /// </summary>
        public double LineSpacingFactor { get; set; } = 0.69;
        public double OriginalTextHeightScale { get; set; } = 0.72;
        public double TranslationTextHeightScale { get; set; } = 0.72;
        public List<TranslationResultGroup> Groups { get; set; } = new List<TranslationResultGroup>();
    }

    /// <summary>
    /// Wire shape of the result file; keys missing from the JSON leave strings and lists null and
    /// numbers 0.
    /// </summary>
    [DataContract]
    internal sealed class TranslationResultPayload
    {
        [DataMember(Name = "task_type")] public string TaskType { get; set; }
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "task_id")] public string TaskId { get; set; }
        [DataMember(Name = "dwg_name")] public string DwgName { get; set; }
        [DataMember(Name = "dwg_dir")] public string DwgDir { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "line_spacing_factor")] public double LineSpacingFactor { get; set; }
        [DataMember(Name = "original_text_height_scale")]
        public double OriginalTextHeightScale { get; set; }
        [DataMember(Name = "translation_text_height_scale")]
        public double TranslationTextHeightScale { get; set; }
        [DataMember(Name = "groups")] public List<TranslationResultGroupPayload> Groups { get; set; }

        public TranslationResult ToResult()
        {
            // Only values above zero are kept: 0.5 stays, while 0 (an absent key) or -1 becomes
            // 0.69 for spacing and 0.72 for the height scales.
            var result = new TranslationResult
            {
                Ok = Ok,
                TaskId = TaskId ?? "",
                DwgName = DwgName ?? "",
                DwgDir = DwgDir ?? "",
                Error = Error ?? "",
                LineSpacingFactor = LineSpacingFactor > 0 ? LineSpacingFactor : 0.69,
                OriginalTextHeightScale = OriginalTextHeightScale > 0 ? OriginalTextHeightScale : 0.72,
                TranslationTextHeightScale = TranslationTextHeightScale > 0 ? TranslationTextHeightScale : 0.72
            };
            // Without a "groups" key the result keeps its empty list.
            if (Groups != null)
            {
                foreach (var group in Groups) result.Groups.Add(group.ToGroup());
            }
            return result;
        }
    }

    [DataContract]
    internal sealed class TranslationResultGroupPayload
    {
        [DataMember(Name = "group_id")] public string GroupId { get; set; }
        [DataMember(Name = "source_handles")] public List<string> SourceHandles { get; set; }
        [DataMember(Name = "rotation")] public double Rotation { get; set; }
        [DataMember(Name = "suggested_width")] public double SuggestedWidth { get; set; }
        [DataMember(Name = "suggested_text_height")] public double SuggestedTextHeight { get; set; }
        [DataMember(Name = "suggested_insert_point")] public double[] SuggestedInsertPoint { get; set; }
        [DataMember(Name = "style")] public string Style { get; set; }
        [DataMember(Name = "bilingual_text")] public string BilingualText { get; set; }

        public TranslationResultGroup ToGroup()
        {
            // The deserialized handle list is passed on as is; a missing list becomes empty, a
            // missing point three zeros, and absent rotation, width or height stay 0.
            return new TranslationResultGroup
            {
                GroupId = GroupId ?? "",
                SourceHandles = SourceHandles ?? new List<string>(),
                Rotation = Rotation,
                SuggestedWidth = SuggestedWidth,
                SuggestedTextHeight = SuggestedTextHeight,
                SuggestedInsertPoint = SuggestedInsertPoint ?? new double[3],
                Style = Style ?? "",
                BilingualText = BilingualText ?? ""
            };
        }
    }

    public static class TranslationResultReader
    {
        /// <summary>
        /// Errors are not caught here: a blank path gives ArgumentException, a missing file fails
        /// in File.OpenRead, malformed JSON fails in the serializer, and a JSON null is raised as
        /// SerializationException.
        /// </summary>
        public static TranslationResult Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("结果路径不能为空", "path");
            using (var stream = File.OpenRead(path))
            {
                var serializer = new DataContractJsonSerializer(typeof(TranslationResultPayload));
                var payload = (TranslationResultPayload)serializer.ReadObject(stream);
                if (payload == null) throw new SerializationException("结果 JSON 为空");
                return payload.ToResult();
            }
        }
    }
}
