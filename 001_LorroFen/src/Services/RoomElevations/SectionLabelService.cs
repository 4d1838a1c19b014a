using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>
    /// Подписи созданных видов разрезов: номера углов и штрихи границ на краю.
    /// И то и другое — элементы с привязкой к виду (<c>TextNote.Create(doc, viewId, ...)</c> /
    /// <c>NewDetailCurve(view, ...)</c>).
    /// </summary>
    public sealed class SectionLabelService : ISectionLabelService
    {
        /// <summary>
        /// Подпись стоит НАД рамкой обрезки (в аннотационной зоне).
        /// </summary>
        private const double AboveCropFt = 0.6561679790026247; // ≈ 200 мм

        /// <summary>Максимальный отступ подписи от бокового реза к фасаду — чтобы узкая грань не уезжала.</summary>
        private const double MaxEdgeInsetFt = 0.9842519685039369; // 300 мм

        /// <inheritdoc />
        public void LabelViews(
            Document doc,
            IReadOnlyList<SectionResult> sections,
            AnnotationOptions options,
            bool bothSides,
            SectionOffsets sectionOffsets,
            ElevationReport report)
        {
            // Returns without error when there are no sections or both label kinds are turned off.
            if (sections.Count == 0)
                return;

            bool wantCorners = options.ShowViewCornerNumbers;
            bool wantBreaks = options.ShowViewBreakLines;
            if (!wantCorners && !wantBreaks)
                return;

            ElementId textTypeId = ResolveTextType(doc, options.CornerTagTextTypeId);
            // If the style id does not resolve to a GraphicsStyle, this is null and lines keep
            // their default style.
            GraphicsStyle lineStyle = doc.GetElement(options.DetailLineStyleId) as GraphicsStyle;

            for (int i = 0; i < sections.Count; i++)
            {
                RoomFace face = sections[i].Face;
                ViewSection view = sections[i].View;

                int thisNumber = face.FaceNumber;
                // A positive NextFaceNumber from the face wins. Otherwise the next section in the
                // list is used, wrapping from the last section to the first; e.g. with 4 sections,
                // i=3 uses sections[0].
                int nextNumber = face.NextFaceNumber > 0
                    ? face.NextFaceNumber
                    : sections[(i + 1) % sections.Count].Face.FaceNumber;

                // Плоскость разреза смещена от грани внутрь комнаты; штрихи — по ней.
                XYZ inward = face.InwardNormal * sectionOffsets.WallOffset;
                XYZ fp0 = face.P0 + inward; // левый край рамки (по RightDir)
                XYZ fp1 = face.P1 + inward; // правый край рамки
                // Labels sit above the top of the crop box: face top, plus the upward box offset,
                // plus about 200 mm.
                double labelZ = face.TopZ + sectionOffsets.Up + AboveCropFt;
                // The inset is limited to a quarter of the face length and at most 300 mm. A 0.8
                // ft face gets 0.2 ft; a 10 ft face gets about 0.984 ft, so the two labels never
                // cross.
                double inset = Math.Min(MaxEdgeInsetFt, face.Length * 0.25);
                XYZ corner0 = fp0 + face.RightDir * inset; // над левым краем, чуть внутрь от угла фасада
                XYZ corner1 = fp1 - face.RightDir * inset;

                // Number labels are skipped entirely when no text type resolves. Edge lines do not
                // depend on this.
                if (wantCorners && textTypeId != ElementId.InvalidElementId)
                {
                    TryText(doc, view, corner0, labelZ, thisNumber, textTypeId, report);
                    // The right-edge label and edge line are drawn only when bothSides is set.
                    if (bothSides) // грань видна с двух комнат → «этот / соседний»
                        TryText(doc, view, corner1, labelZ, nextNumber, textTypeId, report);
                }

                if (wantBreaks)
                {
                    TryBreakLine(doc, view, fp0, face.BottomZ, face.TopZ, lineStyle);
                    if (bothSides)
                        TryBreakLine(doc, view, fp1, face.BottomZ, face.TopZ, lineStyle);
                }
            }
        }

        private static ElementId ResolveTextType(Document doc, ElementId preferred)
        {
            if (preferred != ElementId.InvalidElementId && doc.GetElement(preferred) is TextNoteType)
                return preferred;
            return doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
        }

        /// <summary>Номер угла — заметка, привязанная к виду, центрированная над гранью.</summary>
        private static void TryText(Document doc, View view, XYZ pos, double z, int number,
            ElementId textTypeId, ElevationReport report)
        {
            try
            {
                var note = TextNote.Create(doc, view.Id,
                    new XYZ(pos.X, pos.Y, z), number.ToString(), textTypeId);
                // Centering is best effort; if it fails, the note keeps its default alignment.
                try { note.HorizontalAlignment = HorizontalTextAlignment.Center; } catch { }
            }
            catch (Exception ex)
            {
                report.AddWarning($"Номер угла {number} на виде не поставлен ({ex.Message})");
            }
        }

        /// <summary>
        /// Вертикальный штрих на краю рамки — линия детализации вида от низа до верха грани.
        /// </summary>
        private static void TryBreakLine(Document doc, View view, XYZ onPlane,
            double bottomZ, double topZ, GraphicsStyle lineStyle)
        {
            try
            {
                var bottom = new XYZ(onPlane.X, onPlane.Y, bottomZ);
                var top = new XYZ(onPlane.X, onPlane.Y, topZ);
                // Faces with no height are skipped, because a bound line needs two distinct
                // points.
                if (bottom.DistanceTo(top) < 1e-6)
                    return;

                DetailCurve dc = doc.Create.NewDetailCurve(view, Line.CreateBound(bottom, top));
                if (lineStyle != null)
                {
                    try { dc.LineStyle = lineStyle; } catch { }
                }
            }
            catch
            {
                // Без штриха можно жить — вид создан.
            }
        }
    }
}
