using System;
using System.Collections.Generic;

namespace LorroFen.ViewModels.BIM;

/// <summary>Выбор окна «Добавить связи» и видимость его колонок.</summary>
public partial class AddLinksViewModel
{
    public AddLinksViewModel()
    {
        _selectedPlacement = Placements[0];
    }

    public IReadOnlyList<LinkPlacementOption> Placements => LinkPlacementOption.All;

    /// <summary>Отобранные файлы; заполняется при подтверждении.</summary>
    public List<PendingLinkRequest> Selection { get; private set; } = new();

    public IReadOnlyList<string> HiddenColumns { get; init; } = Array.Empty<string>();

    public Action<IReadOnlyList<string>>? SaveHiddenColumns { get; init; }
}

public partial class AddLinkRowViewModel
{
    /// <summary>Найденный файл строки.</summary>
    public LorroFen.Core.LinkUpdater.ScannedFile File { get; }
}
