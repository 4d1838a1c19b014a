using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Core.Views;

namespace LorroFen.Services.BIM.LinkUpdater;

/// <summary>Строка таблицы «Загрузчик связей».</summary>
public sealed class LinkRowInfo : NotifyPropertyChangedBase {
    private bool _isSelected;
    private bool _isPinned;
    private string _worksetName = string.Empty;

    /// <summary>Id типа связи (RevitLinkType).</summary>
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

    /// <summary>Id экземпляров (RevitLinkInstance) — несколько размещений одного типа.</summary>
    public List<ElementId> InstanceIds { get; set; } = new();

    /// <summary>Имя файла связи без расширения.</summary>
    public string LinkName { get; set; } = string.Empty;

    /// <summary>Состояние загрузки связи (перевод LinkedFileStatus).</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>Путь к файлу в человекочитаемом виде.</summary>
    public string SavedPath { get; set; } = string.Empty;

    /// <summary>Тип вставки связи (наложение или прикрепление).</summary>
    public string AttachmentType { get; set; } = string.Empty;

    /// <summary>Тип пути внешней ссылки: «Абсолютный», «Относительный», «Сервер»
    /// или «Хранилище» (облачная модель).</summary>
    public string PathType { get; set; } = string.Empty;

    /// <summary>Связь можно перезагрузить из файла (false — облачная модель или ошибка чтения).</summary>
    public bool IsReloadable { get; set; } = true;

    /// <summary>Текущий рабочий набор первого экземпляра связи.</summary>
    public string WorksetName {
        get => _worksetName;
        set {
            // A null value is stored as empty text; a property change fires only when the value
            // differs.
            if (_worksetName != value) {
                _worksetName = value ?? string.Empty;
                OnPropertyChanged(nameof(WorksetName));
            }
        }
    }

    /// <summary>Выбор в таблице для перезагрузки.</summary>
    public bool IsSelected {
        get => _isSelected;
        set {
            if (_isSelected != value) {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    /// <summary>Текущий признак «Зафиксировать» у экземпляра (первого).</summary>
    public bool IsPinned {
        get => _isPinned;
        set {
            if (_isPinned != value) {
                _isPinned = value;
                OnPropertyChanged(nameof(IsPinned));
            }
        }
    }

    /// <summary>Рабочий набор типа связи закрыт — Revit не загружает такую связь.</summary>
    public bool IsWorksetClosed { get; set; }

    /// <summary>Общая площадка из имени первого экземпляра; пусто — экземпляров нет.</summary>
    public string SharedSite { get; set; } = string.Empty;
}

/// <summary>Изменение рабочего набора и состояния фиксации связи (строки таблицы).</summary>
public sealed class LinkApplyChange {
    /// <summary>Id типа связи (RevitLinkType).</summary>
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

    /// <summary>Id экземпляров (RevitLinkInstance) — куда писать рабочий набор и фиксацию.</summary>
    public IReadOnlyList<ElementId> InstanceIds { get; set; } = Array.Empty<ElementId>();

    /// <summary>Имя связи без расширения (попадает в результат).</summary>
    public string LinkName { get; set; } = string.Empty;

    /// <summary>Целевой РН (существующий или создаваемый); null — без изменений.</summary>
    public string? WorksetName { get; set; }

    /// <summary>Целевая фиксация; null — без изменений.</summary>
    public bool? Pinned { get; set; }
}

/// <summary>Результат операции с одной связью.</summary>
/// <param name="LinkName">Имя связи без расширения.</param>
/// <param name="Success">Операция выполнена.</param>
/// <param name="Status">Текст статуса для таблицы.</param>
public sealed record LinkOperationResult(string LinkName, bool Success, string Status) {
    /// <summary>Id созданного типа связи (только для операции добавления); иначе InvalidElementId.</summary>
    public ElementId CreatedTypeId { get; init; } = ElementId.InvalidElementId;

    /// <summary>Занято другим пользователем.</summary>
    public bool Occupied { get; init; }

    /// <summary>Ошибка — нет места на диске.</summary>
    public bool DiskSpace { get; init; }

    /// <summary>Ошибка — рабочий набор закрыт.</summary>
    public bool ClosedWorkset { get; init; }

    /// <summary>Выполнено, но с ограничением — не выделять зелёным.</summary>
    public bool Warning { get; init; }

    /// <summary>Ошибки Revit были разрешены автоматически.</summary>
    public bool AutoResolved { get; init; }
}
