/*
 * Lets the user set a thermal resistance (R0) for each construction type found in the Revit model,
 * then computes heat loss and heat gain for every MEP space with positive area. Initialize must
 * run first: it stores the handler and external event and builds the R0 table from wall, window,
 * door, floor and roof types, reusing saved values. Calculate queues Run on the handler and raises
 * the event. Run walks the spaces inside one transaction, turns each into SpaceData via Collect,
 * feeds that to both calculators and writes the two totals back to the space. Collect converts
 * feet to metres and marks each boundary external by probing for other spaces just beyond it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.HeatLoss;
using LorroFen.Models.HeatLoss;
using LorroFen.Services.HeatLoss;

namespace LorroFen.ViewModels.HeatLoss
{
    /// <summary>
    /// Окно «Расчёт теплопотерь» (старый модуль). Создаётся контейнером, поэтому документ и
    /// обработчик внешнего события передаются через <see cref="Initialize"/>. Таблица R0 по типам
    /// конструкций сохраняется для модели (<see cref="R0Manager"/>).
    /// </summary>
    public partial class HeatLossViewModel : ObservableObject
    {
        /// <summary>
        /// Revit's internal length unit is the foot; lengths are multiplied by this once and areas
        /// twice, so 100 ft² becomes 9.29 m².
        /// </summary>
        private const double FeetToM = 0.3048;
        private readonly ParameterBinder _binder;
        private HeatLossEventHandler _handler;
        private ExternalEvent _externalEvent;
        private R0Manager _r0Manager;

        public HeatLossViewModel(ParameterBinder binder) => _binder = binder;

        public ObservableCollection<R0Item> R0Items { get; } = new();
        public ObservableCollection<HeatLossResult> Results { get; } = new();
        public ObservableCollection<HeatGainResult> Gains { get; } = new();
        public HeatLossInput Input { get; } = new();
        public HeatGainInput GainInput { get; } = new();

        [ObservableProperty] private string _status = string.Empty;

        public void Initialize(Document doc, HeatLossEventHandler handler, ExternalEvent externalEvent)
        {
            _handler = handler;
            _externalEvent = externalEvent;
            // The manager is built from the document title, and LoadSettings returns the rows
            // saved for it.
            _r0Manager = new R0Manager(doc.Title);
            var saved = _r0Manager.LoadSettings();
            R0Items.Clear();
            // Rows are rebuilt from the types currently in the model, so a saved row whose type no
            // longer appears is not shown. A new type gets a default R0 of 0.6 for windows and 3.0
            // for any other category.
            foreach (var (category, type) in Types(doc))
            {
                var item = saved.FirstOrDefault(s => s.Category == category && s.TypeName == type)
                           ?? new R0Item { Category = category, TypeName = type, R0Value = category == "Окна" ? 0.6 : 3.0 };
                R0Items.Add(item);
            }
        }

        [RelayCommand]
        private void Calculate()
        {
            // Run is not executed here: it is queued and runs when Revit handles the external
            // event, on the active document at that moment. _handler and _externalEvent are set
            // only by Initialize.
            _handler.Enqueue(app => Run(app.ActiveUIDocument.Document));
            _externalEvent.Raise();
        }

        /// <summary>
        /// A non-null string returned by SaveSettings becomes the status; null shows the success
        /// message.
        /// </summary>
        [RelayCommand]
        private void SaveR0() => Status = _r0Manager.SaveSettings(R0Items) ?? "Настройки R0 сохранены";

        /// <summary>
        /// Yields category–type pairs in the order walls, windows, doors, floors, roofs. Names are
        /// made distinct within a category, not across them, and an element whose type can't be
        /// resolved falls back to its own name.
        /// </summary>
        private static IEnumerable<(string, string)> Types(Document doc)
        {
            var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Select(w => doc.GetElement(w.GetTypeId())?.Name ?? w.Name);
            var windows = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Windows).OfClass(typeof(FamilyInstance))
                .Select(w => doc.GetElement(w.GetTypeId())?.Name ?? w.Name);
            return walls.Distinct().Select(n => ("Стены", n)).Concat(windows.Distinct().Select(n => ("Окна", n)))
                .Concat(TypeNames(doc, BuiltInCategory.OST_Doors).Select(n => ("Двери", n)))
                .Concat(TypeNames(doc, BuiltInCategory.OST_Floors).Select(n => ("Полы", n)))
                .Concat(TypeNames(doc, BuiltInCategory.OST_Roofs).Select(n => ("Крыши", n)));
        }

        private static IEnumerable<string> TypeNames(Document doc, BuiltInCategory category) =>
            new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType()
                .Select(e => doc.GetElement(e.GetTypeId())?.Name ?? e.Name).Distinct();

        /// <summary>
        /// Returns 0 when the type has no row or its row is unchecked.
        /// </summary>
        private double R0(string category, string typeName) =>
            R0Items.FirstOrDefault(r => r.Category == category && r.TypeName == typeName && r.IsIncluded)?.R0Value ?? 0.0;

        /// <summary>The work Calculate queues on the Revit thread.</summary>
        internal void Run(Document doc)
        {
            // Spaces with zero area are left out, both as targets and as neighbours for the
            // external-boundary probes in Collect.
            var spaces = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces).OfType<Space>().Where(s => s.Area > 0).ToList();
            Results.Clear();
            Gains.Clear();
            // All parameter writes for every space happen inside this one transaction; the two
            // result lists are cleared first so they hold only this run.
            using var t = new Transaction(doc, "Расчёт теплопотерь");
            t.Start();
            foreach (var space in spaces)
            {
                var data = Collect(doc, space, spaces);
                // Both calculators read the same SpaceData; only their input settings differ.
                var loss = new HeatLossCalculator().Calculate(data, Input);
                var gain = new HeatGainCalculator().Calculate(data, GainInput);
                Results.Add(loss);
                Gains.Add(gain);
                _binder.Write(space, ParameterBinder.HeatLossParameter, loss.TotalHeatLoss);
                _binder.Write(space, ParameterBinder.HeatGainParameter, gain.Total);
            }
            t.Commit();
            Status = $"Пространств: {Results.Count}, теплопотери {Results.Sum(r => r.TotalHeatLoss):0} Вт";
        }

        /// <summary>
        /// Стена наружная, если за ней нет другого пространства; окна и двери — вставки стены.
        /// Пол — если под пространством нет другого, крыша — если над ним нет другого.
        /// </summary>
        private SpaceData Collect(Document doc, Space space, List<Space> all)
        {
            // Height comes from the limit and base offsets in feet. bottomM is the absolute floor
            // elevation in metres, used for the wall faces.
            var heightFt = space.LimitOffset - space.BaseOffset;
            var bottomM = (space.Level.Elevation + space.BaseOffset) * FeetToM;
            var data = new SpaceData
            {
                RevitId = space.Id.Value, Number = space.Number, Name = space.Name,
                Area = space.Area * FeetToM * FeetToM,
            };
            // Volume is area in m² times height in metres, e.g. 9.29 m² and 10 ft (3.048 m) give
            // 28.3 m³; the air volume is set equal to it.
            data.Volume = data.Area * heightFt * FeetToM;
            data.AirVolume = data.Volume;
            // Only the first boundary loop is walked, and with no loops nothing is added here.
            // Segments bounded by anything other than a wall are skipped.
            foreach (var segment in space.GetBoundarySegments(new SpatialElementBoundaryOptions()).FirstOrDefault() ?? new List<BoundarySegment>())
            {
                if (doc.GetElement(segment.ElementId) is not Wall wall) continue;
                var a = segment.GetCurve().GetEndPoint(0);
                var b = segment.GetCurve().GetEndPoint(1);
                var dir = (b - a).Normalize();
                // The segment direction rotated 90° clockwise in plan, i.e. to its right, which
                // points away from the space when the loop runs counterclockwise. Its length is
                // one foot.
                var outward = new XYZ(dir.Y, -dir.X, 0);
                // Probe point one foot beyond the segment's midpoint, its height moved to the
                // level elevation when both endpoints share one Z.
                var probe = (a + b) / 2 + outward + new XYZ(0, 0, space.Level.Elevation - a.Z);
                // The wall is external when no other space contains the probe.
                var external = !all.Any(s => s != space && s.IsPointInSpace(probe));
                // Atan2(x, y) measures the azimuth from +Y toward +X, e.g. an outward vector (1,
                // 0) gives 90°.
                var orientation = ToOrientation(Math.Atan2(outward.X, outward.Y) * 180 / Math.PI);
                var typeName = doc.GetElement(wall.GetTypeId())?.Name ?? wall.Name;
                var boundary = new BoundaryData
                {
                    ElementId = wall.Id.Value, Type = BoundaryType.Wall, TypeName = typeName, Orientation = orientation,
                    IsExternal = external, Width = a.DistanceTo(b) * FeetToM, Height = heightFt * FeetToM,
                    R0 = R0("Стены", typeName), FaceZMin = bottomM, FaceZMax = bottomM + heightFt * FeetToM,
                };
                // Every door and window hosted by this wall is attached to this segment, and its
                // area is subtracted from the segment's gross area.
                double inserts = 0;
                foreach (var insert in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(new[] { BuiltInCategory.OST_Windows, BuiltInCategory.OST_Doors }))
                             .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(w => w.Host == wall))
                {
                    var door = insert.Category.BuiltInCategory == BuiltInCategory.OST_Doors;
                    var insertType = doc.GetElement(insert.GetTypeId())?.Name ?? insert.Name;
                    // Width and height are read from the instance parameter or, failing that, the
                    // type parameter, in feet. A missing one yields 0 and so a zero area.
                    var area = Size(insert, "Ширина") * Size(insert, "Высота") * FeetToM * FeetToM;
                    inserts += area;
                    boundary.Inserts.Add(new BoundaryData
                    {
                        ElementId = insert.Id.Value, Type = door ? BoundaryType.Door : BoundaryType.Window, TypeName = insertType,
                        Orientation = orientation, IsExternal = external, Area = area, R0 = R0(door ? "Двери" : "Окна", insertType),
                    });
                }
                // Net wall area, e.g. a 5 m × 3 m segment with one 1.5 m² window gives 13.5 m².
                boundary.Area = boundary.Width * boundary.Height - inserts;
                data.Boundaries.Add(boundary);
            }
            // The floor is probed 1 ft below the space's base and the roof 1 ft above its limit.
            // Each is added only when no other space is found there.
            Slab(BoundaryType.Floor, BuiltInCategory.OST_Floors, "Полы", space.Level.Elevation + space.BaseOffset, -1.0);
            Slab(BoundaryType.Roof, BuiltInCategory.OST_Roofs, "Крыши", space.Level.Elevation + space.LimitOffset, 1.0);
            return data;

            // Пол или крыша на отметке zFt, если за ней (на probeFt ниже или выше) нет другого пространства;
            // тип — элемента категории на ближайшем по отметке уровне.
            void Slab(BoundaryType type, BuiltInCategory category, string r0Category, double zFt, double probeFt)
            {
                var point = ((LocationPoint)space.Location).Point;
                // The plan position of the probe is the space's location point.
                if (all.Any(s => s != space && s.IsPointInSpace(new XYZ(point.X, point.Y, zFt + probeFt)))) return;
                // Takes the element of the category whose level elevation is nearest to zFt;
                // elements without a level sort last. With none found, the type name is empty,
                // ElementId is 0 and R0 is looked up under the empty name.
                var slab = new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType()
                    .OrderBy(e => Math.Abs(((doc.GetElement(e.LevelId) as Level)?.Elevation ?? double.MaxValue) - zFt)).FirstOrDefault();
                var typeName = slab == null ? string.Empty : doc.GetElement(slab.GetTypeId())?.Name ?? slab.Name;
                // The slab face uses the space's floor area and a single elevation for both Z
                // limits.
                data.Boundaries.Add(new BoundaryData
                {
                    ElementId = slab?.Id.Value ?? 0, Type = type, TypeName = typeName, IsExternal = true,
                    Area = data.Area, R0 = R0(r0Category, typeName), FaceZMin = zFt * FeetToM, FaceZMax = zFt * FeetToM,
                });
            }
        }

        private static double Size(FamilyInstance instance, string name) =>
            instance.LookupParameter(name)?.AsDouble() ?? instance.Symbol?.LookupParameter(name)?.AsDouble() ?? 0.0;

        private static Orientation ToOrientation(double azimuth)
        {
            // Adding 22.5° centres each 45° sector on a multiple of 45°, and negative angles are
            // first wrapped into 0–360. For example, 350° gives 372.5/45 → 8 → 0 and 100° gives
            // 122.5/45 → 2. The enum value is the sector plus one.
            var sector = (int)Math.Floor(((azimuth % 360 + 360) % 360 + 22.5) / 45.0) % 8;
            return (Orientation)(sector + 1);
        }
    }
}
