/*
 * Keeps translation preferences in a settings.json file in the runtime's data folder, and finds
 * the folders and files an external translator runtime uses. Every save first loads the whole JSON
 * payload, changes some fields and writes it all back, so values this code never sets, such as the
 * confirmed model, are kept. Path lookup starts from pointer text files next to the add-in
 * assembly. It derives an app folder, then a runtime root and a data folder, and the other
 * resolvers build on these. Reading, writing and pointer parsing catch exceptions and return
 * defaults, false or an empty string instead.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolnoRo.Core;

namespace SolnoRo.Config
{
    /// <summary>
    /// Reads and writes the settings payload as a whole; callers see TranslationSettings, an apply
    /// mode or a model name, never the payload itself.
    /// </summary>
    public static class RenletroSettingsStore
    {
        private const string FileName = "settings.json";

        /// <summary>
        /// Target language and output mode are always normalized, while each height or spacing
        /// scale replaces the TranslationSettings default only when the stored value is positive.
        /// </summary>
        public static TranslationSettings LoadTranslation()
        {
            var payload = Load();
            var settings = new TranslationSettings
            {
                TargetLanguage = TranslationLanguageCatalog.NormalizeTarget(payload.TargetLanguage),
                OutputMode = TranslationSettings.NormalizeOutputMode(payload.OutputMode)
            };
            // A missing value becomes 0 through the null-coalesce and fails the check, so absent,
            // zero or negative factors all keep the default; a stored 1.2 is copied as 1.2.
            if ((payload.LineSpacingFactor ?? 0) > 0)
            {
                settings.LineSpacingFactor = payload.LineSpacingFactor.Value;
            }
            if ((payload.OriginalTextHeightScale ?? 0) > 0)
            {
                settings.OriginalTextHeightScale = payload.OriginalTextHeightScale.Value;
            }
            if ((payload.TranslationTextHeightScale ?? 0) > 0)
            {
                settings.TranslationTextHeightScale = payload.TranslationTextHeightScale.Value;
            }
            return settings;
        }

        public static TranslationApplyMode LoadApplyMode()
        {
            // The stored string is turned into an enum by the parser, including when the file is
            // missing or holds no apply mode.
            return TranslationApplyModeParser.Resolve(Load().ApplyMode);
        }

        public static string LoadSelectedModel()
        {
            // A missing model comes back as an empty string, and surrounding whitespace is
            // removed.
            return (Load().SelectedModel ?? "").Trim();
        }

        /// <summary>
        /// Loading first keeps the selected model, apply mode and other fields that this call does
        /// not change; the result is Save's success flag.
        /// </summary>
        public static bool SaveTranslation(TranslationSettings settings)
        {
            var payload = Load();
            ApplyTranslation(payload, settings);
            return Save(payload);
        }

        public static bool SaveApplyMode(TranslationApplyMode mode)
        {
            var payload = Load();
            payload.ApplyMode = ToApplyModeValue(mode);
            return Save(payload);
        }

        /// <summary>
        /// Both changes go into one load and one write, so the file is replaced only once.
        /// </summary>
        public static bool SaveTranslationAndApplyMode(TranslationSettings settings, TranslationApplyMode mode)
        {
            var payload = Load();
            ApplyTranslation(payload, settings);
            payload.ApplyMode = ToApplyModeValue(mode);
            return Save(payload);
        }

        /// <summary>
        /// A missing file, an empty path from GetPath (File.Exists("") is false) and unreadable
        /// JSON all yield a fresh payload with the declared defaults.
        /// </summary>
        private static SettingsPayload Load()
        {
            try
            {
                var path = GetPath();
                if (!File.Exists(path))
                {
                    return new SettingsPayload();
                }
                using (var stream = File.OpenRead(path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(SettingsPayload));
                    // The serializer skips constructors and property initializers, so keys missing
                    // from the file come back as null or zero rather than the defaults declared
                    // below.
                    return serializer.ReadObject(stream) as SettingsPayload ?? new SettingsPayload();
                }
            }
            catch (Exception)
            {
                return new SettingsPayload();
            }
        }

        /// <summary>
        /// Returns false when there is no data root or when any step throws, and true only after
        /// the new file is in place.
        /// </summary>
        private static bool Save(SettingsPayload payload)
        {
            try
            {
                var path = GetPath();
                var folder = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(folder))
                {
                    return false;
                }
                Directory.CreateDirectory(folder);
                // Every write stamps the schema version as 1.
                payload.SchemaVersion = 1;
                // The payload is written to a sibling .tmp file first and then swapped in, so a
                // failed serialization leaves the existing settings.json unchanged.
                var tempPath = path + ".tmp";
                using (var stream = File.Create(tempPath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(SettingsPayload));
                    serializer.WriteObject(stream, payload);
                }
                // File.Replace needs an existing destination and File.Move fails if one exists, so
                // each case gets its own call.
                if (File.Exists(path))
                {
                    // A null backup name means no backup copy of the old file is kept.
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void ApplyTranslation(SettingsPayload payload, TranslationSettings settings)
        {
            // A null settings object is replaced by a fresh one, so its defaults are written.
            var normalized = settings ?? new TranslationSettings();
            payload.TargetLanguage = TranslationLanguageCatalog.NormalizeTarget(normalized.TargetLanguage);
            // Scales are stored as given, even non-positive ones, which LoadTranslation then
            // ignores.
            payload.LineSpacingFactor = normalized.LineSpacingFactor;
            payload.OriginalTextHeightScale = normalized.OriginalTextHeightScale;
            payload.TranslationTextHeightScale = normalized.TranslationTextHeightScale;
            payload.OutputMode = TranslationSettings.NormalizeOutputMode(normalized.OutputMode);
        }

        /// <summary>
        /// An empty result means there is no data root; Load treats it as a missing file and Save
        /// as a failure.
        /// </summary>
        private static string GetPath()
        {
            var configDataRoot = RenletroRuntimePathResolver.ResolveConfigDataRoot();
            if (!string.IsNullOrWhiteSpace(configDataRoot))
            {
                return Path.Combine(configDataRoot, FileName);
            }
            return "";
        }

        private static string ToApplyModeValue(TranslationApplyMode mode)
        {
            // Any mode other than UserLocation is stored as "original_location".
            return mode == TranslationApplyMode.UserLocation
                ? "user_location"
                : "original_location";
        }

        /// <summary>
        /// With EmitDefaultValue off, null strings and null scales are left out of the JSON, but
        /// empty strings are still written.
        /// </summary>
        [DataContract]
        private sealed class SettingsPayload
        {
            [DataMember(Name = "schema_version", EmitDefaultValue = false)]
            public int SchemaVersion { get; set; } = 1;

            [DataMember(Name = "selected_model", EmitDefaultValue = false)]
            public string SelectedModel { get; set; } = "";

            /// <summary>
            /// Nothing in this class sets this field; it survives saves only because each save
            /// starts from the loaded payload.
            /// </summary>
            [DataMember(Name = "high_cost_confirmed_model", EmitDefaultValue = false)]
            public string HighCostConfirmedModel { get; set; } = "";

            [DataMember(Name = "apply_mode", EmitDefaultValue = false)]
            public string ApplyMode { get; set; } = "original_location";

            [DataMember(Name = "target_lang", EmitDefaultValue = false)]
            public string TargetLanguage { get; set; } = "en";

            [DataMember(Name = "output_mode", EmitDefaultValue = false)]
            public string OutputMode { get; set; } = TranslationSettings.BilingualOutputMode;

            [DataMember(Name = "line_spacing_factor", EmitDefaultValue = false)]
            public double? LineSpacingFactor { get; set; }

            [DataMember(Name = "original_text_height_scale", EmitDefaultValue = false)]
            public double? OriginalTextHeightScale { get; set; }

            [DataMember(Name = "translation_text_height_scale", EmitDefaultValue = false)]
            public double? TranslationTextHeightScale { get; set; }
        }
    }

    /// <summary>
    /// Gives the runtime root only when call_renletro_translator.bat also exists in the app folder;
    /// otherwise "".
    /// </summary>
    public static class RenletroTranslatorRootResolver
    {
        public static string Resolve()
        {
            var runtimeRoot = RenletroRuntimePathResolver.ResolveRuntimeRoot();
            if (!string.IsNullOrWhiteSpace(runtimeRoot)
                && !string.IsNullOrWhiteSpace(RenletroRuntimePathResolver.ResolveBatchPath()))
            {
                return runtimeRoot;
            }
            return "";
        }
    }

    public static class RenletroRuntimePathResolver
    {
        public const string PythonAppPathFileName = "py_app_path.txt";
        /// <summary>
        /// Unlike the Python pointer, this older pointer names the runtime root, not the app
        /// folder.
        /// </summary>
        private const string LegacyRuntimePathFileName = "renletro-runtime-path.txt";

        /// <summary>
        /// The py_app_path.txt pointer wins when it names an existing directory; otherwise the
        /// older pointer's runtime root is searched for an app folder.
        /// </summary>
        public static string ResolvePythonAppPath()
        {
            var addInAssembly = typeof(RenletroRuntimePathResolver).Assembly;
            var addInDirectory = Path.GetDirectoryName(addInAssembly.Location);
            // No assembly directory means no pointer files can be found.
            if (string.IsNullOrWhiteSpace(addInDirectory))
            {
                return "";
            }

            var appPathFromPythonPointer = ReadPathPointer(
                Path.Combine(addInDirectory, PythonAppPathFileName));
            if (!string.IsNullOrWhiteSpace(appPathFromPythonPointer))
            {
                return appPathFromPythonPointer;
            }

            var runtimeRoot = ReadPathPointer(
                Path.Combine(addInDirectory, LegacyRuntimePathFileName));
            return ResolveAppPathFromRuntimeRoot(runtimeRoot);
        }

        /// <summary>
        /// The runtime root is the app folder's parent, e.g. C:\rt\renletro_acad_tran gives C:\rt.
        /// </summary>
        public static string ResolveRuntimeRoot()
        {
            var appPath = ResolvePythonAppPath();
            if (string.IsNullOrWhiteSpace(appPath))
            {
                return "";
            }
            var dir = Directory.GetParent(appPath);
            if (dir == null)
            {
                return "";
            }
            // An app path inside a folder named "app" (case-insensitive) has its root one level
            // higher, e.g. C:\rt\app\renletro_acad_tran gives C:\rt.
            if (!string.Equals(dir.Name, "app", StringComparison.OrdinalIgnoreCase))
            {
                return dir.FullName;
            }
            var parent = Directory.GetParent(dir.FullName);
            return parent?.FullName ?? "";
        }

        /// <summary>
        /// Empty unless the batch file exists inside the app folder.
        /// </summary>
        public static string ResolveBatchPath()
        {
            return ResolveAppFile("call_renletro_translator.bat");
        }

        /// <summary>
        /// Empty unless the TOML file exists inside the app folder.
        /// </summary>
        public static string ResolveConfigPath()
        {
            return ResolveAppFile("renletro-acad-tran.toml");
        }

        /// <summary>
        /// The data folder sits in the runtime root, with the same "app" check as
        /// ResolveRuntimeRoot: C:\rt\app\renletro_acad_tran and C:\rt\renletro_acad_tran both
        /// give C:\rt\data.
        /// </summary>
        public static string ResolveConfigDataRoot()
        {
            var appPath = ResolvePythonAppPath();
            if (string.IsNullOrWhiteSpace(appPath))
            {
                return "";
            }
            var appDirectory = Directory.GetParent(appPath);
            if (appDirectory == null)
            {
                return "";
            }
            // The data folder is not checked for existence; Save creates it when writing.
            var runtimeRoot = string.Equals(appDirectory.Name, "app", StringComparison.OrdinalIgnoreCase)
                ? Directory.GetParent(appDirectory.FullName)
                : appDirectory;
            return runtimeRoot != null
                ? Path.Combine(runtimeRoot.FullName, "data")
                : "";
        }

        /// <summary>
        /// Each call resolves the app folder again from the pointer files, so changes to those
        /// files show up on the next call.
        /// </summary>
        private static string ResolveAppFile(string fileName)
        {
            var appPath = ResolvePythonAppPath();
            if (string.IsNullOrWhiteSpace(appPath))
            {
                return "";
            }
            var path = Path.Combine(appPath, fileName);
            return File.Exists(path) ? path : "";
        }

        /// <summary>
        /// Two layouts are tried in order and the first existing folder wins, e.g.
        /// C:\rt\renletro_acad_tran is used before C:\rt\app\renletro_acad_tran.
        /// </summary>
        private static string ResolveAppPathFromRuntimeRoot(string runtimeRoot)
        {
            if (string.IsNullOrWhiteSpace(runtimeRoot))
            {
                return "";
            }

            foreach (var candidate in new[]
            {
                Path.Combine(runtimeRoot, "renletro_acad_tran"),
                Path.Combine(runtimeRoot, "app", "renletro_acad_tran")
            })
            {
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
            return "";
        }

        /// <summary>
        /// A pointer file holds one folder path; only an existing directory is returned.
        /// </summary>
        private static string ReadPathPointer(string pointerPath)
        {
            if (string.IsNullOrWhiteSpace(pointerPath) || !File.Exists(pointerPath))
            {
                return "";
            }

            try
            {
                // Whitespace and a leading byte-order mark are removed before the text is used as
                // a path.
                var text = File.ReadAllText(pointerPath).Trim().TrimStart('\uFEFF');
                if (string.IsNullOrWhiteSpace(text))
                {
                    return "";
                }
                if (!Path.IsPathRooted(text))
                {
                    // Relative paths count from the pointer file's folder, e.g. "..\rt" in
                    // C:\addin\py_app_path.txt gives C:\rt.
                    text = Path.Combine(Path.GetDirectoryName(pointerPath) ?? "", text);
                }
                var resolved = Path.GetFullPath(text);
                return Directory.Exists(resolved) ? resolved : "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Logs go under the user's local application data, e.g. %LOCALAPPDATA%\RENLETRO\SolnoRo; the
    /// folder is not created here.
    /// </summary>
    public static class RenletroLogRootResolver
    {
        private const string VendorDirectoryName = "RENLETRO";
        private const string ApplicationDirectoryName = "SolnoRo";

        public static string Resolve()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localAppData))
            {
                return Path.Combine(localAppData, VendorDirectoryName, ApplicationDirectoryName);
            }
            return "";
        }
    }

    /// <summary>
    /// Model info lives in the data folder, falling back to the translator runtime root when there
    /// is no data root.
    /// </summary>
    public static class ModelInfoPathResolver
    {
        public static string Resolve()
        {
            var configDataRoot = RenletroRuntimePathResolver.ResolveConfigDataRoot();
            if (string.IsNullOrWhiteSpace(configDataRoot))
            {
                configDataRoot = RenletroTranslatorRootResolver.Resolve();
            }
            return string.IsNullOrWhiteSpace(configDataRoot)
                ? ""
                : Path.Combine(configDataRoot, "model-info.json");
        }

        public static TranslatorModelCatalog Read()
        {
            // The selected model always comes from settings.json, overriding whatever the catalog
            // read; a null catalog is returned as is.
            var catalog = TranslatorModelCatalogReader.Read(Resolve());
            if (catalog != null)
            {
                catalog.SelectedModel = RenletroSettingsStore.LoadSelectedModel();
            }
            return catalog;
        }
    }

    /// <summary>
    /// Uses the same data-root-then-runtime-root fallback for language-info.json.
    /// </summary>
    public static class LanguageInfoPathResolver
    {
        public static string Resolve()
        {
            var configDataRoot = RenletroRuntimePathResolver.ResolveConfigDataRoot();
            if (string.IsNullOrWhiteSpace(configDataRoot))
            {
                configDataRoot = RenletroTranslatorRootResolver.Resolve();
            }
            return string.IsNullOrWhiteSpace(configDataRoot)
                ? ""
                : Path.Combine(configDataRoot, "language-info.json");
        }
    }

    /// <summary>
    /// Uses the same data-root-then-runtime-root fallback for user-info.json.
    /// </summary>
    public static class UserInfoPathResolver
    {
        public static string Resolve()
        {
            var configDataRoot = RenletroRuntimePathResolver.ResolveConfigDataRoot();
            if (string.IsNullOrWhiteSpace(configDataRoot))
            {
                configDataRoot = RenletroTranslatorRootResolver.Resolve();
            }
            return string.IsNullOrWhiteSpace(configDataRoot)
                ? ""
                : Path.Combine(configDataRoot, "user-info.json");
        }
    }

    /// <summary>
    /// Uses the same data-root-then-runtime-root fallback for palette-status.json.
    /// </summary>
    public static class PaletteStatusPathResolver
    {
        public static string Resolve()
        {
            var configDataRoot = RenletroRuntimePathResolver.ResolveConfigDataRoot();
            if (string.IsNullOrWhiteSpace(configDataRoot))
            {
                configDataRoot = RenletroTranslatorRootResolver.Resolve();
            }
            return string.IsNullOrWhiteSpace(configDataRoot)
                ? ""
                : Path.Combine(configDataRoot, "palette-status.json");
        }
    }
}
