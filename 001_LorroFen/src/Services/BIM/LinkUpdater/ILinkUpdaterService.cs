using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Core.LinkUpdater;

namespace LorroFen.Services.BIM.LinkUpdater;

/// <summary>
/// Размещение новой связи. Сервис переводит значение в ImportPlacement Revit API.
/// </summary>
public enum LinkPlacement {
    /// <summary>В начале координат хоста.</summary>
    Origin,

    /// <summary>По центру модели связи.</summary>
    Centered,

    /// <summary>По общей площадке (общие координаты).</summary>
    Shared,

    /// <summary>В контрольной точке площадки.</summary>
    Site
}

/// <summary>
/// Сервис загрузчика связей: чтение связей, рабочие наборы/фиксация,
/// перезагрузка из файла и добавление новой связи.
/// </summary>
public interface ILinkUpdaterService {
    /// <summary>Связи верхнего уровня документа (вложенные связи пропускаются).</summary>
    List<LinkRowInfo> GetLinks(Document doc);

    /// <summary>Имена уже подключённых связей (без расширения), для подсказки дубликатов.</summary>
    HashSet<string> GetLinkedFileNames(Document doc);

    /// <summary>Модель с совместной работой (доступны рабочие наборы, захват).</summary>
    bool IsWorkshared(Document doc);

    /// <summary>Данные о самом проекте — для подсказки вставок и диагностики.</summary>
    SelfModelInfo GetSelfModelInfo(Document doc);

    /// <summary>Пользовательские рабочие наборы документа.</summary>
    List<string> GetUserWorksetNames(Document doc);

    /// <summary>Поиск *.rvt в папке, при необходимости с подпапками (резервные копии исключены).</summary>
    IReadOnlyList<ScannedFile> ScanFolder(string folder, bool includeSubfolders);

    /// <summary>
    /// Загрузка типа связи из выбранного файла.
    /// Связь в закрытом рабочем наборе Revit не загружает: по запросу тип временно
    /// переносится в открытый набор и после загрузки возвращается обратно.
    /// </summary>
    LinkOperationResult ReloadFromPath(Document doc, ElementId typeId, string newFullPath,
        bool moveFromClosedWorkset = false);

    /// <summary>
    /// Массовое применение рабочего набора и фиксации в одной транзакции.
    /// Занятые другим пользователем элементы пропускаются с пометкой «Занято».
    /// </summary>
    List<LinkOperationResult> ApplyWorksetAndPin(Document doc, IReadOnlyList<LinkApplyChange> changes);

    /// <summary>Добавление новой связи в модель.</summary>
    LinkOperationResult AddLink(Document doc, string fullPath, LinkPlacement placement,
        string worksetName, bool pinned);

    /// <summary>
    /// Диагностика координат: пишет в журнал плагина площадки хоста, трансформацию
    /// каждого экземпляра выбранных связей и площадки их документов.
    /// Возвращает короткий текст для UI.
    /// </summary>
    string DumpCoordinateDiagnostics(Document doc, IReadOnlyList<ElementId> typeIds);
}
