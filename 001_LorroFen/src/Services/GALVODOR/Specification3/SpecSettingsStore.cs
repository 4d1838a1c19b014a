/*
 * Loads and saves the per-profile settings either as JSON inside an extensible-storage entity on
 * the project information, with one string field per profile, or as a per-project JSON file under
 * the user's application data folder. Load tries, in order: JSON stored in the project, the
 * "@local" marker pointing to the local file, the user's template file, a migration for the Mep
 * profile only, and built-in defaults. Save either writes the JSON into the profile's field, or
 * writes the local file and puts the marker into the field. Write opens its own transaction, so
 * callers must be in a Revit API context with no transaction already open.
 */
using System;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using LorroFen.Core.Specification;
using LorroFen.Services.Common;

namespace LorroFen.Services.GALVODOR.Specification3;

/// <summary>Загруженные настройки, место их хранения и заметка о переносе из прошлой версии.</summary>
public sealed record SpecLoadResult(SpecSettings Settings, SpecStorage Storage, string MigrationNote);

/// <summary>
/// Хранение настроек «Наименования и количества»: в проекте (JSON в «Сведениях о проекте»,
/// поле на профиль) или на этом компьютере (файл на проект), плюс шаблон и экспорт/импорт.
/// </summary>
public static class SpecSettingsStore
{
    private static readonly Guid SchemaGuid = new("6d2b9e41-3c7a-4f58-b0e2-9a1c4d7f3e85");
    private const string SchemaName = "LorroFenSpecification3Settings";
    private const string What = "настройки «Наименования и количества»";
    /// <summary>
    /// Stored in the profile's project field in place of JSON to say that the real settings live in
    /// the local file.
    /// </summary>
    private const string LocalMark = "@local";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Creates the folder on every access, so callers can write straight into the returned path.
    /// </summary>
    private static string Folder
    {
        get
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen", "Specification");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Any profile other than Electrical maps to "Mep"; these strings are also the schema field
    /// names built in CreateSchema.
    /// </summary>
    private static string Field(SpecProfile profile) => profile == SpecProfile.Electrical ? "Electrical" : "Mep";

    private static string TemplatePath(SpecProfile profile) => Path.Combine(Folder, $"Template.{Field(profile)}.json");

    private static string LocalPath(Document doc, SpecProfile profile)
    {
        // One local file per project: the project information's unique id names it.
        string key = doc.ProjectInformation?.UniqueId ?? doc.Title;
        // Makes the key usable as a file name, e.g. a title "A/B" gives "A_B.Mep.json".
        foreach (char c in Path.GetInvalidFileNameChars()) key = key.Replace(c, '_');
        return Path.Combine(Folder, $"{key}.{Field(profile)}.json");
    }

    public static SpecLoadResult Load(Document doc, SpecProfile profile)
    {
        // "@local" marks the profile as stored on this computer; a profile never saved reads as empty.
        string stored = ProjectInfoStorage.Read(doc, SchemaGuid, Field(profile));
        // The marker "@local" is not valid JSON, so Parse returns null for it and control reaches
        // the marker check below; stored JSON that fails to parse also falls through to the
        // template.
        if (!string.IsNullOrWhiteSpace(stored) && Parse(stored, profile) is { } inProject)
            return new SpecLoadResult(inProject, SpecStorage.Project, null);

        if (stored == LocalMark)
        {
            string local = LocalPath(doc, profile);
            SpecSettings settings = File.Exists(local) ? Parse(File.ReadAllText(local), profile) : null;
            // When the marker is set but the local file is missing or unreadable, the template or
            // defaults are used and storage stays Local.
            return new SpecLoadResult(settings ?? LoadTemplate(profile), SpecStorage.Local, null);
        }

        if (File.Exists(TemplatePath(profile)) && Parse(File.ReadAllText(TemplatePath(profile)), profile) is { } template)
            return new SpecLoadResult(template, SpecStorage.Project, null);

        // The migration note is passed back to the caller only in this branch; every other result
        // has a null note.
        if (profile == SpecProfile.Mep && Spec2Migration.TryMigrate(doc, out string note) is { } migrated)
        {
            migrated.Profile = profile;
            return new SpecLoadResult(migrated.Normalize(), SpecStorage.Project, note);
        }

        return new SpecLoadResult(SpecSettings.CreateDefault(profile), SpecStorage.Project, null);
    }

    /// <summary>Пишет модель: вызывать в контексте Revit API.</summary>
    public static void Save(Document doc, SpecSettings settings, SpecStorage storage)
    {
        string json = JsonSerializer.Serialize(settings, Json);
        string field = Field(settings.Profile);
        // Project storage writes only the field; any local file from an earlier Local save is left
        // on disk.
        if (storage == SpecStorage.Project)
        {
            Write(doc, field, json);
            return;
        }

        File.WriteAllText(LocalPath(doc, settings.Profile), json);
        // The marker is written only when absent, so repeated local saves do not open a
        // transaction.
        if (ProjectInfoStorage.Read(doc, SchemaGuid, field) != LocalMark)
            Write(doc, field, LocalMark);
    }

    public static void SaveTemplate(SpecSettings settings)
        => File.WriteAllText(TemplatePath(settings.Profile), JsonSerializer.Serialize(settings, Json));

    public static SpecSettings LoadTemplate(SpecProfile profile)
    {
        string path = TemplatePath(profile);
        return (File.Exists(path) ? Parse(File.ReadAllText(path), profile) : null)
               ?? SpecSettings.CreateDefault(profile);
    }

    public static void Export(SpecSettings settings, string path)
        => File.WriteAllText(path, JsonSerializer.Serialize(settings, Json));

    public static SpecSettings Import(string path, SpecProfile profile)
    {
        SpecSettings settings = JsonSerializer.Deserialize<SpecSettings>(File.ReadAllText(path), Json)
                                ?? throw new InvalidDataException("Файл не содержит настроек.");
        // Unlike Parse, which overwrites the profile, import rejects a file saved for the other
        // profile; malformed JSON is not caught here and its exception reaches the caller.
        if (settings.Profile != profile)
            throw new InvalidDataException(profile == SpecProfile.Electrical
                ? "Это настройки для труб и воздуховодов, а окно — для лотков и коробов."
                : "Это настройки для лотков и коробов, а окно — для труб и воздуховодов.");
        return settings.Normalize();
    }

    private static void Write(Document doc, string field, string value)
    {
        // One schema holds a field per profile, so a profile's write keeps the other profile's value.
        var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
        string other = field == "Mep" ? "Electrical" : "Mep";
        // The other profile's value is read before the transaction, and only when the schema
        // already exists.
        string otherValue = schema == null ? null : ProjectInfoStorage.Read(doc, SchemaGuid, other);
        ProjectInfoStorage.EnsureEditable(doc, What);
        using var tx = new Transaction(doc, "LorroFen: настройки наименования и количества");
        tx.Start();
        schema ??= CreateSchema();
        var entity = doc.ProjectInformation.GetEntity(schema);
        // A new entity starts empty, so the other profile's value is copied into it; an existing
        // entity already carries it.
        if (!entity.IsValid())
        {
            entity = new Autodesk.Revit.DB.ExtensibleStorage.Entity(schema);
            if (otherValue != null) entity.Set(other, otherValue);
        }
        entity.Set(field, value);
        doc.ProjectInformation.SetEntity(entity);
        tx.Commit();
    }

    /// <summary>
    /// Field names must match Field(); public read and write access lets any add-in read and change
    /// the stored JSON.
    /// </summary>
    private static Autodesk.Revit.DB.ExtensibleStorage.Schema CreateSchema()
    {
        var b = new Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder(SchemaGuid);
        b.SetSchemaName(SchemaName);
        b.SetDocumentation("LorroFen: настройки «Наименования и количества» (JSON по профилям)");
        b.SetReadAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
        b.SetWriteAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
        b.AddSimpleField("Mep", typeof(string));
        b.AddSimpleField("Electrical", typeof(string));
        return b.Finish();
    }

    private static SpecSettings Parse(string json, SpecProfile profile)
    {
        try
        {
            // A JSON literal null gives null here; the profile is then forced to the requested
            // one, whatever the stored value says.
            var settings = JsonSerializer.Deserialize<SpecSettings>(json, Json);
            if (settings == null) return null;
            settings.Profile = profile;
            return settings.Normalize();
        }
        catch (JsonException) { return null; }
    }
}
