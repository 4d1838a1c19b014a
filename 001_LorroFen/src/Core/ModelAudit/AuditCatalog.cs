/*
 * Holds the fixed description of every model check as one static list: group, title, explanation,
 * what the fix does, fix button label, report columns, default severity and whether the check
 * covers the whole model. It also indexes that list by AuditKind. The static initializer builds
 * the list first, then Init fills the derived fields Id, Highlight and Showable on those same
 * objects and builds the lookup dictionary, so any caller reaching All through the class sees
 * completed entries. Get looks an entry up by enum and Find by the string held in an issue's
 * CheckId. Because Id is the enum name, the string the AuditIssue.Kind setter writes resolves back
 * to the same entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.ModelAudit;

/// <summary>Описание проверок для панели и для отчётов.</summary>
public static class AuditCatalog
{
    /// <summary>
    /// Entries whose How text says the problem is only shown leave FixLabel unset. Columns always
    /// holds four headers, with empty strings in unused positions, so a four-column table or report
    /// can take headers by index. Entries of one Group are not kept together in list order: a
    /// «Связи, уровни, оси» entry follows «Оформление и чистота» ones. Grouping for display
    /// therefore has to group by the Group value, not by runs in the list.
    /// </summary>
    public static readonly IReadOnlyList<AuditInfo> All = new List<AuditInfo>
    {
        new AuditInfo
        {
            // Kind is the key for ByKind, Get and Find, so each kind may appear in only one entry.
            // A second entry with the same Kind makes ToDictionary in Init throw during type
            // initialization, and the first use of AuditCatalog then fails with a
            // TypeInitializationException.
            Kind = AuditKind.LevelMismatch,
            Group = "Уровни и этаж",
            Title = "Уровень не по отметке",
            Why = "Элемент привязан к одному уровню, а стоит на высоте другого. В спецификациях и фильтрах по уровню он попадает не на свой этаж.",
            How = "Назначается уровень по отметке, смещение пересчитывается — элемент остаётся на месте. Элементы на основе, вложенные и в группах не трогаются.",
            FixLabel = "Перепривязать",
            Columns = new[] { "Элемент", "Уровень сейчас", "По отметке", "Отметка низа" },
            DefaultSeverity = AuditSeverity.Error,
        },
        new AuditInfo
        {
            Kind = AuditKind.FloorMismatch,
            Group = "Уровни и этаж",
            Title = "Этаж пуст или не совпадает",
            Why = "Значение параметра этажа отличается от рассчитанного по правилу на вкладке «Настройки». Пустое значение тоже считается расхождением.",
            How = "Пишется значение этажа из таблицы уровней. Изоляция и вложенные получают его вместе с основой, если параметр отмечен в «Передавать от основы».",
            FixLabel = "Записать этаж",
            Columns = new[] { "Элемент", "Сейчас", "Станет", "Уровень" },
            DefaultSeverity = AuditSeverity.Error,
        },
        new AuditInfo
        {
            Kind = AuditKind.Riser,
            Group = "Уровни и этаж",
            Title = "Стояк через несколько этажей",
            Why = "Вертикальная труба, воздуховод или лоток проходит через уровни одним элементом. В поэтажной спецификации вся длина уйдёт на один этаж.",
            How = "Только показывается: разрежьте стояк по уровням.",
            Columns = new[] { "Элемент", "Этажи", "Длина, м", "Система" },
            DefaultSeverity = AuditSeverity.Warning,
        },
        new AuditInfo
        {
            Kind = AuditKind.NoLevel,
            Group = "Уровни и этаж",
            Title = "Элемент без уровня",
            Why = "У элемента нет ни уровня, ни базового уровня, ни уровня спецификации, ни основы с уровнем.",
            How = "Только показывается. Этаж по отметке для таких элементов всё равно считается.",
            Columns = new[] { "Элемент", "Основа", "Отметка низа", "" },
            DefaultSeverity = AuditSeverity.Info,
        },
        new AuditInfo
        {
            Kind = AuditKind.InheritMismatch,
            Group = "Основа и вложенные",
            Title = "Значение не как у основы",
            Why = "У изоляции или вложенного семейства другое значение параметра, чем у основы. В спецификации по этажам и секциям такие строки отрываются от своих труб и оборудования.",
            How = "Значение копируется у основы. Список параметров — «Настройки» → «Передавать от основы».",
            FixLabel = "Передать от основы",
            Columns = new[] { "Элемент", "Параметр", "Сейчас", "У основы" },
            DefaultSeverity = AuditSeverity.Error,
        },
        new AuditInfo
        {
            Kind = AuditKind.WorksetMismatch,
            Group = "Основа и вложенные",
            Title = "Рабочий набор не как у основы",
            Why = "Изоляция или вложенное семейство лежит в другом рабочем наборе. При выгрузке по наборам или их отключении элементы теряются.",
            How = "Элемент переносится в рабочий набор основы.",
            FixLabel = "Перенести в набор основы",
            Columns = new[] { "Элемент", "Набор сейчас", "Набор основы", "" },
            DefaultSeverity = AuditSeverity.Warning,
        },
        new AuditInfo
        {
            Kind = AuditKind.OrphanInsulation,
            Group = "Основа и вложенные",
            Title = "Изоляция без основы или на врезке",
            Why = "Изоляция, у которой нет основы, или изоляция на врезке в воздуховод — лишние строки и площадь в спецификации.",
            How = "Изоляция удаляется. Основа не меняется.",
            FixLabel = "Удалить",
            Columns = new[] { "Элемент", "Проблема", "Основа", "" },
            DefaultSeverity = AuditSeverity.Warning,
        },
        new AuditInfo
        {
            Kind = AuditKind.SizeMismatch,
            Group = "Сети",
            Title = "Разные размеры на стыке",
            Why = "Элементы соединены, но размеры соединителей в узле разные — обычно забытый переход или размер семейства не связан с трубой.",
            How = "Только показывается: какой переход ставить, решает проектировщик.",
            Columns = new[] { "Элемент", "Размеры в узле", "Соединён с", "Система" },
            DefaultSeverity = AuditSeverity.Error,
        },
        new AuditInfo
        {
            Kind = AuditKind.ForeignSharedParameter,
            Group = "Параметры проекта",
            Title = "Параметр не из ФОП",
            Why = "Общий параметр с тем же именем, что в ФОП, но с другим GUID, или два параметра с одним именем. Спецификации и марки по такому параметру остаются пустыми.",
            How = "Только показывается: удаление параметра стирает его значения во всей модели.",
            Columns = new[] { "Параметр", "GUID в модели", "GUID в ФОП", "" },
            DefaultSeverity = AuditSeverity.Error,
            ModelWide = true,
        },
        new AuditInfo
        {
            Kind = AuditKind.ParameterBinding,
            Group = "Параметры проекта",
            Title = "Привязка параметра проекта",
            Why = "Параметр этажа или параметр из «Передавать от основы» не назначен части категорий, одинаков в группах или его нет в проекте. Записать значение в такие элементы нельзя.",
            How = "Добавляются недостающие категории, включается «Значения могут меняться по экземплярам групп», недостающий параметр добавляется из ФОП. Тип ↔ экземпляр — только вручную.",
            FixLabel = "Исправить привязку",
            Columns = new[] { "Параметр", "Проблема", "Исправление", "" },
            DefaultSeverity = AuditSeverity.Warning,
            ModelWide = true,
        },
        new AuditInfo
        {
            Kind = AuditKind.LinkPinWorkset,
            Group = "Связи, уровни, оси",
            Title = "Связь не закреплена или не в своём наборе",
            Why = "Незакреплённую связь легко сдвинуть, связь в чужом наборе нельзя выгрузить отдельно.",
            How = "Связь закрепляется и переносится в набор по маске из команды «Рабочие наборы» (нет набора — создаётся).",
            FixLabel = "Закрепить и перенести",
            Columns = new[] { "Связь", "Проблема", "Набор сейчас", "Станет" },
            DefaultSeverity = AuditSeverity.Warning,
            ModelWide = true,
        },
        new AuditInfo
        {
            Kind = AuditKind.LevelsGrids,
            Group = "Связи, уровни, оси",
            Title = "Уровни и оси не закреплены или без мониторинга",
            Why = "Уровни и оси копируются из связи АР и отслеживаются — иначе при изменении в АР модели разъедутся.",
            How = "Закрепляются. Мониторинг включается вручную: «Совместная работа» → «Копирование/мониторинг».",
            FixLabel = "Закрепить",
            Columns = new[] { "Элемент", "Не закреплён", "Без мониторинга", "" },
            DefaultSeverity = AuditSeverity.Warning,
            ModelWide = true,
        },
        new AuditInfo
        {
            Kind = AuditKind.EmptyTag,
            Group = "Оформление и чистота",
            Title = "Пустые марки",
            Why = "Марка стоит на виде, но текст пустой — у элемента не заполнен параметр, который она показывает.",
            How = "Только показывается: заполните параметр элемента или поменяйте тип марки.",
            Columns = new[] { "Марка", "Вид", "Элемент", "" },
            DefaultSeverity = AuditSeverity.Warning,
        },
        new AuditInfo
        {
            Kind = AuditKind.ImportedCad,
            Group = "Оформление и чистота",
            Title = "Импорт DWG в модели",
            Why = "Импортированный (не связанный) файл CAD тяжелит модель и приносит чужие стили линий и типы.",
            How = "Импорт удаляется; тип импорта — если других экземпляров нет.",
            FixLabel = "Удалить",
            Columns = new[] { "Файл", "Вид", "", "" },
            DefaultSeverity = AuditSeverity.Warning,
        },
        new AuditInfo
        {
            Kind = AuditKind.UnusedTemplatesFilters,
            Group = "Оформление и чистота",
            Title = "Неиспользуемые шаблоны и фильтры",
            Why = "Шаблоны видов, не назначенные ни одному виду и типу вида, и фильтры, которые не применены нигде.",
            How = "Удаляются отмеченные.",
            FixLabel = "Удалить",
            Columns = new[] { "Имя", "Что", "", "" },
            DefaultSeverity = AuditSeverity.Info,
            ModelWide = true,
        },
        new AuditInfo
        {
            Kind = AuditKind.DuplicateLevelElevation,
            Group = "Связи, уровни, оси",
            Title = "Два уровня на одной отметке",
            Why = "Несколько уровней стоят на одной высоте — элементы и виды привязываются то к одному, то к другому.",
            How = "Только показывается: оставьте один уровень и перепривяжите элементы.",
            Columns = new[] { "Уровень", "Отметка", "Совпадает с", "" },
            DefaultSeverity = AuditSeverity.Warning,
            ModelWide = true,
        },
        new AuditInfo
        {
            Kind = AuditKind.UnnamedGroups,
            Group = "Оформление и чистота",
            Title = "Группы без имени",
            Why = "Группа с именем по умолчанию («Группа1», «… копия») — непонятно, что в ней, легко изменить не ту.",
            How = "Только показывается: переименуйте группу по смыслу.",
            Columns = new[] { "Группа", "Экземпляров", "", "" },
            DefaultSeverity = AuditSeverity.Warning,
            ModelWide = true,
        },
        new AuditInfo
        {
            Kind = AuditKind.PersonalWorksets,
            Group = "Связи, уровни, оси",
            Title = "Рабочий набор с именем пользователя",
            Why = "Набор назван по имени сотрудника — по нему нельзя понять, что в нём лежит, стандарты это запрещают.",
            How = "Только показывается: переименуйте набор или перенесите элементы в наборы по стандарту.",
            Columns = new[] { "Набор", "Совпадает с", "", "" },
            DefaultSeverity = AuditSeverity.Warning,
            ModelWide = true,
        },
        new AuditInfo
        {
            Kind = AuditKind.LinkPaths,
            Group = "Связи, уровни, оси",
            Title = "Связь не найдена или путь на локальный диск",
            Why = "Связь, файл которой не найден, или путь на диск C:, D: — у коллег связь не загрузится.",
            How = "Только показывается: перезагрузите связь из папки проекта («Обновить связи»).",
            Columns = new[] { "Связь", "Проблема", "Путь", "" },
            DefaultSeverity = AuditSeverity.Warning,
            ModelWide = true,
        },
        new AuditInfo
        {
            Kind = AuditKind.IdenticalInstances,
            Group = "Оформление и чистота",
            Title = "Одинаковые элементы друг на друге",
            Why = "Два одинаковых элемента в одном месте (предупреждение Revit) — двойное количество в спецификации.",
            How = "Лишний экземпляр удаляется, первый остаётся.",
            FixLabel = "Удалить дубль",
            Columns = new[] { "Элемент", "Дубль", "", "" },
            DefaultSeverity = AuditSeverity.Error,
            ModelWide = true,
        },
    };

    /// <summary>
    /// Must stay declared below All. Static field initializers run in text order, so declaring this
    /// first would run Init while All is still null and fail on the foreach.
    /// </summary>
    private static readonly Dictionary<AuditKind, AuditInfo> ByKind = Init();

    /// <summary>
    /// Completes each catalog entry in place and returns the kind index. It runs once, during type
    /// initialization, so the derived values go into the same AuditInfo objects that All exposes
    /// and no separate copy needs keeping in sync.
    /// </summary>
    private static Dictionary<AuditKind, AuditInfo> Init()
    {
        // ByKind is not assigned yet while this loop runs, so Get and Find cannot be called from
        // inside it.
        foreach (var info in All)
        {
            // Id is the enum name; for example AuditKind.FloorMismatch gives "FloorMismatch". This
            // is the same text the AuditIssue.Kind setter stores in CheckId, which lets Find map
            // an issue back to its entry.
            info.Id = info.Kind.ToString();
            // Highlight is 2 for LevelMismatch, FloorMismatch, WorksetMismatch and
            // ParameterBinding, and 3 for InheritMismatch and LinkPinWorkset. Every other kind
            // gets 0, including a kind added to the list without a case here.
            info.Highlight = info.Kind switch
            {
                AuditKind.LevelMismatch or AuditKind.FloorMismatch or AuditKind.WorksetMismatch => 2,
                AuditKind.InheritMismatch or AuditKind.LinkPinWorkset => 3,
                AuditKind.ParameterBinding => 2,
                _ => 0,
            };
            // Showable is false only for ForeignSharedParameter, ParameterBinding,
            // UnusedTemplatesFilters, UnnamedGroups, PersonalWorksets and LinkPaths, and true for
            // the rest. All six are ModelWide, but ModelWide alone does not decide it:
            // LinkPinWorkset, LevelsGrids, DuplicateLevelElevation and IdenticalInstances are
            // ModelWide and stay showable.
            info.Showable = info.Kind is not (AuditKind.ForeignSharedParameter
                or AuditKind.ParameterBinding or AuditKind.UnusedTemplatesFilters
                or AuditKind.UnnamedGroups or AuditKind.PersonalWorksets or AuditKind.LinkPaths);
        }
        // Keys the same objects by Kind; ToDictionary throws on a repeated Kind, which is why Kind
        // must be unique in All.
        return All.ToDictionary(i => i.Kind);
    }

    /// <summary>
    /// This is an indexer lookup, so a kind with no entry, such as the (AuditKind)(-1) that
    /// AuditIssue.Kind gives for an unparsable CheckId, throws KeyNotFoundException. Find returns
    /// null instead. Its Enum.TryParse overload is case-sensitive, so "floormismatch" finds
    /// nothing.
    /// </summary>
    public static AuditInfo Get(AuditKind kind) => ByKind[kind];

    /// <summary>Проверка по строковому идентификатору — то, что приходит в <see cref="AuditIssue.CheckId"/>.</summary>
    public static AuditInfo? Find(string id)
        => System.Enum.TryParse(id, out AuditKind kind) && ByKind.TryGetValue(kind, out var info)
            ? info
            : null;
}
