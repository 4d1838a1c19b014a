/*
 * Loads and saves auto-dimension settings as JSON, keeping a local file in the user's application
 * data folder and an optional copy inside the Revit project. Load tries the project copy first and
 * falls back to the local file, or to a default config when reading or parsing fails. Save always
 * writes the local file. It then writes the project copy when storage is Project, or clears an
 * existing project copy otherwise. StorageOf infers the storage mode from whether a project copy
 * exists.
 */
using System;
using System.IO;
using System.Text.Json;
using LorroFen.Core.AutoDimension;
using LorroFen.Models.MEP.AutoDimension;
using LorroFen.Services.Common;

namespace LorroFen.Services.MEP.AutoDimension
{
    /// <summary>
    /// Настройки авторасстановки в JSON: локальный <c>config.json</c> в <c>ApplicationData\LorroFen\MEP\AutoDimension\</c>
    /// и, при хранении «В настройках проекта», копия в проекте (<see cref="ProjectInfoStorage"/>). При загрузке
    /// проектная копия имеет приоритет. При сохранении локальный файл обновляется всегда.
    /// </summary>
    public class AutoDimensionConfigService : IAutoDimensionConfigService
    {
        /// <summary>
        /// Load, StorageOf and Save all use this GUID and field name to find the project copy, so
        /// changing either leaves existing project settings unread.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("b7e2d4a1-5c3f-4e8b-9a61-2f0d7c4e8b15");
        private const string SchemaName = "LorroFenAutoDimensionSettings";
        private const string Documentation = "LorroFen: настройки «Авторасстановки привязок» (JSON)";
        private const string Field = "Settings";
        private const string What = "настройки «Авторасстановки привязок»";
        private const string TransactionName = "LorroFen: настройки «Авторасстановки привязок»";

        /// <summary>
        /// Reading ignores property-name case, so hand-edited JSON still binds; writing is indented
        /// for readability.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true };

        private readonly string _folder;
        private readonly string _file;

        public AutoDimensionConfigService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _folder = Path.Combine(appData, "LorroFen", "MEP", "AutoDimension");
            _file = Path.Combine(_folder, "config.json");
        }

        public AutoDimensionConfig Load(Autodesk.Revit.DB.Document doc)
        {
            var raw = ProjectInfoStorage.Read(doc, SchemaGuid, Field);
            // A blank or unparsable project string falls through to the local file rather than
            // producing defaults.
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var parsed = Parse(raw);
                if (parsed != null)
                    return parsed;
            }

            return LoadLocal();
        }

        public AutoDimensionStorage StorageOf(Autodesk.Revit.DB.Document doc)
        {
            var raw = ProjectInfoStorage.Read(doc, SchemaGuid, Field);
            // An empty string counts as Local, which matches what Save writes when switching away
            // from project storage.
            return string.IsNullOrEmpty(raw) ? AutoDimensionStorage.Local : AutoDimensionStorage.Project;
        }

        public void Save(Autodesk.Revit.DB.Document doc, AutoDimensionConfig config, AutoDimensionStorage storage)
        {
            if (!Directory.Exists(_folder))
                Directory.CreateDirectory(_folder);

            var json = JsonSerializer.Serialize(config, WriteOptions);
            File.WriteAllText(_file, json);

            if (storage == AutoDimensionStorage.Project)
            {
                // Comparing with the stored string skips the write, and its transaction, when the
                // serialized settings are unchanged.
                if (ProjectInfoStorage.Read(doc, SchemaGuid, Field) != json)
                    ProjectInfoStorage.Write(doc, SchemaGuid, SchemaName, Documentation, Field, json, TransactionName, What);
            }
            else if (!string.IsNullOrEmpty(ProjectInfoStorage.Read(doc, SchemaGuid, Field)))
            {
                // переехали «на локальные» — убираем проектное хранение
                ProjectInfoStorage.Write(doc, SchemaGuid, SchemaName, Documentation, Field, string.Empty, TransactionName, What);
            }
        }

        private AutoDimensionConfig LoadLocal()
        {
            try
            {
                // A missing file, a read error and JSON that deserializes to null all give a fresh
                // default config.
                return File.Exists(_file)
                    ? Parse(File.ReadAllText(_file)) ?? new AutoDimensionConfig()
                    : new AutoDimensionConfig();
            }
            catch
            {
                return new AutoDimensionConfig();
            }
        }

        private static AutoDimensionConfig? Parse(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<AutoDimensionConfig>(json, ReadOptions);
            }
            catch
            {
                // Null tells the caller that parsing failed, so Load falls back to the local file
                // and LoadLocal falls back to defaults.
                return null;
            }
        }
    }
}
