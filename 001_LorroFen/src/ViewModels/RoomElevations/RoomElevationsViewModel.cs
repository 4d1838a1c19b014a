/*
 * Backs the room elevations window, keeping the rooms, walls and columns lists and the elevation
 * settings, and turning every action that needs the model into a request on the event handler.
 * Initialize must run first: it loads settings and choice lists from the document and wires the
 * handler's callbacks to the methods that fill the lists. Commands go through Raise, which queues
 * a request and raises the external event. Answers come back through OnRoomsSelected,
 * OnRoomsAdded, OnStartChanged, OnGenerated and the wall and column fill callbacks. Changing the
 * direction or the start rule recomputes room rows locally, without a model request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Commands.AR;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;
using LorroFen.Services.RoomElevations;

namespace LorroFen.ViewModels.RoomElevations
{
    /// <summary>Элемент списка выбора типа, вида или листа: Id (≤0 — не задан) и имя.</summary>
    public sealed class ElementChoice
    {
        public ElementChoice(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Окно разверток: списки помещений, стен и колонн, настройки и отчет. Всё, что трогает модель,
    /// ставится в очередь обработчика и выполняется по ExternalEvent; ответы приходят через его колбэки.
    /// </summary>
    public sealed partial class RoomElevationsViewModel : ObservableObject
    {
        private readonly IRoomElevationsSettingsService _settingsService;
        private readonly IReportService _reportService;
        /// <summary>
        /// Both are set only in Initialize. Raise checks _handler and ClearMarks checks both, so
        /// calls made before Initialize do nothing.
        /// </summary>
        private ExternalEvent _externalEvent;
        private RoomElevationsEventHandler _handler;

        public RoomElevationsViewModel(IRoomElevationsSettingsService settingsService, IReportService reportService)
        {
            _settingsService = settingsService;
            _reportService = reportService;
        }

        /// <summary>
        /// Replaced by the loaded settings in Initialize; Clockwise and StartRule read and write it
        /// directly.
        /// </summary>
        public RoomElevationsSettings Settings { get; private set; } = new RoomElevationsSettings();

        public ObservableCollection<RoomRowViewModel> Rooms { get; } = new ObservableCollection<RoomRowViewModel>();
        public ObservableCollection<ElementRowViewModel> Walls { get; } = new ObservableCollection<ElementRowViewModel>();
        public ObservableCollection<ElementRowViewModel> Columns { get; } = new ObservableCollection<ElementRowViewModel>();

        // Списки формы настроек (собираются из документа в Initialize).
        public List<ElementChoice> SectionTypes { get; private set; } = new List<ElementChoice>();
        public List<ElementChoice> ViewTemplates { get; private set; } = new List<ElementChoice>();
        public List<ElementChoice> TitleBlocks { get; private set; } = new List<ElementChoice>();
        public List<ElementChoice> ViewportTypes { get; private set; } = new List<ElementChoice>();
        public List<ElementChoice> TextTypes { get; private set; } = new List<ElementChoice>();
        public List<ElementChoice> LineStyles { get; private set; } = new List<ElementChoice>();
        public List<ElementChoice> Sheets { get; private set; } = new List<ElementChoice>();

        /// <summary>Подписи в порядке членов перечислений (настройки хранят их номер).</summary>
        public string[] SheetModes { get; } = { "Без листов", "На существующий лист", "На новый лист" };
        public string[] StartRules { get; } = { "От входа", "Верхний левый угол" };
        /// <summary>
        /// Every member of the enumeration, in declaration order.
        /// </summary>
        public ExistingElevationMode[] ExistingModes { get; } =
            (ExistingElevationMode[])Enum.GetValues(typeof(ExistingElevationMode));

        /// <summary>Настройки хранятся в проекте, а не только на этом компьютере.</summary>
        [ObservableProperty]
        private bool _inProject;

        /// <summary>Сторона стены для новых выбранных стен.</summary>
        [ObservableProperty]
        private bool _defaultExterior = true;

        [ObservableProperty]
        private string _reportText = string.Empty;

        /// <summary>
        /// Writes through to Settings and, only when the value actually changes, calls Recompute on
        /// every room row; no model request is made.
        /// </summary>
        public bool Clockwise
        {
            get => Settings.Clockwise;
            set
            {
                if (Settings.Clockwise == value) return;
                Settings.Clockwise = value;
                OnPropertyChanged();
                RecomputeRooms();
            }
        }

        /// <summary>
        /// Stored as an int and cast to StartCornerRule when rows are recomputed; StartRules lists
        /// its labels.
        /// </summary>
        public int StartRule
        {
            get => Settings.StartRule;
            set
            {
                if (Settings.StartRule == value) return;
                Settings.StartRule = value;
                OnPropertyChanged();
                RecomputeRooms();
            }
        }

        /// <summary>Вызывается командой в контексте API: настройки, списки формы, выбранные помещения.</summary>
        public void Initialize(UIDocument uiDoc, ExternalEvent externalEvent, RoomElevationsEventHandler handler,
            List<RoomRefItem> preselected)
        {
            _externalEvent = externalEvent;
            _handler = handler;
            var doc = uiDoc.Document;

            Settings = _settingsService.Load(doc);
            InProject = _settingsService.IsProjectStorage(doc);
            LoadChoices(doc);

            // The callbacks are assigned before any request is raised, so the first answers
            // already reach this view model.
            handler.RoomsSelected = OnRoomsSelected;
            handler.RoomsAdded = OnRoomsAdded;
            handler.StartChanged = OnStartChanged;
            handler.Generated = OnGenerated;
            // The bool tells each row whether it is a wall (true) or a column (false).
            handler.WallsDescribed = list => Fill(Walls, list, true);
            handler.ColumnsDescribed = list => Fill(Columns, list, false);

            // Preselected rooms are described and marked in one external event: both requests are
            // queued before the single Raise.
            if (preselected.Count > 0)
            {
                _handler.RequestDescribe(preselected, Options());
                _handler.RequestMarks(preselected);
                _externalEvent.Raise();
            }
        }

        /// <summary>Снять временные метки (окно закрывается).</summary>
        public void ClearMarks()
        {
            _handler?.RequestClearMarks();
            _externalEvent?.Raise();
        }

        // ---- помещения ----

        [RelayCommand]
        private void PickRooms() => Raise(() => _handler.RequestPickRooms(RoomRefs(), Options()));

        [RelayCommand]
        private void PickLinkRooms() => Raise(() => _handler.RequestPickLinkRooms(RoomRefs(), Options()));

        [RelayCommand]
        private void SelectAllRooms() => Raise(() => _handler.RequestSelectAll(Settings.IncludeLinks, Options()));

        [RelayCommand]
        private void RemoveRoom(RoomRowViewModel row)
        {
            // The row is removed locally, then the temporary marks are redrawn for the rooms that
            // remain.
            if (row == null) return;
            Rooms.Remove(row);
            Raise(() => _handler.RequestMarks(RoomRefs()));
        }

        [RelayCommand]
        private void ClearRooms()
        {
            Rooms.Clear();
            Raise(() => _handler.RequestMarks(RoomRefs()));
        }

        /// <summary>Перечитать контуры: после смены настроек контура.</summary>
        [RelayCommand]
        private void RefreshRooms()
        {
            // With no rooms there is nothing to describe, and no event is raised.
            if (Rooms.Count == 0) return;
            Raise(() => _handler.RequestDescribe(RoomRefs(), Options()));
        }

        [RelayCommand]
        private void PickStart(RoomRowViewModel row)
        {
            // A start can only be picked on a room whose contour is known, because the contour is
            // passed to the handler.
            if (row?.Contour == null) return;
            Raise(() => _handler.RequestPickStart(row.Ref, row.Contour));
        }

        [RelayCommand]
        private void ResetStart(RoomRowViewModel row)
        {
            if (row == null) return;
            // Sends null as the new start for this room.
            Raise(() => _handler.RequestSaveStart(row.Ref, null));
        }

        [RelayCommand]
        private void Generate()
        {
            if (Rooms.Count == 0) return;
            // Settings is passed as it stands, with SaveSettings as a callback that takes the
            // handler's document.
            Raise(() => _handler.RequestGenerate(RoomRefs(), Settings, SaveSettings));
        }

        // ---- стены и колонны ----

        [RelayCommand]
        private void PickWalls() => PickElements(true, false);

        [RelayCommand]
        private void PickLinkWalls() => PickElements(true, true);

        [RelayCommand]
        private void PickColumns() => PickElements(false, false);

        [RelayCommand]
        private void PickLinkColumns() => PickElements(false, true);

        [RelayCommand]
        private void AllColumns() => Raise(() => _handler.RequestAllColumns(Settings.IncludeLinks, Options()));

        /// <summary>Сменить сторону стены и перечитать ленты.</summary>
        [RelayCommand]
        private void ToggleSide(ElementRowViewModel row)
        {
            if (row == null) return;
            // The side is flipped on the row's reference in place, then every wall is described
            // again with its current side.
            row.Ref.Exterior = !row.Ref.Exterior;
            Raise(() => _handler.RequestDescribeElements(true, Refs(Walls), Options()));
        }

        [RelayCommand]
        private void RemoveElement(ElementRowViewModel row)
        {
            if (row == null) return;
            // The row's IsWall flag picks the list it leaves, and only that list's marks are
            // redrawn.
            var list = row.IsWall ? Walls : Columns;
            list.Remove(row);
            Raise(() => _handler.RequestElementMarks(Refs(list)));
        }

        [RelayCommand]
        private void ClearElements(string which)
        {
            // Any argument other than "walls" clears the column list.
            var list = which == "walls" ? Walls : Columns;
            list.Clear();
            Raise(() => _handler.RequestElementMarks(Refs(list)));
        }

        [RelayCommand]
        private void GenerateWalls()
        {
            if (Walls.Count == 0) return;
            Raise(() => _handler.RequestGenerateElements(true, Refs(Walls), Settings, SaveSettings));
        }

        [RelayCommand]
        private void GenerateColumns()
        {
            if (Columns.Count == 0) return;
            Raise(() => _handler.RequestGenerateElements(false, Refs(Columns), Settings, SaveSettings));
        }

        /// <summary>
        /// Passes the current references of the target list and DefaultExterior, the side given to
        /// newly picked walls.
        /// </summary>
        private void PickElements(bool walls, bool fromLink) => Raise(() => _handler.RequestPickElements(
            walls, fromLink, Refs(walls ? Walls : Columns), DefaultExterior, Options()));

        // ---- ответы обработчика ----

        private void OnRoomsSelected(List<RoomInfo> rooms)
        {
            // A full selection replaces the list; OnRoomsAdded then adds the rooms.
            Rooms.Clear();
            OnRoomsAdded(rooms);
        }

        private void OnRoomsAdded(List<RoomInfo> rooms)
        {
            foreach (var info in rooms)
            {
                // A room is identified by its RoomId together with its link instance, so the same
                // room id from two links gives two rows and a repeat of either is skipped.
                if (Rooms.Any(r => r.Ref.RoomId == info.Ref.RoomId && r.Ref.LinkInstanceId == info.Ref.LinkInstanceId))
                    continue;
                Rooms.Add(new RoomRowViewModel(info));
            }
        }

        private void OnStartChanged(RoomRefItem room, Vec2? start)
        {
            var row = Rooms.FirstOrDefault(r => r.Ref.RoomId == room.RoomId && r.Ref.LinkInstanceId == room.LinkInstanceId);
            if (row == null) return;
            // A null start clears the manual start. The row is then recomputed with the current
            // direction and start rule.
            row.ManualStart = start;
            row.Recompute(Settings.Clockwise, (StartCornerRule)Settings.StartRule);
        }

        private void OnGenerated(ElevationReport report)
        {
            ReportText = _reportService.Format(report);
            // The counts of existing views change with every run; the handler's loop picks these
            // requests up without another raise.
            if (Rooms.Count > 0) _handler.RequestDescribe(RoomRefs(), Options());
            if (Walls.Count > 0) _handler.RequestDescribeElements(true, Refs(Walls), Options());
            if (Columns.Count > 0) _handler.RequestDescribeElements(false, Refs(Columns), Options());
        }

        private static void Fill(ObservableCollection<ElementRowViewModel> target, List<ElementInfo> list, bool walls)
        {
            // Each answer replaces the list entirely rather than merging into it.
            target.Clear();
            foreach (var info in list)
                target.Add(new ElementRowViewModel(info, walls));
        }

        // ---- помощники ----

        private void Raise(Action request)
        {
            // Before Initialize, nothing is queued and no event is raised.
            if (_handler == null) return;
            request();
            _externalEvent.Raise();
        }

        /// <summary>
        /// InProject chooses project storage over local storage.
        /// </summary>
        private void SaveSettings(Document doc) => _settingsService.Save(doc, Settings, InProject);

        /// <summary>
        /// Boundary options are rebuilt from the current settings for every request.
        /// </summary>
        private BoundaryOptions Options() => RoomElevationsRunner.BuildBoundaryOptions(Settings);

        private List<RoomRefItem> RoomRefs() => Rooms.Select(r => r.Ref).ToList();

        private static List<ElementRefItem> Refs(IEnumerable<ElementRowViewModel> rows) => rows.Select(r => r.Ref).ToList();

        private void RecomputeRooms()
        {
            foreach (var row in Rooms)
                row.Recompute(Settings.Clockwise, (StartCornerRule)Settings.StartRule);
        }

        /// <summary>Типы и виды проекта для формы настроек.</summary>
        private void LoadChoices(Document doc)
        {
            // A shared "—" entry with Id -1 stands for not set. It heads every list except
            // SectionTypes.
            var none = new ElementChoice(-1, "—");
            SectionTypes = Choices(new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Where(t => t.ViewFamily == ViewFamily.Section));
            ViewTemplates = Choices(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => v.IsTemplate), none);
            TitleBlocks = Choices(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().ToElements(), none);
            ViewportTypes = Choices(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Viewports)
                .WhereElementIsElementType().ToElements(), none);
            TextTypes = Choices(new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).ToElements(), none);
            // Line styles are the subcategories whose parent is the Lines category.
            LineStyles = Choices(new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
                .Where(s => s.GraphicsStyleCategory?.Parent?.Id == new ElementId(BuiltInCategory.OST_Lines)), none);
            // Sheets are sorted by number, ignoring case, and shown as "number - name".
            Sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .OrderBy(s => s.SheetNumber, StringComparer.CurrentCultureIgnoreCase)
                .Select(s => new ElementChoice((int)s.Id.Value, s.SheetNumber + " - " + s.Name))
                .Prepend(none).ToList();
        }

        private static List<ElementChoice> Choices(IEnumerable<Element> elements, ElementChoice? first = null)
        {
            // Sorted by name, ignoring case in the current culture. The optional first entry goes
            // before the sorted items, and ids are cast to int.
            var list = elements.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(e => new ElementChoice((int)e.Id.Value, e.Name)).ToList();
            if (first != null) list.Insert(0, first);
            return list;
        }
    }
}
