namespace LorroFen.ViewModels.BIM.Levels;

/// <summary>
/// Состояние строки таблицы уровней (цвет строки): ожидание, запрет, предупреждение или итог выполнения.
/// </summary>
public enum LevelRowState
{
    Pending,
    Blocked,
    Warning,
    Created,
    Updated,
    Skipped,
    Error
}
