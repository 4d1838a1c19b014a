/*
 * Places a room's section views side by side on a Revit sheet as one horizontal band, then marks
 * the junctions between neighbouring views. PlaceRoom picks, reuses or creates the sheet and
 * creates every viewport at a single point. After a regenerate it builds slots whose size is each
 * crop divided by its view scale, and ShelfPacker positions them alongside the rectangles of other
 * viewports and schedules already on the sheet. The intended crop centres are stored in the
 * result, and AlignToCrops uses them to measure each viewport's real crop through the
 * model-to-sheet transforms and shift the viewport by the difference. Junction numbers and break
 * lines are drawn from the packed slot rectangles. Sheet and view failures become report warnings,
 * while lesser Revit failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Naming;
using LorroFen.Core.RoomElevations.Revit;

namespace LorroFen.Services.RoomElevations;

/// <summary>
/// Revit-реализация <see cref="ISheetLayoutService"/>: создание (или подготовка) листа,
/// размещение видов, выравнивание по crop, номера и линии стыков.
/// </summary>
public sealed class SheetLayoutService : ISheetLayoutService
{
    // Отступы ленты видов от рамки листа:
    private const double BandLeftMarginFt = 0.08202099737532809;
    private const double BandBottomMarginFt = 0.22965879265091863;
    /// <summary>
    /// Used by the hasTopEdge test: bands whose bottoms differ by at most this much, with a
    /// horizontal gap of at most this much, count as neighbours.
    /// </summary>
    private const double AbutEpsFt = 0.0016404199475065617; // 0.5 мм — считать «впритык»
    /// <summary>
    /// Used as the width of the empty spacer slot that is inserted whenever the contour (loop
    /// index) changes between consecutive views.
    /// </summary>
    private const double LoopGapFt = 0.03280839895013123; // доп. зазор между контурами (10 мм)
    private const double NumberAboveBandFt = 0.011482939632545932; // зазор между лентой и номером стыка (3.5 мм)

    /// <summary>
    /// Returns null when nothing is placed or no sheet is available. Otherwise it returns a result
    /// that may hold no viewports if every view was skipped or failed. It can advance
    /// options.NextSheetNumber through CreateNewSheet and updates report counters.
    /// </summary>
    public SheetPlacementResult? PlaceRoom(
        Document doc,
        RoomElevationData room,
        IReadOnlyList<SectionResult> sections,
        SheetOptions options,
        AnnotationOptions annotationOptions,
        ElevationReport report)
    {
        // NoSheets mode still continues when a replacement sheet id is set, so placement onto that
        // sheet happens regardless of mode.
        if (options.Mode == SheetPlacementMode.NoSheets && options.ReplaceSheetId == ElementId.InvalidElementId)
        {
            return null;
        }

        if (sections.Count == 0)
        {
            return null;
        }

        ViewSheet? sheet;
        try
        {
            // Order of choice: the replacement sheet is used if its id resolves to a ViewSheet.
            // Otherwise NewSheet mode creates a sheet and any other mode looks up ExistingSheetId.
            sheet = doc.GetElement(options.ReplaceSheetId) as ViewSheet
                ?? (options.Mode == SheetPlacementMode.NewSheet
                    ? CreateNewSheet(doc, room, options)
                    : doc.GetElement(options.ExistingSheetId) as ViewSheet);
        }
        catch (Exception ex)
        {
            // Any exception while creating or looking up the sheet is reported and ends this room
            // with no views placed.
            report.AddWarning($"{room.RoomRef}: лист не подготовлен ({ex.Message})");
            return null;
        }

        if (sheet == null)
        {
            report.AddWarning($"{room.RoomRef}: лист для размещения не найден");
            return null;
        }

        SheetPlacementResult result =
            new() { Sheet = sheet };

        // Низ рамки листа + поля — точка размещения первой полосы.
        XYZ bandOrigin = sheet.Id == options.ReplaceSheetId && options.ReplaceAnchor != null
            ? options.ReplaceAnchor
            : GetBandOrigin(doc, sheet);

        // Создаём все виды в одной точке; раскладка — после Regenerate.
        XYZ createPoint = bandOrigin;
        // Every viewport starts at bandOrigin. That is ReplaceAnchor only when the sheet is the
        // replacement sheet and an anchor is given; otherwise it is the title block corner plus
        // margins. The final positions come from the packer.
        List<(Viewport Vp, SectionResult Sec)> created = new();
        // When no type is configured and titles are hidden, the type is resolved from the first
        // viewport created and then reused for the remaining views.
        ElementId vpTypeId = options.ViewportTypeId;
        foreach (SectionResult sec in sections)
        {
            // A false result is reported as the view already being on a sheet, and that section
            // gets no viewport.
            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, sec.View.Id))
            {
                report.AddWarning($"{room.RoomRef}: вид «{sec.Name}» уже на листе — пропущен");

                continue;
            }

            try
            {
                Viewport vp = Viewport.Create(doc, sheet.Id, sec.View.Id, createPoint);
                if (vpTypeId == ElementId.InvalidElementId && !options.ShowViewTitles)
                {
                    // Без заголовка — тип с выключенным заголовком (если есть — используем; иначе создаём дубликат).
                    vpTypeId = FindOrCreateNoTitleType(doc, vp);
                }

                if (vpTypeId != ElementId.InvalidElementId)
                {
                    TryQuiet(() => vp.ChangeTypeId(vpTypeId));
                }

                // The created list keeps section order minus the skipped views. slot.Order indexes
                // this list, not sections.
                created.Add((vp, sec));
            }
            catch (Exception ex)
            {
                report.AddWarning($"{room.RoomRef}: вид «{sec.Name}» не размещён ({ex.Message})");
            }
        }

        if (created.Count == 0)
        {
            // The sheet is returned with empty Viewports and CropCenters, so AlignToCrops returns
            // at once for it.
            return result;
        }

        // Regenerates so the new viewports and their type changes are current before outlines and
        // sizes are read.
        doc.Regenerate();

        // Под заголовок — доп. поле под viewport'ом.
        double labelMargin = options.ShowViewTitles ? options.LabelMarginFt : 0;

        // Занятость листа (другие viewports/спецификации) — новые двигаем в первый свободный «ярус».
        List<Rect2> occupied = CollectOccupied(doc, sheet, created.Select(c => c.Vp.Id).ToHashSet());

        // Слоты видов; между контурами — пустой слот-зазор.
        List<ViewportSlot> slots = new();
        // Example: loop indices 0, 0, 1 give slots [0, 1, spacer, 2]. The spacer has Order -1 and
        // is removed after packing.
        for (int i = 0; i < created.Count; i++)
        {
            SectionResult sec = created[i].Sec;
            if (i > 0 && sec.Face.LoopIndex != created[i - 1].Sec.Face.LoopIndex)
            {
                slots.Add(new ViewportSlot { Order = -1, Width = LoopGapFt, Height = 0 });
            }

            // Slot sizes are in sheet space: a 10 ft crop at scale 50 gives 0.2 ft. A scale of
            // zero or below falls back to 50.
            int viewScale = sec.View.Scale > 0 ? sec.View.Scale : 50;
            slots.Add(new ViewportSlot
            {
                Order = i,
                Width = sec.CropWidthFt / viewScale,
                Height = (sec.CropHeightFt / viewScale) + labelMargin // crop + подпись под видом
            });
        }

        // The packing band is as tall as the tallest slot.
        double shelfHeight = 0;
        foreach (ViewportSlot s in slots)
        {
            if (s.Height > shelfHeight)
            {
                shelfHeight = s.Height;
            }
        }

        // The 1,000,000 ft width leaves the band effectively unbounded to the right. The packer
        // also gets the gap and the occupied rectangles.
        ShelfPacker packer = new(new Rect2(bandOrigin.X, bandOrigin.Y, bandOrigin.X + 1_000_000, bandOrigin.Y + shelfHeight),
            options.GapFt, occupied);
        // Spacer slots are dropped here, so they only affect the positions of the real views.
        List<ViewportSlot> placed = packer.Pack(slots).Where(s => s.Order >= 0).ToList();

        foreach (ViewportSlot slot in placed)
        {
            Viewport vp = created[slot.Order].Vp;
            // The slot height includes labelMargin under the crop, so the crop centre sits half a
            // margin above the slot centre. Example: slot centre y 1.00 and margin 0.04 give a
            // crop centre at y 1.02.
            XYZ cropCenter = new(slot.Center.X, slot.Center.Y + (labelMargin / 2), 0); // центр crop без поля подписи
            TryQuiet(() => vp.SetBoxCenter(cropCenter));
            result.Viewports.Add(vp);
            // SetBoxCenter moves the viewport box, whose centre can differ from the crop centre.
            // These stored targets let AlignToCrops correct the difference later.
            result.CropCenters[vp.Id] = cropCenter;
        }

        // Counts only viewports that were packed and recorded.
        report.ViewsPlacedOnSheet += result.Viewports.Count;

        // Стыки: номера над лентой и линии по краям видов.
        if (annotationOptions.ShowViewCornerNumbers || annotationOptions.ShowViewBreakLines)
        {
            // A failure part-way through leaves any annotations already drawn, and the viewports
            // stay placed.
            TryQuiet(() => DrawJunctionAnnotations(doc, sheet, created, placed, annotationOptions, labelMargin));
        }

        return result;
    }

    /// <summary>
    /// Second pass over a PlaceRoom result: each viewport is moved so that its measured crop centre
    /// matches the stored target.
    /// </summary>
    public void AlignToCrops(Document doc, SheetPlacementResult placement)
    {
        if (placement.CropCenters.Count == 0)
        {
            return;
        }

        // Regenerates so box centres and sheet transforms reflect the moves made in PlaceRoom.
        doc.Regenerate();
        bool moved = false;
        foreach (Viewport vp in placement.Viewports)
        {
            if (!placement.CropCenters.TryGetValue(vp.Id, out XYZ desired))
            {
                continue;
            }

            // Viewports whose crop cannot be measured keep their packed position.
            XYZ? actual = CropCenterOnSheet(doc, vp, placement);
            if (actual == null)
            {
                continue;
            }

            // Example: desired (1.00, 0.50) and actual (0.98, 0.53) give a delta of (0.02, -0.03).
            // The whole box is shifted by that amount.
            XYZ delta = new(desired.X - actual.X, desired.Y - actual.Y, 0);
            if (delta.GetLength() < 1e-6)
            {
                continue;
            }

            TryQuiet(() => vp.SetBoxCenter(vp.GetBoxCenter() + delta));
            moved = true;
        }

        // A regenerate is only needed when at least one viewport moved.
        if (moved)
        {
            doc.Regenerate();
        }
    }

    /// <summary>
    /// Centre of the rectangle from CropRectOnSheet, or null when that rectangle is null.
    /// </summary>
    private static XYZ? CropCenterOnSheet(Document doc, Viewport vp, SheetPlacementResult placement)
    {
        Rect2? rect = CropRectOnSheet(doc, vp);
        return rect is { } r ? new XYZ(r.CenterX, r.CenterY, 0) : null;
    }

    /// <summary>
    /// Фактический прямоугольник crop на листе (проекция углов crop-box через трансформы
    /// «модель→проекция→лист»). Для видов без активного crop или с несколькими
    /// трансформами проекции — null.
    /// </summary>
    internal static Rect2? CropRectOnSheet(Document doc, Viewport vp)
    {
        try
        {
            if (doc.GetElement(vp.ViewId) is not View view || !view.CropBoxActive)
            {
                return null;
            }

            BoundingBoxXYZ bb = view.CropBox;
            IList<TransformWithBoundary> projs = view.GetModelToProjectionTransforms();
            if (bb == null || projs.Count != 1)
            {
                return null; // segmented / 3D-with-projection — не мигрируем
            }

            // Composes model-to-projection with projection-to-sheet, so a single transform maps
            // model points onto the sheet.
            Transform m2s = vp.GetProjectionToSheetTransform().Multiply(projs[0].GetModelToProjectionTransform());
            // Crop box Min and Max are in the box's local coordinates, so bb.Transform first
            // brings them into model space.
            XYZ a = m2s.OfPoint(bb.Transform.OfPoint(bb.Min));
            XYZ b = m2s.OfPoint(bb.Transform.OfPoint(bb.Max));

            // Only two opposite corners are mapped. Min and Max put them back in order in case the
            // transforms flip an axis.
            return new Rect2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }
        catch
        {
            return null;
        }
    }

    // Номера стыков над лентой: левый = номер ЭТОГО вида, правый = номер СЛЕДУЮЩЕГО (для последнего — первый, кольцо).
    // Линии стыков — по правому краю каждого вида и по левому, если слева нет соседа впритык.
    private static void DrawJunctionAnnotations(
        Document doc,
        ViewSheet sheet,
        List<(Viewport Vp, SectionResult Sec)> created,
        List<ViewportSlot> placed,
        AnnotationOptions options,
        double labelMargin)
    {
        // Falls back to the document's default text type when the preferred type is not a valid
        // TextNoteType.
        ElementId textType = ResolveTextType(doc, options.CornerTagTextTypeId);
        GraphicsStyle? lineStyle = doc.GetElement(options.DetailLineStyleId) as GraphicsStyle;

        // Габарит ленты из размещённых слотов (без поля подписи).
        List<Rect2> bands = new(placed.Count);
        // Rebuilds the crop-only band from each slot. Example: centre y 1.00, height 0.34 and
        // margin 0.04 give y 1.02 and h 0.30, so the band spans 0.87 to 1.17.
        foreach (ViewportSlot slot in placed)
        {
            double y = slot.Center.Y + (labelMargin / 2), h = slot.Height - labelMargin;
            bands.Add(new Rect2(slot.Center.X - (slot.Width / 2), y - (h / 2), slot.Center.X + (slot.Width / 2), y + (h / 2)));
        }

        List<(TextNote Note, XYZ Target)> notes = new();

        for (int i = 0; i < placed.Count; i++)
        {
            Rect2 r = bands[i];
            int thisNum = created[placed[i].Order].Sec.Face.FaceNumber;
            RoomFace face = created[placed[i].Order].Sec.Face;
            // A positive NextFaceNumber wins. Otherwise the next created entry is used, and the
            // last one wraps to entry 0: with three entries, order 2 gives (2+1) % 3 = 0.
            int nextNum = face.NextFaceNumber > 0
                ? face.NextFaceNumber
                : created[(placed[i].Order + 1) % created.Count].Sec.Face.FaceNumber; // кольцо контура

            // hasTopEdge is false only when the previous band's bottom matches within tolerance
            // and its right edge touches this band's left edge. In that case the previous band's
            // right-edge number and line already mark this spot, so the left ones are skipped.
            bool hasTopEdge = i == 0 || (Math.Abs(bands[i - 1].MinY - r.MinY) > AbutEpsFt || r.MinX - bands[i - 1].MaxX > AbutEpsFt);
            double numY = r.MaxY + NumberAboveBandFt; // над верхом ленты (зазор — NumberAboveBandFt)

            if (options.ShowViewCornerNumbers && textType != ElementId.InvalidElementId)
            {
                if (hasTopEdge)
                {
                    AddNote(doc, sheet, textType, new XYZ(r.MinX, numY, 0), thisNum, notes);
                }

                AddNote(doc, sheet, textType, new XYZ(r.MaxX, numY, 0), nextNum, notes);
            }

            if (options.ShowViewBreakLines)
            {
                if (hasTopEdge)
                {
                    TrySheetLine(doc, sheet, r.MinX, r.MinY, r.MaxY, lineStyle);
                }

                TrySheetLine(doc, sheet, r.MaxX, r.MinY, r.MaxY, lineStyle);
            }
        }

        // The notes are laid out only after a regenerate, so their bounding boxes are read only
        // then.
        if (notes.Count > 0)
        {
            doc.Regenerate();
            foreach ((TextNote note, XYZ target) in notes)
            {
                TryQuiet(() => CenterNoteAt(note, sheet, target));
            }
        }
    }

    /// <summary>
    /// The note is inserted at the target and recentred later. A failed creation adds nothing to
    /// notes.
    /// </summary>
    private static void AddNote(Document doc, ViewSheet sheet, ElementId textType, XYZ target, int number,
        List<(TextNote Note, XYZ Target)> notes)
    {
        try
        {
            TextNote note = TextNote.Create(doc, sheet.Id, target, number.ToString(), textType);
            notes.Add((note, target));
        }
        catch
        {
            // ignore
        }
    }

    // Центрирует текст на целевой точке по фактическому габариту (после Regenerate).
    private static void CenterNoteAt(TextNote note, View view, XYZ target)
    {
        // With no bounding box, the note stays at its insertion point.
        BoundingBoxXYZ? box = note.get_BoundingBox(view);
        if (box == null)
        {
            return;
        }

        XYZ center = (box.Min + box.Max) / 2;
        XYZ delta = new(target.X - center.X, target.Y - center.Y, 0);
        if (delta.GetLength() > 1e-9)
        {
            note.Coord += delta;
        }
    }

    private static void TrySheetLine(Document doc, ViewSheet sheet, double x, double yBottom, double yTop, GraphicsStyle? style)
    {
        try
        {
            // Bands of zero or negative height get no line.
            if (yTop - yBottom < 1e-9)
            {
                return;
            }

            Line line = Line.CreateBound(new XYZ(x, yBottom, 0), new XYZ(x, yTop, 0));
            DetailCurve dc = doc.Create.NewDetailCurve(sheet, line);
            if (style != null)
            {
                TryQuiet(() => dc.LineStyle = style);
            }
        }
        catch
        {
            // ignore
        }
    }

    private static ElementId ResolveTextType(Document doc, ElementId preferred)
    {
        return preferred != ElementId.InvalidElementId && doc.GetElement(preferred) is TextNoteType
            ? preferred
            : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
    }

    /// <summary>
    /// Creates the sheet with the configured title block, then fills the number and name templates
    /// from room tokens.
    /// </summary>
    private static ViewSheet CreateNewSheet(Document doc, RoomElevationData room, SheetOptions options)
    {
        ViewSheet sheet = ViewSheet.Create(doc, options.TitleBlockTypeId);

        // Токен «Лист» — порядковый номер листа из настроек.
        Dictionary<string, string> tokens = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Номер"] = room.Number,
            ["Имя"] = room.Name,
            ["Уровень"] = room.LevelName,
            ["Лист"] = options.NextSheetNumber.ToString(),
        };
        // The counter advances even if naming later fails, so each created sheet consumes one
        // sequence number.
        options.NextSheetNumber++;
        // Room tokens override built-in tokens with the same key, compared without regard to case.
        foreach (KeyValuePair<string, string> t in room.Tokens)
        {
            tokens[t.Key] = t.Value;
        }

        // Токены {ИмяПараметра} помещения из шаблонов номера и имени.
        AddRoomParamTokens(room, options.NumberTemplate, tokens);
        AddRoomParamTokens(room, options.NameTemplate, tokens);

        // Existing sheet numbers are collected without regard to case and passed with the
        // generated number to Uniquify.
        HashSet<string> taken = new(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
        string number = ViewNameBuilder.Sanitize(ViewNameBuilder.ApplyTemplate(options.NumberTemplate, tokens));
        number = ViewNameBuilder.Uniquify(number, taken);

        // If setting the number or name fails, the sheet keeps whatever values Revit assigned on
        // creation.
        TryQuiet(() => sheet.SheetNumber = number);
        TryQuiet(() => sheet.Name = ViewNameBuilder.Sanitize(ViewNameBuilder.ApplyTemplate(options.NameTemplate, tokens)));

        return sheet;
    }

    /// <summary>
    /// Scans the template for {Key} pairs. Example: for "A-{Номер}-{Finish}", Номер is already a
    /// token and is skipped, while Finish is looked up as a room parameter. Scanning stops at an
    /// unmatched brace, and empty keys are ignored.
    /// </summary>
    private static void AddRoomParamTokens(RoomElevationData room, string template, Dictionary<string, string> tokens)
    {
        int i = 0;
        while (i < template.Length)
        {
            int open = template.IndexOf('{', i);
            if (open < 0)
            {
                break;
            }

            int close = template.IndexOf('}', open + 1);
            if (close < 0)
            {
                break;
            }

            string key = template.Substring(open + 1, close - open - 1).Trim();
            i = close + 1;
            if (key.Length == 0 || tokens.ContainsKey(key))
            {
                continue;
            }

            try
            {
                Parameter? p = room.Source.LookupParameter(key);
                if (p != null && p.HasValue)
                {
                    // String parameters use their raw text; other storage types use the formatted
                    // display value. Parameters that are missing or have no value add no token.
                    tokens[key] = p.StorageType == StorageType.String ? p.AsString() ?? string.Empty : p.AsValueString() ?? string.Empty;
                }
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>Низ (левый) рамки листа + поля — точка размещения первой полосы видов.</summary>
    private static XYZ GetBandOrigin(Document doc, ViewSheet sheet)
    {
        // Without a title block, the margins are measured from the sheet origin.
        double x = 0;
        double y = 0;
        // Takes the first title block instance on the sheet and measures its box in sheet
        // coordinates.
        BoundingBoxXYZ? tb = new FilteredElementCollector(doc, sheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement()?.get_BoundingBox(sheet);

        if (tb != null)
        {
            x = tb.Min.X;
            y = tb.Min.Y;
        }

        return new XYZ(x + BandLeftMarginFt, y + BandBottomMarginFt, 0);
    }

    // Занятость листа: размещённые виды и спецификации.
    private static List<Rect2> CollectOccupied(Document doc, ViewSheet sheet, HashSet<ElementId> ownViewports)
    {
        List<Rect2> rects = new();
        foreach (Viewport vp in new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(Viewport)).Cast<Viewport>())
        {
            // The viewports just created are excluded so they do not count as obstacles to their
            // own placement.
            if (ownViewports.Contains(vp.Id))
            {
                continue;
            }

            try
            {
                Outline o = vp.GetBoxOutline();
                rects.Add(new Rect2(o.MinimumPoint.X, o.MinimumPoint.Y, o.MaximumPoint.X, o.MaximumPoint.Y));
            }
            catch
            {
                // без контура — игнор
            }
        }

        foreach (ScheduleSheetInstance ssi in new FilteredElementCollector(doc, sheet.Id)
            .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
        {
            // Schedules are measured by their bounding box in the sheet view; those without a box
            // are ignored.
            BoundingBoxXYZ? bb = ssi.get_BoundingBox(sheet);

            if (bb != null)
            {
                rects.Add(new Rect2(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y));
            }
        }

        return rects;
    }

    // Тип viewport'а с выключенным заголовком (параметр показа заголовка = 0).
    private static ElementId FindOrCreateNoTitleType(Document doc, Viewport vp)
    {
        try
        {
            const BuiltInParameter showLabel = BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL;
            // Reuses the first valid viewport type whose label parameter is already 0.
            foreach (ElementId typeId in vp.GetValidTypes())
            {
                if ((doc.GetElement(typeId) as ElementType)?.get_Parameter(showLabel) is Parameter p
                    && p.AsInteger() == 0)
                {
                    return typeId;
                }
            }

            // Нет готового — дублируем текущий тип и выключаем заголовок.
            if (doc.GetElement(vp.GetTypeId()) is ElementType current)
            {
                // When no such type exists, the current type is duplicated under a fixed name.
                ElementId? dup = current.Duplicate("LorroFen Развёртка (без заголовка)")?.Id;
                Parameter? p = dup != null ? doc.GetElement(dup)?.get_Parameter(showLabel) : null;
                if (p != null && !p.IsReadOnly)
                {
                    // The parameter is set only when it exists and is writable. The duplicate's id
                    // is returned either way.
                    p.Set(0);
                }

                return dup ?? ElementId.InvalidElementId;
            }
        }
        catch
        {
            // некорректный тип — игнор
        }

        return ElementId.InvalidElementId;
    }

    /// <summary>
    /// Runs the action and swallows any exception, so callers continue with partial results.
    /// </summary>
    private static void TryQuiet(Action action)
    {
        try
        {
            action();
        }
        catch
        {
            // не-критично
        }
    }
}
