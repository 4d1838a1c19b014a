/*
 * Audits the Revit model over MEP, equipment and insulation categories and later applies the fixes
 * the user picked. Run builds a floor resolver from the given levels, collects the scoped elements
 * once and calls each enabled check through a wrapper that turns a thrown exception into a note
 * and stamps the check's kind on the rows it appended. Checks only read the model and append
 * AuditIssue rows that already carry what their fix needs: element and target ids, target names,
 * parameter name, value and category ids. Apply replays the fixable rows in one transaction, each
 * row in its own subtransaction, so a failing row is rolled back alone. Lengths are converted from
 * Revit's internal feet to millimetres with FtToMm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using LorroFen.Core.ModelAudit;
using LorroFen.Core.Worksets;
using LorroFen.Services.BIM.Standards;
using Nice3point.Revit.Extensions;

namespace LorroFen.Services.BIM.ModelAudit
{
    /// <summary>
    /// Origen del perfil que se usa en una auditoría.
    /// </summary>
    public enum ProfileSource
    {
        /// <summary>La configuración por defecto.</summary>
        Default,
        /// <summary>Una configuración guardada en el modelo.</summary>
        Model,
        /// <summary>Un archivo.</summary>
        File,
        /// <summary>El perfil de un informe anterior.</summary>
        Snapshot
    }

    /// <summary>
    /// Dónde mirar el modelo.
    /// </summary>
    public enum AuditScope
    {
        /// <summary>Todo el modelo.</summary>
        Model,
        /// <summary>Solo la vista activa.</summary>
        ActiveView,
        /// <summary>Solo lo seleccionado.</summary>
        Selection
    }

    /// <summary>
    /// Revit-сторона проверки модели: 20 встроенных проверок каталога <see cref="AuditCatalog"/>
    /// и исправления <see cref="AuditFix"/>. Общие помощники (имя, текст параметра, уровень элемента)
    /// использует и прогон стандартов.
    /// </summary>
    public static class ModelAuditService
    {
        /// <summary>
        /// Millimetres per foot: an elevation stored as 10 ft becomes 10 × 304.8 = 3048 mm.
        /// </summary>
        const double FtToMm = 304.8;

        /// <summary>Проверяемые категории: инженерные сети, оборудование и их изоляция.</summary>
        public static readonly IReadOnlyCollection<BuiltInCategory> Categories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_DuctInsulations, BuiltInCategory.OST_DuctLinings, BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_CommunicationDevices,
            BuiltInCategory.OST_DataDevices, BuiltInCategory.OST_FireAlarmDevices, BuiltInCategory.OST_SecurityDevices,
            BuiltInCategory.OST_GenericModel,
        };

        /// <summary>
        /// Matches group type names that look like defaults: a generic group word with optional
        /// digits, such as "Model Group 3" or "Group3", or any name ending in "copy" or "копия"
        /// with an optional number, such as "Pipes copy 2". Case-insensitive and culture-invariant.
        /// </summary>
        static readonly Regex DefaultGroupName = new Regex(@"^(?:группа|модельная группа|group|model group)\s*\d*$|(?:копия|copy)(?:\s*\d+)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches paths beginning with drive C or D and a slash or backslash, e.g.
        /// "D:\Models\a.rvt"; other drive letters and UNC paths don't match.
        /// </summary>
        static readonly Regex LocalDrive = new Regex(@"^[CDcd]:[\\/]");

        // --- Общие помощники ---

        /// <summary>Уровни модели по возрастанию отметки; этаж — по имени уровня (таблица настроек правит его при прогоне).</summary>
        public static List<AuditLevel> Levels(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new AuditLevel(l.Id.ToLong(), l.Name, l.Elevation * FtToMm, FloorNames.Parse(l.Name)))
                .ToList();

        /// <summary>Текстовые параметры экземпляров проверяемых категорий — выбор параметра этажа и «Передавать от основы».</summary>
        public static List<string> InstanceTextParameters(Document doc)
        {
            // Current-culture, case-insensitive sorted set: names that differ only by case
            // collapse into one entry and the result comes back in alphabetical order.
            var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // Walks every non-type instance of the audited categories and keeps the name of each
            // writable string parameter, so the cost grows with the number of instances.
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(Categories.ToList())).WhereElementIsNotElementType())
                foreach (Parameter p in e.Parameters)
                    if (p.StorageType == StorageType.String && !p.IsReadOnly) names.Add(p.Definition.Name);
            return names.ToList();
        }

        /// <summary>Значение параметра как его видит пользователь; пусто — "".</summary>
        public static string Text(Parameter p)
        {
            // A missing parameter and one without a value both give "", so callers compare results
            // with == and need no null checks.
            if (p == null || !p.HasValue) return "";
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString() ?? "";
                case StorageType.ElementId:
                    // An ElementId parameter pointing at nothing counts as empty instead of
                    // returning a display string.
                    return p.AsElementId() == ElementId.InvalidElementId ? "" : p.AsValueString() ?? "";
                default:
                    // Numbers go through AsValueString, so the result is the formatted display
                    // text in project units, not the stored value.
                    return p.AsValueString() ?? "";
            }
        }

        /// <summary>«Семейство : Тип» для элементов с типом, иначе имя элемента или категории.</summary>
        public static string Name(Element e)
        {
            if (e == null) return "";
            // A type element names itself; an instance looks up its type, and a missing type or
            // null Document leaves type null.
            ElementType type = e as ElementType ?? e.Document?.GetElement(e.GetTypeId()) as ElementType;
            // Only types with a non-empty family name get "Family : Type"; types with an empty
            // FamilyName fall back to the element's own name.
            string name = type != null && type.FamilyName.Length > 0 ? type.FamilyName + " : " + type.Name : e.Name;
            // A blank name falls back to the category name and then to the CLR type name, so a
            // non-null element never yields null.
            return string.IsNullOrWhiteSpace(name) ? e.Category?.Name ?? e.GetType().Name : name;
        }

        /// <summary>Уровень элемента: свой, базовый, уровень спецификации, а с viaHost — уровень основы.</summary>
        public static ElementId LevelOf(Document doc, Element e, bool viaHost)
        {
            if (e == null) return ElementId.InvalidElementId;
            // The element's own LevelId wins whenever it is set.
            if (e.LevelId != ElementId.InvalidElementId) return e.LevelId;
            // Otherwise the MEP start level, family level, schedule level and schedule-only level
            // parameters are tried in this order, and the first valid id is returned.
            foreach (BuiltInParameter bip in new[] { BuiltInParameter.RBS_START_LEVEL_PARAM, BuiltInParameter.FAMILY_LEVEL_PARAM,
                         BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM })
            {
                ElementId id = e.get_Parameter(bip)?.AsElementId();
                if (id != null && id != ElementId.InvalidElementId) return id;
            }
            // Only with viaHost does the search move to the host, and the recursion keeps viaHost,
            // so a chain such as insulation, fitting, host is climbed until some level turns up.
            Element host = viaHost ? HostOf(doc, e) : null;
            // The host.Id == e.Id guard stops an element that is its own host from recursing; no
            // host gives InvalidElementId.
            return host == null || host.Id == e.Id ? ElementId.InvalidElementId : LevelOf(doc, host, true);
        }

        /// <summary>Основа изоляции, вложенного или размещённого на основе семейства.</summary>
        static Element HostOf(Document doc, Element e)
        {
            switch (e)
            {
                // Insulation and lining resolve through HostElementId; a host that no longer
                // exists gives null.
                case InsulationLiningBase ins:
                    return doc.GetElement(ins.HostElementId);
                case FamilyInstance fi:
                    // For family instances the nesting parent (SuperComponent) is preferred over
                    // the placement host.
                    return (Element)fi.SuperComponent ?? fi.Host;
                default:
                    return null;
            }
        }

        /// <summary>Для «Передавать от основы»: только изоляция и вложенные семейства.</summary>
        static Element InheritHostOf(Document doc, Element e)
            => e is InsulationLiningBase ins ? doc.GetElement(ins.HostElementId) : (e as FamilyInstance)?.SuperComponent;

        /// <summary>
        /// Lowest Z of the element in millimetres, or null when neither a bounding box nor a usable
        /// location exists.
        /// </summary>
        static double? BottomMm(Element e)
        {
            // The model bounding box (null view) comes first; its Min.Z is the bottom.
            BoundingBoxXYZ box = e.get_BoundingBox(null);
            if (box != null) return box.Min.Z * FtToMm;
            switch (e.Location)
            {
                case LocationCurve lc:
                {
                    // Without a box, a curve's centreline is lowered by half the larger of
                    // diameter and height: a 100 mm pipe with its centreline at 3000 mm gives 3000
                    // − 50 = 2950 mm.
                    double half = e is MEPCurve mc ? Math.Max(mc.Diameter, mc.Height) / 2 : 0;
                    return (Math.Min(lc.Curve.GetEndPoint(0).Z, lc.Curve.GetEndPoint(1).Z) - half) * FtToMm;
                }
                case LocationPoint lp:
                    // Point-based elements use the insertion point's Z with no size adjustment.
                    return lp.Point.Z * FtToMm;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Splits the system name parameter on commas and trims each part: "A, B" becomes ["A",
        /// "B"]; without the parameter Text returns "" and the array is empty.
        /// </summary>
        static string[] Systems(Element e)
            => Text(e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();

        /// <summary>
        /// Rounds to whole millimetres and formats in the current culture, e.g. 2949.6 becomes
        /// "2950".
        /// </summary>
        static string Mm(double mm) => Math.Round(mm).ToString("0", CultureInfo.CurrentCulture);

        /// <summary>
        /// Workset name by id, or "" when the table has no such workset.
        /// </summary>
        static string WorksetName(Document doc, WorksetId id) => doc.GetWorksetTable().GetWorkset(id)?.Name ?? "";

        // --- Проверки ---

        /// <summary>
        /// Встроенные проверки в заданной области. Проверки всей модели (ModelWide) область не сужает;
        /// выключенные в настройках (Off) не выполняются. linkMask — маска набора связей из «Рабочих наборов».
        /// </summary>
        public static void Run(Document doc, ModelAuditSettings settings, IEnumerable<AuditLevel> levels, AuditScope scope,
            ElementId viewId, ICollection<ElementId> selection, string linkMask, List<AuditIssue> issues, List<string> notes)
        {
            // The resolver gets copies of the levels whose floor label is replaced by the settings
            // table's value for that level name, so the Floor set by Levels() is overridden here.
            var floors = new FloorResolver(levels.Select(l => new AuditLevel(l.Id, l.Name, l.ElevationMm, settings.FloorFor(l.Name))), settings);
            // Id to name map for report columns; level ids must be unique, as ToDictionary throws
            // on a repeated key.
            var names = levels.ToDictionary(l => l.Id, l => l.Name);
            // Collected once and shared by the element-based checks; the checks on tags, imports,
            // links, levels, templates, groups, worksets and duplicates query the document
            // themselves.
            List<Element> elements = ScopeElements(doc, scope, viewId, selection);

            // Wraps one check: it is skipped when settings disable its kind, looked up by the enum
            // name, and an exception becomes the note "Title: message" so the remaining checks
            // still run.
            void Check(AuditKind kind, Action run)
            {
                if (!settings.IsEnabled(kind.ToString())) return;
                // The count taken before the run lets the loop stamp Kind only on the rows this
                // check added, including rows it appended before throwing.
                int before = issues.Count;
                try { run(); }
                catch (Exception ex) { notes.Add(AuditCatalog.Get(kind).Title + ": " + ex.Message); }
                for (int i = before; i < issues.Count; i++) issues[i].Kind = kind;
            }

            // Only a note is added here; the checks are still called, and FloorMismatch returns at
            // once when there are no floors.
            if (!floors.HasFloors)
                notes.Add("Ни один уровень не считается этажом — проверки этажей пропущены. Заполните таблицу уровней на вкладке «Настройки».");
            // The order of these calls sets the order of rows in issues; no check reads another's
            // output.
            Check(AuditKind.LevelMismatch, () => LevelMismatch(doc, elements, floors, names, issues));
            Check(AuditKind.FloorMismatch, () => FloorMismatch(doc, elements, floors, settings, names, issues));
            Check(AuditKind.Riser, () => Risers(elements, floors, issues));
            Check(AuditKind.NoLevel, () => NoLevel(doc, elements, issues));
            Check(AuditKind.InheritMismatch, () => InheritMismatch(doc, elements, settings, issues));
            Check(AuditKind.WorksetMismatch, () => WorksetMismatch(doc, elements, issues));
            Check(AuditKind.OrphanInsulation, () => OrphanInsulation(doc, elements, issues));
            Check(AuditKind.SizeMismatch, () => SizeMismatch(elements, issues));
            Check(AuditKind.EmptyTag, () => EmptyTags(doc, scope, viewId, selection, issues));
            Check(AuditKind.ImportedCad, () => ImportedCad(doc, scope, viewId, selection, issues));
            Check(AuditKind.ForeignSharedParameter, () => ForeignSharedParameters(doc, issues, notes));
            Check(AuditKind.ParameterBinding, () => ParameterBindings(doc, settings, issues));
            Check(AuditKind.LinkPinWorkset, () => LinkPinWorkset(doc, linkMask, issues));
            Check(AuditKind.LevelsGrids, () => LevelsGrids(doc, issues));
            Check(AuditKind.UnusedTemplatesFilters, () => UnusedTemplatesFilters(doc, issues));
            Check(AuditKind.DuplicateLevelElevation, () => DuplicateLevels(doc, issues));
            Check(AuditKind.UnnamedGroups, () => UnnamedGroups(doc, issues));
            Check(AuditKind.PersonalWorksets, () => PersonalWorksets(doc, issues));
            Check(AuditKind.LinkPaths, () => LinkPaths(doc, issues));
            Check(AuditKind.IdenticalInstances, () => IdenticalInstances(doc, issues));
        }

        /// <summary>Элементы проверяемых категорий в области: вся модель, активный вид или выбранное.</summary>
        static List<Element> ScopeElements(Document doc, AuditScope scope, ElementId viewId, ICollection<ElementId> selection)
        {
            var filter = new ElementMulticategoryFilter(Categories.ToList());
            // ActiveView with an invalid view id falls to the whole-model branch instead of
            // returning nothing; selected ids that no longer resolve, fail the category filter or
            // are types are dropped.
            IEnumerable<Element> source = scope switch
            {
                AuditScope.ActiveView when viewId != ElementId.InvalidElementId => new FilteredElementCollector(doc, viewId).WherePasses(filter).WhereElementIsNotElementType(),
                AuditScope.Selection => selection.Select(doc.GetElement).Where(e => e != null && filter.PassesFilter(e) && !(e is ElementType)),
                _ => new FilteredElementCollector(doc).WherePasses(filter).WhereElementIsNotElementType(),
            };
            // Materialised so every check can enumerate the same list again.
            return source.ToList();
        }

        /// <summary>
        /// Narrows a prebuilt collector to the scope; unlike ScopeElements it adds no category
        /// filter, which suits tags and CAD imports.
        /// </summary>
        static IEnumerable<Element> InScope(Document doc, FilteredElementCollector model, AuditScope scope, ElementId viewId, ICollection<ElementId> selection)
        {
            switch (scope)
            {
                case AuditScope.ActiveView when viewId != ElementId.InvalidElementId:
                    // Ids the view collector returns are gathered into a set, and elements owned
                    // by the view also pass even when that collector left them out.
                    var visible = new HashSet<ElementId>(new FilteredElementCollector(doc, viewId).ToElementIds());
                    return model.Where(e => visible.Contains(e.Id) || e.OwnerViewId == viewId);
                case AuditScope.Selection:
                    return model.Where(e => selection.Contains(e.Id));
                default:
                    return model;
            }
        }

        /// <summary>
        /// Flags elements whose current level belongs to a different floor than the one their
        /// bottom height falls on, and offers SetLevel to the target floor's level.
        /// </summary>
        static void LevelMismatch(Document doc, List<Element> elements, FloorResolver floors, Dictionary<long, string> names, List<AuditIssue> issues)
        {
            foreach (Element e in elements)
            {
                // Элементы на основе, вложенные, изоляция и элементы в группах не перепривязываются.
                if (e is InsulationLiningBase || e is FamilyInstance { Host: not null } || e is FamilyInstance { SuperComponent: not null }
                    || e.GroupId != ElementId.InvalidElementId || e.LevelId == ElementId.InvalidElementId)
                    continue;
                // An element with no bottom height gets no target floor and therefore no row.
                double? bottom = BottomMm(e);
                AuditLevel want = bottom == null ? null : floors.ByElevation(bottom.Value, Systems(e));
                // now is the floor of the element's current level; an unknown floor on either
                // side, or the same id on both, means nothing to report.
                AuditLevel now = floors.FloorOfLevel(e.LevelId.ToLong());
                if (want == null || now == null || now.Id == want.Id) continue;
                // TargetId carries the level id that the SetLevel fix looks up; Col3 shows the
                // bottom height in millimetres.
                issues.Add(new AuditIssue
                {
                    ElementId = e.Id.ToLong(),
                    Name = Name(e),
                    Sub = e.Category?.Name ?? "",
                    Col1 = names.TryGetValue(e.LevelId.ToLong(), out string n) ? n : "",
                    Col2 = want.Name,
                    Col3 = Mm(bottom.Value),
                    Fix = AuditFix.SetLevel,
                    TargetId = want.Id,
                    TargetName = want.Name,
                });
            }
        }

        /// <summary>
        /// Compares the configured floor parameter's text with the floor expected for each element
        /// and offers WriteValue when the parameter is writable text.
        /// </summary>
        static void FloorMismatch(Document doc, List<Element> elements, FloorResolver floors, ModelAuditSettings settings,
            Dictionary<long, string> names, List<AuditIssue> issues)
        {
            // Needs a floor parameter name and at least one floor; otherwise no rows are added.
            if (string.IsNullOrWhiteSpace(settings.FloorParameter) || !floors.HasFloors) return;
            // When the floor parameter is also in the inherit list, children are skipped here and
            // the fix on the host passes the value down to them through Propagate.
            bool inherited = settings.InheritParameters.Contains(settings.FloorParameter);
            foreach (Element e in elements)
            {
                // Изоляция и вложенные получают этаж от основы, если параметр передаётся от неё.
                if (inherited && InheritHostOf(doc, e) != null) continue;
                // LookupParameter reads instance parameters, so an element without the parameter
                // on the instance is ignored.
                Parameter p = e.LookupParameter(settings.FloorParameter);
                if (p == null) continue;
                ElementId levelId = LevelOf(doc, e, true);
                double? bottom = BottomMm(e);
                // ByLevel mode takes the floor of the element's level (climbing through hosts);
                // otherwise the bottom height decides, and the level is used when there is no
                // bottom height.
                AuditLevel floor = settings.FloorMode == FloorMode.ByLevel
                    ? floors.FloorOfLevel(levelId.ToLong())
                    : bottom == null ? floors.FloorOfLevel(levelId.ToLong()) : floors.ByElevation(bottom.Value, Systems(e));
                string have = Text(p);
                // Exact, case-sensitive text comparison: "1" and "01" count as different floors.
                if (floor == null || have == floor.Floor) continue;
                issues.Add(new AuditIssue
                {
                    ElementId = e.Id.ToLong(),
                    Name = Name(e),
                    Sub = e.Category?.Name ?? "",
                    Col1 = have.Length == 0 ? "пусто" : have,
                    Col2 = floor.Floor,
                    Col3 = names.TryGetValue(levelId.ToLong(), out string n) ? n : "",
                    Fix = p.IsReadOnly || p.StorageType != StorageType.String ? AuditFix.None : AuditFix.WriteValue,
                    FixBlocked = p.IsReadOnly ? "параметр только для чтения" : p.StorageType != StorageType.String ? "параметр не текстовый" : null,
                    Parameter = settings.FloorParameter,
                    Value = floor.Floor,
                    Propagate = inherited,
                });
            }
        }

        /// <summary>
        /// Reports MEP curves that the detector finds vertical and that cross at least one floor,
        /// listing those floors, the length in metres and the systems.
        /// </summary>
        static void Risers(List<Element> elements, FloorResolver floors, List<AuditIssue> issues)
        {
            foreach (MEPCurve c in elements.OfType<MEPCurve>())
            {
                if (!(c.Location is LocationCurve lc)) continue;
                // Both endpoints are scaled to millimetres before the vertical test and the floor
                // crossing lookup.
                XYZ a = lc.Curve.GetEndPoint(0) * FtToMm, b = lc.Curve.GetEndPoint(1) * FtToMm;
                if (!RiserDetector.IsVertical(a.X, a.Y, a.Z, b.X, b.Y, b.Z)) continue;
                // A vertical segment that crosses no floor between its two end heights yields an
                // empty list and is skipped.
                IReadOnlyList<AuditLevel> crossed = floors.CrossedFloors(a.Z, b.Z);
                if (crossed.Count == 0) continue;
                issues.Add(new AuditIssue
                {
                    ElementId = c.Id.ToLong(),
                    Name = Name(c),
                    Sub = c.Category?.Name ?? "",
                    Col1 = string.Join(", ", crossed.Select(f => f.Floor)),
                    Col2 = (lc.Curve.Length * FtToMm / 1000).ToString("0.##", CultureInfo.CurrentCulture),
                    Col3 = string.Join(", ", Systems(c)),
                });
            }
        }

        /// <summary>
        /// Lists elements for which LevelOf, climbing through hosts, finds no level; columns show
        /// the host name or a dash and the bottom height.
        /// </summary>
        static void NoLevel(Document doc, List<Element> elements, List<AuditIssue> issues)
        {
            foreach (Element e in elements)
            {
                if (LevelOf(doc, e, true) != ElementId.InvalidElementId) continue;
                double? bottom = BottomMm(e);
                issues.Add(new AuditIssue
                {
                    ElementId = e.Id.ToLong(),
                    Name = Name(e),
                    Sub = e.Category?.Name ?? "",
                    Col1 = HostOf(doc, e) is Element host ? Name(host) : "—",
                    Col2 = bottom == null ? "—" : Mm(bottom.Value),
                });
            }
        }

        /// <summary>
        /// For insulation and nested instances, compares each inherit-list parameter with the
        /// same-named parameter of the host or nesting parent and offers CopyFromHost when the
        /// element's parameter is writable.
        /// </summary>
        static void InheritMismatch(Document doc, List<Element> elements, ModelAuditSettings settings, List<AuditIssue> issues)
        {
            foreach (Element e in elements)
            {
                Element host = InheritHostOf(doc, e);
                if (host == null) continue;
                // Blank names are skipped; every differing parameter adds its own row, so one
                // element can appear several times.
                foreach (string name in settings.InheritParameters.Where(n => !string.IsNullOrWhiteSpace(n)))
                {
                    Parameter p = e.LookupParameter(name), hp = host.LookupParameter(name);
                    // A parameter missing on either side is not treated as a mismatch.
                    if (p == null || hp == null) continue;
                    string have = Text(p), want = Text(hp);
                    // The comparison is of Text() output, so two numbers count as equal when their
                    // formatted strings are equal.
                    if (have == want) continue;
                    issues.Add(new AuditIssue
                    {
                        ElementId = e.Id.ToLong(),
                        Name = Name(e),
                        Sub = e.Category?.Name ?? "",
                        Col1 = name,
                        Col2 = have.Length == 0 ? "пусто" : have,
                        Col3 = want.Length == 0 ? "пусто" : want,
                        Fix = p.IsReadOnly ? AuditFix.None : AuditFix.CopyFromHost,
                        FixBlocked = p.IsReadOnly ? "параметр только для чтения" : null,
                        Parameter = name,
                        TargetId = host.Id.ToLong(),
                        ShowIds = { host.Id.ToLong() },
                    });
                }
            }
        }

        /// <summary>
        /// In workshared models, flags insulation and nested instances whose workset differs from
        /// their host's and offers moving them to the host's workset by name.
        /// </summary>
        static void WorksetMismatch(Document doc, List<Element> elements, List<AuditIssue> issues)
        {
            if (!doc.IsWorkshared) return;
            foreach (Element e in elements)
            {
                Element host = InheritHostOf(doc, e);
                if (host == null || host.WorksetId == e.WorksetId) continue;
                string want = WorksetName(doc, host.WorksetId);
                issues.Add(new AuditIssue
                {
                    ElementId = e.Id.ToLong(),
                    Name = Name(e),
                    Sub = e.Category?.Name ?? "",
                    Col1 = WorksetName(doc, e.WorksetId),
                    Col2 = want,
                    Fix = AuditFix.SetWorkset,
                    TargetName = want,
                    ShowIds = { host.Id.ToLong() },
                });
            }
        }

        /// <summary>
        /// Reports insulation whose host is missing or is a perpendicular or adjustable tap
        /// fitting; both kinds of row offer deletion.
        /// </summary>
        static void OrphanInsulation(Document doc, List<Element> elements, List<AuditIssue> issues)
        {
            foreach (InsulationLiningBase ins in elements.OfType<InsulationLiningBase>())
            {
                Element host = doc.GetElement(ins.HostElementId);
                // True only for family instances whose MEP model is a mechanical fitting with one
                // of these two tap part types.
                bool onTap = host is FamilyInstance fi && fi.MEPModel is MechanicalFitting { PartType: PartType.TapPerpendicular or PartType.TapAdjustable };
                if (host != null && !onTap) continue;
                issues.Add(new AuditIssue
                {
                    ElementId = ins.Id.ToLong(),
                    Name = Name(ins),
                    Sub = ins.Category?.Name ?? "",
                    Col1 = host == null ? "нет основы" : "на врезке",
                    Col2 = host == null ? "—" : Name(host),
                    Fix = AuditFix.Delete,
                });
            }
        }

        /// <summary>
        /// Connector manager of a curve or of a family instance's MEP model; anything else gives
        /// null and is skipped by SizeMismatch.
        /// </summary>
        static ConnectorManager ConnectorsOf(Element e)
            => e is MEPCurve c ? c.ConnectorManager : (e as FamilyInstance)?.MEPModel?.ConnectorManager;

        /// <summary>
        /// Converts a connector's size to millimetres by shape: round uses the diameter (radius ×
        /// 2), oval keeps width and height, and every other profile is treated as rectangular.
        /// </summary>
        static ConnectorSize SizeOf(Connector c)
        {
            switch (c.Shape)
            {
                case ConnectorProfileType.Round:
                    return ConnectorSize.Round(c.Radius * 2 * FtToMm);
                case ConnectorProfileType.Oval:
                    return new ConnectorSize(ConnectorShape.Oval, 0, c.Width * FtToMm, c.Height * FtToMm);
                default:
                    return ConnectorSize.Rect(c.Width * FtToMm, c.Height * FtToMm);
            }
        }

        /// <summary>
        /// Follows each connector's references to other elements and reports joints where the sizes
        /// at the two connectors don't match.
        /// </summary>
        static void SizeMismatch(List<Element> elements, List<AuditIssue> issues)
        {
            // Keyed by element pair, not by connector: two elements joined at two connectors give
            // at most one row, and a pair is marked seen even when its first compared sizes match.
            var seen = new HashSet<(long, long)>();
            foreach (Element e in elements)
            {
                ConnectorManager cm = ConnectorsOf(e);
                if (cm == null) continue;
                foreach (Connector c in cm.Connectors)
                {
                    foreach (Connector r in c.AllRefs)
                    {
                        // References with no owner, references back to the same element and
                        // logical connectors are ignored.
                        if (r.Owner == null || r.Owner.Id == e.Id || r.ConnectorType == ConnectorType.Logical) continue;
                        // Одна строка на стык: пара элементов в любом порядке.
                        long a = e.Id.ToLong(), b = r.Owner.Id.ToLong();
                        if (!seen.Add((Math.Min(a, b), Math.Max(a, b)))) continue;
                        ConnectorSize mine = SizeOf(c), theirs = SizeOf(r);
                        // ConnectorSize.Matches decides; only mismatches become rows.
                        if (mine.Matches(theirs)) continue;
                        issues.Add(new AuditIssue
                        {
                            ElementId = a,
                            Name = Name(e),
                            Sub = e.Category?.Name ?? "",
                            Col1 = mine + " / " + theirs,
                            Col2 = Name(r.Owner),
                            Col3 = string.Join(", ", Systems(e)),
                            ShowIds = { b },
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Reports tags in scope whose shown text is blank after trimming, with the owner view and
        /// the local elements each one tags.
        /// </summary>
        static void EmptyTags(Document doc, AuditScope scope, ElementId viewId, ICollection<ElementId> selection, List<AuditIssue> issues)
        {
            foreach (IndependentTag tag in InScope(doc, new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)), scope, viewId, selection).Cast<IndependentTag>())
            {
                // Whitespace-only tag text counts as empty.
                if (tag.TagText.Trim().Length > 0) continue;
                // Only ids in this document are returned; elements tagged in links are not listed.
                ICollection<ElementId> tagged = tag.GetTaggedLocalElementIds();
                issues.Add(new AuditIssue
                {
                    ElementId = tag.Id.ToLong(),
                    Name = Name(tag),
                    Sub = "Марка",
                    Col1 = Name(tag),
                    Col2 = doc.GetElement(tag.OwnerViewId)?.Name ?? "",
                    Col3 = string.Join(", ", tagged.Select(doc.GetElement).Where(x => x != null).Select(Name)),
                    ShowIds = tagged.Select(x => x.ToLong()).ToList(),
                });
            }
        }

        /// <summary>
        /// Lists CAD imports in scope, skipping linked CAD, with the import type name and the owner
        /// view, or "модель" when there is none.
        /// </summary>
        static void ImportedCad(Document doc, AuditScope scope, ElementId viewId, ICollection<ElementId> selection, List<AuditIssue> issues)
        {
            foreach (ImportInstance ii in InScope(doc, new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)), scope, viewId, selection).Cast<ImportInstance>())
            {
                if (ii.IsLinked) continue;
                issues.Add(new AuditIssue
                {
                    ElementId = ii.Id.ToLong(),
                    Name = doc.GetElement(ii.GetTypeId())?.Name ?? ii.Name,
                    Sub = "Импорт CAD",
                    Col1 = doc.GetElement(ii.GetTypeId())?.Name ?? ii.Name,
                    Col2 = doc.GetElement(ii.OwnerViewId)?.Name ?? "модель",
                    Fix = AuditFix.Delete,
                });
            }
        }

        /// <summary>
        /// Flags shared parameters that share a name with another shared parameter, or whose GUID
        /// differs from the same-named definition in the shared parameter file.
        /// </summary>
        static void ForeignSharedParameters(Document doc, List<AuditIssue> issues, List<string> notes)
        {
            List<SharedParameterElement> shared = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().ToList();
            // Without a shared parameter file only the duplicate-name test can fire, and a note
            // says so.
            DefinitionFile fop = doc.Application.OpenSharedParameterFile();
            if (fop == null) notes.Add("ФОП не задан или не найден — GUID общих параметров не сверяются с ним.");
            // Definitions are grouped by name and only the first of each name is kept for the GUID
            // comparison.
            var inFop = fop == null ? new Dictionary<string, ExternalDefinition>()
                : fop.Groups.SelectMany(g => g.Definitions.OfType<ExternalDefinition>()).GroupBy(d => d.Name).ToDictionary(g => g.Key, g => g.First());
            // Grouped by definition name, falling back to the element name when no definition is
            // returned.
            foreach (IGrouping<string, SharedParameterElement> byName in shared.GroupBy(s => s.GetDefinition()?.Name ?? s.Name))
            {
                foreach (SharedParameterElement sp in byName)
                {
                    // Duplicate names take precedence: both members of a same-named pair get rows
                    // even if their GUIDs match the file; a single parameter gets a row only when
                    // the file has its name with a different GUID.
                    SharedParamProblem? problem = byName.Count() > 1 ? SharedParamProblem.DuplicateName
                        : inFop.TryGetValue(byName.Key, out ExternalDefinition def) && def.GUID != sp.GuidValue ? SharedParamProblem.ForeignGuid
                        : (SharedParamProblem?)null;
                    if (problem == null) continue;
                    issues.Add(new AuditIssue
                    {
                        ElementId = sp.Id.ToLong(),
                        Name = byName.Key,
                        Sub = problem == SharedParamProblem.DuplicateName ? "два параметра с одним именем" : "GUID не из ФОП",
                        Col1 = byName.Key,
                        Col2 = sp.GuidValue.ToString(),
                        Col3 = inFop.TryGetValue(byName.Key, out ExternalDefinition d) ? d.GUID.ToString() : "—",
                        Parameter = byName.Key,
                    });
                }
            }
        }

        /// <summary>
        /// Walks the document's parameter bindings and returns the first definition with exactly
        /// this name; nulls when none. The binding is cast with as, so it can be null even when the
        /// definition is found.
        /// </summary>
        static (Definition Def, ElementBinding Binding) FindBinding(Document doc, string name)
        {
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
                if (it.Key?.Name == name) return (it.Key, it.Current as ElementBinding);
            return (null, null);
        }

        /// <summary>
        /// First definition with this name across all groups of the shared parameter file; null
        /// when no file opens or nothing matches.
        /// </summary>
        static ExternalDefinition FopDefinition(Document doc, string name)
            => doc.Application.OpenSharedParameterFile()?.Groups.SelectMany(g => g.Definitions.OfType<ExternalDefinition>()).FirstOrDefault(d => d.Name == name);

        /// <summary>
        /// Checks the floor parameter and the inherit parameters as project parameters: absent,
        /// bound to types, missing some used categories, or not allowed to vary between group
        /// instances.
        /// </summary>
        static void ParameterBindings(Document doc, ModelAuditSettings settings, List<AuditIssue> issues)
        {
            // Категории, в которых в модели есть элементы, — им параметр и нужен.
            List<Category> used = new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(Categories.ToList()))
                .WhereElementIsNotElementType().Select(e => e.Category).Where(c => c != null)
                .GroupBy(c => c.Id).Select(g => g.First()).ToList();
            // Whether any placed model group exists; the vary-between-groups row is raised only
            // when one does.
            bool hasGroups = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_IOSModelGroups).WhereElementIsNotElementType().GetElementCount() > 0;
            // Floor parameter first, then the inherit names, with blanks removed and exact
            // duplicates dropped.
            IEnumerable<string> names = new[] { settings.FloorParameter }.Concat(settings.InheritParameters)
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct();
            foreach (string name in names)
            {
                (Definition def, ElementBinding binding) = FindBinding(doc, name);
                // Absent from the project: the fix adds it from the shared parameter file, bound
                // to every used category, but only when the file has it.
                if (def == null)
                {
                    bool inFop = FopDefinition(doc, name) != null;
                    var add = new AuditIssue
                    {
                        Name = name, Sub = "Параметр проекта", Col1 = name, Col2 = "нет в проекте",
                        Col3 = inFop ? "добавить из ФОП" : "—",
                        Fix = inFop ? AuditFix.AddSharedParameter : AuditFix.None,
                        FixBlocked = inFop ? null : "параметра нет в ФОП",
                        Parameter = name,
                    };
                    add.Categories.AddRange(used.Select(c => c.Id.ToLong()));
                    issues.Add(add);
                    continue;
                }
                // A type binding gets a row with no automatic fix, and the remaining tests are
                // skipped for that name.
                if (binding is TypeBinding)
                {
                    issues.Add(new AuditIssue { Name = name, Sub = "Параметр проекта", Col1 = name, Col2 = "параметр типа", Col3 = "—", FixBlocked = "тип ↔ экземпляр — только вручную", Parameter = name });
                    continue;
                }
                // A null binding makes every used category count as missing.
                List<Category> missing = used.Where(c => binding == null || !binding.Categories.Contains(c)).ToList();
                if (missing.Count > 0)
                {
                    var cats = new AuditIssue
                    {
                        Name = name, Sub = "Параметр проекта", Col1 = name,
                        Col2 = "не назначен: " + string.Join(", ", missing.Select(c => c.Name)),
                        Col3 = "добавить категории", Fix = AuditFix.AddBindingCategories, Parameter = name,
                    };
                    cats.Categories.AddRange(missing.Select(c => c.Id.ToLong()));
                    issues.Add(cats);
                }
                // Only internal definitions expose VariesAcrossGroups; this row is independent of
                // the category row, so one name can produce two rows.
                if (hasGroups && def is InternalDefinition idef && !idef.VariesAcrossGroups)
                {
                    issues.Add(new AuditIssue
                    {
                        Name = name, Sub = "Параметр проекта", Col1 = name, Col2 = "одинаков в группах",
                        Col3 = "значения по экземплярам групп", Fix = AuditFix.AllowVaryBetweenGroups, Parameter = name,
                    });
                }
            }
        }

        /// <summary>Набор связи по маске «Рабочих наборов»: {имя} — имя файла связи.</summary>
        public static string LinkWorkset(Document doc, RevitLinkInstance link, string mask)
            => LinkWorksetNaming.WorksetName(mask, LinkWorksetNaming.FileStem(doc.GetElement(link.GetTypeId())?.Name ?? link.Name));

        /// <summary>
        /// For each link instance, reports being unpinned and, in workshared models, sitting
        /// outside the workset the mask names for it.
        /// </summary>
        static void LinkPinWorkset(Document doc, string mask, List<AuditIssue> issues)
        {
            foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                // Outside worksharing both names stay empty, so only the pin state matters.
                string want = doc.IsWorkshared ? LinkWorkset(doc, link, mask) : "";
                string have = doc.IsWorkshared ? WorksetName(doc, link.WorksetId) : "";
                var problems = new List<string>();
                if (!link.Pinned) problems.Add("не закреплена");
                // An empty computed workset name turns the workset test off for that link.
                if (doc.IsWorkshared && want.Length > 0 && have != want) problems.Add("не в своём наборе");
                if (problems.Count == 0) continue;
                // TargetName stays empty when the workset already matches, so the fix only pins.
                issues.Add(new AuditIssue
                {
                    ElementId = link.Id.ToLong(),
                    Name = doc.GetElement(link.GetTypeId())?.Name ?? link.Name,
                    Sub = "Связь Revit",
                    Col1 = string.Join(", ", problems),
                    Col2 = have.Length == 0 ? "—" : have,
                    Col3 = want.Length == 0 ? "—" : want,
                    Fix = AuditFix.PinAndMoveLink,
                    TargetName = have == want ? "" : want,
                });
            }
        }

        /// <summary>
        /// Reports every level and grid that is not both pinned and monitoring a linked element;
        /// pinning is offered, while monitoring has no automatic fix.
        /// </summary>
        static void LevelsGrids(Document doc, List<AuditIssue> issues)
        {
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(new ElementMulticlassFilter(new List<Type> { typeof(Level), typeof(Grid) })))
            {
                // Col1 and Col2 are marked "да" for an unpinned or unmonitored element.
                bool monitored = e.IsMonitoringLinkElement();
                if (e.Pinned && monitored) continue;
                issues.Add(new AuditIssue
                {
                    ElementId = e.Id.ToLong(),
                    Name = e.Name,
                    Sub = e is Level ? "Уровень" : "Ось",
                    Col1 = e.Pinned ? "" : "да",
                    Col2 = monitored ? "" : "да",
                    Fix = e.Pinned ? AuditFix.None : AuditFix.Pin,
                    FixBlocked = e.Pinned ? "мониторинг включается вручную" : null,
                });
            }
        }

        /// <summary>
        /// Finds view templates used by no view and set as default by no view family type, and
        /// filters applied by no view; both are offered for deletion.
        /// </summary>
        static void UnusedTemplatesFilters(Document doc, List<AuditIssue> issues)
        {
            // Templates are views too, so a filter applied only inside a template still counts as
            // used.
            List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            // Views without a template add InvalidElementId to the set, which matches no template.
            var usedTemplates = new HashSet<ElementId>(views.Select(v => v.ViewTemplateId)
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().Select(t => t.DefaultTemplateId)));
            var usedFilters = new HashSet<ElementId>(views.SelectMany(v => v.GetFilters()));
            foreach (View t in views.Where(v => v.IsTemplate && !usedTemplates.Contains(v.Id)))
                issues.Add(new AuditIssue { ElementId = t.Id.ToLong(), Name = t.Name, Sub = "Шаблон вида", Col1 = t.Name, Col2 = "шаблон вида", Fix = AuditFix.Delete });
            foreach (FilterElement f in new FilteredElementCollector(doc).OfClass(typeof(FilterElement)).Cast<FilterElement>().Where(f => !usedFilters.Contains(f.Id)))
                issues.Add(new AuditIssue { ElementId = f.Id.ToLong(), Name = f.Name, Sub = "Фильтр", Col1 = f.Name, Col2 = "фильтр", Fix = AuditFix.Delete });
        }

        /// <summary>
        /// Groups levels by elevation rounded to whole millimetres and reports every member of each
        /// group of two or more, naming the others: 3000.4 and 2999.6 mm both round to 3000 and are
        /// reported.
        /// </summary>
        static void DuplicateLevels(Document doc, List<AuditIssue> issues)
        {
            foreach (IGrouping<double, Level> same in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                         .GroupBy(l => Math.Round(l.Elevation * FtToMm)).Where(g => g.Count() > 1))
            {
                foreach (Level l in same)
                {
                    issues.Add(new AuditIssue
                    {
                        ElementId = l.Id.ToLong(),
                        Name = l.Name,
                        Sub = "Уровень",
                        Col1 = Mm(same.Key),
                        Col2 = string.Join(", ", same.Where(o => o.Id != l.Id).Select(o => o.Name)),
                    });
                }
            }
        }

        /// <summary>
        /// Flags group types whose trimmed name matches DefaultGroupName and shows how many placed
        /// model groups use each type.
        /// </summary>
        static void UnnamedGroups(Document doc, List<AuditIssue> issues)
        {
            List<Element> placed = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_IOSModelGroups).WhereElementIsNotElementType().ToList();
            foreach (GroupType gt in new FilteredElementCollector(doc).OfClass(typeof(GroupType)).Cast<GroupType>())
            {
                if (!DefaultGroupName.IsMatch(gt.Name.Trim())) continue;
                issues.Add(new AuditIssue { ElementId = gt.Id.ToLong(), Name = gt.Name, Sub = "Группа", Col1 = placed.Count(g => g.GetTypeId() == gt.Id).ToString(CultureInfo.CurrentCulture) });
            }
        }

        /// <summary>
        /// Flags user worksets whose name contains the current user's name or any workset owner's
        /// name, ignoring case.
        /// </summary>
        static void PersonalWorksets(Document doc, List<AuditIssue> issues)
        {
            if (!doc.IsWorkshared) return;
            List<Workset> worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets().ToList();
            // Известные модели пользователи: текущий и владельцы наборов.
            List<string> users = new[] { doc.Application.Username }.Concat(worksets.Select(w => w.Owner))
                .Where(u => !string.IsNullOrWhiteSpace(u) && u.Trim().Length >= 3).Select(u => u.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Users under three characters after trimming were excluded above, so a user "ab"
            // never matches; the first listed user found in the name is reported, the current user
            // first.
            foreach (Workset w in worksets)
            {
                string user = users.FirstOrDefault(u => w.Name.IndexOf(u, StringComparison.OrdinalIgnoreCase) >= 0);
                if (user == null) continue;
                // Has no ElementId: the workset is identified by TargetId, and Parameter "workset"
                // is what Rename checks for.
                issues.Add(new AuditIssue { Name = w.Name, Sub = "Рабочий набор", Col1 = user, TargetId = w.Id.IntegerValue, Parameter = "workset" });
            }
        }

        /// <summary>
        /// Reports Revit link types whose file is not found or whose user-visible path starts on
        /// drive C or D.
        /// </summary>
        static void LinkPaths(Document doc, List<AuditIssue> issues)
        {
            foreach (RevitLinkType type in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
            {
                ExternalFileReference reference = type.GetExternalFileReference();
                // Link types without an external file reference are skipped.
                if (reference == null) continue;
                string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetPath());
                // "Not found" is tested first, so a type gets at most one row.
                string problem = type.GetLinkedFileStatus() == LinkedFileStatus.NotFound ? "файл не найден"
                    : LocalDrive.IsMatch(path) ? "путь на локальный диск" : null;
                if (problem == null) continue;
                issues.Add(new AuditIssue { ElementId = type.Id.ToLong(), Name = type.Name, Sub = "Связь Revit", Col1 = problem, Col2 = path });
            }
        }

        /// <summary>
        /// Finds instances of the same type at the same place and reports every one but the
        /// lowest-id instance as a duplicate to delete.
        /// </summary>
        static void IdenticalInstances(Document doc, List<AuditIssue> issues)
        {
            string Key(Element e)
            {
                // Coordinates become whole millimetres in invariant culture, so points that round
                // to the same millimetre share a key.
                string R(double v) => Math.Round(v * FtToMm).ToString(CultureInfo.InvariantCulture);
                switch (e.Location)
                {
                    // Point-based family instances key on type, rounded point and rotation rounded
                    // to three decimals.
                    case LocationPoint lp when e is FamilyInstance:
                        return "p" + e.GetTypeId() + ":" + R(lp.Point.X) + ":" + R(lp.Point.Y) + ":" + R(lp.Point.Z) + ":" + Math.Round(lp.Rotation, 3);
                    case LocationCurve lc when e is MEPCurve:
                        // The two endpoint strings are sorted, so a pipe drawn from A to B and one
                        // drawn from B to A get the same key.
                        var ends = new[] { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) }.Select(p => R(p.X) + ":" + R(p.Y) + ":" + R(p.Z)).OrderBy(s => s, StringComparer.Ordinal);
                        return "c" + e.GetTypeId() + ":" + string.Join("|", ends);
                    default:
                        // Other elements get a null key and are left out.
                        return null;
                }
            }
            // Scans the whole model whatever the audit scope is.
            IEnumerable<Element> candidates = new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(Categories.ToList())).WhereElementIsNotElementType();
            foreach (IGrouping<string, Element> same in candidates.Select(e => (Key: Key(e), E: e)).Where(x => x.Key != null)
                         .GroupBy(x => x.Key, x => x.E).Where(g => g.Count() > 1))
            {
                // The lowest id is kept as the original: ids 300, 120 and 450 at one spot report
                // 300 and 450, each pointing at 120.
                Element first = same.OrderBy(e => e.Id.ToLong()).First();
                foreach (Element dup in same.Where(e => e.Id != first.Id))
                {
                    issues.Add(new AuditIssue
                    {
                        ElementId = dup.Id.ToLong(),
                        Name = Name(dup),
                        Sub = dup.Category?.Name ?? "",
                        Col1 = Name(first) + " [" + first.Id + "]",
                        Fix = AuditFix.Delete,
                        ShowIds = { first.Id.ToLong() },
                    });
                }
            }
        }

        // --- Исправления ---

        /// <summary>
        /// Исправляет отмеченные строки одной транзакцией, каждую — своей подтранзакцией: ошибка одной строки
        /// не отменяет остальные и попадает в failures. Переименования с временным именем сначала уходят
        /// на временное имя, чтобы обмен имён не упёрся в занятое. Вызывать в контексте Revit API.
        /// </summary>
        public static int Apply(Document doc, IEnumerable<AuditIssue> fixes, List<string> failures)
        {
            // Only rows with CanFix are used; none means 0 is returned without opening a
            // transaction.
            List<AuditIssue> list = fixes.Where(i => i.CanFix).ToList();
            if (list.Count == 0) return 0;
            int done = 0;
            using (var t = new Transaction(doc, "LorroFen: исправления проверки модели"))
            {
                t.Start();
                // This first pass does not count towards the result; a failure here adds its own
                // line to failures, and the row is still tried again below.
                foreach (AuditIssue issue in list.Where(i => i.Fix == AuditFix.RenameElement && i.TargetName.Length > 0))
                    Try(doc, issue, failures, () => Rename(doc, issue, issue.TargetName));
                // done counts rows whose subtransaction committed; a failed row only adds its
                // message to failures.
                foreach (AuditIssue issue in list)
                    if (Try(doc, issue, failures, () => Fix(doc, issue))) done++;
                // Committed even when every row failed, because failed rows were already rolled
                // back inside their subtransactions.
                t.Commit();
            }
            return done;
        }

        /// <summary>
        /// Runs one fix in a subtransaction: commit and true on success, rollback, a "Name:
        /// message" line in failures and false on any exception. Needs the transaction opened by
        /// Apply.
        /// </summary>
        static bool Try(Document doc, AuditIssue issue, List<string> failures, Action fix)
        {
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    fix();
                    sub.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    sub.RollBack();
                    failures.Add(issue.Name + ": " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Element by id or an exception, which Try turns into a failure line.
        /// </summary>
        static Element Required(Document doc, long id)
            => doc.GetElement(new ElementId(id)) ?? throw new InvalidOperationException("элемент уже удалён");

        /// <summary>
        /// Dispatches on the row's Fix kind; a kind with no case here does nothing and Try still
        /// reports success.
        /// </summary>
        static void Fix(Document doc, AuditIssue issue)
        {
            switch (issue.Fix)
            {
                case AuditFix.SetLevel:
                    SetLevel(doc, Required(doc, issue.ElementId), doc.GetElement(new ElementId(issue.TargetId)) as Level
                        ?? throw new InvalidOperationException("уровня нет в модели"));
                    break;
                case AuditFix.WriteValue:
                {
                    Element e = Required(doc, issue.ElementId);
                    // ParamOf falls back to the type parameter, so WriteValue can change a type
                    // shared by other instances.
                    Write(ParamOf(doc, e, issue.Parameter), issue.Value);
                    // With Propagate, the value also goes to the element's insulation, linings and
                    // nested instances that have the parameter writable; the others are skipped
                    // without error.
                    if (issue.Propagate)
                        foreach (Element child in Children(doc, e))
                            if (child.LookupParameter(issue.Parameter) is Parameter cp && !cp.IsReadOnly) Write(cp, issue.Value);
                    break;
                }
                case AuditFix.CopyFromHost:
                {
                    // TargetId holds the host; a missing element or parameter throws and rolls
                    // back this row alone.
                    Parameter from = Required(doc, issue.TargetId).LookupParameter(issue.Parameter) ?? throw new InvalidOperationException("у основы нет параметра");
                    Parameter to = Required(doc, issue.ElementId).LookupParameter(issue.Parameter) ?? throw new InvalidOperationException("нет параметра");
                    Copy(from, to);
                    break;
                }
                case AuditFix.SetWorkset:
                    MoveToWorkset(doc, Required(doc, issue.ElementId), issue.TargetName);
                    break;
                case AuditFix.Delete:
                    Delete(doc, Required(doc, issue.ElementId));
                    break;
                case AuditFix.AddBindingCategories:
                {
                    (Definition def, ElementBinding binding) = FindBinding(doc, issue.Parameter);
                    if (def == null || binding == null) throw new InvalidOperationException("параметра нет в проекте");
                    foreach (long id in issue.Categories)
                        if (Category.GetCategory(doc, new ElementId(id)) is Category c) binding.Categories.Insert(c);
                    doc.ParameterBindings.ReInsert(def, binding);
                    break;
                }
                case AuditFix.AllowVaryBetweenGroups:
                {
                    (Definition def, ElementBinding _) = FindBinding(doc, issue.Parameter);
                    if (!(def is InternalDefinition idef)) throw new InvalidOperationException("параметра нет в проекте");
                    idef.SetAllowVaryBetweenGroups(doc, true);
                    break;
                }
                case AuditFix.AddSharedParameter:
                {
                    ExternalDefinition def = FopDefinition(doc, issue.Parameter) ?? throw new InvalidOperationException("параметра нет в ФОП");
                    var cats = new CategorySet();
                    foreach (long id in issue.Categories)
                        if (Category.GetCategory(doc, new ElementId(id)) is Category c) cats.Insert(c);
                    // Added as an instance binding under the Data group; Insert returning false
                    // becomes an exception and thus a failure line.
                    if (!doc.ParameterBindings.Insert(def, new InstanceBinding(cats), GroupTypeId.Data))
                        throw new InvalidOperationException("параметр не добавлен");
                    break;
                }
                case AuditFix.PinAndMoveLink:
                {
                    Element link = Required(doc, issue.ElementId);
                    // Pins when needed and moves only when TargetName is set, which LinkPinWorkset
                    // leaves empty when the workset already matched.
                    if (!link.Pinned) link.Pinned = true;
                    if (issue.TargetName.Length > 0 && doc.IsWorkshared) MoveToWorkset(doc, link, issue.TargetName);
                    break;
                }
                case AuditFix.Pin:
                    Required(doc, issue.ElementId).Pinned = true;
                    break;
                case AuditFix.RenameElement:
                    Rename(doc, issue, issue.Value);
                    break;
                case AuditFix.CreateWorkset:
                    // Creates the workset only when the name is unique; an existing one is not an
                    // error.
                    if (WorksetTable.IsWorksetNameUnique(doc, issue.TargetName)) Workset.Create(doc, issue.TargetName);
                    break;
                case AuditFix.SetUnits:
                    // Unit fixes are delegated to StandardRunner with the same row.
                    StandardRunner.ApplyUnits(doc, issue);
                    break;
            }
        }

        /// <summary>Уровень меняется, смещение пересчитывается так, чтобы элемент остался на месте.</summary>
        static void SetLevel(Document doc, Element e, Level level)
        {
            // Pipes and ducts switch level through the MEP start level parameter and return here.
            if (e is MEPCurve curve)
            {
                curve.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM).Set(level.Id);
                return;
            }
            Parameter lp = e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM) ?? throw new InvalidOperationException("уровень этого элемента не меняется");
            Parameter offset = e.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
            // Keeps the absolute height: old level 3000 mm + offset 500 mm = 3500 mm, and moving
            // to a level at 3300 mm sets the offset to 200 mm. A missing old level counts as
            // elevation 0.
            double oldElevation = (doc.GetElement(lp.AsElementId()) as Level)?.Elevation ?? 0;
            double keep = oldElevation + (offset?.AsDouble() ?? 0);
            lp.Set(level.Id);
            offset?.Set(keep - level.Elevation);
        }

        /// <summary>
        /// Insulation and lining of the host plus family instances whose nesting parent is the
        /// host; the last part scans every family instance in the document.
        /// </summary>
        static IEnumerable<Element> Children(Document doc, Element host)
            => InsulationLiningBase.GetInsulationIds(doc, host.Id).Concat(InsulationLiningBase.GetLiningIds(doc, host.Id)).Select(doc.GetElement)
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => f.SuperComponent?.Id == host.Id))
                .Where(x => x != null);

        /// <summary>
        /// Instance parameter, else type parameter, else an exception naming the parameter.
        /// </summary>
        static Parameter ParamOf(Document doc, Element e, string name)
            => e.LookupParameter(name) ?? doc.GetElement(e.GetTypeId())?.LookupParameter(name) ?? throw new InvalidOperationException("нет параметра «" + name + "»");

        /// <summary>
        /// Writes text by storage type; numbers are parsed in invariant culture, so "1.5" works and
        /// "1,5" throws for a Double, and doubles are written as raw internal values, not converted
        /// from display units.
        /// </summary>
        static void Write(Parameter p, string value)
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    p.Set(value);
                    break;
                case StorageType.Double:
                    p.Set(double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture));
                    break;
                case StorageType.Integer:
                    p.Set(int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture));
                    break;
                default:
                    throw new InvalidOperationException("параметр «" + p.Definition.Name + "» не принимает текст");
            }
        }

        /// <summary>
        /// Copies by the target's storage type through the matching accessor on the source; for
        /// strings a null AsString falls back to the display text, and other storage types copy
        /// nothing.
        /// </summary>
        static void Copy(Parameter from, Parameter to)
        {
            switch (to.StorageType)
            {
                case StorageType.String:
                    to.Set(from.AsString() ?? Text(from));
                    break;
                case StorageType.Double:
                    to.Set(from.AsDouble());
                    break;
                case StorageType.Integer:
                    to.Set(from.AsInteger());
                    break;
                case StorageType.ElementId:
                    to.Set(from.AsElementId());
                    break;
            }
        }

        /// <summary>Перенос в набор по имени; набора нет — создаётся.</summary>
        static void MoveToWorkset(Document doc, Element e, string name)
        {
            // Throws outside worksharing; otherwise uses the user workset with exactly this name
            // or creates it.
            if (!doc.IsWorkshared) throw new InvalidOperationException("модель без рабочих наборов");
            Workset ws = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).FirstOrDefault(w => w.Name == name)
                ?? Workset.Create(doc, name);
            Parameter p = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) ?? throw new InvalidOperationException("рабочий набор элемента не меняется");
            // The workset parameter takes the workset's integer id.
            p.Set(ws.Id.IntegerValue);
        }

        /// <summary>Импорт удаляется вместе с типом, если других экземпляров типа нет.</summary>
        static void Delete(Document doc, Element e)
        {
            // For imports the type id is captured before deletion, and the type is deleted too
            // when it still exists and no import instance uses it any more.
            ElementId typeId = e is ImportInstance ? e.GetTypeId() : ElementId.InvalidElementId;
            doc.Delete(e.Id);
            if (typeId != ElementId.InvalidElementId && doc.GetElement(typeId) != null
                && !new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Any(x => x.GetTypeId() == typeId))
                doc.Delete(typeId);
        }

        /// <summary>
        /// Rows with Parameter "workset" rename the workset with id TargetId; any other row renames
        /// the element itself.
        /// </summary>
        static void Rename(Document doc, AuditIssue issue, string name)
        {
            if (issue.Parameter == "workset")
                WorksetTable.RenameWorkset(doc, new WorksetId((int)issue.TargetId), name);
            else
                Required(doc, issue.ElementId).Name = name;
        }
    }
}
