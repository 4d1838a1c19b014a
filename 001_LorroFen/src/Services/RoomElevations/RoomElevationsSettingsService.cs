/*
 * Keeps elevation settings as XML, in a local file and optionally in the project. Load(doc)
 * prefers a project copy that parses, and otherwise falls back to the local file, then to
 * defaults. Save(doc) writes or empties the project copy, then always rewrites the local file.
 * IsProjectStorage treats any non-blank project text as project storage.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using Autodesk.Revit.DB;

using LorroFen.Core.RoomElevations.Revit;
using LorroFen.Services.Common;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>
    /// Настройки разверток в XML: локально — %AppData%\LorroFen\room_elevations.xml; в проекте —
    /// в сведениях о проекте (пустая строка там — «проект хранит настройки локально»).
    /// </summary>
    public sealed class RoomElevationsSettingsService : IRoomElevationsSettingsService
    {
        private static readonly Guid SchemaGuid = new Guid("3f6c1d82-9a4e-4b7f-8e25-6d0b2a9c4f18");
        private const string SchemaName = "LorroFenRoomElevationsSettings";
        private const string Field = "Settings";
        private const string What = "настройки разверток";

        /// <summary>
        /// One serializer for the settings type is built once and reused for every read and write.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(RoomElevationsSettings));

        private readonly string _filePath;

        public RoomElevationsSettingsService()
        {
            _filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen", "room_elevations.xml");
        }

        public RoomElevationsSettings Load()
        {
            // A missing or unreadable file gives the defaults.
            try
            {
                return File.Exists(_filePath)
                    ? Parse(File.ReadAllText(_filePath)) ?? new RoomElevationsSettings()
                    : new RoomElevationsSettings();
            }
            catch (Exception)
            {
                return new RoomElevationsSettings();
            }
        }

        public void Save(RoomElevationsSettings settings)
        {
            // Creates the folder first, so the write does not fail on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, Serialize(settings));
        }

        public RoomElevationsSettings Load(Document doc)
        {
            var xml = ProjectInfoStorage.Read(doc, SchemaGuid, Field);
            // Blank project text falls back to the local file, and so does XML that will not
            // parse.
            return !string.IsNullOrWhiteSpace(xml) && Parse(xml) is { } project ? project : Load();
        }

        /// <summary>
        /// Any non-blank value counts, even one that Parse would reject.
        /// </summary>
        public bool IsProjectStorage(Document doc) =>
            !string.IsNullOrWhiteSpace(ProjectInfoStorage.Read(doc, SchemaGuid, Field));

        public void Save(Document doc, RoomElevationsSettings settings, bool inProject)
        {
            // Switching to local writes an empty value, and only when the project held settings.
            if (inProject)
                ProjectInfoStorage.Write(doc, SchemaGuid, SchemaName, "LorroFen: настройки разверток помещений (XML)",
                    Field, Serialize(settings), "LorroFen: настройки разверток", What);
            else if (IsProjectStorage(doc))
                ProjectInfoStorage.Write(doc, SchemaGuid, SchemaName, "LorroFen: настройки разверток помещений (XML)",
                    Field, string.Empty, "LorroFen: настройки разверток", What);

            // The local copy always follows, so a new project starts from the last settings.
            Save(settings);
        }

        private static string Serialize(RoomElevationsSettings settings)
        {
            // The text is built in memory, so the same string can go either to the file or to the
            // project field.
            using var writer = new StringWriter();
            Serializer.Serialize(writer, settings);
            return writer.ToString();
        }

        private static RoomElevationsSettings? Parse(string xml)
        {
            try
            {
                using var reader = new StringReader(xml);
                // A parse error, or a result that is not this settings type, gives null, and
                // callers fall back on that.
                return Serializer.Deserialize(reader) as RoomElevationsSettings;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
