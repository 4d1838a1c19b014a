using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Core.AutoTag;
using LorroFen.Models.GALVODOR.AutoTag;

namespace LorroFen.Services.GALVODOR.AutoTag
{
    /// <summary>Revit-side target metadata.</summary>
    internal sealed class TargetInfo
    {
        /// <summary>
        /// One record per element to tag; Target pairs the Revit element with its TagTarget.
        /// </summary>
        public Element Element;
        /// <summary>
        /// Starts as InvalidElementId, so a target with no tag type assigned stays recognisable.
        /// </summary>
        public ElementId TagTypeId = ElementId.InvalidElementId;
        public string CategoryName = string.Empty;
        public XYZ Anchor3D = XYZ.Zero;
        public bool RotatesWithComponent;
        public bool Blank;
        public TagTarget Target;
    }

    /// <summary>
    /// Output of scene collection: the tag targets plus skipped elements, notes and tags already
    /// present.
    /// </summary>
    internal sealed class CollectedScene
    {
        public TagScene Scene = new TagScene();
        public List<TargetInfo> Targets = new List<TargetInfo>();
        public List<AutoTagResult> Skipped = new List<AutoTagResult>();
        public List<string> Notes = new List<string>();
        public List<IndependentTag> ExistingTags = new List<IndependentTag>();
    }
}

namespace LorroFen.Services.GALVODOR.AutoTag
{
    /// <summary>
    /// Собирает с вида цели маркировки (по правилам категорий конфигурации), препятствия
    /// (прочие элементы сетей, оборудование, уже стоящие марки и тексты) и то, что пропущено.
    /// Координаты сцены — мм на бумаге (ViewProjection).
    /// </summary>
    internal static class TagSceneCollector
    {
        /// <summary>Маркируемые категории: категория элементов, категория их марок, линейная ли.</summary>
        public static readonly IReadOnlyList<(BuiltInCategory Category, BuiltInCategory TagCategory, bool Linear, string Title)> Supported =
            new List<(BuiltInCategory, BuiltInCategory, bool, string)>
            {
                (BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeTags, true, "Трубы"),
                (BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctTags, true, "Воздуховоды"),
                (BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayTags, true, "Кабельные лотки"),
                (BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitTags, true, "Короба"),
                (BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeAccessoryTags, false, "Арматура труб"),
                (BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctAccessoryTags, false, "Арматура воздуховодов"),
                (BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctTerminalTags, false, "Воздухораспределители"),
                (BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentTags, false, "Оборудование"),
                (BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PlumbingFixtureTags, false, "Сантехнические приборы"),
            };

        /// <summary>Фитинги: не маркируются, но связывают участки сети и мешают маркам.</summary>
        private static readonly BuiltInCategory[] Fittings =
        {
            BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_ConduitFitting
        };

        /// <summary>Ключ типа марки в конфигурации: «Семейство: Тип».</summary>
        public static string TypeKey(FamilySymbol symbol) => $"{symbol.Family?.Name ?? symbol.FamilyName}: {symbol.Name}";

        /// <summary>Типы марок категории марок, по ключу.</summary>
        public static List<FamilySymbol> TagTypes(Document doc, BuiltInCategory tagCategory) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(tagCategory)
                .Cast<FamilySymbol>().OrderBy(TypeKey, StringComparer.CurrentCultureIgnoreCase).ToList();

        public static FamilySymbol? FindTagType(Document doc, string key) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Category?.CategoryType == CategoryType.Annotation && TypeKey(s) == key);

        /// <summary>Элементы сетей и фитинги вида: по ним группировка ищет участки.</summary>
        public static List<Element> Network(Document doc, View view) =>
            new FilteredElementCollector(doc, view.Id)
                .WherePasses(new ElementMulticategoryFilter(Supported.Where(s => s.Linear).Select(s => s.Category)
                    .Concat(Fittings).ToList()))
                .WhereElementIsNotElementType().ToElements().ToList();

