using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using LorroFen.Core.Nonmodelable;
using LorroFen.Services.Common;

namespace LorroFen.Services.GALVODOR.Nonmodelable
{
    /// <summary>
    /// Результат чтения каталога: само содержимое, где оно лежит и заметка о преобразовании, которое
    /// пришлось выполнить при чтении.
    /// </summary>
    public sealed class NmLoaded
    {
        /// <summary>
        /// Инициализирует результат чтения каталога.
        /// </summary>
        public NmLoaded(NmCatalog catalog, NmStorage storage, string? note)
        {
            Catalog = catalog;
            Storage = storage;
            Note = note;
        }

        /// <summary>
        /// Прочитанный каталог.
        /// </summary>
        public NmCatalog Catalog
        {
            get;
        }

        /// <summary>
        /// Где каталог был записан.
        /// </summary>
        public NmStorage Storage
        {
            get;
        }

        /// <summary>
        /// Заметка о преобразовании при чтении, если его пришлось выполнить.
        /// </summary>
        public string? Note
        {
            get;
        }
    }

    /// <summary>
    /// Чтение и запись каталога расчёта немоделируемых: файл в профиле пользователя или запись
    /// в информации о проекте.
    /// </summary>
    public static class NmStore
    {
        /// <summary>
        /// Идентификатор схемы хранения в информации о проекте.
        /// </summary>
        private static readonly System.Guid SchemaGuid = new("7b3e9f21-4c6d-4a8e-b5f0-2d1c8e6a9b47");

        /// <summary>
        /// Поле схемы: JSON-представление каталога.
        /// </summary>
        private const string Field = "Catalog";

        /// <summary>
        /// Единая настройка сериализации каталога. Перечисления пишутся словами.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };

