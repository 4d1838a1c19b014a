using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR;
using LorroFen.Services.Common;
using LorroFen.Services.GALVODOR.Grouping;

namespace LorroFen.Services;

public class NonModeledSettingsService : INonModeledSettingsService
{
    private const string Field = "Settings";
    private const string What = "настройки немоделируемых элементов";

    public NonModeledSettingsService()
    {
        // Шаблон хранится локально.
        string folder = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "LorroFen");
        Directory.CreateDirectory(folder);
        _settingsFilePath = Path.Combine(folder, "NonModeledSettings.json");
    }

    public NonModeledSettingsModel LoadSettings(Document doc)
    {
        // The copy in the project wins; the local template is used only when the project holds
        // nothing or its JSON cannot be parsed.
        string json = ProjectInfoStorage.Read(doc, SchemaGuid, Field);
        if (!string.IsNullOrWhiteSpace(json) && Parse(json) is { } model)
            return model;

        return LoadTemplate();
    }

    /// <summary>Где документ хранит настройки — чтобы окно открылось с верным выбором кнопки хранения.</summary>
    public NonModeledSettingsStorage StorageOf(Document doc)
    {
        string json = ProjectInfoStorage.Read(doc, SchemaGuid, Field);
        // An empty stored string means "local" and is what SaveSettings writes when switching to
        // local; any other value, null included, counts as project.
        return json is { Length: 0 } ? NonModeledSettingsStorage.Local : NonModeledSettingsStorage.Project;
    }

    public void SaveSettings(Document doc, NonModeledSettingsModel settings, NonModeledSettingsStorage storage)
    {
        string json = JsonSerializer.Serialize(settings, Json);

        // Switching to local does not delete the field; it overwrites it with an empty string, and
        // only when it is not already empty, so a document already marked local gets no extra
        // write.
        if (storage == NonModeledSettingsStorage.Project)
            ProjectInfoStorage.Write(doc, SchemaGuid, "LorroFenNonmodelableSettings",
                "LorroFen: настройки семейства-пустышки немоделируемых элементов (JSON)",
                Field, json, "LorroFen: настройки немоделируемых элементов", What);
        else if (ProjectInfoStorage.Read(doc, SchemaGuid, Field) is not { Length: 0 })
            ProjectInfoStorage.Write(doc, SchemaGuid, "LorroFenNonmodelableSettings",
                "LorroFen: настройки семейства-пустышки немоделируемых элементов (JSON)",
                Field, string.Empty, "LorroFen: настройки немоделируемых элементов", What);

        // Шаблон обновляется всегда: выбрав «локально», пользователь как раз хочет, чтобы новый проект создался
        // с этими настройками.
        File.WriteAllText(_settingsFilePath, json);
    }

    /// <summary>Локальный шаблон и настройки, сохранённые старыми версиями плагина.</summary>
    private NonModeledSettingsModel LoadTemplate()
    {
        // A missing or unreadable template yields default settings instead of an exception.
        if (!File.Exists(_settingsFilePath))
            return new NonModeledSettingsModel();

        try
        {
            return Parse(File.ReadAllText(_settingsFilePath)) ?? new NonModeledSettingsModel();
        }
        catch
        {
            return new NonModeledSettingsModel();
        }
    }

    /// <summary>Null — когда разобрать не удалось, чтобы следующий источник пробовался по очереди.</summary>
    private static NonModeledSettingsModel? Parse(string json)
    {
        try
        {
            var settings = JsonSerializer.Deserialize<NonModeledSettingsModel>(json);

            // В файлах, созданных до появления настройки, этого параметра нет в JSON, и по умолчанию он
            // оказался бы пустым. Поэтому подставляется активный критерий отбора категорий.
            if (settings != null && !json.Contains("\"GroupingParameter\""))
            {
                string current = Host.GetService<IConfigurationService>().GetConfig().TargetParameterName;
                // A blank configured name leaves the deserialized value unchanged.
                if (!string.IsNullOrWhiteSpace(current))
                    settings.GroupingParameter = current;
            }

            return settings;
        }
        catch
        {
            return null;
        }
    }

    private static readonly System.Guid SchemaGuid = new("4e8d1b2a-7f3c-4c59-9a6e-b1d2c3f4a5e6");

    private readonly string _settingsFilePath;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