        /// <summary>
        /// Цели по включённым правилам (в пределах scope, если он задан), препятствия вида,
        /// стоящие на виде марки. Элемент, у которого уже есть марка, при SkipTagged попадает
        /// в Skipped со статусом AlreadyTagged.
        /// </summary>
        public static CollectedScene Collect(Document doc, View view, AutoTagConfig config,
            ICollection<ElementId>? scope, ViewProjection projection)
        {
            var collected = new CollectedScene();
            TagScene scene = collected.Scene;
            scene.Scale = projection.Scale;
            scene.Settings = config.ToSettings();
            if (view.CropBoxActive && view.CropBox != null)
                scene.Crop = projection.BoxOnPaper(view.CropBox);

            // Марки и тексты вида — препятствия; помеченные ими элементы — «уже промаркировано».
            var tagged = new HashSet<ElementId>();
            foreach (var tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag))
                         .Cast<IndependentTag>())
            {
                collected.ExistingTags.Add(tag);
                foreach (var id in tag.GetTaggedLocalElementIds()) tagged.Add(id);
                AddBox(scene, ObstacleKind.TagText, tag, view, projection);
            }
            foreach (var text in new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextElement)).Cast<Element>())
                AddBox(scene, ObstacleKind.Annotation, text, view, projection);

            var targetIds = new HashSet<ElementId>();
            foreach (var rule in config.Categories.Where(r => r.Enabled))
            {
                if (!Enum.TryParse(rule.Category, out BuiltInCategory bic)) continue;
                var supported = Supported.FirstOrDefault(s => s.Category == bic);
                if (supported.Category != bic)
                {
                    collected.Notes.Add($"Категория «{rule.Category}» не поддерживается");
                    continue;
                }
                var tagType = rule.TagTypes.Select(k => FindTagType(doc, k)).FirstOrDefault(s => s != null);

                foreach (var e in new FilteredElementCollector(doc, view.Id).OfCategory(bic)
                             .WhereElementIsNotElementType().ToElements())
                {
                    if (scope != null && !scope.Contains(e.Id)) continue;
                    if (tagType == null)
                    {
                        collected.Skipped.Add(Skip(e, supported.Title, AutoTagStatus.Skipped,
                            rule.TagTypes.Count == 0 ? "Не задан тип марки" : "Тип марки не найден в проекте"));
                        continue;
                    }
                    if (config.SkipTagged && tagged.Contains(e.Id))
                    {
                        collected.Skipped.Add(Skip(e, supported.Title, AutoTagStatus.AlreadyTagged, string.Empty, tagType.Name));
                        continue;
                    }
                    var target = MakeTarget(e, view, projection, supported.Linear);
                    if (target == null)
                    {
                        collected.Skipped.Add(Skip(e, supported.Title, AutoTagStatus.Skipped, "Нет положения на виде", tagType.Name));
                        continue;
                    }
                    target.Target.Category = supported.Title;
                    target.CategoryName = supported.Title;
                    target.TagTypeId = tagType.Id;
                    target.RotatesWithComponent = rule.RotateWithComponent;
                    target.Target.CanRotate = rule.RotateWithComponent;
                    collected.Targets.Add(target);
                    targetIds.Add(e.Id);
                }
            }

            // Всё прочее из сетей и оборудования вида мешает маркам.
            var obstacles = new FilteredElementCollector(doc, view.Id)
                .WherePasses(new ElementMulticategoryFilter(Supported.Select(s => s.Category).Concat(Fittings).ToList()))
                .WhereElementIsNotElementType().ToElements();
            foreach (var e in obstacles.Where(e => !targetIds.Contains(e.Id)))
                AddObstacle(scene, e, view, projection);
            return collected;
        }

        /// <summary>Цель без текста и размеров марки: их даёт пробная марка.</summary>
        private static TargetInfo? MakeTarget(Element e, View view, ViewProjection projection, bool linear)
        {
            var info = new TargetInfo { Element = e, Target = new TagTarget { ElementId = IdValue(e.Id) } };
            TagTarget t = info.Target;
            if (e.Location is LocationCurve { Curve: Line line } && linear)
            {
                XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
                info.Anchor3D = (p0 + p1) / 2;
                Vec2 a = projection.ToPaper(p0), b = projection.ToPaper(p1);
                t.Width = projection.FeetToPaper(WidthOf(e));
                // Стояк виден точкой: марка ставится рядом с кружком его сечения.
                double planFeet = Vec2.Distance(a, b) / projection.FeetToPaper(1.0);
                if (RiserClassifier.IsVertical(line.Length, planFeet))
                {
                    t.Kind = TargetKind.Point;
                    var c = projection.ToPaper(info.Anchor3D);
                    double r = Math.Max(t.Width, 0.5) / 2;
                    t.Outline = new List<Vec2> { c + new Vec2(-r, -r), c + new Vec2(r, -r), c + new Vec2(r, r), c + new Vec2(-r, r) };
                    return info;
                }
                t.Kind = TargetKind.Linear;
                t.Start = a;
                t.End = b;
                return info;
            }

            var box = e.get_BoundingBox(view) ?? e.get_BoundingBox(null);
            XYZ? point = (e.Location as LocationPoint)?.Point
                         ?? (box != null ? (box.Min + box.Max) / 2 : null);
            if (point == null) return null;
            info.Anchor3D = point;
            t.Kind = TargetKind.Point;
            if (box != null)
            {
                var b2 = projection.BoxOnPaper(box);
                t.Outline = new List<Vec2>
                {
                    new Vec2(b2.MinX, b2.MinY), new Vec2(b2.MaxX, b2.MinY),
                    new Vec2(b2.MaxX, b2.MaxY), new Vec2(b2.MinX, b2.MaxY)
                };
            }
            else
            {
                var c = projection.ToPaper(point);
                t.Outline = new List<Vec2> { c };
            }
            return info;
        }

        private static void AddObstacle(TagScene scene, Element e, View view, ViewProjection projection)
        {
            if (e.Location is LocationCurve { Curve: Line line } && e is MEPCurve)
            {
                Vec2 a = projection.ToPaper(line.GetEndPoint(0)), b = projection.ToPaper(line.GetEndPoint(1));
                double width = Math.Max(projection.FeetToPaper(WidthOf(e)), 0.2);
                if (Vec2.Distance(a, b) > 1e-6)
                {
                    scene.Obstacles.Add(SceneObstacle.Linear(IdValue(e.Id), a, b, width));
                    return;
                }
            }
            AddBox(scene, ObstacleKind.ModelSolid, e, view, projection);
        }

        private static void AddBox(TagScene scene, ObstacleKind kind, Element e, View view, ViewProjection projection)
        {
            var box = e.get_BoundingBox(view);
            if (box == null) return;
            scene.Obstacles.Add(SceneObstacle.Rect(kind, IdValue(e.Id), projection.BoxOnPaper(box)));
        }

        /// <summary>Ширина в плане, футы: диаметр круглого сечения, иначе ширина.</summary>
        internal static double WidthOf(Element e) => e is MEPCurve c ? (c.Diameter > 0 ? c.Diameter : c.Width) : 0;

        private static AutoTagResult Skip(Element e, string category, AutoTagStatus status, string message, string tagType = "")
            => new AutoTagResult
            {
                ElementId = e.Id, Status = status, CategoryName = category, TagTypeName = tagType, Message = message
            };

        internal static long IdValue(ElementId id)
        {
#if REVIT2024 || REVIT2025 || REVIT2026
            return id.Value;
#else
            return id.IntegerValue;
#endif
        }
    }
}
