using LorroFen.Services.BIM.Levels;
using Autodesk.Revit.DB;

namespace LorroFen.ViewModels.BIM.Levels;

/// <summary>
/// Вариант выбора: «Создать новый» (без элемента) или существующий уровень.
/// </summary>
public sealed class ExistingLevelOption
{
    /// <summary>Сентинел «Создать новый».</summary>
    public static readonly ExistingLevelOption CreateNew = new();

    /// <summary>Скрытый конструктор — единственный сентинел «Создать новый».</summary>
    private ExistingLevelOption()
    {
        // The sentinel leaves LevelId null, so IsCreateNew is true, ElevationMeters is 0 and
        // IsMonitoring is false.
        Display = "Создать новый";
        // Kept as an empty string, not null, so Name never needs a null check.
        Name = string.Empty;
    }

    /// <summary>Существующий уровень книги.</summary>
    public ExistingLevelOption(LevelInfo level)
    {
        LevelId = level.Id;
        Name = level.Name;
        ElevationMeters = level.ElevationMeters;
        IsMonitoring = level.IsMonitoring;
        // Uses the same formatter as the row's elevation text so the list and the table show
        // elevations alike. ToString returns this text for lists that have no template.
        Display = level.Name + " · " + Core.Levels.LevelElevationFormat.Format(level.ElevationMeters);
    }

    /// <summary>ID существующего уровня; null — «Создать новый».</summary>
    public ElementId? LevelId { get; }

    /// <summary>Имя существующего уровня.</summary>
    public string Name { get; }

    /// <summary>Отметка (м).</summary>
    public double ElevationMeters { get; }

    /// <summary>Уровень в мониторинге.</summary>
    public bool IsMonitoring { get; }

    /// <summary>«Имя · отметка» в общем формате.</summary>
    public string Display { get; }

    /// <inheritdoc />
    public override string ToString() => Display;

    /// <summary>Опция «Создать новый»?</summary>
    public bool IsCreateNew => LevelId == null;
}
