/*
 * Summarises a Revit plan view for auto-dimensioning and places the dimensions. Describe counts
 * the pipes, ducts and cable trays on the view and groups them by kind and type name. It keeps the
 * MEP curves from the selection, counts walls, columns and grids in the host and in each visible
 * link, and describes the linear dimension types. Run passes the scene from DimSceneCollector
 * through DimLayoutEngine and copies the plan's counts into the report. It then creates the
 * dimensions and moves their texts in two transactions, merged by a group into one undo step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.AutoDimension;
using LorroFen.Models.MEP.AutoDimension;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.MEP.AutoDimension;

public sealed class AutoDimensionService : IAutoDimensionService
{
	/// <summary>
	/// Used both as the name of the transaction group and of the transaction that creates the
	/// dimensions, so the merged undo step carries this name.
	/// </summary>
	public const string TransactionName = "Авторасстановка привязок";

	private readonly ILogger<AutoDimensionService> _logger;
	public AutoDimensionService(ILogger<AutoDimensionService> logger) => _logger = logger;

	public AutoDimensionViewInfo Describe(Document doc, ViewPlan view, ICollection<ElementId> selection)
	{
		var info = new AutoDimensionViewInfo { ViewName = view.Name, Scale = view.Scale };
		int Count(BuiltInCategory c) => new FilteredElementCollector(doc, view.Id).OfCategory(c).WhereElementIsNotElementType().GetElementCount();
		info.Pipes = Count(BuiltInCategory.OST_PipeCurves);
		// Groups by (kind, type name); a curve whose type element is not found falls under an
		// empty name. The result is ordered by kind, then by name ignoring case.
		info.CurveTypes = new FilteredElementCollector(doc, view.Id)
			.WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
			{
				BuiltInCategory.OST_PipeCurves,
				BuiltInCategory.OST_DuctCurves,
				BuiltInCategory.OST_CableTray
			})).WhereElementIsNotElementType().OfType<MEPCurve>()
			.GroupBy(e => (DimSceneCollector.KindOf(e), doc.GetElement(e.GetTypeId())?.Name ?? ""))
			.Select(g => (kind: g.Key.Item1, name: g.Key.Item2, count: g.Count()))
			.OrderBy(x => x.kind).ThenBy(x => x.name, StringComparer.CurrentCultureIgnoreCase).ToList();
		info.Ducts = Count(BuiltInCategory.OST_DuctCurves);
		info.Trays = Count(BuiltInCategory.OST_CableTray);

		// что считается МЕП-трубопроводом и попадёт в «Выделенные» — тот же критерий,
		// что и сбор выбранного (10.1)
		var mepCats = new HashSet<long> { (long)BuiltInCategory.OST_PipeCurves,
			(long)BuiltInCategory.OST_DuctCurves, (long)BuiltInCategory.OST_CableTray };
		// Ids that resolve to no element drop out too, since a null element is not an MEPCurve.
		info.Selected = selection.Where(id =>
		{
			var e = doc.GetElement(id);
			return e is MEPCurve && e.Category != null
				&& mepCats.Contains(DimSceneCollector.IdValue(e.Category.Id));
		}).ToList();

		var wallCats = new ElementMulticategoryFilter(new List<BuiltInCategory>
		{
			BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns
		});
		// The host entry has an empty Key and counts only elements on the view. Columns is the
		// count for walls plus both column categories minus the walls: 12 matches with 8 walls
		// gives 4.
		info.Models.Add(new DimModelInfo {
			Key = "", Title = doc.Title,
			Walls = new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_Walls)
				.WhereElementIsNotElementType().GetElementCount(),
			Columns = new FilteredElementCollector(doc, view.Id).WherePasses(wallCats)
				.WhereElementIsNotElementType().GetElementCount()
				- new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_Walls)
					.WhereElementIsNotElementType().GetElementCount(),
			Grids = new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid)).GetElementCount()
		});
		foreach (var link in DimSceneCollector.VisibleLinks(doc, view))
		{
			var name = DimSceneCollector.LinkName(doc, link);
			// The host key is empty, so this check only compares against links added earlier, by
			// name, ignoring case.
			if (info.Models.Any(m => string.Equals(m.Key, name, StringComparison.OrdinalIgnoreCase)))
				continue; // одна и та же модель, загруженная несколько раз
			var ld = link.GetLinkDocument();
			// Link counts use the whole link document, not just the part seen on the view.
			var walls = new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().GetElementCount();
			info.Models.Add(new DimModelInfo {
				Key = name, Title = name, Walls = walls,
				Columns = new FilteredElementCollector(ld).WherePasses(wallCats).WhereElementIsNotElementType().GetElementCount() - walls,
				Grids = new FilteredElementCollector(ld).OfClass(typeof(Grid)).GetElementCount()
			});
		}

		info.ModPlusDimBias = ModPlusDimBias(doc);
		// Indexer assignment, so a later type with the same name overwrites the earlier
		// description.
		foreach (var t in LinearTypes(doc))
			info.DimensionTypeInfo[t.Name] = TypeInfo(t);

		// The empty key holds the document's default linear type, prefixed with its name so the
		// caller can show which type "default" means.
		if (doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) is DimensionType def)
			info.DimensionTypeInfo[""] = $"{def.Name} · {TypeInfo(def)}";

		info.DimensionTypes = LinearTypes(doc).Select(t => t.Name).Distinct()
			.OrderBy(n => n).ToList();
		return info;
	}

	public AutoDimensionReport Run(Document doc, ViewPlan view, AutoDimensionConfig config,
		ICollection<ElementId> scopeIds, (XYZ min, XYZ max)? box)
	{
		var report = new AutoDimensionReport { ViewName = view.Name };
		// The match is exact and case-sensitive; an empty name or no match leaves requested null.
		var requested = string.IsNullOrEmpty(config.DimensionTypeName) ? null
			: LinearTypes(doc).FirstOrDefault(t => t.Name == config.DimensionTypeName); // иначе — тип вида
		var collected = DimSceneCollector.Collect(doc, view, config, scopeIds, box, requested);
		var scene = collected.Scene;
		var plan = DimLayoutEngine.Plan(scene, config.ToSettings());

		report.RunsDimensioned = plan.RunsDimensioned;
		report.RunsAlready = plan.RunsAlready;
		report.RunsNoReference = plan.RunsNoReference;
		report.RunsShort = plan.RunsShort;
		report.NoReference = plan.NoReference.Select(ToId).ToList();
		report.Risers = plan.Risers.Select(ToId).ToList();
		report.RisersDimensioned = plan.RisersDimensioned;
		report.RisersPositioned = plan.RisersPositioned;
		report.RisersNoReference = plan.RisersNoReference;
		report.RunsOnGrid = plan.RunsOnGrid;
		report.RunsDense = plan.RunsDense;
		// Duplicate ids are removed before conversion, since a run can be reported dense more than
		// once.
		report.Dense = plan.Dense.Distinct().Select(ToId).ToList();
		report.RunsExcluded = plan.RunsExcluded;
		report.TextsOverlapping = plan.TextsOverlapping;
		report.ModPlusDimBias = ModPlusDimBias(doc);

		if (config.SaveSnapshot)
			report.SnapshotPath = SaveSnapshot(scene, plan);

		// With nothing to place, no transaction is opened and Created, TextsMoved, Failed and
		// Errors keep their defaults.
		if (plan.Dimensions.Count == 0) return report;

		// Группа — чтобы слой целиком пользователь отменял разом (22.5.11)
		using var group = new TransactionGroup(doc, TransactionName);
		// The group is started before both transactions, and Assimilate merges them into a single
		// undo entry.
		group.Start();

		DimensionCreator.Outcome outcome;
		// Quiet installs SwallowWarnings, so failures on single elements do not roll back the
		// whole layer.
		using (var t = Quiet(new Transaction(doc, TransactionName)))
		{
			t.Start();
			outcome = DimensionCreator.Create(doc, view, collected, plan, requested);
			t.Commit();
		}
		// Подписи — отдельной транзакцией, уже после создания размеров
		if (outcome.Made.Count > 0)
			using (var t = Quiet(new Transaction(doc, "Тексты размеров")))
			{
				t.Start();
				// Runs only after the first commit, so the created dimensions exist when their
				// texts are moved using collected.Map.
				outcome.TextsMoved = DimensionCreator.PlaceTexts(outcome.Made, collected.Map);
				t.Commit();
			}
		group.Assimilate();

		report.Created = outcome.Created;
		report.TextsMoved = outcome.TextsMoved;
		report.Failed = outcome.FailedCurves.Distinct().Select(ToId).ToList();
		report.Errors = outcome.Errors.Distinct().ToList();
		// Subtracts the raw error count, not the distinct one: 10 planned runs with 2 errors
		// reports 8.
		report.RunsDimensioned -= outcome.Errors.Count;
		if (outcome.Errors.Count > 0)
			_logger.LogWarning("AutoDimension: не поставлено {Count}: {Errors}",
				outcome.Errors.Count, string.Join("; ", report.Errors));
		return report;
	}

	/// <summary>
	/// Joins the text style, line spacing and leader settings with " · ". Empty parts are skipped,
	/// and any exception yields an empty string.
	/// </summary>
	private static string TypeInfo(DimensionType t)
	{
		try
		{
			var parts = new List<string>();
			var style = t.get_Parameter(BuiltInParameter.SPOT_DIM_GENERIC_STYLE)?.AsString();
			if (!string.IsNullOrEmpty(style)) parts.Add(style);
			var ls = t.get_Parameter(BuiltInParameter.LINE_SPACING);
			// Line spacing is stored in feet; 304.8 converts to millimetres, so 0.0328084 ft
			// becomes "10 мм".
			if (ls != null && ls.HasValue) parts.Add((ls.AsDouble() * 304.8).ToString("0.##") + " мм");
			var marker = t.get_Parameter(BuiltInParameter.SPOT_MARKER_CODE)?.AsValueString();
			var position = t.get_Parameter(BuiltInParameter.SPOT_DIM_FRAMING)?.AsValueString();
			if (!string.IsNullOrEmpty(marker)) parts.Add("выноска: " + marker.ToLowerInvariant()
				+ (string.IsNullOrEmpty(position) ? "" : ", " + position.ToLowerInvariant()));
			return string.Join(" · ", parts);
		}
		catch { return ""; }
	}

	/// <summary>Ошибка на элементе не откатывает слой целиком: заменяем её на предупреждение.</summary>
	private static Transaction Quiet(Transaction tx)
	{
		// Returns the same transaction so the call can sit directly in a using statement.
		var opt = tx.GetFailureHandlingOptions();
		opt.SetFailuresPreprocessor(new SwallowWarnings());
		tx.SetFailureHandlingOptions(opt);
		return tx;
	}

	/// <summary>
	/// True when an updater with exactly these application and updater names is registered in the
	/// document. Any exception counts as false.
	/// </summary>
	internal static bool ModPlusDimBias(Document doc)
	{
		try
		{
			return UpdaterRegistry.GetRegisteredUpdaterInfos(doc)
				.Any(u => u.ApplicationName == "ModPlus" && u.UpdaterName == "DimBiasUpdater");
		}
		catch { return false; }
	}

	/// <summary>
	/// Re-queried on every call. Keeps only linear-style types that have a non-empty name.
	/// </summary>
	private static IEnumerable<DimensionType> LinearTypes(Document doc)
		=> new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
			.Where(t => t.StyleType == DimensionStyleType.Linear && !string.IsNullOrEmpty(t.Name));

	/// <summary>
	/// Plan results carry ids as long values; this turns them back into Revit ids.
	/// </summary>
	private static ElementId ToId(long id) => new(id);

	/// <summary>Сцена + разметка вида (SVG) в LocalAppData\LorroFen\AutoDimension\snapshots (18.5).</summary>
	private string? SaveSnapshot(DimScene scene, DimPlanResult plan)
	{
		try
		{
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"LorroFen", "AutoDimension", "snapshots");
			Directory.CreateDirectory(dir);
			// Characters not allowed in file names are replaced with '_', so any view name gives a
			// valid file name.
			var vn = string.Concat(scene.ViewName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
			// The timestamp is to the second, so two snapshots of the same view within one second
			// share the same base name.
			var fileBase = Path.Combine(dir, $"{vn}_{DateTime.Now:yyyyMMdd_HHmmss}");
			File.WriteAllText(fileBase + ".json", DimSceneJson.Serialize(scene));
			File.WriteAllText(fileBase + ".svg", DimSceneSvg.Render(scene, plan));
			// Both the JSON scene and the SVG are written; only the SVG path is reported.
			return fileBase + ".svg";
		}
		catch (Exception ex)
		{
			// A failed snapshot is logged and yields null, and the run goes on to place the
			// dimensions.
			_logger.LogWarning(ex, "AutoDimension: снимок вида не сохранён");
			return null;
		}
	}
}
