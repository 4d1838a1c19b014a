/*
 * Generates elevation sets for selected rooms, walls or columns in a Revit document. Each public
 * entry point builds shared batch state through Start, resolves the picked items (from the host
 * model or a linked model) and calls Process with a key, a title and a collector delegate, all
 * inside one TransactionGroup that is assimilated at the end. Process handles one object in its
 * own transaction. It skips or replaces earlier sets found by key, collects geometry, creates
 * section views, and then either places them on sheets or labels them. It annotates the active
 * plan and tags every newly created element with the key. A failure rolls back only that object
 * and is reported as a warning, so the batch continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Nice3point.Revit.Extensions;

namespace LorroFen.Services.RoomElevations;

/// <summary>
/// Пакетный прогон по выбранным помещениям, стенам и колоннам: на каждый
/// объект — развёртка в своей транзакции, общий отчёт о пропусках.
/// </summary>
public sealed class RoomElevationsRunner : IRoomElevationsRunner
{
	/// <summary>
	/// Millimetres to feet, equal to 1/304.8: 1000 mm becomes about 3.2808 ft, because the settings
	/// form works in millimetres and Revit works in feet.
	/// </summary>
	private const double MmToFt = 0.0032808398950131233;
	private readonly ISectionFactory _sectionFactory;
	private readonly ISheetLayoutService _sheetLayout;
	private readonly IPlanAnnotationService _annotations;

	private readonly ISectionLabelService _sectionLabels;

	public RoomElevationsRunner(
		ISectionFactory sectionFactory,
		ISheetLayoutService sheetLayout,
		IPlanAnnotationService annotations,
		ISectionLabelService sectionLabels)
	{
		_sectionFactory = sectionFactory;
		_sheetLayout = sheetLayout;
		_annotations = annotations;
		_sectionLabels = sectionLabels;
	}

	public ElevationReport Run(UIDocument uidoc, IReadOnlyList<RoomRefItem> rooms, RoomElevationsSettings settings)
	{
		Batch batch = Start(uidoc, settings, settings.NameTemplate, settings.SheetNameTemplate);

		using TransactionGroup group = new(batch.Doc, "LorroFen: Развёртки помещений");
		// The group is started before the loop so that the per-room transactions opened in Process
		// become a single undo step when Assimilate runs.
		group.Start();

		foreach (RoomRefItem item in rooms)
		{
			(Room room, RevitLinkInstance link) = Resolve(batch.Doc, item);
			// Resolve returns null when the id is missing, is not a Room, or its link document is
			// unavailable. The item is counted as skipped and no transaction is opened.
			if (room is null)
			{
				batch.Report.AddSkip($"Id {item.RoomId}", SkipReason.NotARoom, "Помещение не найдено или не является Room");
				batch.Report.RoomsSkipped++;
				continue;
			}
			// The title is "Number Name", trimmed so that an empty number leaves no leading space.
			// Collection is deferred into a lambda so it runs inside the object's transaction,
			// after any old set has been removed.
			Process(batch, RoomElevationTags.Key(room, link),
				((room.Number + " " + room.Name)).Trim(),
				() => new RoomBoundaryCollector(batch.Boundary, batch.Report).Collect(room, link));
		}

		group.Assimilate();
		return batch.Report;
	}

	public ElevationReport RunWalls(UIDocument uidoc, IReadOnlyList<ElementRefItem> walls, RoomElevationsSettings settings)
	{
		Batch batch = Start(uidoc, settings, settings.WallNameTemplate, settings.WallSheetNameTemplate);
		// All walls are resolved before the group starts because the collector needs every pick at
		// once to join adjacent walls into chains.
		List<WallPick> picks = [];
		foreach (ElementRefItem item in walls)
		{
			(Element element, RevitLinkInstance link) = ResolveElement(batch.Doc, item);
			if (element is Wall wall)
				picks.Add(new WallPick { Wall = wall, Link = link, Exterior = item.Exterior });
			else
				batch.Report.AddSkip($"Id {item.ElementId}", SkipReason.NotARoom, "Стена не найдена");
		}
		// Цепочки смежных стен собираются в цельные развёртки.
		List<RoomElevationData> elevations = new ElementElevationCollector(batch.Boundary, batch.Report).CollectWalls(picks);
		using TransactionGroup group = new(batch.Doc, "LorroFen: Развёртки стен");
		group.Start();
		foreach (RoomElevationData data in elevations)
		{
			// Each face is matched back to its pick by both id and owning document, because
			// element ids from different linked documents can coincide.
			IEnumerable<(Element wall, RevitLinkInstance link)> pieces = data.Faces
				.Select(f => picks.First(p => p.Wall.Id == f.BoundingElementId && p.Wall.Document.Equals(f.BoundingDoc)))
				.Select(p => ((Element)p.Wall, p.Link));
			// The exterior flag for the whole chain is taken from the pick that is the chain's
			// Source.
			bool exterior = picks.First(p => p.Wall == data.Source).Exterior;
			// The data is already collected, so the delegate only hands it back to Process.
			Process(batch, RoomElevationTags.WallChainKey(pieces, exterior),
				data.RoomRef, () => data);
		}
		group.Assimilate();
		return batch.Report;
	}

	public ElevationReport RunColumns(UIDocument uidoc, IReadOnlyList<ElementRefItem> columns, RoomElevationsSettings settings)
	{
		Batch batch = Start(uidoc, settings, settings.ColumnNameTemplate, settings.ColumnSheetNameTemplate);
		// One collector is shared by all columns. Any FamilyInstance is accepted as a column.
		ElementElevationCollector collector = new(batch.Boundary, batch.Report);
		using TransactionGroup group = new(batch.Doc, "LorroFen: Развёртки колонн");
		group.Start();
		foreach (ElementRefItem item in columns)
		{
			(Element element, RevitLinkInstance link) = ResolveElement(batch.Doc, item);
			if (element is not FamilyInstance column)
			{
				batch.Report.AddSkip($"Id {item.ElementId}", SkipReason.NotARoom, "Колонна не найдена");
				batch.Report.RoomsSkipped++;
				continue;
			}
			Process(batch, RoomElevationTags.ColumnKey(column, link),
				ElementElevationCollector.ColumnTitle(column), () => collector.CollectColumn(column, link));
		}
		group.Assimilate();
		return batch.Report;
	}

	/// <summary>
	/// Per-run state created by Start and read or mutated by Process. Sheet.ReplaceSheetId and
	/// Sheet.ReplaceAnchor change per object, so Process resets them each time.
	/// </summary>
	private sealed class Batch
	{
		public Document Doc = null!;
		public RoomElevationsSettings Settings = null!;
		public BoundaryOptions Boundary = null!;
		public SectionOptions Section = null!;
		public SheetOptions Sheet = null!;
		public AnnotationOptions Annotation = null!;
		public bool BothSides;
		public ViewPlan? Plan;
		/// <summary>
		/// Elements already tagged, grouped by object key and read once in Start. Entries can
		/// become invalid after a Replace deletes them, which is why Process checks IsValidObject.
		/// </summary>
		public Dictionary<string, List<Element>> Existing = [];
		/// <summary>Занятые имена видов — чтобы при перезаливке новые имена
		/// не совпадали со старыми ещё до удаления.</summary>
		public HashSet<string> ViewNames = [];
		public ElevationReport Report = new();
	}

	/// <summary>
	/// Общая подготовка пакета: настройки, активный вид, уже созданные
	/// развёртки и занятые имена видов — одинаковая для комнат, стен и колонн.
	/// </summary>
	private static Batch Start(UIDocument uidoc, RoomElevationsSettings settings,
		string nameTemplate, string sheetNameTemplate)
	{
		Document doc = uidoc.Document;
		// BothSides is true when the sheet gap is positive or no sheets are placed. For example, a
		// gap of 0 mm with sheets enabled gives false.
		Batch b = new()
		{
			Doc = doc,
			Settings = settings,
			Boundary = BuildBoundaryOptions(settings),
			Section = BuildSectionOptions(settings),
			Sheet = BuildSheetOptions(settings),
			Annotation = BuildAnnotationOptions(settings),
			BothSides = settings.SheetGapMm > 0.000001d || (SheetPlacementMode)settings.SheetMode == SheetPlacementMode.NoSheets,
			Plan = doc.ActiveView as ViewPlan
		};
		// The kind-specific templates override the room templates that the Build helpers copied
		// from settings.
		b.Section.NameTemplate = nameTemplate;
		b.Sheet.NameTemplate = sheetNameTemplate;
		// Оси плана — из активного вида.
		if (b.Plan is not null)
		{
			// Only the X and Y of the plan directions are kept, giving 2D axes for the boundary
			// engine.
			b.Boundary.ViewRight = new Vec2(b.Plan.RightDirection.X, b.Plan.RightDirection.Y);
			b.Boundary.ViewUp = new Vec2(b.Plan.UpDirection.X, b.Plan.UpDirection.Y);
		}
		// The manual start corner is read lazily for each room and link when the collector asks
		// for it.
		b.Boundary.ManualStart = (room, link) => RoomStartStore.Read(doc, room, link);
		b.Existing = RoomElevationTags.All(doc);
		if (b.Plan is null && (b.Annotation.PlaceCornerTags || b.Annotation.PlaceDetailLines))
			b.Report.AddWarning("Активный вид — не план: аннотации на плане не наносились");
		// Names are compared case-insensitively and templates are excluded. This set is shared
		// with CreateSections and RemoveOld, so it stays current across the whole batch.
		b.ViewNames = new HashSet<string>(
			new FilteredElementCollector(doc).OfClass(typeof(View))
				.Cast<View>().Where(v => !v.IsTemplate).Select(v => v.Name),
			StringComparer.OrdinalIgnoreCase);
		return b;
	}

	/// <summary>Развёртка одного помещения/стены/колонны: своя транзакция
	/// и запись в отчёт — сбой одного не ломает остальные.</summary>
	private void Process(Batch b, string key, string title, Func<RoomElevationData?> collect)
	{
		Document doc = b.Doc;
		ElevationReport report = b.Report;
		using Transaction tx = new(doc, "Развёртка " + title);
		// Warnings are deleted by the preprocessor so that no dialog interrupts the batch.
		FailureHandlingOptions options = tx.GetFailureHandlingOptions();
		options.SetFailuresPreprocessor(new DismissWarningsPreprocessor());
		tx.SetFailureHandlingOptions(options);
		tx.Start();

		try
		{
			// Clearing the replacement target keeps the previous object's sheet and anchor from
			// leaking into this one.
			b.Sheet.ReplaceSheetId = ElementId.InvalidElementId;
			b.Sheet.ReplaceAnchor = null;
			// The key counts as existing only if at least one of its tagged elements still exists.
			if (b.Existing.TryGetValue(key, out List<Element>? old) && old.Any(e => e.IsValidObject))
			{
				if (b.Settings.ExistingMode == ExistingElevationMode.Skip)
				{
					report.AddSkip(title, SkipReason.RoomRedundant, "Развёртки уже есть — пропущено");
					report.RoomsSkipped++;
					// Nothing has been changed yet, so the rollback just closes the transaction.
					tx.RollBack();
					return;
				}
				// Any mode other than Skip or Replace falls through and creates a new set
				// alongside the old one.
				if (b.Settings.ExistingMode == ExistingElevationMode.Replace)
					RemoveOld(doc, old, b.Sheet, b.ViewNames);
			}

			// Snapshot of the created element kinds before anything is generated. Comparing
			// against it later finds exactly what this object produced.
			HashSet<ElementId> preRun = [.. new FilteredElementCollector(doc)
				.WherePasses(RoomElevationTags.CreatedKinds()).ToElementIds()];

			RoomElevationData? data = collect();
			// If there is nothing to draw, the rollback also undoes any Replace deletion, so the
			// old set survives.
			if (data is null || data.CreatableFaceCount == 0)
			{
				report.RoomsSkipped++;
				tx.RollBack();
				return;
			}

			List<SectionResult> sections = _sectionFactory.CreateSections(doc, data, b.Section, b.ViewNames, report);
			// Sheets are used when the mode places them, or when a replaced set had a sheet. In
			// that case even NoSheets puts the new views back on the old sheet. Views are
			// finalized before their crops are aligned on the sheet.
			if ((b.Sheet.Mode != SheetPlacementMode.NoSheets || b.Sheet.ReplaceSheetId != ElementId.InvalidElementId)
				&& sections.Count > 0)
			{
				SheetPlacementResult? placement = _sheetLayout.PlaceRoom(doc, data, sections, b.Sheet, b.Annotation, report);
				_sectionFactory.FinalizeViews(doc, sections, b.Section, report);
				if (placement is not null)
					_sheetLayout.AlignToCrops(doc, placement);
			}
			else
			{
				// Without sheets, the views get labels instead of sheet titles.
				_sectionFactory.FinalizeViews(doc, sections, b.Section, report);
				_sectionLabels.LabelViews(doc, sections, b.Annotation, b.BothSides, b.Section.Offsets, report);
			}
			if (b.Plan is not null)
				_annotations.Annotate(doc, b.Plan, data, b.Annotation, report);
			// Всё, что создано за этот прогон, помечается ключом объекта.
			foreach (ElementId id in new FilteredElementCollector(doc).WherePasses(RoomElevationTags.CreatedKinds()).ToElementIds())
				if (!preRun.Contains(id))
					TryTag(doc.GetElement(id), key);
			// RoomsProcessed is incremented only after a successful commit.
			tx.Commit();
			report.RoomsProcessed++;
		}
		catch (Exception ex)
		{
			// An exception may come after the transaction has already ended, so the rollback is
			// guarded.
			if (tx.HasStarted() && !tx.HasEnded())
				tx.RollBack();
			report.AddWarning($"{title}: пропущено ({ex.Message})");
			report.RoomsSkipped++;
		}
	}

	/// <summary>
	/// For a linked item, a missing instance or an unloaded link document yields a null element
	/// while still returning the instance lookup result.
	/// </summary>
	private static (Element? element, RevitLinkInstance? link) ResolveElement(Document doc, ElementRefItem item)
	{
		if (!item.FromLink)
			return (doc.GetElement(item.ElementId.ToElementId()), null);
		RevitLinkInstance? instance = doc.GetElement(item.LinkInstanceId.ToElementId()) as RevitLinkInstance;
		Document? link = instance?.GetLinkDocument();
		return (link?.GetElement(item.ElementId.ToElementId()), instance);
	}

	/// <summary>
	/// Перезалить: сносим прежний набор для этого же объекта (кроме листов)
	/// и запоминаем лист и угол его видов — новый набор встаёт туда же.
	/// </summary>
	private static void RemoveOld(Document doc, List<Element> old, SheetOptions sheetOptions, HashSet<string> viewNames)
	{
		// Only viewports of the old section views are considered. The first one decides the target
		// sheet, and only viewports on that sheet contribute to the anchor.
		HashSet<ElementId> viewIds = [.. old.OfType<ViewSection>().Select(v => v.Id)];
		List<Viewport> viewports = new FilteredElementCollector(doc).OfClass(typeof(Viewport))
			.Cast<Viewport>().Where(vp => viewIds.Contains(vp.ViewId)).ToList();
		if (viewports.Count > 0)
		{
			ElementId sheetId = viewports[0].SheetId;
			List<Rect2> rects = viewports.Where(vp => vp.SheetId == sheetId)
				.Select(vp => SheetLayoutService.CropRectOnSheet(doc, vp) ?? BoxRect(vp, 0.01)).ToList();
			sheetOptions.ReplaceSheetId = sheetId;
			// Якорь нового набора — левый нижний угол прежних кадров на листе.
			sheetOptions.ReplaceAnchor = new XYZ(rects.Min(r => r.MinX), rects.Min(r => r.MinY), 0d);
		}
		// Releasing the old names lets the new views take the same names once the old ones are
		// deleted.
		foreach (ViewSection view in old.OfType<ViewSection>())
			viewNames.Remove(view.Name);
		// Sheets are kept because the new set is placed back onto the same sheet.
		List<ElementId> ids = old.Where(e => e.IsValidObject && e is not ViewSheet)
			.Select(e => e.Id).ToList();
		if (ids.Count > 0)
			doc.Delete(ids);
	}

	/// <summary>
	/// Shrinks the box by inset on every side. For example, an outline from (0,0) to (1,1) with an
	/// inset of 0.01 gives (0.01,0.01) to (0.99,0.99).
	/// </summary>
	private static Rect2 BoxRect(Viewport vp, double inset)
	{
		Outline outline = vp.GetBoxOutline();
		return new Rect2(outline.MinimumPoint.X + inset, outline.MinimumPoint.Y + inset,
			outline.MaximumPoint.X - inset, outline.MaximumPoint.Y - inset);
	}

	/// <summary>
	/// Tagging failures are swallowed per element, so one untaggable element does not roll back the
	/// whole object.
	/// </summary>
	private static void TryTag(Element? element, string key)
	{
		if (element is null)
			return;
		try
		{
			RoomElevationTags.Tag(element, key);
		}
		catch
		{
			// Развёртка стоит и без пометки: перезаливка её просто не найдёт.
		}
	}

	private static (Room? room, RevitLinkInstance? link) Resolve(Document doc, RoomRefItem item)
	{
		if (item.FromLink)
		{
			RevitLinkInstance? instance = doc.GetElement(item.LinkInstanceId.ToElementId()) as RevitLinkInstance;
			Document? link = instance?.GetLinkDocument();
			return ((link?.GetElement(item.RoomId.ToElementId())) as Room, instance);
		}
		return (doc.GetElement(item.RoomId.ToElementId()) as Room, null);
	}

	/// <summary>
	/// Positive ids become ElementIds and anything else becomes InvalidElementId. For example, 0
	/// gives InvalidElementId and 42 gives id 42.
	/// </summary>
	private static ElementId IdOrInvalid(int id) => id > 0 ? id.ToElementId() : ElementId.InvalidElementId;

	/// <summary>
	/// Lengths are converted from millimetres to feet, and the start rule integer is cast directly
	/// to StartCornerRule.
	/// </summary>
	public static BoundaryOptions BuildBoundaryOptions(RoomElevationsSettings s) => new()
	{
		IncludeLinks = s.IncludeLinks,
		IncludeIslands = s.IncludeIslands,
		MinSegmentLengthFt = s.MinSegmentMm * MmToFt,
		UseArcSag = s.UseArcSag,
		ArcSagFt = s.ArcSagMm * MmToFt,
		ArcSegmentCount = s.ArcSegmentCount,
		Clockwise = s.Clockwise,
		StartRule = (StartCornerRule)s.StartRule
	};

	/// <summary>
	/// TightAnnotationCrop is switched on whenever any sheet mode other than NoSheets is selected.
	/// </summary>
	private static SectionOptions BuildSectionOptions(RoomElevationsSettings s) => new()
	{
		// Расстояния на форме — в мм, движок и Revit считают в футах.
		Offsets = new SectionOffsets
		{
			Up = s.UpOffsetMm * MmToFt,
			Down = s.DownOffsetMm * MmToFt,
			Side = s.SideOffsetMm * MmToFt,
			WallOffset = s.WallOffsetMm * MmToFt,
			FarClip = s.FarClipMm * MmToFt
		},
		SectionTypeId = IdOrInvalid(s.SectionTypeId),
		ViewTemplateId = IdOrInvalid(s.ViewTemplateId),
		Scale = s.Scale,
		CropActive = s.CropActive,
		CropVisible = s.CropVisible,
		NameTemplate = s.NameTemplate,
		TightAnnotationCrop = (SheetPlacementMode)s.SheetMode != SheetPlacementMode.NoSheets
	};

	/// <summary>
	/// NextSheetNumber starts from the configured number and is handed to the sheet layout service
	/// through these options.
	/// </summary>
	private static SheetOptions BuildSheetOptions(RoomElevationsSettings s) => new()
	{
		Mode = (SheetPlacementMode)s.SheetMode,
		ExistingSheetId = IdOrInvalid(s.ExistingSheetId),
		TitleBlockTypeId = IdOrInvalid(s.TitleBlockTypeId),
		NumberTemplate = s.SheetNumberTemplate,
		NameTemplate = s.SheetNameTemplate,
		ViewportTypeId = IdOrInvalid(s.ViewportTypeId),
		// Зазор между видами на листе — из мм в футы.
		GapFt = s.SheetGapMm * MmToFt,
		ShowViewTitles = s.ShowViewTitles,
		NextSheetNumber = s.SheetStartNumber
	};

	private static AnnotationOptions BuildAnnotationOptions(RoomElevationsSettings s) => new()
	{
		PlaceCornerTags = s.PlaceCornerTags,
		CornerTagTextTypeId = IdOrInvalid(s.CornerTagTextTypeId),
		TagOffsetFt = s.TagOffsetMm * MmToFt,
		PlaceDetailLines = s.PlaceDetailLines,
		DetailLineStyleId = IdOrInvalid(s.DetailLineStyleId),
		PlaceFoldLines = s.PlaceFoldLines,
		ShowViewCornerNumbers = s.ShowViewCornerNumbers,
		ShowViewBreakLines = s.ShowViewBreakLines
	};

	/// <summary>Гасит диалоги предупреждений транзакции.</summary>
	private sealed class DismissWarningsPreprocessor : IFailuresPreprocessor
	{
		/// <summary>
		/// Only warnings are deleted. Errors are left in place, and Continue lets the transaction
		/// proceed with the remaining messages.
		/// </summary>
		public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
		{
			foreach (FailureMessageAccessor message in failuresAccessor.GetFailureMessages())
			{
				if (message.GetSeverity() == FailureSeverity.Warning)
					failuresAccessor.DeleteWarning(message);
			}
			return FailureProcessingResult.Continue;
		}
	}
}
