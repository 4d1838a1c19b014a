/*
 * Keeps the settings as JSON, in a per-user config file and optionally as a copy in the project.
 * Load takes the project copy when it is present and parses. Otherwise it falls back to the local
 * file, then to defaults, and normalises whichever it gets. Save always rewrites the local file
 * first. It then updates the project copy, or empties it when storage moves back to this computer.
 * StorageOf reports Project whenever the project string is non-empty.
 */
using System;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using LorroFen.Core.SystemName;
using LorroFen.Services.Common;

namespace LorroFen.Services.MEP
{
    /// <summary>
    /// Настройки «Имени системы» в JSON: локальный <c>config.json</c> в <c>ApplicationData\LorroFen\MEP\SetSystemName\</c>
    /// и, при хранении в проекте, копия в проекте (<see cref="ProjectInfoStorage"/>). При загрузке проектная
    /// копия имеет приоритет; при сохранении локальный файл обновляется всегда.
    /// </summary>
    public class SetSystemNameSettingsService : ISetSystemNameSettingsService
    {
        /// <summary>
        /// ProjectInfoStorage.Read and Write both take this GUID together with Field to find the
        /// project copy.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("3c9a51e7-0b2d-4f86-a4d3-7e15c2b96f08");
        private const string SchemaName = "LorroFenSetSystemNameSettings";
        private const string Documentation = "LorroFen: настройки «Имени системы» (JSON)";
        private const string Field = "Settings";
        private const string What = "настройки «Имени системы»";
        private const string TransactionName = "LorroFen: настройки «Имени системы»";

        /// <summary>
        /// Reading ignores property-name case, so a file whose keys differ only in case still
        /// loads. Writing uses indented JSON.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true };

        private readonly string _folder;
        private readonly string _file;

        public SetSystemNameSettingsService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _folder = Path.Combine(appData, "LorroFen", "MEP", "SetSystemName");
            _file = Path.Combine(_folder, "config.json");
        }

        public SetSystemNameSettings Load(Document doc)
        {
            // A null document skips the project copy entirely.
            var raw = doc == null ? null : ProjectInfoStorage.Read(doc, SchemaGuid, Field);
            // A project copy made only of whitespace counts as absent here. A copy that will not
            // parse also falls through to the local file.
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var parsed = Parse(raw);
                if (parsed != null)
                    return parsed.Normalize();
            }

            return LoadLocal().Normalize();
        }

        public SystemNameSettingsStorage StorageOf(Document doc)
        {
            var raw = doc == null ? null : ProjectInfoStorage.Read(doc, SchemaGuid, Field);
            // Only a null or empty project string means Local. Any other text, even whitespace,
            // reports Project.
            return string.IsNullOrEmpty(raw) ? SystemNameSettingsStorage.Local : SystemNameSettingsStorage.Project;
        }

        public void Save(Document doc, SetSystemNameSettings settings, SystemNameSettingsStorage storage)
        {
            // The local file is written before the document check, so Save works even when no
            // document is open.
            Directory.CreateDirectory(_folder);
            var json = JsonSerializer.Serialize(settings, WriteOptions);
            File.WriteAllText(_file, json);

            if (doc == null) return;
            if (storage == SystemNameSettingsStorage.Project)
            {
                // The stored text is compared with the new JSON, so an unchanged project copy is
                // not written again.
                if (ProjectInfoStorage.Read(doc, SchemaGuid, Field) != json)
                    ProjectInfoStorage.Write(doc, SchemaGuid, SchemaName, Documentation, Field, json, TransactionName, What);
            }
            else if (!string.IsNullOrEmpty(ProjectInfoStorage.Read(doc, SchemaGuid, Field)))
            {
                // Moved to this computer: the project copy is emptied so it no longer wins on load.
                ProjectInfoStorage.Write(doc, SchemaGuid, SchemaName, Documentation, Field, string.Empty, TransactionName, What);
            }
        }

        private SetSystemNameSettings LoadLocal()
        {
            try
            {
                // A missing file or one that will not parse gives the defaults. Read errors are
                // caught below and give the defaults too.
                return File.Exists(_file)
                    ? Parse(File.ReadAllText(_file)) ?? SetSystemNameSettings.CreateDefault()
                    : SetSystemNameSettings.CreateDefault();
            }
            catch
            {
                return SetSystemNameSettings.CreateDefault();
            }
        }

        private static SetSystemNameSettings Parse(string json)
        {
            try
            {
                // The JSON literal null deserializes to null, which callers treat like a parse
                // failure.
                return JsonSerializer.Deserialize<SetSystemNameSettings>(json, ReadOptions);
            }
            catch
            {
                return null;
            }
        }
    }
}
