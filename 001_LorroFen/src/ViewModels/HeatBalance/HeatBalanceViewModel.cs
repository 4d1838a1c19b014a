/*
 * Holds the input options, the results and the R catalog for the heat balance window. Calculate
 * picks the spatial elements, runs BuildingHeatBalanceService on them with the shared Options,
 * then rebuilds the room rows, diagnostics and status from the result. Catalog edits stay in the
 * bound collection until SaveCatalog copies them back into the service and saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.HeatBalance;
using LorroFen.Core.HeatBalance.Diagnostics;
using LorroFen.Core.HeatBalance.Models;
using LorroFen.Services.HeatBalance;

namespace LorroFen.ViewModels.HeatBalance
{
    /// <summary>Строка итогов по помещению.</summary>
    public sealed class RoomBalanceRow
    {
        public string Number { get; init; }
        public string Name { get; init; }
        public double AreaM2 { get; init; }
        public double HeatLossWatts { get; init; }
        public double HeatGainWatts { get; init; }
        public bool Failed { get; init; }
        public IReadOnlyList<SurfaceHeatLossResult> Surfaces { get; init; }
    }

    /// <summary>
    /// Окно «Теплопотери (new)»: исходные данные, расчёт теплового баланса по пространствам
    /// (если их нет — по помещениям) модели, итоги, диагностика и справочник R.
    /// Окно модальное, поэтому расчёт идёт прямо в контексте команды.
    /// </summary>
    public partial class HeatBalanceViewModel : ObservableObject
    {
        private readonly Document _document;
        private readonly TypeResistanceCatalogService _catalog;

        public HeatBalanceViewModel(Document document, TypeResistanceCatalogService catalog)
        {
            _document = document;
            _catalog = catalog;
            // Heat gain is on by default. The catalog passed here is the same one that SaveCatalog
            // later writes into.
            Options = new HeatBalanceRunOptions { ResistanceCatalog = catalog, CalculateHeatGain = true };
            foreach (var entry in catalog.Entries) Catalog.Add(entry);
        }

        public HeatBalanceRunOptions Options { get; }
        /// <summary>
        /// These are pass-throughs, so bindings edit the input objects inside Options directly.
        /// </summary>
        public HeatLossInput HeatLossInput => Options.HeatLossInput;
        public HeatGainInput HeatGainInput => Options.HeatGainInput;

        public bool CalculateHeatGain
        {
            get => Options.CalculateHeatGain;
            set { Options.CalculateHeatGain = value; OnPropertyChanged(); }
        }

        public ObservableCollection<RoomBalanceRow> Rooms { get; } = new();
        public ObservableCollection<DiagnosticEntry> Diagnostics { get; } = new();
        public ObservableCollection<TypeResistanceEntry> Catalog { get; } = new();

        [ObservableProperty] private HeatBalanceRunResult _result;
        [ObservableProperty] private string _status = string.Empty;

        [RelayCommand]
        private void Calculate()
        {
            var spaces = Spatial(BuiltInCategory.OST_MEPSpaces);
            // MEP spaces take priority; rooms are used only when the model has no spaces at all.
            var elements = spaces.Count > 0 ? spaces : Spatial(BuiltInCategory.OST_Rooms);
            Result = new BuildingHeatBalanceService().Run(_document, elements, Options);

            Rooms.Clear();
            // Heat gain totals are keyed by element id, and ToDictionary needs these ids to be
            // distinct. When Result.HeatGain is null, the map is empty and every row gets 0.0 W of
            // gain.
            var gains = Result.HeatGain?.Rooms.ToDictionary(r => r.Room.ElementId, r => r.TotalWatts) ?? new Dictionary<long, double>();
            foreach (var room in Result.HeatLoss.Rooms)
                Rooms.Add(new RoomBalanceRow
                {
                    Number = room.Room.Number, Name = room.Room.Name, AreaM2 = room.Room.AreaM2,
                    HeatLossWatts = room.TotalWatts, Failed = room.Failed, Surfaces = room.Surfaces,
                    HeatGainWatts = gains.TryGetValue(room.Room.ElementId, out var g) ? g : 0.0,
                });
            Diagnostics.Clear();
            foreach (var entry in Result.Diagnostics.Entries) Diagnostics.Add(entry);
            // Totals are rounded to whole watts; for example, 1234.6 becomes 1235. The heat gain
            // part is added only when a heat gain result exists.
            Status = $"Помещений: {Rooms.Count}, теплопотери {Result.HeatLoss.TotalWatts:0} Вт"
                     + (Result.HeatGain != null ? $", теплопритоки {Result.HeatGain.TotalWatts:0} Вт" : string.Empty);
        }

        [RelayCommand]
        private void SaveCatalog()
        {
            // The service list is replaced by the grid's current entries, in their order. A
            // non-null string from Save is shown as the status in place of the success message.
            _catalog.Entries.Clear();
            _catalog.Entries.AddRange(Catalog);
            Status = _catalog.Save() ?? "Справочник R сохранён";
        }

        /// <summary>
        /// Collects instances of the category only, not element types, and keeps those that are
        /// SpatialElement.
        /// </summary>
        private List<SpatialElement> Spatial(BuiltInCategory category) =>
            new FilteredElementCollector(_document).OfCategory(category).WhereElementIsNotElementType()
                .OfType<SpatialElement>().ToList();
    }
}
