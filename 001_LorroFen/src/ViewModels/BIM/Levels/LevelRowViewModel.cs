using CommunityToolkit.Mvvm.ComponentModel;
using LorroFen.Core.Levels;
using LorroFen.Services.BIM.Levels;
using Autodesk.Revit.DB;

namespace LorroFen.ViewModels.BIM.Levels;

/// <summary>
/// Строка таблицы уровней. Хранит имя, отметку, рабочий набор и опции,
/// а также выбранный существующий уровень и состояние строки.
/// </summary>
public partial class LevelRowViewModel : ObservableObject
{
    /// <summary>Создаёт строку с именем, отметкой (м), рабочим набором и опциями.</summary>
    public LevelRowViewModel(string name, double elevationMeters,
                             string workset,
                             bool buildingStory, bool pinned)
    {
        _name = name;
        _elevationMeters = elevationMeters;
        // Assigning the backing field skips OnElevationTextChanged, so the text is not re-parsed
        // and ElevationMeters keeps the exact value passed in.
        _elevationText = Core.Levels.LevelElevationFormat.Format(elevationMeters);
        _selectedWorkset = workset;
        _isBuildingStory = buildingStory;
        _isPinned = pinned;
        // Every row starts on the shared CreateNew sentinel, so UsesExistingLevel is false until a
        // level is picked.
        _selectedExisting = ExistingLevelOption.CreateNew;
    }

    /// <summary>Создаёт строку из уровня связанного файла.</summary>
    public LevelRowViewModel(LinkedLevelInfo source,
                             string workset,
                             bool pinned)
    {
        SourceName = source.Name;
        SourceLevelId = source.LinkLevelId;
        ExtentStart = source.ExtentStart;
        ExtentEnd = source.ExtentEnd;
        _name = source.Name;
        _elevationMeters = source.ElevationMeters;
        _elevationText = Core.Levels.LevelElevationFormat.Format(source.ElevationMeters);
        _selectedWorkset = workset;
        _isBuildingStory = source.IsBuildingStory;
        _isPinned = pinned;
        _selectedExisting = ExistingLevelOption.CreateNew;
        // Only this constructor sets SourceName and SourceLevelId. Manually made rows keep an
        // empty SourceName, which keeps NameMismatch false.
        IsFromLink = true;
    }

    /// <summary>Строка создана из уровня связанного файла.</summary>
    public bool IsFromLink { get; }

    /// <summary>ID исходного уровня связанного файла; задан только у строк из связанного файла.</summary>
    public ElementId? SourceLevelId { get; }

    /// <summary>Начало протяжённости уровня; null — не задано.</summary>
    public XYZ? ExtentStart { get; }

    /// <summary>Конец протяжённости уровня.</summary>
    public XYZ? ExtentEnd { get; }

    /// <summary>Задана ли протяжённость уровня.</summary>
    public bool HasExtent => ExtentStart != null && ExtentEnd != null;

    /// <summary>Имя уровня.</summary>
    [ObservableProperty]
    private string _name;

    /// <summary>Отметка, м (источник истины).</summary>
    [ObservableProperty]
    private double _elevationMeters;

    /// <summary>Текст отметки для отображения и правки.</summary>
    [ObservableProperty]
    private string _elevationText;

    /// <summary>Текст отметки не разобран.</summary>
    [ObservableProperty]
    private bool _isElevationInvalid;

    /// <summary>Выбранный рабочий набор.</summary>
    [ObservableProperty]
    private string? _selectedWorkset;

    /// <summary>Помечать уровень как этаж здания.</summary>
    [ObservableProperty]
    private bool _isBuildingStory;

    /// <summary>Закрепить при добавлении.</summary>
    [ObservableProperty]
    private bool _isPinned;

    /// <summary>Выбор пользователя для привязки к существ. уровню (или CreateNew).</summary>
    [ObservableProperty]
    private ExistingLevelOption _selectedExisting;

    /// <summary>Строку нельзя обработать.</summary>
    [ObservableProperty]
    private bool _isBlocked;

    /// <summary>Причина блокировки для отображения.</summary>
    [ObservableProperty]
    private string _blockReason = string.Empty;

    /// <summary>Результат обработки строки.</summary>
    [ObservableProperty]
    private string _result = string.Empty;

    /// <summary>Состояние строки.</summary>
    [ObservableProperty]
    private LevelRowState _rowState;

    /// <summary>Строка связана с существующим уровнем (используем его).</summary>
    public bool UsesExistingLevel => SelectedExisting is { IsCreateNew: false };

    /// <summary>Выбранный существующий уровень не в мониторинге.</summary>
    public bool IsNotMonitored => !(SelectedExisting?.IsMonitoring ?? false);

    /// <summary>Имя исходного уровня отличается от имени выбранного существующего.</summary>
    public bool NameMismatch => UsesExistingLevel && SourceName.Length > 0 &&
        !LevelPlanner.NamesMatch(SelectedExisting!.Name, SourceName);

    /// <summary>Имя исходного уровня; только для строк из связанного файла — иначе пустая строка.</summary>
    public string SourceName { get; } = string.Empty;

    // ------------------------------------------------------------- отметка

    /// <summary>Пересобирает текст отметки из <see cref="ElevationMeters"/> в общем виде.</summary>
    public void RefreshElevationText()
    {
        string text = Core.Levels.LevelElevationFormat.Format(ElevationMeters);
        // The ordinal check skips an unchanged text, so no change event fires and no re-parse
        // happens. Re-parsing could overwrite ElevationMeters with a value rounded to the
        // displayed precision.
        if (!string.Equals(text, ElevationText, System.StringComparison.Ordinal))
            ElevationText = text;
    }

    /// <summary>
    /// Runs on every ElevationText set, including RefreshElevationText and binding updates from the
    /// user.
    /// </summary>
    partial void OnElevationTextChanged(string value)
    {
        // Неразобранный текст не трогает отметку — флаг показывает ошибку,
        // а рваный ввод не перезаписывает последнее верное значение.
        if (Core.Levels.LevelElevationFormat.TryParse(value, out double meters))
        {
            IsElevationInvalid = false;
            // There is no ElevationMeters change handler that rewrites the text, so this
            // assignment cannot loop back here.
            ElevationMeters = meters;
        }
        else
        {
            IsElevationInvalid = true;
        }
    }

    partial void OnSelectedExistingChanged(ExistingLevelOption value)
    {
        // These are computed properties with no backing fields, so they get no notification of
        // their own. IsNotMonitored is also true for CreateNew, because the sentinel is never
        // monitored.
        OnPropertyChanged(nameof(IsNotMonitored));
        OnPropertyChanged(nameof(UsesExistingLevel));
        OnPropertyChanged(nameof(NameMismatch));
    }
}
