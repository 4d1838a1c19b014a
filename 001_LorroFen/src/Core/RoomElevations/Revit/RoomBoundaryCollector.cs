/*
 * Turns a Revit room's boundary into plan segments and then into the face list of a room
 * elevation. ReadLoops reads each boundary loop, flattens arcs into chords, snaps shared corners,
 * and moves the largest-area loop to the front. BuildPreview normalizes the outer ring and any
 * islands, gathers the room's doors, and lets the preview choose traversal and start corner from
 * the options. CollectContour stops there, for display in the room's own model coordinates.
 * Collect goes further: it numbers every ring, derives inward normals, maps each segment through
 * the link transform into host coordinates, and records skipped rooms in the shared
 * ElevationReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Revit
{
    /// <summary>
    /// Контур помещения из его границ: дуги → хорды, коллинеарные отрезки слиты, короткие помечены,
    /// кольца проемов, двери, обход и стартовый угол по настройкам. Превью — в координатах модели
    /// помещения; грани развертки — в координатах хоста.
    /// </summary>
    public sealed class RoomBoundaryCollector
    {
        /// <summary>Концы соседних граней ближе этого считаются одной вершиной.</summary>
        private const double JoinToleranceFt = 1e-6;

        /// <summary>
        /// The options are read-only and shared by every call made on this instance.
        /// </summary>
        private readonly BoundaryOptions _options;
        /// <summary>
        /// Receives every skip note across all rooms handled by this instance; Collect writes to
        /// it, CollectContour never does.
        /// </summary>
        private readonly ElevationReport _report;

        public RoomBoundaryCollector(BoundaryOptions options, ElevationReport report)
        {
            _options = options;
            _report = report;
        }

        /// <summary>Контур для окна: в собственных координатах помещения, с дверями и стартом.</summary>
        public RoomContourPreview CollectContour(Room room, RevitLinkInstance link)
        {
            var loops = ReadLoops(room);
            // A room with no usable loop gives null here, and unlike Collect nothing is written to
            // the report.
            if (loops.Count == 0)
            {
                return null;
            }

            return BuildPreview(room, link, loops);
        }

        /// <summary>Грани развертки помещения в координатах хоста; null — помещение пропущено.</summary>
        public RoomElevationData? Collect(Room room, RevitLinkInstance link)
        {
            // Trimmed so that an empty number or name leaves no stray space in the report label.
            var roomRef = (room.Number + " " + room.Name).Trim();
            if (room.Location == null)
            {
                _report.AddSkip(roomRef, SkipReason.RoomNotPlaced, "Помещение не размещено");
                return null;
            }

            // Revit reports zero area for a placed room that is not enclosed or is redundant, so
            // this test catches those after the placement check.
            if (room.Area <= 0)
            {
                _report.AddSkip(roomRef, SkipReason.RoomRedundant, "Помещение не окружено или избыточно");
                return null;
            }

            var loops = ReadLoops(room);
            if (loops.Count == 0)
            {
                _report.AddSkip(roomRef, SkipReason.RoomNotPlaced, "У помещения нет границ");
                return null;
            }

            // With islands turned off this only adds a note and the room is still collected;
            // BuildPreview leaves the islands list empty, so only the outer ring yields faces.
            if (loops.Count > 1 && !_options.IncludeIslands)
            {
                _report.AddSkip(roomRef, SkipReason.InnerLoop,
                    $"Внутренние контуры ({loops.Count - 1}) не развернуты: отключены в настройках");
            }

            var preview = BuildPreview(room, link, loops);
            // A host room gets the identity transform, so its faces keep model coordinates
            // unchanged.
            var transform = link?.GetTotalTransform() ?? Transform.Identity;
            // Faces sit at level elevation plus base offset, and a room without a level starts
            // from 0; the unbounded height is later added on top in Face to give TopZ.
            var bottom = (room.Level?.Elevation ?? 0) + room.BaseOffset;
            var height = room.UnboundedHeight;

            var data = new RoomElevationData
            {
                Kind = ElevationKind.Room,
                Room = room,
                Source = room,
                RoomDoc = room.Document,
                SourceLink = link,
                Number = room.Number ?? string.Empty,
                Name = room.Name ?? string.Empty,
                LevelName = room.Level?.Name ?? string.Empty,
            };
            // These keys are the tokens that name templates refer to, such as {Номер} in the
            // default view name.
            data.Tokens["Номер"] = data.Number;
            data.Tokens["Имя"] = data.Name;
            data.Tokens["Уровень"] = data.LevelName;

            // Outer ring first, then the islands; numbers run on across the rings.
            var rings = new List<List<Segment2>> { preview.Segments.ToList() };
            rings.AddRange(preview.Islands.Select(i => i.ToList()));
            // Numbering carries on across rings: if the outer ring takes five numbers, next
            // becomes 6 and the first island starts there.
            var next = 1;
            for (var loop = 0; loop < rings.Count; loop++)
            {
                var ring = rings[loop];
                ContourNormalizer.AssignFaceNumbers(ring, out var numbers, next);
                next += numbers.Count;
                // Face looks each segment up in this map to fill NextFaceNumber, using 0 where the
                // segment has no entry.
                var following = IslandLoops.NextNumbers(ring, numbers);
                // The ring's signed area is taken from segment start points; its sign tells the
                // normal helpers which way the ring runs.
                var area = ContourOrientation.SignedArea(ring.Select(s => s.P0).ToList());
                foreach (var s in ring)
                {
                    // Loop 0 is the outer ring, whose inside is the room; an island ring has the
                    // room outside it, so its faces take the island's outward normal instead.
                    var inward = loop == 0
                        ? InwardOfOuter(s, area)
                        : IslandLoops.OutwardNormal(s, area);
                    data.Faces.Add(Face(s, inward, loop, numbers, following, transform, bottom, height,
                        link != null, room.Document));
                }
            }

            // Recomputed from the transformed faces of loop 0, so the stored sign reflects host
            // orientation; a mirroring link transform flips it relative to the preview.
            data.SignedArea = ContourOrientation.SignedArea(
                data.Faces.Where(f => f.LoopIndex == 0).Select(f => new Vec2(f.P0.X, f.P0.Y)).ToList());
            return data;
        }

        private RoomContourPreview BuildPreview(Room room, RevitLinkInstance link, List<List<Segment2>> loops)
        {
            // The plan axes are host directions; a link room is drawn in its own coordinates.
            var inverse = link?.GetTotalTransform().Inverse;
            // Only the view axes are converted into link coordinates, so the preview geometry
            // itself never needs transforming.
            var right = ToLocal(_options.ViewRight, inverse);
            var up = ToLocal(_options.ViewUp, inverse);

            var outer = Normalize(loops[0]);
            // Islands that normalize to an empty list are dropped.
            var islands = _options.IncludeIslands
                ? loops.Skip(1).Select(Normalize).Where(l => l.Count > 0).ToList()
                : new List<List<Segment2>>();
            var preview = new RoomContourPreview(outer, Doors(room), StartCornerSource.TopLeft, right, up, islands);
            // ManualStart is optional; with no callback, null is passed and the start rule alone
            // decides the start corner.
            preview.Recompute(_options.Clockwise, _options.StartRule, _options.ManualStart?.Invoke(room, link));
            return preview;
        }

        private List<Segment2> Normalize(List<Segment2> loop)
        {
            // Collinear neighbours are merged before the length test, so two short pieces on one
            // straight line are judged as a single segment.
            var merged = ContourNormalizer.MergeCollinear(loop);
            ContourNormalizer.FlagShortSegments(merged, _options.MinSegmentLengthFt);
            return merged;
        }

        /// <summary>Кольца границ в координатах модели помещения; внешнее — первое (наибольшее по площади).</summary>
        private List<List<Segment2>> ReadLoops(Room room)
        {
            var result = new List<List<Segment2>>();
            // Default boundary options are used; a null result means the room has no loops at all.
            var boundary = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
            if (boundary == null)
            {
                return result;
            }

            foreach (var loop in boundary)
            {
                var segments = new List<Segment2>();
                foreach (var bs in loop)
                {
                    var bounding = room.Document.GetElement(bs.ElementId);
                    foreach (var s in Flatten(bs.GetCurve()))
                    {
                        // The bounding element id and its link flag are copied onto every chord of
                        // the curve, so all chords of one arc point back to the same element.
                        s.BoundingElementId = bs.ElementId.Value;
                        s.FromLink = bounding is RevitLinkInstance;
                        segments.Add(s);
                    }
                }

                // A loop left with fewer than two segments after closing cannot form a ring and is
                // dropped.
                Close(segments);
                if (segments.Count >= 2)
                {
                    result.Add(segments);
                }
            }

            // Revit gives the outer loop first; the largest area decides when it does not.
            var outer = result.OrderByDescending(l => Math.Abs(ContourOrientation.SignedArea(l.Select(s => s.P0).ToList())))
                .FirstOrDefault();
            // The ranking uses absolute area, so loop orientation does not matter; if the first
            // loop already has the largest area, the list stays in Revit's order.
            if (outer != null && result[0] != outer)
            {
                result.Remove(outer);
                result.Insert(0, outer);
            }

            return result;
        }

        /// <summary>Отрезок — как есть, дуга — хордами по допуску или по числу, прочее — хордой.</summary>
        private IEnumerable<Segment2> Flatten(Curve curve)
        {
            var p0 = curve.GetEndPoint(0);
            var p1 = curve.GetEndPoint(1);
            // Arcs are chordized; lines and every other curve type become a single chord between
            // their end points.
            if (curve is Arc arc)
            {
                var center = new Vec2(arc.Center.X, arc.Center.Y);
                var a0 = Math.Atan2(p0.Y - center.Y, p0.X - center.X);
                var a1 = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
                // The sweep runs from the first end to the second, counter-clockwise when the arc's
                // normal points up.
                var sweep = a1 - a0;
                // Atan2 returns angles in (-π, π], so the raw difference is wrapped to the arc's
                // turning direction: from 170° to -170° with the normal up, -340° becomes 20°;
                // with the normal down, from -10° to 10°, 20° becomes -340°.
                if (arc.Normal.Z >= 0)
                {
                    while (sweep <= 0) sweep += 2 * Math.PI;
                }
                else
                {
                    while (sweep >= 0) sweep -= 2 * Math.PI;
                }

                // With UseArcSag on, the chord count keeps each chord's sag within ArcSagFt for
                // this radius and sweep; otherwise every arc gets the same ArcSegmentCount.
                var count = _options.UseArcSag
                    ? ArcChordizer.ChordCountForSag(arc.Radius, sweep, _options.ArcSagFt)
                    : _options.ArcSegmentCount;
                var chords = ArcChordizer.Chordize(center, arc.Radius, a0, sweep, count);
                // The ends are taken from the curve itself so the chain meets its neighbours
                // exactly.
                chords[0].P0 = new Vec2(p0.X, p0.Y);
                chords[chords.Count - 1].P1 = new Vec2(p1.X, p1.Y);
                return chords;
            }

            return new[] { new Segment2(new Vec2(p0.X, p0.Y), new Vec2(p1.X, p1.Y)) };
        }

        /// <summary>Стыкует концы соседних граней точно, чтобы слияние и обход видели общую вершину.</summary>
        private static void Close(List<Segment2> segments)
        {
            // Near-zero segments are removed first, so that none of them can be the neighbour a
            // start point snaps to.
            segments.RemoveAll(s => s.Length < JoinToleranceFt);
            for (var i = 0; i < segments.Count; i++)
            {
                // The index wraps so the first segment snaps to the last one's end: with three
                // segments, i = 0 takes segments[2].
                var prev = segments[(i - 1 + segments.Count) % segments.Count];
                if (prev.P1.DistanceTo(segments[i].P0) < JoinToleranceFt)
                {
                    // Only the start point moves, onto the previous end, so the two segments share
                    // one exact point; gaps wider than the tolerance stay open.
                    segments[i].P0 = prev.P1;
                }
            }
        }

        /// <summary>Двери помещения (из него или в него), в координатах его модели.</summary>
        private static List<DoorCandidate> Doors(Room room)
        {
            var doors = new List<DoorCandidate>();
            foreach (var door in new FilteredElementCollector(room.Document)
                         .OfCategory(BuiltInCategory.OST_Doors)
                         .OfClass(typeof(FamilyInstance))
                         .Cast<FamilyInstance>())
            {
                var to = door.ToRoom?.Id;
                var from = door.FromRoom?.Id;
                // A door counts if this room is either its to-room or its from-room, compared by
                // id.
                if (to != room.Id && from != room.Id)
                {
                    continue;
                }

                // Doors without a point location are skipped.
                if (door.Location is not LocationPoint lp)
                {
                    continue;
                }

                // Width comes from the instance DOOR_WIDTH, else the type's DOOR_WIDTH, else the
                // type's FAMILY_WIDTH_PARAM, and is 0 if none exists; the last constructor
                // argument is true when this room is the door's to-room.
                var width = door.get_Parameter(BuiltInParameter.DOOR_WIDTH)
                            ?? door.Symbol?.get_Parameter(BuiltInParameter.DOOR_WIDTH)
                            ?? door.Symbol?.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM);
                doors.Add(new DoorCandidate(new Vec2(lp.Point.X, lp.Point.Y), width?.AsDouble() ?? 0, to == room.Id));
            }

            return doors;
        }

        private static RoomFace Face(Segment2 s, Vec2 inward, int loop, Dictionary<Segment2, int> numbers,
            Dictionary<Segment2, int> following, Transform transform, double bottom, double height, bool fromLink,
            Document doc)
        {
            // Both ends are placed at the bottom height in room coordinates and then mapped to
            // host, so BottomZ is taken from the transformed start point.
            var p0 = transform.OfPoint(new XYZ(s.P0.X, s.P0.Y, bottom));
            var p1 = transform.OfPoint(new XYZ(s.P1.X, s.P1.Y, bottom));
            // Segments missing from the number maps get 0; a bounding id of 0 marks a segment with
            // no bounding element and leaves BoundingDoc null.
            return new RoomFace
            {
                P0 = p0,
                P1 = p1,
                RightDir = (p1 - p0).Normalize(),
                InwardNormal = transform.OfVector(new XYZ(inward.X, inward.Y, 0)).Normalize(),
                BottomZ = p0.Z,
                TopZ = p0.Z + height,
                Length = p0.DistanceTo(p1),
                FaceNumber = numbers.TryGetValue(s, out var number) ? number : 0,
                NextFaceNumber = following.TryGetValue(s, out var next) ? next : 0,
                LoopIndex = loop,
                BoundingElementId = s.BoundingElementId != 0 ? new ElementId(s.BoundingElementId) : ElementId.InvalidElementId,
                BoundingDoc = s.BoundingElementId != 0 ? doc : null,
                IsArcChord = s.IsArcChord,
                FromLink = fromLink || s.FromLink,
                Skip = s.Skip,
            };
        }

        /// <summary>Нормаль внешнего кольца внутрь помещения: слева при обходе против часовой, иначе справа.</summary>
        private static Vec2 InwardOfOuter(Segment2 s, double signedArea)
        {
            // For a counter-clockwise ring (non-negative area) the room lies on the left, so
            // direction (1, 0) gives (0, 1); for a clockwise ring it gives (0, -1).
            var d = s.Direction;
            return signedArea >= 0 ? new Vec2(-d.Y, d.X) : new Vec2(d.Y, -d.X);
        }

        private static Vec2 ToLocal(Vec2 v, Transform inverse)
        {
            // Host rooms pass no inverse and keep their axes; OfVector ignores translation, so
            // only rotation or mirroring applies.
            if (inverse == null)
            {
                return v;
            }

            var local = inverse.OfVector(new XYZ(v.X, v.Y, 0));
            return new Vec2(local.X, local.Y);
        }
    }
}
