using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using LorroFen.Services.BIM.LinkUpdater;

namespace LorroFen.ViewModels.BIM;

/// <summary>
/// Строка таблицы загрузчика связей: связь модели (с найденными для неё файлами) или
/// связь, отобранная на добавление.
/// </summary>
public sealed partial class LinkUpdaterRowViewModel : ObservableObject
{
    private readonly bool _originalPinned;
    private readonly string _originalWorkset;

    /// <summary>Строка связи модели.</summary>
    public LinkUpdaterRowViewModel(LinkRowInfo info)
    {
        Info = info;
        _originalPinned = _isPinned = info.IsPinned;
        _originalWorkset = _selectedWorkset = info.WorksetName;
        _status = info.Status;
    }

    /// <summary>Строка связи, которая будет добавлена.</summary>
    public LinkUpdaterRowViewModel(PendingLinkRequest request)
    {
        Request = request;
        _originalPinned = _isPinned = request.Pinned;
        _originalWorkset = _selectedWorkset = request.WorksetName;
        _status = "Будет добавлена";
        _rowState = LinkRowState.Pending;
    }

    public LinkRowInfo? Info { get; }

    public PendingLinkRequest? Request { get; }

    public bool IsPendingAdd => Request != null;

    public ElementId TypeId => Info?.TypeId ?? ElementId.InvalidElementId;

    public string LinkName => Info?.LinkName ?? Request!.File.NameWithoutExtension;

    public string SavedPath => Info?.SavedPath ?? Request!.File.FullPath;

    public string PathType => Info?.PathType ?? string.Empty;

    public string AttachmentType => Info?.AttachmentType ?? string.Empty;

    public string SharedSite => Info?.SharedSite ?? string.Empty;

    /// <summary>Связь можно перезагрузить из файла (не облачная и прочитана).</summary>
    public bool IsReloadable => Info?.IsReloadable ?? false;

    public bool IsWorksetClosed => Info?.IsWorksetClosed ?? false;

    /// <summary>Отмечена для перезагрузки из выбранного файла.</summary>
    [ObservableProperty] private bool _isSelected;

    [ObservableProperty] private bool _isPinned;

    [ObservableProperty] private string _selectedWorkset;

    [ObservableProperty] private string _status;

    /// <summary>Итог последнего выполнения.</summary>
    [ObservableProperty] private string _result = string.Empty;

    [ObservableProperty] private LinkRowState _rowState;

    [ObservableProperty] private ObservableCollection<FoundOption> _foundOptions = new();

    [ObservableProperty] private FoundOption? _selectedFound;

    /// <summary>Файл, из которого связь будет перезагружена; null — не выбран.</summary>
    public FoundOption? ChosenFile => SelectedFound is { IsShowAll: false } option ? option : null;

    public bool PinChanged => IsPinned != _originalPinned;

    public bool WorksetChanged => !string.IsNullOrWhiteSpace(SelectedWorkset)
        && !string.Equals(SelectedWorkset.Trim(), _originalWorkset, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Выбор файла отмечает строку для перезагрузки; «Показать все» — нет.</summary>
    partial void OnSelectedFoundChanged(FoundOption? value)
    {
        if (value is { IsShowAll: false } && IsReloadable)
        {
            IsSelected = true;
        }
    }

    /// <summary>Показ итога операции: текст и цвет строки по флагам результата.</summary>
    public void SetResult(LinkOperationResult result)
    {
        Result = result.Status;
        RowState = result.Occupied ? LinkRowState.Occupied
            : !result.Success ? LinkRowState.Error
            : result.Warning ? LinkRowState.Warning
            : LinkRowState.Success;
    }
}
