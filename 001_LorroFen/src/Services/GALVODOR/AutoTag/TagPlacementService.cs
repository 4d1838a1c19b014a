/*
 * Lays out and places tags on one view inside a single transaction. Tag-type profiles and shelf
 * variants are read first, because tag families can only be opened outside a transaction. Next the
 * scene is collected and linear targets are filtered, with the rejected lines turned into
 * obstacles. Inside the transaction each kept target gets a trial tag, and a regenerate gives each
 * tag its text and size, which Measure writes into the shared TagTarget objects. The layout engine
 * then chooses positions; Apply moves tags there, and tags that got no place are deleted. Any
 * exception rolls back a started transaction and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.AutoTag;
using LorroFen.Models.GALVODOR.AutoTag;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.GALVODOR.AutoTag
{
    /// <summary>
    /// Авторасстановка марок на виде. Сцена собирается с вида (TagSceneCollector), линейные
    /// элементы отбираются по участкам (IPipeGroupingService) и парам параллельных линий, затем
    /// в одной транзакции: пробная марка у каждого элемента даёт текст и размер, движок
    /// раскладки (TagLayoutEngine) выбирает места, марки переносятся туда, а не легшие удаляются.
    /// </summary>
    public sealed class TagPlacementService : ITagPlacementService
    {
        public const string TransactionName = "Авторасстановка марок";

        private readonly ILogger<TagPlacementService> _logger;
        private readonly IPipeGroupingService _grouping;

        public TagPlacementService(ILogger<TagPlacementService> logger, IPipeGroupingService grouping)
        {
            _logger = logger;
            _grouping = grouping;
        }

        public IReadOnlyDictionary<ElementId, TagTypeProfile> ReadTagProfiles(Document doc, AutoTagConfig config)
        {
            // Все типы включённых правил, включая варианты полок: семейства открываются по разу.
            var ids = config.Categories.Where(r => r.Enabled).SelectMany(r => r.TagTypes)
                .Select(k => TagSceneCollector.FindTagType(doc, k)).Where(s => s != null).Select(s => s!.Id);
            return TagFamilyReader.Read(doc, ids, _logger);
        }

        /// <summary>
        /// The caller may pass profiles read earlier, so they are read only once; scope narrows
        /// which elements are collected.
        /// </summary>
        public AutoTagReport PlaceTags(Document doc, View view, AutoTagConfig config,
                                       IReadOnlyDictionary<ElementId, TagTypeProfile> profiles = null,
                                       ICollection<ElementId> scope = null)
        {
            // Семейства марок открываются только вне транзакции, поэтому профили читаются до неё.
            profiles ??= ReadTagProfiles(doc, config);
            var projection = new ViewProjection(view);
            var report = new AutoTagReport();

            // Skipped results from collection go first, so the report lists them before the
            // selection and placement results.
            CollectedScene collected = TagSceneCollector.Collect(doc, view, config, scope, projection);
            report.Results.AddRange(collected.Skipped);
            foreach (var note in collected.Notes) _logger.LogWarning("AutoTag: {Note}", note);

            // Select must run before the layout, because the lines it rejects are added to the
            // scene as obstacles that tags must avoid.
            List<TargetInfo> targets = Select(doc, view, config, collected, projection, report);
            var variants = ShelfVariants(doc, config, profiles);

            using var tx = new Transaction(doc, TransactionName);
            tx.Start();
            try
            {
                // The key is the long target id, which is the id the layout engine reports in
                // Placements, Dropped and Unplaced.
                var tags = new Dictionary<long, (TargetInfo Info, IndependentTag Tag)>();
                foreach (var info in targets)
                {
                    try
                    {
                        // The trial tag is created without a leader at the element's anchor. It is
                        // needed only for its text and bounding box until Apply moves it.
                        var tag = IndependentTag.Create(doc, info.TagTypeId, view.Id, new Reference(info.Element), false,
                            info.RotatesWithComponent ? TagOrientation.AnyModelDirection : TagOrientation.Horizontal,
                            info.Anchor3D);
                        tags[info.Target.ElementId] = (info, tag);
                    }
                    catch (Exception ex)
                    {
                        // A failed creation is reported as Error and the loop goes on; this target
                        // is never added to the scene, so the layout never refers to it.
                        report.Results.Add(Result(info, AutoTagStatus.Error, ex.Message));
                        _logger.LogWarning(ex, "AutoTag: марка элемента {Id} не создана", info.Element.Id);
                    }
                }
                // Without regeneration the new tags would not yet have TagText or bounding boxes
                // for Measure to read.
                doc.Regenerate();

                // Only tags created above are measured and added to the scene targets. Every id in
                // the layout result therefore has an entry in tags.
                foreach (var (info, tag) in tags.Values)
                {
                    profiles.TryGetValue(info.TagTypeId, out var profile);
                    Measure(info, tag, view, projection, profile);
                    // A tag with blank text is still laid out; its element id is only recorded in
                    // EmptyTags.
                    if (info.Blank) report.EmptyTags.Add(info.Element.Id);
                    collected.Scene.Targets.Add(info.Target);
                }

                TagLayoutResult layout = new TagLayoutEngine(collected.Scene.Settings).Run(collected.Scene);
                _logger.LogInformation("AutoTag: раскладка {Timings}",
                    string.Join(", ", layout.Timings.Select(t => $"{t.Key} {t.Value} мс")));

                // Per tag type, this collects the text widths of tags placed with a leader; Advice
                // uses them after the commit.
                var leaderWidths = new Dictionary<ElementId, List<double>>();
                var placed = new List<(TagPlacement Placement, IndependentTag Tag)>();
                foreach (var p in layout.Placements)
                {
                    var (info, tag) = tags[p.ElementId];
                    try
                    {
                        Apply(tag, info, p, projection, variants, profiles);
                        placed.Add((p, tag));
                        if (p.Mode == PlacementMode.Leader)
                        {
                            if (!leaderWidths.TryGetValue(info.TagTypeId, out var widths))
                                leaderWidths[info.TagTypeId] = widths = new List<double>();
                            widths.Add(p.TagWidth);
                        }
                        // A tag with collisions is kept but reported as NoFreeSpace. The type name
                        // is read after Apply, because Apply may have switched the tag to a shelf
                        // variant.
                        report.Results.Add(Result(info, p.Collisions > 0 ? AutoTagStatus.NoFreeSpace : AutoTagStatus.Success,
                            string.Empty, doc.GetElement(tag.GetTypeId())?.Name));
                    }
                    catch (Exception ex)
                    {
                        // A tag that could not be moved is deleted, so no half-placed trial tag
                        // remains in the document.
                        doc.Delete(tag.Id);
                        report.Results.Add(Result(info, AutoTagStatus.Error, ex.Message));
                        _logger.LogWarning(ex, "AutoTag: марка элемента {Id} не перенесена", info.Element.Id);
                    }
                }

                // Не нашедшие места — пробная марка удаляется.
                foreach (long id in layout.Dropped.Concat(layout.Unplaced).Distinct())
                {
                    // Distinct matters here: an id present in both Dropped and Unplaced would
                    // otherwise be deleted and reported twice.
                    var (info, tag) = tags[id];
                    doc.Delete(tag.Id);
                    report.Results.Add(Result(info, AutoTagStatus.Dropped, "Нет места для марки"));
                }

                // A second regenerate updates the bounding boxes to the moved heads before
                // Misplaced compares them with the computed centres.
                doc.Regenerate();
                // Misplaced tags are only counted; they stay in the document.
                report.Misplaced = placed.Count(x => Misplaced(x.Placement, x.Tag, view, projection));
                tx.Commit();

                // Advice is a lazy iterator, and AddRange runs it here, after the commit. It only
                // reads the document.
                report.ShelfAdvice.AddRange(Advice(doc, leaderWidths, variants, profiles));
                if (config.SaveSnapshot)
                    report.SnapshotPath = SaveSnapshot(view.Name, collected.Scene, layout);
            }
            catch
            {
                // If the failure happens after Commit, the status is no longer Started, so there
                // is no rollback and the exception is simply rethrown.
                if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                throw;
            }
            return report;
        }

        /// <summary>
        /// Отбор линейных целей по участкам и парам параллельных линий; отсеянные становятся
        /// препятствиями и попадают в отчёт как пропущенные.
        /// </summary>
        private List<TargetInfo> Select(Document doc, View view, AutoTagConfig config, CollectedScene collected,
                                        ViewProjection projection, AutoTagReport report)
        {
            // Only linear targets go through grouping and the parallel check; point targets are
            // always kept.
            var linear = collected.Targets.Where(t => t.Target.Kind == TargetKind.Linear).ToList();
            var skipped = new Dictionary<TargetInfo, string>();
            if (linear.Count > 0)
            {
                // Millimetres are converted to feet by dividing by 304.8, so a 500 mm minimum
                // becomes about 1.64 ft. The view's network limits which fittings can join lines
                // into one run.
                var keep = _grouping.GetElementsToTag(doc, linear.Select(t => t.Element).ToList(),
                    config.MinLengthMm / 304.8, config.BranchMode, config.SpacingMm / 304.8,
                    TagSceneCollector.Network(doc, view));
                foreach (var t in linear.Where(t => !keep.Contains(t.Element.Id)))
                {
                    // The reason depends on length. With a 500 mm minimum, a 300 mm line is
                    // "shorter than minimum"; a longer line that was not kept lost its tag to
                    // another element of the same run.
                    double length = ((LocationCurve)t.Element.Location).Curve.Length * 304.8;
                    skipped[t] = length < config.MinLengthMm ? "Короче минимальной длины" : "На участке марка стоит на другом элементе";
                }

                // Only lines still kept take part in the parallel check. Size is the width rounded
                // to whole millimetres, used as a matching key.
                if (config.SkipParallel)
                {
                    var items = linear.Where(t => !skipped.ContainsKey(t)).Select(t => new LinearItem
                    {
                        Id = t.Target.ElementId,
                        Start = t.Target.Start,
                        End = t.Target.End,
                        Size = Math.Round(TagSceneCollector.WidthOf(t.Element) * 304.8).ToString(),
                        System = t.Element.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString() ?? string.Empty,
                    }).ToList();
                    // Redundant lines get this reason; it replaces any earlier reason for the same
                    // target.
                    var redundant = ParallelPairs.FindRedundant(items, config.ParallelGapMm);
                    foreach (var t in linear.Where(t => redundant.Contains(t.Target.ElementId)))
                        skipped[t] = "Параллельная линия того же размера и системы";
                }
            }

            foreach (var (t, reason) in skipped)
            {
                report.Results.Add(Result(t, AutoTagStatus.Skipped, reason));
                // Each rejected line becomes a linear obstacle at least 0.2 wide, so even a line
                // with zero width blocks tags.
                collected.Scene.Obstacles.Add(SceneObstacle.Linear(t.Target.ElementId, t.Target.Start, t.Target.End,
                    Math.Max(t.Target.Width, 0.2)));
            }
            // Returns every target not rejected, point and linear, in the original collection
            // order.
            return collected.Targets.Where(t => !skipped.ContainsKey(t)).ToList();
        }

        /// <summary>Текст и размер марки по пробной марке; высота и голова — по профилю типа, если он есть.</summary>
        private static void Measure(TargetInfo info, IndependentTag tag, View view, ViewProjection projection,
                                    TagTypeProfile? profile)
        {
            // info.Target is the same object added to the scene, so the values written here are
            // what the layout engine sees.
            TagTarget t = info.Target;
            string text = tag.TagText ?? string.Empty;
            // Blankness is judged on the raw text, before TrimZeros changes it.
            info.Blank = string.IsNullOrWhiteSpace(text);
            t.Text = TagTextNormalizer.TrimZeros(text);

            Box2 box = projection.BoxOnPaper(tag.get_BoundingBox(view));
            // Only rotating linear tags are measured in the line's direction; all other tags use
            // angle 0.
            double angle = info.RotatesWithComponent && t.Kind == TargetKind.Linear ? ReadingAngle(t.End - t.Start) : 0;
            // LocalSize turns the axis-aligned box on paper into width and height in the tag's own
            // rotated axes.
            var (width, height) = TagMetrics.LocalSize(box.Width, box.Height, angle, profile?.Height ?? 0);
            t.TagWidth = width;
            // A positive profile height wins over the measured height.
            t.TagHeight = profile != null && profile.Height > 0 ? profile.Height : height;
            // Смещение центра текста от головы марки в осях марки.
            Vec2 head = projection.ToPaper(tag.TagHeadPosition);
            Vec2 offset = (box.Center - head).Rotate(-angle);
            // With a profile, the vertical offset is the midpoint between the profile's MinY and
            // MaxY rather than the measured one.
            t.HeadOffset = new Vec2(offset.X, profile != null ? (profile.MinY + profile.MaxY) / 2 : offset.Y);
        }

        /// <summary>Угол направления, приведённый к читаемому (-90°, 90°].</summary>
        private static double ReadingAngle(Vec2 d)
        {
            // The direction is folded into the range (-90°, 90°]. For example, (-1, 0) gives π,
            // which becomes 0, and (0, -1) gives -π/2, which becomes π/2, so text never reads
            // upside down.
            double a = Math.Atan2(d.Y, d.X);
            if (a > Math.PI / 2 + 1e-9) a -= Math.PI;
            if (a <= -Math.PI / 2 + 1e-9) a += Math.PI;
            return a;
        }

        private static void Apply(IndependentTag tag, TargetInfo info, TagPlacement p, ViewProjection projection,
                                  Dictionary<ElementId, List<ElementId>> variants,
                                  IReadOnlyDictionary<ElementId, TagTypeProfile> profiles)
        {
            // Non-rotating tags are set vertical when |sin| exceeds 0.7, that is beyond about
            // 44.4°. A 45° angle (sin 0.707) therefore turns vertical.
            if (!info.RotatesWithComponent)
                tag.TagOrientation = Math.Abs(Math.Sin(p.Angle)) > 0.7 ? TagOrientation.Vertical : TagOrientation.Horizontal;

            // The Leader mode is honoured only when there is a leader end. Without one, the tag
            // falls through to the no-leader placement below.
            if (p.Mode == PlacementMode.Leader && p.LeaderEnd.HasValue)
            {
                // Вариант типа с полкой под ширину текста.
                if (variants.TryGetValue(info.TagTypeId, out var options) && options.Count > 1)
                {
                    // The options hold only types whose profile has shelf lines (see
                    // ShelfVariants), so ShelfLength finds both bounds.
                    var shelves = options.Select(id => new ShelfOption<ElementId>(id, ShelfLength(profiles, id))).ToList();
                    ElementId pick = ShelfTypePicker.Pick(p.TagWidth, shelves);
                    // The type is changed only when the picked type differs from the current one.
                    if (pick != tag.GetTypeId()) tag.ChangeTypeId(pick);
                }
                tag.HasLeader = true;
                // A free end lets the leader end be set anywhere; where Revit does not allow it,
                // the end condition stays as it was.
                if (tag.CanLeaderEndConditionBeAssigned(LeaderEndCondition.Free))
                    tag.LeaderEndCondition = LeaderEndCondition.Free;
                tag.TagHeadPosition = projection.ToModel(p.Head, info.Anchor3D);
                // The tag was created on a single element reference, so the first tagged reference
                // is the one the leader belongs to.
                Reference r = tag.GetTaggedReferences()[0];
                // Paper points go back to model space at the element's anchor.
                tag.SetLeaderEnd(r, projection.ToModel(p.LeaderEnd.Value, info.Anchor3D));
                if (p.Elbow.HasValue)
                    tag.SetLeaderElbow(r, projection.ToModel(p.Elbow.Value, info.Anchor3D));
                return;
            }

            tag.HasLeader = false;
            tag.TagHeadPosition = projection.ToModel(p.Head, info.Anchor3D);
        }

        /// <summary>Марка легла не туда: центр её габарита дальше допуска от рассчитанного.</summary>
        private bool Misplaced(TagPlacement p, IndependentTag tag, View view, ViewProjection projection)
        {
            var bb = tag.get_BoundingBox(view);
            // A tag without a bounding box cannot be checked and is not counted.
            if (bb == null) return false;
            Vec2 center = projection.BoxOnPaper(bb).Center;
            double off = Vec2.Distance(center, p.Center);
            // The tolerance is the larger of 0.5 and half the tag height. For a 2.5-high tag that
            // is 1.25, so a 1.0 offset passes.
            if (off <= Math.Max(0.5, p.TagHeight / 2)) return false;
            _logger.LogDebug("AutoTag: марка {Tag} легла в {Off:0.0} мм от рассчитанного места", tag.Id, off);
            return true;
        }

        /// <summary>Основной тип марки → все типы его правила, у которых есть полка в профиле.</summary>
        private static Dictionary<ElementId, List<ElementId>> ShelfVariants(Document doc, AutoTagConfig config,
            IReadOnlyDictionary<ElementId, TagTypeProfile> profiles)
        {
            // The key is the first type the rule resolves to; its list may be empty when no type
            // of the rule has shelf lines.
            var result = new Dictionary<ElementId, List<ElementId>>();
            foreach (var rule in config.Categories.Where(r => r.Enabled))
            {
                var ids = rule.TagTypes.Select(k => TagSceneCollector.FindTagType(doc, k)).Where(s => s != null)
                    .Select(s => s!.Id).Distinct().ToList();
                if (ids.Count == 0) continue;
                // When two enabled rules resolve to the same first type, the later rule's list
                // replaces the earlier one.
                result[ids[0]] = ids.Where(id => profiles.TryGetValue(id, out var pr) && pr.LinesMinX.HasValue && pr.LinesMaxX.HasValue)
                    .ToList();
            }
            return result;
        }

        private static double ShelfLength(IReadOnlyDictionary<ElementId, TagTypeProfile> profiles, ElementId id)
        {
            var profile = profiles[id];
            // The shelf length is the span of the profile's lines along X. It is only called for
            // ids that passed the shelf filter in ShelfVariants.
            return profile.LinesMaxX!.Value - profile.LinesMinX!.Value;
        }

        /// <summary>Советы по длине полки: по ширинам текстов марок на выноске и полкам их типов.</summary>
        private static IEnumerable<string> Advice(Document doc, Dictionary<ElementId, List<double>> leaderWidths,
            Dictionary<ElementId, List<ElementId>> variants, IReadOnlyDictionary<ElementId, TagTypeProfile> profiles)
        {
            foreach (var (typeId, widths) in leaderWidths)
            {
                // Types without shelf variants get no advice.
                if (!variants.TryGetValue(typeId, out var options) || options.Count == 0) continue;
                var shelves = options.Select(id => ShelfLength(profiles, id)).ToList();
                // The name is the type key of the family symbol, or the raw id when the element is
                // not one.
                string name = (doc.GetElement(typeId) as FamilySymbol) is { } symbol ? TagSceneCollector.TypeKey(symbol) : typeId.ToString();
                foreach (var s in ShelfAdvisor.Suggest(widths, shelves))
                    yield return $"«{name}»: полка {s.Length:0} мм подойдёт маркам: {s.Count}"
                                 + (s.Overflow > 0 ? $" (сейчас не помещаются: {s.Overflow})" : string.Empty);
            }
        }

        private static AutoTagResult Result(TargetInfo info, AutoTagStatus status, string message, string? typeName = null)
            => new AutoTagResult
            {
                ElementId = info.Element.Id,
                Status = status,
                CategoryName = info.CategoryName,
                TagTypeName = typeName ?? info.Element.Document.GetElement(info.TagTypeId)?.Name ?? string.Empty,
                Message = message,
            };

        /// <summary>Сцена и раскладка вида (JSON + SVG) в LocalAppData\LorroFen\AutoTag\snapshots.</summary>
        private string? SaveSnapshot(string viewName, TagScene scene, TagLayoutResult layout)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LorroFen", "AutoTag", "snapshots");
                Directory.CreateDirectory(dir);
                // Characters that are not valid in file names are replaced with '_', so any view
                // name gives a usable file name.
                var vn = string.Concat(viewName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                // The timestamp has one-second resolution, so two snapshots of the same view
                // within one second share file names.
                var fileBase = Path.Combine(dir, $"{vn}_{DateTime.Now:yyyyMMdd_HHmmss}");
                File.WriteAllText(fileBase + ".json", TagSceneJson.Serialize(scene));
                File.WriteAllText(fileBase + ".svg", TagSceneSvg.Render(scene, layout));
                return fileBase + ".svg";
            }
            catch (Exception ex)
            {
                // A failed snapshot is only logged; the placement result stands and SnapshotPath
                // stays null.
                _logger.LogWarning(ex, "AutoTag: снимок вида не сохранён");
                return null;
            }
        }
    }
}
