/*
 * Lets the user pick the current document or a loaded linked model, lists that model's levels that
 * hold rooms with positive area, and maps each one to a level of the current document by
 * elevation. Initialize must run first: it stores the document, external event and handler, loads
 * the current levels, then fills Models. Selecting a model rebuilds the parameter lists and
 * Levels. Each command hands the checked rows to the handler and then raises the external event,
 * so the Revit work happens when Revit processes that event, not inside the command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.SpaceManager
{
    public partial class LevelMappingItem : ObservableObject
    {
        /// <summary>
        /// Уровень исходной модели (старая схема с обработчиком события): по нему отбираются
        /// помещения. Имя, цель и выбор строки берутся из общей части строки (LevelMappingItem.cs).
        /// </summary>
        public Level SourceLevel { get; set; }
    }

    public partial class SpaceManagerViewModel : ObservableObject
    {
        private Document _doc;
        private UIDocument _uidoc;
        private ExternalEvent _externalEvent;
        private ISpaceManagerEventHandler _handler;
        /// <summary>
        /// Levels of the current document sorted by elevation; every model change turns them into
        /// the target options for each row.
        /// </summary>
        private List<Level> _currentTargetLevels = new List<Level>();

        public void Initialize(Document doc, UIDocument uidoc, ExternalEvent externalEvent, ISpaceManagerEventHandler handler)
        {
            _doc = doc;
            _uidoc = uidoc;
            _externalEvent = externalEvent;
            _handler = handler;

            // This order matters: LoadModels selects the first model, whose change handler builds
            // rows from _currentTargetLevels, so the target levels must already be loaded.
            LoadCurrentTargetLevels();
            LoadModels();
        }

        private void LoadCurrentTargetLevels()
        {
            _currentTargetLevels = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
        }

        private void LoadModels()
        {
            Models.Clear();
            
            // Current Model
            Models.Add(new ModelItem
            {
                Name = "Текущая модель",
                Document = _doc
            });

            // Linked Models
            var links = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .ToList();

            foreach (var link in links)
            {
                // GetLinkDocument gives null for a link that is not loaded; such links are
                // skipped, so only loaded links appear after the current model.
                Document linkDoc = link.GetLinkDocument();
                if (linkDoc != null)
                {
                    Models.Add(new ModelItem
                    {
                        Name = link.Name,
                        Document = linkDoc,
                        LinkInstance = link
                    });
                }
            }

            // The current model was just added, so this always selects it, which fires
            // OnSelectedModelChanged and fills the parameter and level lists.
            if (Models.Any())
            {
                SelectedModel = Models.First();
            }
        }

        [RelayCommand]
        private void CreateSpaces()
        {
            // Because the handler and event are called with ?., nothing runs if Initialize has not
            // been called.
            if (SelectedModel == null) return;

            var selectedLevels = Levels.Where(l => l.IsSelected).ToList();
            if (selectedLevels.Count == 0) return;

            _handler?.ExecuteCreateSpaces(SelectedModel, selectedLevels, SelectedNumberParameter, SelectedNameParameter);
            _externalEvent?.Raise();
        }

        [RelayCommand]
        private void DeleteAllSpaces()
        {
            // Unlike creation, the delete commands do not need a selected model; they pass only
            // the checked rows.
            var selectedLevels = Levels.Where(l => l.IsSelected).ToList();
            if (selectedLevels.Count == 0) return;

            _handler?.ExecuteDeleteAllSpaces(selectedLevels);
            _externalEvent?.Raise();
        }

        [RelayCommand]
        private void DeleteUnplacedSpaces()
        {
            var selectedLevels = Levels.Where(l => l.IsSelected).ToList();
            if (selectedLevels.Count == 0) return;

            _handler?.ExecuteDeleteUnplacedSpaces(selectedLevels);
            _externalEvent?.Raise();
        }

        [ObservableProperty]
        private ObservableCollection<ModelItem> _models = new ObservableCollection<ModelItem>();

        [ObservableProperty]
        private ModelItem _selectedModel;

        partial void OnSelectedModelChanged(ModelItem value)
        {
            // Rooms with zero area are dropped, so they add no parameters, no levels and no
            // counts.
            if (value == null || value.Document == null) return;

            // 1. Populate and identify best match for room parameters
            var rooms = new FilteredElementCollector(value.Document)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Autodesk.Revit.DB.Architecture.Room>()
                .Where(r => r.Area > 0)
                .ToList();

            NumberParameters.Clear();
            NameParameters.Clear();

            // Parameter names come only from the first room found; other rooms are not checked for
            // the same parameters.
            var firstRoom = rooms.FirstOrDefault();
            if (firstRoom != null)
            {
                var commonParams = firstRoom.Parameters.Cast<Parameter>()
                    .Select(p => p.Definition.Name)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
                
                foreach (var p in commonParams) 
                {
                    NumberParameters.Add(p);
                    NameParameters.Add(p);
                }

                // Smart Defaults
                if (NumberParameters.Contains("Номер")) SelectedNumberParameter = "Номер";
                else if (NumberParameters.Contains("Number")) SelectedNumberParameter = "Number";

                // If neither the Russian nor the English name exists, the previous selection
                // stays, even if it is not in the new list.
                if (NameParameters.Contains("Имя")) SelectedNameParameter = "Имя";
                else if (NameParameters.Contains("Name")) SelectedNameParameter = "Name";
            }

            // 2. Logic: Find levels CONTAINING rooms
            var levelsWithRooms = rooms.Select(r => r.Level)
                .Where(l => l != null)
                .GroupBy(l => l.Id)
                .Select(g => g.First())
                .OrderBy(l => l.Elevation)
                .ToList();

            Levels.Clear();
            // Options are rebuilt on every model change, and every row gets the same list.
            var targetLevelsList = _currentTargetLevels.Select(l => new LevelOption(l.Id.Value, l.Name, l.Elevation)).ToList();

            foreach (var sl in levelsWithRooms)
            {
                // The room count is taken by LevelId over the positive-area rooms only.
                var item = new LevelMappingItem(sl.Id.Value, sl.Name, sl.Elevation,
                    rooms.Count(r => r.LevelId == sl.Id), 0, targetLevelsList)
                {
                    SourceLevel = sl,
                    IsSelected = true
                };
                
                // A target matches when elevations differ by less than 0.1 internal units: source
                // 9.95 and target 10.0 differ by 0.05 and match. Without a match the lowest
                // current level is used, and if the current document has no levels the target
                // stays null.
                item.TargetLevel = targetLevelsList.FirstOrDefault(tl => Math.Abs(tl.ElevationFeet - sl.Elevation) < 0.1) 
                                ?? targetLevelsList.FirstOrDefault();

                Levels.Add(item);
            }
        }

        [ObservableProperty]
        private ObservableCollection<string> _numberParameters = new ObservableCollection<string>();

        [ObservableProperty]
        private string _selectedNumberParameter = "Номер";

        [ObservableProperty]
        private ObservableCollection<string> _nameParameters = new ObservableCollection<string>();

        [ObservableProperty]
        private string _selectedNameParameter = "Имя";

        [ObservableProperty]
        private bool _isSelectAll = true;

        partial void OnIsSelectAllChanged(bool value)
        {
            // Only this handler links the two values: checking a single row does not update
            // IsSelectAll.
            foreach (var level in Levels) level.IsSelected = value;
        }
    }
}
