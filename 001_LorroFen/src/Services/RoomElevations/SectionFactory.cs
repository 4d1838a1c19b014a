/*
 * Creates one section view for each unskipped room face and prepares it in two passes.
 * CreateSections picks a section view type and then calls CreateOne for each face. CreateOne
 * builds the section box from the face geometry and offsets, sets view parameters, scale and crop,
 * hides annotations and four categories, and names the view from a template. The name is recorded
 * in the shared existingViewNames set. FinalizeViews runs later on the returned results: it shows
 * annotations again, applies the view template and repeats the category hiding. Failed settings
 * are either ignored or added to the report as warnings, and a face that fails entirely is
 * reported and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Naming;
using LorroFen.Core.RoomElevations.Revit;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>
    /// Реализация порта <see cref="ISectionFactory"/>:
    /// <c>ViewSection.CreateSection</c> → точные граничные рамки от <c>RoomFace</c> → имя вида по
    /// шаблону → параметры вида (до применения шаблона).
    /// </summary>
    public sealed class SectionFactory : ISectionFactory
    {
        /// <summary>Параметр вида, который выставляется сразу после создания разреза.</summary>
        private const BuiltInParameter LevelsStatusParameter = (BuiltInParameter)(-1005110);

        /// <summary>Создать и подготовить разрезы на всех нужных гранях комнаты.</summary>
        public List<SectionResult> CreateSections(
            Document doc,
            RoomElevationData room,
            SectionOptions options,
            ISet<string> existingViewNames,
            ElevationReport report)
        {
            var results = new List<SectionResult>();
            ElementId sectionTypeId = ResolveSectionType(doc, options.SectionTypeId);
            // Without any usable section type, no face can get a view, so the room yields an empty
            // list and one warning.
            if (sectionTypeId == ElementId.InvalidElementId)
            {
                report.AddWarning($"{room.RoomRef}: в проекте нет типоразмера разреза — виды не созданы");
                return results;
            }

            foreach (RoomFace face in room.Faces)
            {
                // A face with any skip reason other than None gets no view and is not counted.
                if (face.Skip != SkipReason.None)
                    continue;
                try
                {
                    var section = CreateOne(doc, room, face, sectionTypeId, options, existingViewNames, report);
                    if (section != null)
                    {
                        results.Add(section);
                        // ViewsCreated counts only the sections actually added to the results.
                        report.ViewsCreated++;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception that escapes CreateOne drops only this face; the warning names
                    // the room, the face number and the message, and the loop goes on to the next
                    // face.
                    report.AddWarning($"{room.RoomRef}: грань {face.FaceNumber} — вид не создан ({ex.Message})");
                }
            }

            return results;
        }

        /// <summary>Завершить виды: вернуть аннотации, применить шаблон и снова скрыть служебные категории.</summary>
        public void FinalizeViews(
            Document doc,
            IReadOnlyList<SectionResult> sections,
            SectionOptions options,
            ElevationReport report)
        {
            foreach (SectionResult section in sections)
            {
                ViewSection view = section.View;
                // Annotations were hidden in CreateOne; they are shown again here, before the
                // template is applied.
                TrySet(() => view.AreAnnotationCategoriesHidden = false);
                // The template is applied only when an id was given, and a failure is reported
                // under the view's name rather than the room reference.
                if (options.ViewTemplateId != ElementId.InvalidElementId)
                    TrySet(() => view.ViewTemplateId = options.ViewTemplateId, report, section.Name, "шаблон вида не применён");
                // The four categories are hidden again after the template is applied, in the same
                // order as in CreateOne.
                TrySet(() => view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Levels), true));
                TrySet(() => view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Grids), true));
                TrySet(() => view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Sections), true));
                TrySet(() => view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_CLines), true));
            }
        }

        private SectionResult CreateOne(
            Document doc,
            RoomElevationData room,
            RoomFace face,
            ElementId sectionTypeId,
            SectionOptions options,
            ISet<string> existingViewNames,
            ElevationReport report)
        {
            // The box spec is built in plan (X, Y only) from the face midpoint and inward normal;
            // height comes in separately through face.BottomZ in BuildBox.
            SectionBoxSpec spec = SectionBoxAssembler.Build(
                new Vec2(face.Midpoint.X, face.Midpoint.Y),
                new Vec2(face.InwardNormal.X, face.InwardNormal.Y),
                face.Length, face.Height, options.Offsets, face.FaceNumber);

            var box = BuildBox(spec, face.BottomZ);
            var view = ViewSection.CreateSection(doc, sectionTypeId, box);

            // 1. Параметр вида — ДО шаблона.
            TrySet(() =>
            {
                // The parameter is set to 1 only if the view has it and it is writable; any error
                // is silently ignored.
                Parameter status = view.get_Parameter(LevelsStatusParameter);
                if (status != null && !status.IsReadOnly)
                    status.Set(1);
            });
            // 2. Масштаб вручную — шаблон масштаб чаще пропускает.
            TrySet(() => view.Scale = options.Scale, report, room.RoomRef, "масштаб не установлен (управляется шаблоном вида?)");
            // 3. Рамка обрезки; аннотации скрыты до завершения видов.
            TrySet(() =>
            {
                view.CropBoxActive = options.CropActive;
                view.CropBoxVisible = options.CropVisible;
            });
            // Annotations stay hidden until FinalizeViews shows them again.
            TrySet(() => view.AreAnnotationCategoriesHidden = true);
            TrySet(() =>
            {
                Parameter tight = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                // The annotation crop flag is written as 1 or 0 from TightAnnotationCrop, again
                // only if the parameter exists and is writable.
                if (tight != null && !tight.IsReadOnly)
                    tight.Set(options.TightAnnotationCrop ? 1 : 0);
            });
            // 4. Скрыть уровни, оси, разрезы и опорные плоскости.
            TrySet(() => view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Levels), true));
            TrySet(() => view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Grids), true));
            TrySet(() => view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Sections), true));
            TrySet(() => view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_CLines), true));

            // 5. Имя вида.
            string name = BuildName(room, face, options.NameTemplate, existingViewNames);
            // The name is added to existingViewNames only after the assignment succeeds, so later
            // faces and rooms see it as taken; a failed assignment leaves the set unchanged.
            TrySet(() =>
            {
                view.Name = name;
                existingViewNames.Add(name);
            }, report, room.RoomRef, $"имя вида «{name}» не задано");

            // Crop sizes are taken from the spec's local extents, e.g. MinX −5 and MaxX 5 give a
            // width of 10 ft.
            double cropWidthFt = spec.MaxX - spec.MinX;
            double cropHeightFt = spec.MaxY - spec.MinY;

            // Name reads back view.Name, so if the rename failed, the result carries the name
            // Revit assigned at creation.
            return new SectionResult
            {
                Face = face,
                View = view,
                Name = view.Name,
                CropWidthFt = cropWidthFt,
                CropHeightFt = cropHeightFt,
            };
        }

        /// <summary>Локальная система координат разреза: смещения боксов считаются от его происхождения.</summary>
        private static BoundingBoxXYZ BuildBox(SectionBoxSpec spec, double bottomZ)
        {
            // The local frame has its origin at the spec origin at floor height. X runs along
            // RightDir, Y is world up and Z is ViewDir, so Min and Max are offsets in that frame.
            var transform = Transform.Identity;
            transform.Origin = new XYZ(spec.Origin.X, spec.Origin.Y, bottomZ);
            transform.BasisX = new XYZ(spec.RightDir.X, spec.RightDir.Y, 0.0);
            transform.BasisY = XYZ.BasisZ;
            transform.BasisZ = new XYZ(spec.ViewDir.X, spec.ViewDir.Y, 0.0);

            return new BoundingBoxXYZ
            {
                Transform = transform,
                Min = new XYZ(spec.MinX, spec.MinY, spec.MinZ),
                Max = new XYZ(spec.MaxX, spec.MaxY, spec.MaxZ),
            };
        }

        /// <summary>Имя вида: токены комнаты + параметры комнаты, названные в шаблоне.</summary>
        private static string BuildName(RoomElevationData room, RoomFace face, string template,
            ISet<string> existing)
        {
            // Lookup is case-insensitive; the built-in tokens are room number, name, level and
            // face number.
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Номер"] = room.Number,
                ["Имя"] = room.Name,
                ["Уровень"] = room.LevelName,
                ["N"] = face.FaceNumber.ToString(),
            };
            // Room tokens overwrite built-in tokens that have the same key.
            foreach (var kv in room.Tokens)
                tokens[kv.Key] = kv.Value;

            // Произвольные {Имя} — берём параметр с таким именем у комнаты.
            foreach (string token in ExtractTokens(template))
            {
                // Only template tokens not yet known are looked up as room parameters; e.g. for
                // "{Номер}-{Finish}", only "Finish" is looked up.
                if (tokens.ContainsKey(token))
                    continue;
                Parameter p = room.Source.LookupParameter(token);
                // A missing parameter, or one without a value, adds no entry for its token.
                if (p != null && p.HasValue)
                    tokens[token] = ParamToString(p);
            }

            return ViewNameBuilder.Build(template, tokens, existing);
        }

        /// <summary>
        /// Scans the template lazily for brace pairs and yields their trimmed contents. For
        /// example, "A{ x }B{y" yields "x" and then stops because the last brace never closes;
        /// "{a{b}" yields "a{b", and "{}" yields an empty token.
        /// </summary>
        private static IEnumerable<string> ExtractTokens(string template)
        {
            int i = 0;
            while (i < template.Length)
            {
                int open = template.IndexOf('{', i);
                if (open < 0) yield break;
                int close = template.IndexOf('}', open + 1);
                if (close < 0) yield break;
                yield return template.Substring(open + 1, close - open - 1).Trim();
                i = close + 1;
            }
        }

        /// <summary>
        /// Converts a parameter to text by storage type, preferring the formatted value string; a
        /// Double falls back to its raw value with up to three decimals, and the other types fall
        /// back to an empty string.
        /// </summary>
        private static string ParamToString(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString() ?? string.Empty;
                case StorageType.Integer:
                    return p.AsInteger().ToString();
                case StorageType.Double:
                    return p.AsValueString() ?? p.AsDouble().ToString("0.###");
                case StorageType.ElementId:
                    return p.AsValueString() ?? string.Empty;
                default:
                    return p.AsValueString() ?? string.Empty;
            }
        }

        private static ElementId ResolveSectionType(Document doc, ElementId preferred)
        {
            // The preferred id is accepted when it resolves to any ViewFamilyType; its view family
            // is not checked here.
            if (preferred != ElementId.InvalidElementId && doc.GetElement(preferred) is ViewFamilyType)
                return preferred;

            // The fallback is the first Section-family type the collector returns.
            ViewFamilyType fallback = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.Section);
            return fallback != null ? fallback.Id : ElementId.InvalidElementId;
        }

        private static void TrySet(Action action)
        {
            // Swallows every exception without reporting it; used for settings whose loss does not
            // need a warning.
            try { action(); } catch { /* некритично: вид уже создан, продолжаем */ }
        }

        private static void TrySet(Action action, ElevationReport report, string roomRef, string warning)
        {
            // The report gets the room reference, the given text and the exception message;
            // execution then continues.
            try { action(); }
            catch (Exception ex) { report.AddWarning($"{roomRef}: {warning} ({ex.Message})"); }
        }
    }
}
