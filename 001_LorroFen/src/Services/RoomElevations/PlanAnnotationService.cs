/*
 * Marks a room's elevation faces on a plan view with detail lines along each face, face numbers as
 * text near their start corners, and fold lines from each corner to its number. Faces are handled
 * loop by loop. The corner uses the previous face's start, the corner itself and the face's end,
 * and the text is pushed out by a paper offset scaled to the plan. Skipped faces get nothing. Each
 * failed line or text becomes a report warning, and the rest still get placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>
    /// Пометки развертки на плане: номера граней у их начальных углов (снаружи контура по биссектрисе),
    /// линии граней и линии сгиба в углах — линии детализации вида.
    /// </summary>
    public sealed class PlanAnnotationService : IPlanAnnotationService
    {
        public void Annotate(Document doc, View planView, RoomElevationData room,
                             AnnotationOptions options, ElevationReport report)
        {
            // When none of the three marks is wanted, nothing is created.
            if (!options.PlaceCornerTags && !options.PlaceDetailLines && !options.PlaceFoldLines)
            {
                return;
            }

            // The offset is given on paper; the plan's scale turns it into model feet.
            var offset = options.TagOffsetFt * (planView.Scale > 0 ? planView.Scale : 1);
            // This is resolved once per room. A missing text type blocks only the numbers; lines
            // are still drawn.
            var textType = ResolveTextType(doc, options.CornerTagTextTypeId);
            if (options.PlaceCornerTags && textType == ElementId.InvalidElementId)
            {
                report.AddWarning($"{room.RoomRef}: в проекте нет типа текста — номера углов на плане не поставлены");
            }

            var lineStyle = doc.GetElement(options.DetailLineStyleId) as GraphicsStyle;
            // GroupBy keeps the faces' original order within each loop, and that order is treated
            // as the walk around the contour. The sign of the area from the start points gives the
            // loop's winding, which is passed to BisectorPlacer.
            foreach (var ring in room.Faces.GroupBy(f => f.LoopIndex).Select(g => g.ToList()))
            {
                var area = ContourOrientation.SignedArea(ring.Select(f => Flat(f.P0)).ToList());
                for (var i = 0; i < ring.Count; i++)
                {
                    var face = ring[i];
                    if (face.Skip != SkipReason.None)
                    {
                        continue;
                    }

                    if (options.PlaceDetailLines)
                    {
                        TryLine(doc, planView, face.P0, face.P1, lineStyle, report, room.RoomRef);
                    }

                    // An open wall chain has no corner before its first face.
                    if (i == 0 && room.OpenChain)
                    {
                        if (options.PlaceCornerTags && textType != ElementId.InvalidElementId)
                        {
                            TryText(doc, planView, face.P0, face.FaceNumber, textType, report, room.RoomRef);
                        }

                        continue;
                    }

                    // The index wraps, so in a closed loop of 4 faces, face 0 takes face 3 as
                    // prev. A skipped prev still supplies its start point.
                    var prev = ring[(i - 1 + ring.Count) % ring.Count];
                    var corner = Flat(face.P0);
                    var tag = BisectorPlacer.Place(Flat(prev.P0), corner, Flat(face.P1), offset, area);
                    // The placer works in 2D, so the face start's Z is put back on the tag point.
                    var tagPoint = new XYZ(tag.X, tag.Y, face.P0.Z);
                    if (options.PlaceCornerTags && textType != ElementId.InvalidElementId)
                    {
                        TryText(doc, planView, tagPoint, face.FaceNumber, textType, report, room.RoomRef);
                    }

                    if (options.PlaceFoldLines)
                    {
                        TryLine(doc, planView, face.P0, tagPoint, lineStyle, report, room.RoomRef);
                    }
                }
            }
        }

        /// <summary>
        /// Drops Z so that points can go to the 2D contour and bisector code.
        /// </summary>
        private static Vec2 Flat(XYZ p) => new Vec2(p.X, p.Y);

        private static ElementId ResolveTextType(Document doc, ElementId preferred)
        {
            // The preferred type is used only if it resolves to a text note type. Otherwise the
            // document's default is used, and that may be InvalidElementId.
            return preferred != ElementId.InvalidElementId && doc.GetElement(preferred) is TextNoteType
                ? preferred
                : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
        }

        private static void TryText(Document doc, View view, XYZ point, int number, ElementId textType,
            ElevationReport report, string roomRef)
        {
            try
            {
                // The number is placed as plain text at the point and centred on it.
                var note = TextNote.Create(doc, view.Id, point, number.ToString(), textType);
                note.HorizontalAlignment = HorizontalTextAlignment.Center;
            }
            catch (Exception ex)
            {
                report.AddWarning($"{roomRef}: номер {number} на плане не поставлен ({ex.Message})");
            }
        }

        private static void TryLine(Document doc, View view, XYZ a, XYZ b, GraphicsStyle lineStyle,
            ElevationReport report, string roomRef)
        {
            // Lines too short for Revit are left out quietly.
            if (a.DistanceTo(b) < 1e-3)
            {
                return;
            }

            try
            {
                // The end point is moved to the start's Z so the line lies in one horizontal
                // plane. For example, a at Z=0 and b at Z=3 gives a line at Z=0.
                var curve = doc.Create.NewDetailCurve(view, Line.CreateBound(a, new XYZ(b.X, b.Y, a.Z)));
                // With no style found, the new curve keeps its default line style.
                if (lineStyle != null)
                {
                    curve.LineStyle = lineStyle;
                }
            }
            catch (Exception ex)
            {
                report.AddWarning($"{roomRef}: линия на плане не построена ({ex.Message})");
            }
        }
    }
}
