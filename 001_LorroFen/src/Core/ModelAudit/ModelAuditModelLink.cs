using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LorroFen.Core.ModelAudit;

/// <summary>Что сохраняется в модели: путь к профилю и слепок настроек.</summary>
public sealed class ModelAuditModelLink
{
    /// <summary>Путь к профилю.</summary>
    public string ProfilePath { get; set; } = "";

    /// <summary>Слепок настроек.</summary>
    public ModelAuditSettings? Settings { get; set; }

    /// <summary>Копии стандартов: ключ → имя.</summary>
    public Dictionary<string, string> StandardCopies { get; set; } = new();

    public string ToJson() => JsonSerializer.Serialize(this, ModelAuditSettings.JsonOptions);

    /// <summary>Чужой или повреждённый JSON не роняет приложение — возвращается null.</summary>
    public static ModelAuditModelLink? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json!);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

            // Слепок предыдущей версии — это всё тот же ModelAuditSettings без обёртки.
            if (!(doc.RootElement.TryGetProperty("ProfilePath", out _) || doc.RootElement.TryGetProperty("Settings", out _)))
            {
                var plain = ModelAuditSettings.FromJson(json!);
                return plain != null ? new ModelAuditModelLink { Settings = plain } : null;
            }

            var link = JsonSerializer.Deserialize<ModelAuditModelLink>(json!, ModelAuditSettings.JsonOptions);
            if (link == null) return null;
            // ??= is needed because an explicit JSON null replaces the property initializers.
            link.ProfilePath ??= "";
            link.StandardCopies ??= new();
            // Settings go through Normalize here, the same as in the bare-settings branch through
            // ModelAuditSettings.FromJson.
            link.Settings = link.Settings?.Normalize();
            return link;
        }
        catch (JsonException) { return null; }
    }
}
