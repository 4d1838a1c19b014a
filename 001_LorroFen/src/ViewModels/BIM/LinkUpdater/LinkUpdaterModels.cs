using LorroFen.Core.LinkUpdater;
using LorroFen.Core.RevitServer;
using LorroFen.Services.BIM.LinkUpdater;

namespace LorroFen.ViewModels.BIM;

/// <summary>Состояние строки таблицы — для цвета и подсказки.</summary>
public enum LinkRowState
{
    /// <summary>Ничего не сделано.</summary>
    None,

    /// <summary>Отобрана на добавление.</summary>
    Pending,

    Success,

    /// <summary>Выполнено с ограничением или требует внимания.</summary>
    Warning,

    Error,

    /// <summary>Занято другим пользователем.</summary>
    Occupied
}

/// <summary>Способ размещения новой связи для выпадающего списка.</summary>
public sealed record LinkPlacementOption(LinkPlacement Placement, string Title)
{
    public static IReadOnlyList<LinkPlacementOption> All { get; } =
    [
        new(LinkPlacement.Shared, "По общим координатам"),
        new(LinkPlacement.Origin, "Совмещение внутренних начал"),
        new(LinkPlacement.Centered, "По центру"),
        new(LinkPlacement.Site, "В контрольной точке площадки")
    ];

    public override string ToString() => Title;
}

/// <summary>Файл, отобранный в окне «Добавить связи»: будет подключён при выполнении.</summary>
public sealed record PendingLinkRequest(ScannedFile File, string WorksetName, bool Pinned, LinkPlacement Placement);

/// <summary>
/// Пункт списка найденных файлов у строки связи: файл и вид совпадения имени,
/// либо пункт «Показать все».
/// </summary>
public sealed class FoundOption
{
    public FoundOption(ScannedFile file, MatchKind kind)
    {
        File = file;
        Kind = kind;
    }

    private FoundOption()
    {
        Kind = MatchKind.None;
        IsShowAll = true;
    }

    /// <summary>Пункт «Показать все» — вместо результата поиска весь список файлов.</summary>
    public static FoundOption ShowAll { get; } = new();

    public ScannedFile? File { get; }

    public MatchKind Kind { get; }

    public bool IsShowAll { get; }

    public string Location => File == null ? string.Empty : RsPath.GetDirectoryDisplay(File.FullPath);

    public string Display => IsShowAll
        ? "Показать все…"
        : Kind == MatchKind.Fuzzy ? $"{File!.NameWithoutExtension} (похожее имя)" : File!.NameWithoutExtension;

    public override string ToString() => Display;
}
