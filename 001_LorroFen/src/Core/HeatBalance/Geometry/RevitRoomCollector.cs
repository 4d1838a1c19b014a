/*
 * Turns Revit rooms or spaces into RoomData with metric area, height, volume and exterior envelope
 * surfaces. For each placed room it walks the first boundary loop. It keeps a wall segment only
 * when a probe point just outside its midpoint lies in none of the other collected rooms. The wall
 * then gets its hosted windows and doors, and its own area minus theirs, all oriented by the
 * outward normal. Ground floors and roofs are added by comparing the room's level with the ground
 * elevation setting and the highest level. Thermal data is stored once per element id in the
 * shared result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using LorroFen.Core.HeatBalance.Calculations;
using LorroFen.Core.HeatBalance.Diagnostics;
using LorroFen.Core.HeatBalance.Models;
using LorroFen.Core.HeatBalance.Resistance;

namespace LorroFen.Core.HeatBalance.Geometry
{
    /// <summary>
    /// Сбор помещений из модели (последовательно, в контексте Revit API): наружные стены по
    /// границе помещения (за стеной нет другого помещения) с ориентацией, окнами и дверями в них,
    /// пол по грунту (уровень не выше отметки земли), покрытие верхнего уровня, углы и периметр.
    /// </summary>
    public class RevitRoomCollector
    {
        public const string DiagnosticCategory = "Геометрия";
        /// <summary>
        /// Revit lengths are in feet. Squaring the factor gives 0.09290304 m² per square foot.
        /// </summary>
        private const double FeetToM = 0.3048;
        private const double SqFeetToM2 = FeetToM * FeetToM;

        private readonly Document _doc;
        private readonly CollectionSettings _settings;
        private readonly DiagnosticsLog _log;

        public RevitRoomCollector(Document doc, CollectionSettings settings, DiagnosticsLog log)
        {
            _doc = doc;
            _settings = settings;
            _log = log;
        }

        /// <summary>
        /// Rooms that are skipped only produce a warning. Every other room ends up in result.Rooms
        /// in input order.
        /// </summary>
        public RoomCollectionResult Collect(IEnumerable<SpatialElement> rooms)
        {
            var result = new RoomCollectionResult();
            // The list is built once because the probe test at each wall segment scans all rooms
            // again.
            var all = rooms.ToList();
            // Highest level elevation in feet. A model with no levels yields 0.
            var topElevation = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                .Select(l => l.Elevation).DefaultIfEmpty(0).Max();
            foreach (var element in all)
            {
                // Example: number "101" and name "Office" give "101 Office". An empty number
                // leaves just the name.
                var roomRef = string.IsNullOrEmpty(element.Number) ? element.Name : element.Number + " " + element.Name;
                // Zero area or no level marks an unplaced or unenclosed room. It is logged and
                // nothing is added for it.
                if (element.Area <= 0 || element.Level == null)
                {
                    _log.Warning(DiagnosticCategory, "Помещение не размещено или не окружено — пропущено", roomRef, element.Id.Value);
                    continue;
                }

                // Height comes from the offsets, in feet. Example: 0 and 9.84 ft give about 3.0 m,
                // and 20 m² × 3.0 m gives 60 m³.
                var heightFt = element.LimitOffset - element.BaseOffset;
                var room = new RoomData
                {
                    ElementId = element.Id.Value,
                    Number = element.Number,
                    Name = element.Name,
                    LevelName = element.Level.Name,
                    AreaM2 = element.Area * SqFeetToM2,
                    HeightM = heightFt * FeetToM,
                };
                room.VolumeM3 = room.AreaM2 * room.HeightM;

                // Only the first boundary loop is examined. No loops at all yield an empty list,
                // so the room has no walls, perimeter or corners.
                var loop = element.GetBoundarySegments(new SpatialElementBoundaryOptions()).FirstOrDefault() ?? new List<BoundarySegment>();
                var exterior = new List<(XYZ Dir, double Length)>();
                foreach (var segment in loop)
                {
                    // Boundary segments whose element is not a Wall contribute nothing.
                    if (_doc.GetElement(segment.ElementId) is not Wall wall) continue;
                    var a = segment.GetCurve().GetEndPoint(0);
                    var b = segment.GetCurve().GetEndPoint(1);
                    var dir = (b - a).Normalize();
                    // The loop runs counter-clockwise, so the outside is on the right.
                    var outward = new XYZ(dir.Y, -dir.X, 0);
                    // The probe sits 1 ft outside the segment midpoint. Its Z is moved so that,
                    // for a level segment, it lands at the room's level elevation.
                    var probe = (a + b) / 2 + outward * 1.0 + new XYZ(0, 0, element.Level.Elevation - a.Z);
                    // A probe inside any other collected room marks the wall as interior. Rooms
                    // not passed to Collect are not checked, so walls facing them count as
                    // exterior.
                    if (all.Any(r => r != element && Holds(r, probe))) continue;

                    var lengthFt = a.DistanceTo(b);
                    exterior.Add((dir, lengthFt));
                    // The azimuth is in degrees, measured from the model +Y axis toward +X.
                    // Example: outward (0, −1) gives 180, and (1, 0) gives 90.
                    var azimuth = Math.Atan2(outward.X, outward.Y) * 180.0 / Math.PI;
                    var direction = OrientationCalculator.FromAzimuth(azimuth);
                    double insertsM2 = 0;
                    // All windows and doors in the document are filtered on each pass, keeping
                    // those hosted by this wall.
                    foreach (var insert in new FilteredElementCollector(_doc).WherePasses(new ElementMulticategoryFilter(new[] { BuiltInCategory.OST_Windows, BuiltInCategory.OST_Doors }))
                                 .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(w => w.Host == wall))
                    {
                        // Width and height are read from the instance parameter, then the type
                        // parameter, else 0. Example: 4 ft × 5 ft = 20 ft² ≈ 1.86 m².
                        var areaM2 = Size(insert, "Ширина") * Size(insert, "Высота") * SqFeetToM2;
                        insertsM2 += areaM2;
                        // The Doors category becomes Door. Any other insert from the filter
                        // becomes Window.
                        var insertKind = insert.Category.BuiltInCategory == BuiltInCategory.OST_Doors ? EnvelopeKind.Door : EnvelopeKind.Window;
                        room.Surfaces.Add(Surface(insert, insertKind, Adjacency.Outdoor, direction, areaM2, result));
                    }
                    // Gross area uses segment length and room height. Example: 16.4 ft × 9.84 ft ≈
                    // 15.0 m², minus a 1.86 m² window leaves about 13.1 m². Surface clamps a
                    // negative result to 0.
                    var wallM2 = lengthFt * heightFt * SqFeetToM2 - insertsM2;
                    // A level strictly below the ground elevation makes a GroundWall. A level
                    // exactly at ground stays Wall.
                    var kind = element.Level.Elevation * FeetToM < _settings.GroundElevationM ? EnvelopeKind.GroundWall : EnvelopeKind.Wall;
                    var surface = Surface(wall, kind, kind == EnvelopeKind.GroundWall ? Adjacency.Ground : Adjacency.Outdoor, direction, wallM2, result);
                    // Bottom and top elevations are level elevation plus base and limit offsets,
                    // converted to metres.
                    surface.BottomElevationM = (element.Level.Elevation + element.BaseOffset) * FeetToM;
                    surface.TopElevationM = (element.Level.Elevation + element.LimitOffset) * FeetToM;
                    room.Surfaces.Add(surface);
                }

                // The perimeter sums exterior segments only.
                room.ExteriorPerimeterM = exterior.Sum(e => e.Length) * FeetToM;
                // A corner is where two exterior walls of different directions follow each other.
                for (var i = 0; i < exterior.Count && exterior.Count > 1; i++)
                    if (exterior[i].Dir.DotProduct(exterior[(i + 1) % exterior.Count].Dir) < 0.5) room.ExternalCornerCount++;
                // Directions are rounded to 3 decimals before Distinct. Collinear segments
                // therefore count as one orientation.
                room.IsCorner = exterior.Select(e => (Math.Round(e.Dir.X, 3), Math.Round(e.Dir.Y, 3))).Distinct().Count() >= 2;

                // Unlike the wall test, this test includes a level exactly at ground. The floor
                // area equals the room area.
                if (element.Level.Elevation * FeetToM <= _settings.GroundElevationM)
                    room.Surfaces.Add(new EnvelopeSurface
                    {
                        ElementId = element.Id.Value, ElementName = "Пол по грунту", TypeName = "Пол по грунту",
                        Kind = EnvelopeKind.GroundFloor, Adjacency = Adjacency.Ground, AreaM2 = room.AreaM2,
                    });
                // Only rooms on the highest level get a roof, compared in feet. Both the ground
                // floor and the roof carry the room's own element id.
                if (element.Level.Elevation >= topElevation)
                    room.Surfaces.Add(new EnvelopeSurface
                    {
                        ElementId = element.Id.Value, ElementName = "Покрытие", TypeName = "Покрытие",
                        Kind = EnvelopeKind.Roof, Adjacency = Adjacency.Outdoor, AreaM2 = room.AreaM2,
                    });
                result.Rooms.Add(room);
            }
            return result;
        }

        /// <summary>
        /// Spaces and rooms use their own point tests. Any other spatial element never holds the
        /// point.
        /// </summary>
        private static bool Holds(SpatialElement element, XYZ point) => element switch
        {
            Space space => space.IsPointInSpace(point),
            Room room => room.IsPointInRoom(point),
            _ => false,
        };

        /// <summary>
        /// The value is returned in Revit internal units, feet.
        /// </summary>
        private static double Size(FamilyInstance instance, string name) =>
            instance.LookupParameter(name)?.AsDouble() ?? instance.Symbol?.LookupParameter(name)?.AsDouble() ?? 0.0;

        /// <summary>
        /// Thermal data is stored only the first time an element id is seen. The returned surface's
        /// area is clamped to at least 0.
        /// </summary>
        private EnvelopeSurface Surface(Element element, EnvelopeKind kind, Adjacency adjacency, CardinalDirection direction,
            double areaM2, RoomCollectionResult result)
        {
            var type = _doc.GetElement(element.GetTypeId());
            var typeName = type?.Name ?? element.Name;
            // Later segments or rooms using the same element reuse the first entry.
            if (!result.ThermalData.ContainsKey(element.Id.Value))
            {
                // The explicit R comes from the type. The shared-parameter R comes from the type,
                // or from the element when the type lacks the parameter or is missing.
                result.ThermalData[element.Id.Value] = new ThermalData(typeName,
                    Positive(type?.LookupParameter("Сопротивление теплопередаче (R)")),
                    Positive(type?.LookupParameter(HeatBalanceParameterNames.ResistanceParameter)
                             ?? element.LookupParameter(HeatBalanceParameterNames.ResistanceParameter)),
                    Layers(type as HostObjAttributes));
                // Elements without a type get no cache key.
                if (type != null) result.TypeCacheKeys[element.Id.Value] = type.Id.Value.ToString();
            }
            return new EnvelopeSurface
            {
                ElementId = element.Id.Value, ElementName = element.Name, TypeName = typeName,
                Kind = kind, Adjacency = adjacency, Direction = direction, AreaM2 = Math.Max(0.0, areaM2),
            };
        }

        /// <summary>
        /// A missing parameter, one without a value, or a value ≤ 0 all give null.
        /// </summary>
        private static double? Positive(Parameter p) => p != null && p.HasValue && p.AsDouble() > 0 ? p.AsDouble() : null;

        /// <summary>
        /// Слои типа стены, пола или крыши: толщина и теплопроводность материала (у Revit — кг·фут/(с³·К),
        /// то есть Вт/(м·К), делённые на 0,3048). Материал без теплового ресурса — λ не задана.
        /// </summary>
        private List<MaterialLayer> Layers(HostObjAttributes type) => type?.GetCompoundStructure()?.GetLayers().Select(layer =>
        {
            // Without a material the name is empty. Without a thermal asset the conductivity is
            // null. A null type or a type with no compound structure makes Layers return null
            // rather than an empty list.
            var material = _doc.GetElement(layer.MaterialId) as Material;
            var asset = (_doc.GetElement(material?.ThermalAssetId) as PropertySetElement)?.GetThermalAsset();
            return new MaterialLayer
            {
                MaterialName = material?.Name ?? string.Empty, ThicknessM = layer.Width * FeetToM,
                ConductivityWmK = asset?.ThermalConductivity * FeetToM,
            };
        }).ToList();

        /// <summary>
        /// Holds one element's thermal data, handed out through IElementThermalData; its values are
        /// fixed at construction.
        /// </summary>
        private sealed class ThermalData : IElementThermalData
        {
            public ThermalData(string typeName, double? explicitR, double? sharedR, IReadOnlyList<MaterialLayer> layers)
            {
                TypeName = typeName;
                ExplicitResistanceM2KW = explicitR;
                SharedParameterResistanceM2KW = sharedR;
                Layers = layers;
            }

            public string TypeName { get; }
            public double? ExplicitResistanceM2KW { get; }
            public IReadOnlyList<MaterialLayer> Layers { get; }
            public double? SharedParameterResistanceM2KW { get; }
        }
    }
}
