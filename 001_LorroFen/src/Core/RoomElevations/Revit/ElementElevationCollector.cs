using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Revit
{
    /// <summary>
    /// Грани разверток стен (ленты смежных стен) и колонн (свободные стороны) в координатах хоста.
    /// </summary>
    public sealed class ElementElevationCollector
    {
        /// <summary>Концы стен ближе этого сшиваются в одну ленту.</summary>
        private const double ChainToleranceFt = 0.05;

        /// <summary>Насколько за гранью колонны ищется стена.</summary>
        private const double WallProbeFt = 0.05;

        private readonly BoundaryOptions _options;
        private readonly ElevationReport _report;

        public ElementElevationCollector(BoundaryOptions options, ElevationReport report)
        {
            _options = options;
            _report = report;
        }

        /// <summary>Одна развертка на каждую ленту стен; Source — первая стена ленты из выбора.</summary>
        public List<RoomElevationData> CollectWalls(IReadOnlyList<WallPick> picks)
        {
            var inputs = new List<WallInput>();
            var byInput = new Dictionary<WallInput, WallPick>();
            foreach (var pick in picks)
            {
                // Walls without a location curve are reported and left out of every chain.
                if (pick.Wall.Location is not LocationCurve lc)
                {
                    _report.AddSkip(WallTitle(pick.Wall), SkipReason.NotARoom, "У стены нет линии привязки");
                    continue;
                }

                // Linked walls are moved into host coordinates, so chains can join walls from
                // different models.
                var transform = pick.Link?.GetTotalTransform() ?? Transform.Identity;
                var a = transform.OfPoint(lc.Curve.GetEndPoint(0));
                var b = transform.OfPoint(lc.Curve.GetEndPoint(1));
                // The wall's orientation points to its exterior side; the viewer stands on the picked side.
                var side = transform.OfVector(pick.Wall.Orientation);
                // Orientation is mapped by the link transform and its Z is dropped, so the normal
                // lies in plan.
                var normal = new Vec2(side.X, side.Y).Normalized() * (pick.Exterior ? 1 : -1);
                var input = new WallInput
                {
                    Id = pick.Wall.Id.Value,
                    A = new Vec2(a.X, a.Y),
                    B = new Vec2(b.X, b.Y),
                    Normal = normal,
                    FaceOffset = pick.Wall.Width / 2,
                };
                inputs.Add(input);
                byInput[input] = pick;
            }

            var result = new List<RoomElevationData>();
            foreach (var chain in WallChains.Build(inputs, ChainToleranceFt))
            {
                // Chains hold the inputs themselves or reversed copies with the same id and normal.
                var walls = chain.Walls
                    .Select(w => byInput.FirstOrDefault(kv => kv.Key.Id == w.Id && kv.Key.Normal.Equals(w.Normal)).Value)
                    .ToList();
                // The chain's first wall gives the elevation its title, number and level.
                var source = walls[0];
                var data = new RoomElevationData
                {
                    Kind = ElevationKind.Wall,
                    Source = source.Wall,
                    RoomDoc = source.Wall.Document,
                    SourceLink = source.Link,
                    Number = source.Wall.Id.Value.ToString(),
                    Name = source.Wall.Name,
                    LevelName = (source.Wall.Document.GetElement(source.Wall.LevelId) as Level)?.Name ?? string.Empty,
                    OpenChain = !chain.Closed,
                };

                // Faces, chain.Walls and walls share one index, so face i belongs to wall i.
                for (var i = 0; i < chain.Faces.Count; i++)
                {
                    var segment = chain.Faces[i];
                    var pick = walls[i];
                    // Each face takes its own wall's height, so faces of one chain can differ in
                    // height.
                    var (bottom, top) = Heights(pick.Wall, pick.Link);
                    // Both ends sit at the bottom; the height travels in BottomZ and TopZ.
                    var p0 = new XYZ(segment.P0.X, segment.P0.Y, bottom);
                    var p1 = new XYZ(segment.P1.X, segment.P1.Y, bottom);
                    data.Faces.Add(new RoomFace
                    {
                        P0 = p0,
                        P1 = p1,
                        RightDir = (p1 - p0).Normalize(),
                        InwardNormal = new XYZ(chain.Walls[i].Normal.X, chain.Walls[i].Normal.Y, 0),
                        BottomZ = bottom,
                        TopZ = top,
                        Length = p0.DistanceTo(p1),
                        FaceNumber = i + 1,
                        NextFaceNumber = i + 1 < chain.Faces.Count ? i + 2 : chain.Closed ? 1 : 0,
                        BoundingElementId = pick.Wall.Id,
                        BoundingDoc = pick.Wall.Document,
                        FromLink = pick.Link != null,
                    });
                }

                // Only the face start points are used, so the last face's end is not a vertex of
                // the polygon.
                data.SignedArea = ContourOrientation.SignedArea(chain.Faces.Select(f => f.P0).ToList());
                result.Add(data);
            }

            return result;
        }

        /// <summary>Четыре стороны колонны; стороны, прижатые к стене, пропускаются.</summary>
        public RoomElevationData? CollectColumn(FamilyInstance column, RevitLinkInstance link)
        {
            var title = ColumnTitle(column);
            // Only point-based columns are handled; other placements are reported and skipped.
            if (column.Location is not LocationPoint)
            {
                _report.AddSkip(title, SkipReason.NotARoom, "У колонны нет точки вставки");
                return null;
            }

            // With a null view the box is in the column's own model; its Z gives the height range.
            var box = column.get_BoundingBox(null);
            if (box == null)
            {
                _report.AddSkip(title, SkipReason.NotARoom, "У колонны нет габарита");
                return null;
            }

            // The section in the column's own axes: the points of its own geometry read back in them.
            var own = column.GetTransform();
            var inverse = own.Inverse;
            // Reading the points back through the inverse gives the section's extent in the
            // column's axes. A rotated column keeps its true width and depth, not the larger
            // axis-aligned box.
            var local = Points(column.get_Geometry(new Options())).Select(inverse.OfPoint).ToList();
            var min = new Vec2(local.Min(p => p.X), local.Min(p => p.Y));
            var max = new Vec2(local.Max(p => p.X), local.Max(p => p.Y));

            var transform = link?.GetTotalTransform() ?? Transform.Identity;
            var center = transform.OfPoint(own.Origin);
            var axisX = transform.OfVector(own.BasisX);
            var axisY = transform.OfVector(own.BasisY);
            var sides = ColumnFaces.Build(new Vec2(center.X, center.Y), new Vec2(axisX.X, axisX.Y),
                new Vec2(axisY.X, axisY.Y), min, max, _options.ViewUp);

            // A side is against a wall when a wall of the column's model holds a point just outside it.
            var walls = new FilteredElementCollector(column.Document).OfClass(typeof(Wall)).Cast<Wall>().ToList();
            // The probe is built in host coordinates and mapped back into the column's model,
            // where the wall lines are.
            var back = transform.Inverse;
            foreach (var side in sides)
            {
                // The probe is 0.05 ft outside the side's midpoint, so a wall touching the side
                // holds it.
                var probe = side.Midpoint + ColumnFaces.OutwardNormal(side) * WallProbeFt;
                // Holds reads only X and Y of this point; height is tested against the box range.
                var probeLocal = back.OfPoint(new XYZ(probe.X, probe.Y, box.Min.Z));
                if (walls.Any(w => Holds(w, probeLocal, box.Min.Z, box.Max.Z)))
                {
                    // Covered sides are still added as faces, but carry the skip reason.
                    side.Skip = SkipReason.AdjacentWall;
                }
            }

            ContourNormalizer.AssignFaceNumbers(sides, out var numbers);
            var following = IslandLoops.NextNumbers(sides, numbers);
            var bottom = transform.OfPoint(box.Min).Z;
            var top = transform.OfPoint(box.Max).Z;
            var data = new RoomElevationData
            {
                Kind = ElevationKind.Column,
                Source = column,
                RoomDoc = column.Document,
                SourceLink = link,
                Number = column.Id.Value.ToString(),
                Name = column.Name,
                LevelName = (column.Document.GetElement(column.LevelId) as Level)?.Name ?? string.Empty,
            };
            foreach (var side in sides)
            {
                var p0 = new XYZ(side.P0.X, side.P0.Y, bottom);
                var p1 = new XYZ(side.P1.X, side.P1.Y, bottom);
                // For a column the viewer stands outside the side, so the outward normal is stored
                // as the view normal.
                var outward = ColumnFaces.OutwardNormal(side);
                data.Faces.Add(new RoomFace
                {
                    P0 = p0,
                    P1 = p1,
                    RightDir = (p1 - p0).Normalize(),
                    InwardNormal = new XYZ(outward.X, outward.Y, 0),
                    BottomZ = bottom,
                    TopZ = top,
                    Length = p0.DistanceTo(p1),
                    FaceNumber = numbers.TryGetValue(side, out var number) ? number : 0,
                    NextFaceNumber = following.TryGetValue(side, out var next) ? next : 0,
                    BoundingElementId = column.Id,
                    BoundingDoc = column.Document,
                    FromLink = link != null,
                    Skip = side.Skip,
                });
            }

            data.SignedArea = ContourOrientation.SignedArea(sides.Select(s => s.P0).ToList());
            // The data is still returned when every side is covered; the report only records it.
            if (data.CreatableFaceCount == 0)
            {
                _report.AddSkip(title, SkipReason.AdjacentWall, "Все стороны колонны у стен");
            }

            return data;
        }

        public static string WallTitle(Wall wall) => $"{wall.Name} ({wall.Id.Value})";

        public static string ColumnTitle(FamilyInstance column) => $"{column.Name} ({column.Id.Value})";

        /// <summary>Вершины тел геометрии; экземпляры семейств — размещенные в модели.</summary>
        private static IEnumerable<XYZ> Points(GeometryElement geometry) =>
            geometry.SelectMany(o => o switch
            {
                Solid solid => solid.Edges.Cast<Edge>().SelectMany(e => e.Tessellate()),
                GeometryInstance instance => Points(instance.GetInstanceGeometry()),
                _ => Enumerable.Empty<XYZ>(),
            });

        /// <summary>Низ и верх стены по ее габариту, в координатах хоста.</summary>
        private static (double Bottom, double Top) Heights(Wall wall, RevitLinkInstance link)
        {
            var box = wall.get_BoundingBox(null);
            if (box == null)
            {
                // A wall without a bounding box gets zero height, so its face has BottomZ equal to
                // TopZ.
                return (0, 0);
            }

            var transform = link?.GetTotalTransform() ?? Transform.Identity;
            return (transform.OfPoint(box.Min).Z, transform.OfPoint(box.Max).Z);
        }

        /// <summary>Точка внутри тела прямой стены (по линии привязки и толщине) на высоте колонны.</summary>
        private static bool Holds(Wall wall, XYZ point, double bottom, double top)
        {
            // Only straight walls count; curved walls never hold a point.
            if (wall.Location is not LocationCurve { Curve: Line line })
            {
                return false;
            }

            var box = wall.get_BoundingBox(null);
            // Height ranges that only touch do not overlap. Without a box the height test is
            // skipped.
            if (box != null && (box.Max.Z <= bottom || box.Min.Z >= top))
            {
                return false;
            }

            var a = line.GetEndPoint(0);
            var b = line.GetEndPoint(1);
            var ab = new Vec2(b.X - a.X, b.Y - a.Y);
            var ap = new Vec2(point.X - a.X, point.Y - a.Y);
            var length2 = ab.LengthSquared;
            // A wall of near-zero length has no direction to project onto.
            if (length2 < 1e-12)
            {
                return false;
            }

            // t is the projection onto the location line. Points beyond either end are outside, so
            // end caps never hold.
            var t = ap.Dot(ab) / length2;
            if (t < 0 || t > 1)
            {
                return false;
            }

            // |ab × ap| / |ab| is the distance to the line. For ab=(10,0) and ap=(3,0.2): t=0.3
            // and distance 0.2, which is inside a 0.5 ft wall (half width 0.25).
            var distance = Math.Abs(ab.Cross(ap)) / Math.Sqrt(length2);
            return distance <= wall.Width / 2 + 1e-6;
        }
    }
}