        /// <summary>
        /// Папка данных надстройки.
        /// </summary>
        private static string Folder
        {
            get
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// Файл каталога учётной записи.
        /// </summary>
        public static string LocalPath
        {
            get
            {
                return Path.Combine(Folder, "nonmodelable.json");
            }
        }

        /// <summary>
        /// Путь к прежнему файлу настроек.
        /// </summary>
        public static string LegacyPath
        {
            get
            {
                return Path.Combine(Folder, "NonmodelableConfig.json");
            }
        }

        /// <summary>
        /// Читает каталог документа: проектная запись важнее файловой, затем прежний файл настроек
        /// и каталог по умолчанию.
        /// </summary>
        public static NmLoaded Load(Autodesk.Revit.DB.Document doc)
        {
            NmCatalog? project = ReadProject(doc);
            if (project is not null)
            {
                return new(project, NmStorage.Project, null);
            }

            NmCatalog? local = ReadFile(LocalPath);
            if (local is not null)
            {
                return new(local, NmStorage.Local, null);
            }

            if (File.Exists(LegacyPath))
            {
                try
                {
                    NmMigration.Outcome? migrated = NmMigration.FromLegacyJson(File.ReadAllText(LegacyPath));
                    if (migrated is not null)
                    {
                        // The migrated catalog is labelled Local but not written here; it reaches
                        // disk only when the caller saves.
                        return new(migrated.Catalog.Normalize(), NmStorage.Local, migrated.Note);
                    }
                }
                catch (Exception)
                {
                }
            }

            // The defaults are never null, so Load always returns a catalog.
            return new(NmDefaults.Create().Normalize(), NmStorage.Local, null);
        }

        /// <summary>
        /// Читает каталог из файла учётной записи без документа.
        /// </summary>
        public static NmCatalog LoadTemplate()
        {
            // Never reads the project record, since no document is given.
            return ReadFile(LocalPath) ?? NmDefaults.Create().Normalize();
        }

        /// <summary>
        /// Записывает каталог в указанное место. При записи в файл проектная запись, если она есть, очищается.
        /// </summary>
        public static void Save(Autodesk.Revit.DB.Document doc, NmCatalog catalog, NmStorage storage)
        {
            string json = Serialize(catalog);
            if (storage == NmStorage.Local)
            {
                // The file is written before the project record is cleared, so a failure clearing
                // it leaves the new file in place.
                File.WriteAllText(LocalPath, json);
                // Проектную запись обнуляем только если она уже есть: иначе каждое сохранение каталога
                // открывало бы транзакцию и создавало схему.
                if (ReadProject(doc) is not null)
                {
                    // An empty string makes ReadProject return null, so Load falls back to the
                    // file on the next read.
                    WriteProject(doc, string.Empty);
                }

                return;
            }

            WriteProject(doc, json);
        }

        /// <summary>
        /// Записывает шаблоны позиций и расценки в файл учётной записи.
        /// </summary>
        public static void SaveTemplate(NmCatalog catalog)
        {
            File.WriteAllText(LocalPath, Serialize(catalog));
        }

        /// <summary>
        /// Экспортирует каталог в файл.
        /// </summary>
        public static void Export(NmCatalog catalog, string path)
        {
            File.WriteAllText(path, Serialize(catalog));
        }

        /// <summary>
        /// Импортирует каталог из файла: формат каталога либо прежнего файла настроек.
        /// </summary>
        public static NmCatalog Import(string path, out string? note)
        {
            note = null;
            string json = File.ReadAllText(path);
            try
            {
                // A parse with no types is treated as not a catalog and retried as the legacy
                // format.
                NmCatalog? direct = JsonSerializer.Deserialize<NmCatalog>(json, Json);
                if (direct is not null && direct.Types is { Count: > 0 })
                {
                    return direct.Normalize();
                }
            }
            catch (JsonException)
            {
            }

            // Throws only when neither format can be read; the note is set only by migration.
            NmMigration.Outcome migrated = NmMigration.FromLegacyJson(json)
                ?? throw new System.InvalidOperationException("Файл не содержит каталога немоделируемых.");
            note = migrated.Note;
            return migrated.Catalog.Normalize();
        }

        /// <summary>
        /// Сериализация в текст.
        /// </summary>
        public static string Serialize(NmCatalog catalog)
        {
            return JsonSerializer.Serialize(catalog, Json);
        }

        private static NmCatalog? ReadFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                // Unreadable or malformed files read as missing, so Load moves to the next source.
                return JsonSerializer.Deserialize<NmCatalog>(File.ReadAllText(path), Json)?.Normalize();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static NmCatalog? ReadProject(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                Schema? schema = Schema.Lookup(SchemaGuid);
                if (schema is null)
                {
                    return null;
                }

                Entity entity = doc.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid())
                {
                    return null;
                }

                string json = entity.Get<string>(Field);
                // An empty or whitespace field means "no project catalog".
                return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<NmCatalog>(json, Json)?.Normalize();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void WriteProject(Autodesk.Revit.DB.Document doc, string json)
        {
            // Called before the transaction starts, so a non-editable project stops here without
            // opening one.
            ProjectInfoStorage.EnsureEditable(doc, "каталог «Расчёта немоделируемых»");
            using Transaction transaction = new(doc, "LorroFen: каталог «Расчёта немоделируемых»");
            // Needs no open transaction already running on the document, because it starts its
            // own.
            transaction.Start();
            Entity entity = new(GetOrCreateSchema());
            entity.Set(Field, json);
            doc.ProjectInformation.SetEntity(entity);
            transaction.Commit();
        }

        /// <summary>
        /// Fields are fixed once the GUID is registered, so a format change needs a new GUID.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema? existing = Schema.Lookup(SchemaGuid);
            if (existing is not null)
            {
                return existing;
            }

            SchemaBuilder builder = new(SchemaGuid);
            builder.SetSchemaName("LorroFenNonmodelableCatalog");
            builder.SetDocumentation("LorroFen: каталог «Расчёта немоделируемых» (JSON)");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(Field, typeof(string));
            return builder.Finish();
        }
    }
}
