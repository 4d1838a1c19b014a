/*
 * Measures tag family types and returns, per type id, the vertical extent of the visible text and
 * lines, whether there is a shelf line, the horizontal span of the lines and the font of each
 * visible text. Read groups the requested ids by family so that each family is opened for editing
 * only once. Inside one transaction that is always rolled back, it makes each type current,
 * regenerates the family, and has VisibleProfile scan the family's elements. Label reads each
 * text's box and type parameters. The family document is closed without saving, and types whose
 * families are skipped or have no visible text get no entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.GALVODOR.AutoTag
{
    // Габарит метки по X и параметры её шрифта, как они заданы в семействе марки.
    public sealed class TagLabelInfo
    {
        /// <summary>
        /// BoxMinX and BoxMaxX are in millimetres, because Label multiplies the feet values by
        /// 304.8.
        /// </summary>
        public double BoxMinX { get; set; }
        public double BoxMaxX { get; set; }
        public HorizontalTextAlignment Alignment { get; set; }

        /// <summary>Гарнитура текстового типа шаблона.</summary>
        public string Font { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the box, this stays in feet, as read from TEXT_SIZE; the log multiplies it by
        /// 304.8 to show millimetres.
        /// </summary>
        public double SizeFeet { get; set; }
        public double WidthScale { get; set; } = 1.0;
        public bool Bold { get; set; }
        public bool Italic { get; set; }

        /// <summary>Ключ шрифта: гарнитура, размер, растяжка, начертание.</summary>
        public string FontKey =>
            $"{Font}|{SizeFeet:0.######}|{WidthScale:0.###}|{Bold}|{Italic}";
    }

    // Видимый габарит типа марки, замеренный в семействе.
    public sealed class TagTypeProfile
    {
        // всё в мм, в координатах вида марки
        public double MinY { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// Example: MinY -1.5 and MaxY 3.0 give a Height of 4.5 mm.
        /// </summary>
        public double Height => MaxY - MinY;

        /// <summary>Шаблон рисует полку — горизонтальную линию на уровне начала координат.</summary>
        public bool HasShelf { get; set; }

        /// <summary>Горизонтальный размах видимых линий: от левого до правого конца.</summary>
        public double? LinesMinX { get; set; }
        /// <summary>
        /// Both stay null when no line was counted, which includes a template with only text.
        /// </summary>
        public double? LinesMaxX { get; set; }

        /// <summary>
        /// Габарит и шрифт каждой видимой метки шаблона.
        /// </summary>
        public List<TagLabelInfo> Labels { get; } = new();
    }

    // Замер типов марок: семейство открывается на редактирование, для каждого типа
    // делается Regenerate и собирается габарит видимых текстов и линий.
    internal static class TagFamilyReader
    {
        /// <returns>профиль по id типа марки; типы без видимых меток в словарь не попадают</returns>
        public static Dictionary<ElementId, TagTypeProfile> Read(
            Document doc,
            IEnumerable<ElementId> tagTypeIds,
            ILogger logger)
        {
            // Keyed by the project symbol's id, not by any id from the family document.
            var result = new Dictionary<ElementId, TagTypeProfile>();

            // Distinct drops repeated ids, and ids that do not resolve to a FamilySymbol with a
            // family are dropped. Grouping by family id lets one EditFamily call serve all of a
            // family's types.
            var symbols = tagTypeIds.Distinct()
                .Select(id => doc.GetElement(id) as FamilySymbol)
                .Where(s => s?.Family != null)
                .GroupBy(s => s.Family.Id);

            foreach (var group in symbols)
            {
                var family = group.First().Family;
                // Families that cannot be edited and in-place families produce no profiles.
                if (!family.IsEditable || family.IsInPlace) continue;
                // Declared outside the try so that the finally block can close the document even
                // after a failure.
                Document? famDoc = null;
                try
                {
                    famDoc = doc.EditFamily(family);
                    // The first non-template view is used for bounding boxes; if there is none,
                    // texts fall back to their coordinates and nested instances are not logged.
                    var view = new FilteredElementCollector(famDoc)
                        .OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => !v.IsTemplate);

                    // Setting CurrentType and regenerating modify the family document, so a
                    // transaction is required; it is rolled back below, so none of these changes
                    // persist.
                    using var tx = new Transaction(famDoc, "LorroFen: замер марки");
                    tx.Start();
                    foreach (var symbol in group)
                    {
                        // Types are matched by name. If none matches, the symbol is measured in
                        // whatever type is already current.
                        var famType = famDoc.FamilyManager.Types
                            .Cast<FamilyType>().FirstOrDefault(ft => ft.Name == symbol.Name);
                        if (famType != null)
                        {
                            famDoc.FamilyManager.CurrentType = famType;
                            famDoc.Regenerate();
                        }

                        var name = $"{family.Name}: {symbol.Name}";
                        var profile = VisibleProfile(famDoc, view, logger, name);
                        if (profile != null)
                        {
                            result[symbol.Id] = profile;
                            var first = profile.Labels.FirstOrDefault();
                            logger.LogInformation(
                                "AutoTag: марка «{Family}: {Type}» — видимая высота {Height:0.0} мм ({Min:0.0}…{Max:0.0}), полка: {Shelf}, линии X {L0:0.0}…{L1:0.0}, меток {Labels}" +
                                (first != null ? ", метка X {B0:0.0}…{B1:0.0} {Align}, шрифт «{Font}» {Size:0.0} мм ×{Scale:0.00}" : ""),
                                family.Name, symbol.Name, profile.Height,
                                profile.MinY, profile.MaxY, profile.HasShelf ? "есть" : "нет",
                                profile.LinesMinX, profile.LinesMaxX, profile.Labels.Count,
                                first?.BoxMinX, first?.BoxMaxX, first?.Alignment, first?.Font,
                                (first?.SizeFeet ?? 0) * 304.8, first?.WidthScale);
                        }
                    }
                    tx.RollBack();
                }
                catch (Exception ex)
                {
                    // A failure abandons the rest of this family only. Any profiles already stored
                    // for its earlier types stay in the result, and the loop continues with the
                    // next family.
                    logger.LogWarning(ex,
                        "AutoTag: не удалось прочитать семейство марки «{Family}»", family.Name);
                }
                finally
                {
                    // Close(false) discards the family document without saving.
                    famDoc?.Close(false);
                }
            }

            return result;
        }

        /// <returns>габарит видимых текстов и линий марки; null — видимых текстов нет</returns>
        private static TagTypeProfile? VisibleProfile(Document famDoc, View view, ILogger logger, string name)
        {
            // The bounds start at opposite extremes, so the first counted element sets both of
            // them.
            var min = double.MaxValue;
            var max = double.MinValue;
            // Style categories are compared against this id to exclude invisible lines and their
            // subcategories.
            var skipped = new ElementId(BuiltInCategory.OST_InvisibleLines);
            var linesCat = new ElementId(BuiltInCategory.OST_Lines);
            // Only visible text elements increment this counter; curves never do, so a template
            // with lines but no text yields null.
            var visibleLines = 0;
            var shelfCandidate = false;
            double? shelfXMin = null;
            double? shelfXMax = null;
            var labels = new List<TagLabelInfo>(); // габарит каждой видимой метки

            // Only elements without a skip reason widen min and max, but every element is logged
            // at debug level with its outcome.
            void Consider(string kind, Element e, string details, double y0, double y1, string? skipReason)
            {
                if (skipReason == null)
                {
                    if (y0 < min) min = y0;
                    if (y1 > max) max = y1;
                }
                logger.LogDebug(
                    "AutoTag: [{Name}] {Kind} id={Id} кат.«{Category}» {Details}: Y {Y0}…{Y1} мм — {Counted}",
                    name, kind, e.Id, e.Category?.Name, details, Mm(y0), Mm(y1),
                    skipReason == null ? "учтено" : "пропущено: " + skipReason);
            }

            foreach (var e in new FilteredElementCollector(famDoc).WhereElementIsNotElementType())
            {
                // Элемент с выключенным параметром «Видимые» в габарит не входит.
                string? skipReason = null;
                var visible = e.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
                // An element without the parameter counts as visible; only an explicit 0 excludes
                // it.
                if (visible != null && visible.AsInteger() == 0) skipReason = "«Видимые» выкл.";

                switch (e)
                {
                    case TextElement text:
                        // The bounding box in the view is preferred. Without it, the extent is
                        // Coord.Y minus and plus Height.
                        var tb = view != null ? text.get_BoundingBox(view) : null;
                        double y0, y1;
                        if (tb != null) { y0 = tb.Min.Y; y1 = tb.Max.Y; }
                        else { y0 = text.Coord.Y - text.Height; y1 = text.Coord.Y + text.Height; }
                        Consider("текст", e, $"{e.GetType().Name} «{Shorten(text.Text)}»", y0, y1, skipReason);
                        // Only visible texts become labels, so Labels follows the collector's
                        // order of visible texts.
                        if (skipReason == null)
                        {
                            visibleLines++;
                            labels.Add(Label(text, tb));
                        }
                        break;

                    case CurveElement curve:
                        // Учитываются только видимые линии категории «Линии».
                        if (curve.GeometryCurve == null) break;
                        // Reading the line style's category allows the check below to exclude
                        // invisible-lines styles, including their subcategories.
                        var lineCat = (curve.LineStyle as GraphicsStyle)?.GraphicsStyleCategory;
                        if (skipReason == null && (lineCat?.Id == skipped || lineCat?.Parent?.Id == skipped))
                            skipReason = "невидимые линии";
                        // A curve is counted only if it belongs to the Lines category; an earlier
                        // skip reason is kept rather than replaced.
                        if (skipReason == null && curve.Category?.Id != linesCat)
                            skipReason = $"категория «{curve.Category?.Name}» не рисуется";
                        // The Y span is taken from the two endpoints only.
                        var ly0 = Math.Min(curve.GeometryCurve.GetEndPoint(0).Y, curve.GeometryCurve.GetEndPoint(1).Y);
                        var ly1 = Math.Max(curve.GeometryCurve.GetEndPoint(0).Y, curve.GeometryCurve.GetEndPoint(1).Y);
                        Consider("линия", e, $"стиль «{lineCat?.Name}»", ly0, ly1, skipReason);
                        // полка — видимая горизонтальная линия у нуля по Y длиной не меньше 2 мм
                        if (skipReason == null && ly1 - ly0 < 0.3 / 304.8 && Math.Abs(ly0) < 0.3 / 304.8 && curve.GeometryCurve.Length >= 2.0 / 304.8)
                            shelfCandidate = true;
                        // Only counted curves widen the X span. Example: lines from -5 to 12 mm
                        // and from 3 to 20 mm give a span of -5 to 20 mm.
                        if (skipReason != null) break;
                        {
                            // суммарный размах видимых линий по X, мм
                            var lx0 = Math.Min(curve.GeometryCurve.GetEndPoint(0).X, curve.GeometryCurve.GetEndPoint(1).X) * 304.8;
                            var lx1 = Math.Max(curve.GeometryCurve.GetEndPoint(0).X, curve.GeometryCurve.GetEndPoint(1).X) * 304.8;
                            shelfXMin = shelfXMin.HasValue ? Math.Min(shelfXMin.Value, lx0) : lx0;
                            shelfXMax = shelfXMax.HasValue ? Math.Max(shelfXMax.Value, lx1) : lx1;
                        }
                        break;

                    case FamilyInstance sub:
                        // Вложенные семейства только попадают в лог, в габарит они не входят.
                        var sb = view != null ? sub.get_BoundingBox(view) : null;
                        // The skip reason passed is never null, so nested instances never widen
                        // the bounds.
                        if (sb != null)
                            Consider("символ", e, sub.Symbol?.FamilyName ?? "", sb.Min.Y, sb.Max.Y,
                                skipReason ?? "вложенный символ не учитывается");
                        break;
                }
            }

            // Returning null leaves this type out of Read's dictionary.
            if (visibleLines == 0 || min > max)
            {
                logger.LogInformation(
                    "AutoTag: [{Name}] видимых меток не найдено — высота берётся из габарита", name);
                return null;
            }

            // Y bounds are still in feet and are converted here; the X span was already collected
            // in millimetres.
            var profile = new TagTypeProfile { MinY = min * 304.8, MaxY = max * 304.8, HasShelf = shelfCandidate, LinesMinX = shelfXMin, LinesMaxX = shelfXMax };
            profile.Labels.AddRange(labels);
            return profile;
        }

        /// <summary>
        /// With a box, its X edges are used; otherwise the extent runs from Coord.X to Coord.X plus
        /// Width. Missing type parameters fall back to an empty font, 2.5 mm size, scale 1.0, and
        /// not bold or italic.
        /// </summary>
        private static TagLabelInfo Label(TextElement text, BoundingBoxXYZ? bb)
        {
            var type = text.Symbol;
            var label = new TagLabelInfo
            {
                BoxMinX = (bb != null ? bb.Min.X : text.Coord.X) * 304.8,
                BoxMaxX = (bb != null ? bb.Max.X : text.Coord.X + text.Width) * 304.8,
                Alignment = text.HorizontalAlignment,
                Font = type?.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString() ?? string.Empty,
                SizeFeet = type?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? (2.5 / 304.8),
                WidthScale = type?.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1.0,
                Bold = type?.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.AsInteger() == 1,
                Italic = type?.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC)?.AsInteger() == 1
            };
            return label;
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in logs regardless of locale.
        /// </summary>
        private static string Mm(double feet) => (feet * 304.8).ToString("0.0", CultureInfo.InvariantCulture);

        private static string Shorten(string? text)
        {
            // CR and LF each become a marker, so a CRLF break shows as two markers; text longer
            // than 40 characters is cut to 40 plus an ellipsis.
            var one = (text ?? string.Empty).Replace("\r", "⏎").Replace("\n", "⏎");
            return one.Length <= 40 ? one : one.Substring(0, 40) + "…";
        }
    }
}
