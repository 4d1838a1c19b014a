/*
 * Stores the space manager's UI state and rule settings as one JSON file in the user's roaming
 * application data folder. Load returns defaults when the file is missing, holds JSON null, or
 * cannot be read or parsed. Save writes the whole object and ignores any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorroFen.Core.SpaceManager;

namespace LorroFen.Services.HeatLoss.SpaceManager;

public sealed class SpaceManagerSettings
{
    public int TabIndex { get; set; }
    /// <summary>
    /// These initializers act as defaults: the deserializer keeps them for any property absent from
    /// the stored JSON.
    /// </summary>
    public string NumberParameter { get; set; } = "Номер";
    public string NameParameter { get; set; } = "Имя";
    public double RulesPreviewWidth { get; set; } = 440;
    public double RulesLevelsHeight { get; set; } = 230;
    public List<SpaceRuleSet> RuleSets { get; set; } = new();
    public ExistingSpaceMode ExistingMode { get; set; }
    public SpaceRuleSet CurrentRules { get; set; }
    public SpaceDeletionMode DeletionMode { get; set; } = SpaceDeletionMode.Problem;

    public RuleCondition DeletionCondition { get; set; } = new()
    {
        ParameterName = "Имя",
        Operator = ConditionOperator.Contains
    };
}

public sealed class SpaceManagerSettingsService : ISpaceManagerSettingsService
{
    /// <summary>
    /// Enums are written by name rather than number, and the output is indented so the file stays
    /// readable.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _filePath;

    /// <summary>
    /// The folder is created up front, so Save never has to check for it.
    /// </summary>
    public SpaceManagerSettingsService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "space_manager.json");
    }

    public SpaceManagerSettings Load()
    {
        if (!File.Exists(_filePath))
            return new SpaceManagerSettings();
        try
        {
            // A file containing only JSON null deserializes to null, which falls back to defaults.
            return JsonSerializer.Deserialize<SpaceManagerSettings>(File.ReadAllText(_filePath), Options) ?? new SpaceManagerSettings();
        }
        catch (Exception)
        {
            // Malformed or unreadable files give defaults, and the next Save overwrites them.
            return new SpaceManagerSettings();
        }
    }

    public void Save(SpaceManagerSettings settings)
    {
        try
        {
            // Any serialization or write exception is swallowed, so callers get no signal that the
            // settings were not stored.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, Options));
        }
        catch (Exception)
        {
        }
    }
}
