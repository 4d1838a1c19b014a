/*
 * Runs the checks of one loaded standard against a Revit document and appends what it finds to a
 * shared issue list, with problems that do not stop the run going to a notes list. Run builds a
 * Ctx holding the document, settings, resolved variables, audit scope and the two output lists,
 * then sends each enabled check by its Type string to one Check* method and afterwards stamps the
 * check id on every issue that method added. The Check* methods share helpers: Category and Cats
 * resolve category names with a per-run cache, Elements and InScope apply the audit scope,
 * Conditions and Mask apply the check's filter, and Param and ParamText read a value from the
 * instance or its type. Name checks go through NameTemplate, NameProposer and RenamePlanner to
 * produce rename proposals. ApplyUnits is the only member here that writes to the model, and it
 * relies on the caller's open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using LorroFen.Core.Extensions;
using LorroFen.Core.ModelAudit;
using LorroFen.Core.Standards;
using LorroFen.Core.Worksets;
using LorroFen.Services.BIM.ModelAudit;
using Nice3point.Revit.Extensions;
using ParameterCondition = LorroFen.Core.Standards.ParameterCondition;

namespace LorroFen.Services.BIM.Standards
{
    /// <summary>Прогон проверок выбранного стандарта с додачей в общий список «Модель».</summary>
    public static class StandardRunner
    {
        /// <summary>
        /// Matches one Cyrillic letter; Ё and ё are listed separately because they lie outside the
        /// А-Я and а-я ranges.
        /// </summary>
        static readonly Regex Cyrillic = new Regex("[А-Яа-яЁё]", RegexOptions.Compiled);

        /// <summary>
        /// Per-run state handed to every check method, so the checks need no other shared fields.
        /// </summary>
        sealed class Ctx
        {
            public Document Doc;
            public ModelAuditSettings Settings;
            public LoadedStandard Std;
            /// <summary>
            /// Variable keys are compared case-insensitively, so a template token spelled in a
            /// different case still resolves.
            /// </summary>
            public Dictionary<string, string> Vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public AuditScope Scope;
            /// <summary>
            /// InvalidElementId means no active view is known; Elements and InScope then fall back
            /// to the whole document even in ActiveView scope.
            /// </summary>
            public ElementId ViewId = ElementId.InvalidElementId;
            public ICollection<ElementId> Selection = new List<ElementId>();
            /// <summary>
            /// Issues and Notes are the caller's own lists and are appended to in place, never
            /// replaced.
            /// </summary>
            public List<AuditIssue> Issues;
            public List<string> Notes;
            /// <summary>
            /// Caches category lookups by the raw name from the standard, including null results,
            /// so a name that failed to resolve is not searched again in the same run.
            /// </summary>
            public Dictionary<string, Category> Categories = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves each declared variable with a fixed priority: a non-blank value chosen in
        /// settings, then a value detected from the model file name, then a non-blank default. A
        /// variable that has none of these is left out of the result, and Token then treats it as
        /// unresolved. Example: key X with a blank setting, "A" detected from the file name and
        /// default "B" resolves to "A".
        /// </summary>
        public static Dictionary<string, string> Variables(Document doc, StandardFile std, ModelAuditSettings settings)
        {
            Dictionary<string, string> v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Detection runs once on the name returned by FileName, so for a workshared model it
            // sees the central model's name, not the local copy's.
            Dictionary<string, string> found = VariableDetector.FromFileName(FileName(doc), std.Variables);
            foreach (StandardVariable varSpec in std.Variables)
            {
                if (settings.Variables.TryGetValue(varSpec.Key, out string chosen) && !string.IsNullOrWhiteSpace(chosen))
                {
                    v[varSpec.Key] = chosen;
                }
                else if (found.TryGetValue(varSpec.Key, out string spotted))
                {
                    v[varSpec.Key] = spotted;
                }
                else if (!string.IsNullOrWhiteSpace(varSpec.Default))
                {
                    v[varSpec.Key] = varSpec.Default;
                }
            }
            return v;
        }

        /// <summary>
        /// Returns the central model's file name for workshared documents, otherwise the saved file
        /// name, otherwise the document title.
        /// </summary>
        public static string FileName(Document doc)
        {
            // Any exception while reading the central path is swallowed, so the method always
            // falls through to the local path or title instead of failing a check.
            try
            {
                if (doc.IsWorkshared)
                {
                    ModelPath p = doc.GetWorksharingCentralModelPath();
                    if (p != null)
                    {
                        return Path.GetFileName(ModelPathUtils.ConvertModelPathToUserVisiblePath(p));
                    }
                }
            }
            catch (Exception)
            {
            }
            // An unsaved document has an empty PathName, so its Title stands in as the name.
            return string.IsNullOrEmpty(doc.PathName) ? doc.Title : Path.GetFileName(doc.PathName);
        }

        /// <summary>Прогон выбранного стандарта с додачей в issues.</summary>
        public static void Run(Document doc, LoadedStandard std, ModelAuditSettings settings, AuditScope scope, ElementId viewId,
            ICollection<ElementId> selection, List<AuditIssue> issues, List<string> notes)
        {
            // A standard without a parsed definition, or one switched off, adds neither issues nor
            // notes.
            if (std.Standard == null || !std.Enabled)
            {
                return;
            }
            // Variables are resolved once here and shared by every check in this run.
            Ctx ctx = new Ctx
            {
                Doc = doc,
                Settings = settings,
                Std = std,
                Vars = Variables(doc, std.Standard, settings),
                Scope = scope,
                ViewId = viewId,
                Selection = selection,
                Issues = issues,
                Notes = notes
            };
            foreach (StandardGroup g in std.Standard.Groups)
            {
                foreach (StandardCheck c in g.Checks)
                {
                    // The same check id decides whether the check is enabled and is later stamped
                    // on its issues.
                    string checkId = std.CheckId(c);
                    // «Не проверяем» — проверка исчезает целиком: без замечаний, ответов и в сводке.
                    if (std.Load.BlockedChecks.Contains(c.Id) || !settings.IsEnabled(checkId))
                    {
                        continue;
                    }
                    // Remembers the list length so that only the issues this check adds get tagged
                    // below.
                    int before = issues.Count;
                    try
                    {
                        // A Type string not listed here matches no case, so that check silently
                        // adds nothing.
                        switch (c.Type)
                        {
                            case "name":
                                CheckNames(ctx, c);
                                break;
                            case "requiredParameters":
                                CheckRequired(ctx, c);
                                break;
                            case "valueFormat":
                                CheckFormat(ctx, c);
                                break;
                            case "worksets":
                                CheckWorksets(ctx, c);
                                break;
                            case "projectSettings":
                                CheckSettings(ctx, c);
                                break;
                            case "openings":
                                CheckOpenings(ctx, c);
                                break;
                            case "families":
                                CheckFamilies(ctx, c);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A throwing check becomes a note of the form "standard · check: message"
                        // and the loop moves on to the next check.
                        notes.Add(std.Title + " · " + c.Title + ": " + ex.Message);
                    }
                    // Issues added before an exception are kept and still receive this check's id.
                    for (int i = before; i < issues.Count; i++)
                    {
                        issues[i].CheckId = checkId;
                    }
                }
            }
        }

        /// <summary>
        /// A uniform record for anything whose name is checked. Id is the element id, the workset
        /// id when IsWorkset is set, or 0 for the model file; Sub is the subtitle shown next to the
        /// name.
        /// </summary>
        sealed class Named
        {
            public long Id;
            public string Name = "";
            /// <summary>
            /// CheckNames groups all targets by this value and hands each group's names to
            /// RenamePlanner.Plan, so names are only compared with others sharing the same Scope.
            /// </summary>
            public string Scope = "";
            public Element Element;
            public string Sub = "";
            public bool IsWorkset;
        }

        /// <summary>
        /// Lazily yields the naming targets for c.Target; an unknown target yields nothing. Filter
        /// conditions are applied to views, sheets, schedules and types; families and types also
        /// use category lists and Mask; templates, levels, worksets, materials, filters and groups
        /// are taken unfiltered.
        /// </summary>
        static IEnumerable<Named> NameTargetsOf(Ctx ctx, StandardCheck c)
        {
            Document doc = ctx.Doc;
            // Имя — у файла и у того, что в файле: видов, листов, спецификаций, уровней, рабочих наборов.
            StandardFilter f = c.Filter;
            string target = c.Target;
            // The model file is a single target with Id 0, its name without extension and Scope
            // "file", which CheckNames never offers to rename.
            if (target == "modelFile")
            {
                Named n = new Named { Id = 0, Name = Path.GetFileNameWithoutExtension(FileName(doc)), Scope = "file", Sub = "Файл модели" };
                yield return n;
                yield break;
            }
            if (target == "views")
            {
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                {
                    // Leaves out sheets, schedules, browser, internal and undefined view types, so
                    // only views placed on sheets or used for modelling are named here.
                    if (v is ViewSheet || v is ViewSchedule || v.ViewType == ViewType.DrawingSheet || v.ViewType == ViewType.ProjectBrowser || v.ViewType == ViewType.SystemBrowser || v.ViewType == ViewType.Internal || v.ViewType == ViewType.Undefined)
                    {
                        continue;
                    }
                    // Because && binds tighter than ||, there are three separate reasons to skip:
                    // a template when templates are excluded, a view type missing from a non-empty
                    // ViewTypes list (compared case-insensitively with the enum name, such as
                    // FloorPlan), or failed conditions.
                    if (v.IsTemplate && f.ExcludeTemplates || f.ViewTypes.Count > 0 && !f.ViewTypes.Any(t => string.Equals(t, v.ViewType.ToString(), StringComparison.OrdinalIgnoreCase)) || !Conditions(ctx, v, f))
                    {
                        continue;
                    }
                    // Scope carries the view type, so a floor plan and a section may share a name
                    // without being seen as a collision.
                    yield return new Named { Id = v.Id.ToLong(), Name = v.Name, Scope = "view:" + v.ViewType, Element = v, Sub = ViewTypeTitle(v.ViewType) };
                }
                yield break;
            }
            if (target == "sheets")
            {
                // Placeholder sheets have no drawing of their own and are not checked.
                foreach (ViewSheet s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsPlaceholder))
                {
                    if (!Conditions(ctx, s, f))
                    {
                        continue;
                    }
                    // Each sheet gets its own Scope value, so in the grouping in CheckNames every
                    // sheet forms a group of one.
                    yield return new Named { Id = s.Id.ToLong(), Name = s.Name, Scope = "sheet:" + s.Id.ToLong(), Element = s, Sub = "Лист " + s.SheetNumber };
                }
                yield break;
            }
            if (target == "viewTemplates")
            {
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate))
                {
                    yield return new Named { Id = v.Id.ToLong(), Name = v.Name, Scope = "template", Element = v, Sub = "Шаблон вида" };
                }
                yield break;
            }
            if (target == "schedules")
            {
                // Leaves out schedule templates and the special title-block revision and keynote
                // schedules.
                foreach (ViewSchedule s in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                    .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule && !v.IsInternalKeynoteSchedule))
                {
                    if (!Conditions(ctx, s, f))
                    {
                        continue;
                    }
                    yield return new Named { Id = s.Id.ToLong(), Name = s.Name, Scope = "schedule", Element = s, Sub = "Спецификация" };
                }
                yield break;
            }
            if (target == "levels")
            {
                foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                {
                    yield return new Named { Id = l.Id.ToLong(), Name = l.Name, Scope = "level", Element = l, Sub = "Уровень" };
                }
                yield break;
            }
            if (target == "worksets")
            {
                // A model without worksharing has no user worksets to name.
                if (!doc.IsWorkshared)
                {
                    yield break;
                }
                foreach (Workset w in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                {
                    // The workset id comes from IntegerValue; IsWorkset makes NameIssue put it in
                    // TargetId instead of ElementId.
                    yield return new Named { Id = w.Id.IntegerValue, Name = w.Name, Scope = "workset", IsWorkset = true, Sub = "Рабочий набор" };
                }
                yield break;
            }
            if (target == "families")
            {
                // An empty set here means no category restriction on families.
                HashSet<long> fc = Cats(ctx, f.Categories);
                foreach (Family fa in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .Where(x => !x.IsInPlace && x.FamilyCategory != null))
                {
                    // Skips a family when a category list was given and its category is not in it,
                    // or when its name fails the family mask.
                    if (fc.Count > 0 && !fc.Contains(fa.FamilyCategory.Id.ToLong()) || !Mask(f.Family, fa.Name))
                    {
                        continue;
                    }
                    yield return new Named
                    {
                        Id = fa.Id.ToLong(),
                        Name = fa.Name,
                        Scope = "family:" + fa.FamilyCategory.Id.ToLong(),
                        Element = fa,
                        Sub = fa.FamilyCategory.Name
                    };
                }
                yield break;
            }
            if (target == "types")
            {
                HashSet<long> cats = Cats(ctx, f.Categories);
                foreach (ElementType t in new FilteredElementCollector(doc).WhereElementIsElementType().Cast<ElementType>())
                {
                    // Skips types without a category; when the standard names no categories, only
                    // types whose category is in ModelAuditService.Categories are kept.
                    if (t.Category == null || cats.Count > 0 && !cats.Contains(t.Category.Id.ToLong()) || cats.Count == 0 && !ModelAuditService.Categories.Contains((BuiltInCategory)t.Category.Id.ToInt()))
                    {
                        continue;
                    }
                    // Family and type masks are applied to the type itself, then the filter
                    // conditions read parameters of the type.
                    if (!Mask(f.Family, t.FamilyName) || !Mask(f.TypeName, t.Name) || !Conditions(ctx, t, f))
                    {
                        continue;
                    }
                    yield return new Named
                    {
                        Id = t.Id.ToLong(),
                        Name = t.Name,
                        Scope = "type:" + t.Category.Id.ToLong() + ":" + t.FamilyName,
                        Element = t,
                        Sub = t.Category.Name + " · " + t.FamilyName
                    };
                }
                yield break;
            }
            if (target == "materials")
            {
                foreach (Material m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
                {
                    yield return new Named { Id = m.Id.ToLong(), Name = m.Name, Scope = "material", Element = m, Sub = "Материал" };
                }
                yield break;
            }
            if (target == "filters")
            {
                foreach (FilterElement fe in new FilteredElementCollector(doc).OfClass(typeof(FilterElement)).Cast<FilterElement>())
                {
                    yield return new Named { Id = fe.Id.ToLong(), Name = fe.Name, Scope = "filter", Element = fe, Sub = "Фильтр" };
                }
                yield break;
            }
            if (target == "groups")
            {
                foreach (GroupType gt in new FilteredElementCollector(doc).OfClass(typeof(GroupType)).Cast<GroupType>())
                {
                    yield return new Named
                    {
                        Id = gt.Id.ToLong(),
                        Name = gt.Name,
                        Scope = "group:" + gt.Category?.Id.ToLong(),
                        Element = gt,
                        Sub = gt.Category?.Name ?? "Группа"
                    };
                }
            }
        }

        /// <summary>
        /// Works in two modes. With Regex set and Pattern blank, names are only validated and
        /// issues carry no rename. Otherwise the name template drives proposals: existing numbers
        /// are scanned, each non-compliant name gets a proposal, renameable ones become requests,
        /// and RenamePlanner turns them into outcomes.
        /// </summary>
        static void CheckNames(Ctx ctx, StandardCheck c)
        {
            List<Named> targets = NameTargetsOf(ctx, c).ToList();
            if (!string.IsNullOrWhiteSpace(c.Regex) && string.IsNullOrWhiteSpace(c.Pattern))
            {
                // An invalid expression in the standard throws here, and Run turns that into a
                // note for this check.
                Regex rx = new Regex(c.Regex, RegexOptions.CultureInvariant);
                foreach (Named n in targets)
                {
                    // A mismatch with the rule takes precedence, so a name that both fails the
                    // rule and contains Cyrillic is reported only as not matching the rule.
                    string verdict = !rx.IsMatch(n.Name) ? "не по правилу имени" : !c.AllowCyrillic && Cyrillic.IsMatch(n.Name) ? "кириллица в имени" : null;
                    if (verdict != null)
                    {
                        // The proposed column is "—" and no final name is passed, so these issues
                        // offer no rename.
                        ctx.Issues.Add(NameIssue(ctx, c, n, "—", verdict, null, null));
                    }
                }
                return;
            }
            NameTemplate tpl = NameTemplate.Parse(c.Pattern, c.Parts);
            ConflictPolicy policy = RenamePlanner.ParsePolicy(c.OnConflict);

            // Накопительный счётчик идёт дальше самого старшего номера в модели.
            int first = 0;
            // Finds the highest {Номер} among names that already match the template. Example:
            // names ending in 003 and 012 give first = 12, so new numbers start at 13; with no
            // numeric matches first stays 0 and numbering starts at 1.
            foreach (Named n in targets)
            {
                Dictionary<string, string> inName = tpl.Match(n.Name);
                if (inName != null && inName.TryGetValue("Номер", out string existing) && int.TryParse(existing, out int value))
                {
                    first = Math.Max(first, value);
                }
            }

            List<RenameRequest> requests = new List<RenameRequest>();
            Dictionary<long, NameProposal> proposals = new Dictionary<long, NameProposal>();
            foreach (Named it in targets)
            {
                Level level = LevelFor(ctx.Doc, it.Element);
                // Passes both the level name and its mapped floor to the proposer; the array is
                // empty when the element has no level.
                string[] levels = level == null ? Array.Empty<string>() : new[] { level.Name, ctx.Settings.FloorFor(level.Name) };
                // The token callback resolves each template token against this element and its
                // level.
                NameProposal probe = NameProposer.Propose(tpl, it.Name, t => Token(ctx, t, it.Element, level), c.Defaults, levels);
                // Cyrillic is checked on its own, so a name that fits the template but contains
                // Cyrillic still goes through the proposal path.
                bool cyr = !c.AllowCyrillic && Cyrillic.IsMatch(it.Name);
                // Compliant names without Cyrillic produce no issue and no request.
                if (!probe.IsCompliant || cyr)
                {
                    proposals[it.Id] = probe;
                    // When tokens could not be resolved, the missing ones are listed and no rename
                    // is requested.
                    if (probe.Missing.Count > 0)
                    {
                        ctx.Issues.Add(NameIssue(ctx, c, it, "—", "не определено: " + string.Join(", ", probe.Missing), null, null));
                    }
                    else if (it.Scope == "file" || !c.Rename)
                    {
                        // Файл модели программа не переименовывает ни по какой схеме; «исправить полностью
                        // переименуемо» для файла было бы ложным обещанием.
                        ctx.Issues.Add(NameIssue(ctx, c, it, probe.Target ?? probe.WithNumber?.Invoke(first + 1) ?? "—",
                            it.Scope == "file" ? "файл переименуйте вручную" : "переименование выключено в стандарте", null, null));
                    }
                    else
                    {
                        // Each request carries both a fixed Target and a WithNumber generator,
                        // with FirstNumber one above the highest number found, and the conflict
                        // policy from the standard.
                        requests.Add(new RenameRequest
                        {
                            Id = it.Id,
                            Scope = it.Scope,
                            Current = it.Name,
                            Target = probe.Target,
                            WithNumber = probe.WithNumber,
                            FirstNumber = first + 1,
                            Policy = policy
                        });
                    }
                }
            }
            // Without requests there is nothing to plan; issues already added above stay.
            if (requests.Count == 0)
            {
                return;
            }
            // Every target's current name is grouped by Scope, compliant ones included, so the
            // planner sees all names already taken in each scope.
            Dictionary<string, IEnumerable<string>> collected = targets
                .GroupBy(i => i.Scope)
                .ToDictionary(g => g.Key, g => (IEnumerable<string>)g.Select(i => i.Name).ToList());
            RenamePlan plan = RenamePlanner.Plan(requests, collected);
            // Collects the temporary name of each element that must pass through one during the
            // rename; this expects at most one temporary step per id.
            Dictionary<long, string> temporaryName = plan.Steps.Where(s => s.Temporary).ToDictionary(s => s.Id, s => s.Name);
            // Ids are unique within one target kind, which is all NameTargetsOf returns for a
            // single check.
            Dictionary<long, Named> byId = targets.ToDictionary(i => i.Id);
            foreach (RenameOutcome o in plan.Outcomes)
            {
                Named it = byId[o.Id];
                // The target is taken from the original request because the outcome may have no
                // final name.
                string target = requests.First(r => r.Id == o.Id).Target;
                string temp;
                // The proposed column prefers the planner's final name, then the request's target,
                // then "—"; the temporary name, if any, travels with the issue.
                ctx.Issues.Add(NameIssue(ctx, c, it, o.Final ?? target ?? "—", o.Note, o.Final, temporaryName.TryGetValue(o.Id, out temp) ? temp : null));
            }
        }

        /// <summary>
        /// Builds one naming issue. For worksets ElementId is 0, the workset id goes to TargetId
        /// and Parameter is "workset". AuditFix.RenameElement is set only when the planner produced
        /// a final name, which is stored in Value; TargetName holds the temporary name.
        /// </summary>
        static AuditIssue NameIssue(Ctx ctx, StandardCheck c, Named it, string proposed, string note, string final, string temp)
        {
            AuditIssue issue = new AuditIssue
            {
                ElementId = it.IsWorkset ? 0 : it.Id,
                Name = it.Name,
                Sub = it.Sub,
                Col1 = it.Name,
                Col2 = proposed,
                Col3 = note,
                Fix = final != null ? AuditFix.RenameElement : AuditFix.None,
                Value = final ?? "",
                TargetName = temp ?? "",
                Parameter = it.IsWorkset ? "workset" : "",
                TargetId = it.IsWorkset ? it.Id : 0
            };
            // Стандарт обязывал переименовать, а план отказал — причина показывается на кнопке «Исправить»,
            // не заставляя автора искать ответ в сводке.
            if (final == null && c.Rename && note.Length > 0)
            {
                issue.FixBlocked = note;
            }
            // Only views get an id to show in the UI.
            if (it.Element is View && !it.IsWorkset)
            {
                issue.ShowIds.Add(it.Id);
            }
            return issue;
        }

        /// <summary>
        /// Russian labels for the common view types; any other type falls back to its enum name.
        /// </summary>
        static string ViewTypeTitle(ViewType t)
        {
            switch (t)
            {
                case ViewType.FloorPlan:
                    return "План этажа";
                case ViewType.CeilingPlan:
                    return "План потолка";
                case ViewType.ThreeD:
                    return "3D-вид";
                case ViewType.Section:
                    return "Разрез";
                case ViewType.Elevation:
                    return "Фасад";
                case ViewType.EngineeringPlan:
                    return "План несущих конструкций";
                case ViewType.DraftingView:
                    return "Чертёжный вид";
                case ViewType.Legend:
                    return "Легенда";
                case ViewType.Detail:
                    return "Узел";
                default:
                    return t.ToString();
            }
        }

        /// <summary>
        /// Finds the level that feeds level tokens: a level is its own level, a view uses its
        /// GenLevel (which may be null), and any other element uses ModelAuditService.LevelOf. The
        /// as-cast yields null when that id is not a level.
        /// </summary>
        static Level LevelFor(Document doc, Element e)
        {
            if (e == null)
            {
                return null;
            }
            if (e is Level l)
            {
                return l;
            }
            if (e is View v)
            {
                return v.GenLevel;
            }
            return doc.GetElement(ModelAuditService.LevelOf(doc, e, true)) as Level;
        }

        /// <summary>Значение маркера — или null, если элемент не даёт его (маркер {Номер} не входит в полноту).</summary>
        static string Token(Ctx ctx, TemplateToken t, Element e, Level level)
        {
            // Every unresolved case returns null, and callers count null as a missing token.
            switch (t.Kind)
            {
                case TokenKind.Variable:
                    // An empty variable value counts as missing, the same as an absent key.
                    return ctx.Vars.TryGetValue(t.Arg, out string v) && v.Length > 0 ? v : null;
                case TokenKind.Parameter:
                    // Reads the parameter from the instance first, then its type; an empty value
                    // counts as missing.
                    return e == null ? null : ParamText(ctx.Doc, e, t.Arg, "any") is string p && p.Length > 0 ? p : null;
                case TokenKind.Level:
                    // Level tokens need a level; without one the method falls through to null.
                    if (level == null)
                    {
                        break;
                    }
                    switch (t.Arg)
                    {
                        case "Имя":
                            return level.Name;
                        case "Этаж":
                        {
                            string fl = ctx.Settings.FloorFor(level.Name);
                            // An empty floor mapping counts as missing.
                            return fl != null && fl.Length > 0 ? fl : null;
                        }
                        case "Отметка":
                            // Elevation is in internal feet and is converted to millimetres
                            // without rounding, formatted with a dot as decimal separator; a level
                            // at 10 ft yields 3048.
                            return (level.Elevation * FtToMm).ToString(CultureInfo.InvariantCulture);
                    }
                    break;
            }
            return null;
        }


        /// <summary>
        /// Revit stores lengths in feet; 1 ft is 304.8 mm.
        /// </summary>
        const double FtToMm = 304.8;

        // --- Параметры и форматы ---

        static void CheckRequired(Ctx ctx, StandardCheck c)
        {
            // The current stage comes from the variable named "Стадия"; when unset it is empty.
            string stage = ctx.Vars.TryGetValue("Стадия", out string s) ? s : "";
            foreach (RequiredParameterRow row in c.Rows)
            {
                // A row is skipped only when both it and the model name a stage and the model's
                // stage is not in the row's comma or semicolon list. Example: row "A; B" with
                // stage "B" applies, and with no stage known it also applies.
                if (!string.IsNullOrWhiteSpace(row.Stage) && stage.Length > 0
                    && !row.Stage.Split(',', ';').Any(x => string.Equals(x.Trim(), stage, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                HashSet<long> cats = Cats(ctx, row.Categories);
                // A row whose categories all fail to resolve adds a note instead of an issue.
                if (cats.Count == 0)
                {
                    ctx.Notes.Add(c.Title + ": категории «" + string.Join(", ", row.Categories) + "» не найдены в модели");
                    continue;
                }
                // The format expression is built once per row, not per element.
                Regex format = string.IsNullOrWhiteSpace(row.Format) ? null : new Regex(row.Format, RegexOptions.CultureInvariant);
                // Place defaults to "any": instance first, then type.
                string place = (row.Place ?? "any").ToLowerInvariant();
                // Elements without the parameter are gathered per category id and reported once
                // per category after the loop.
                Dictionary<long, List<Element>> absent = new Dictionary<long, List<Element>>();
                NameTemplate fill = string.IsNullOrWhiteSpace(row.Fill) ? null : NameTemplate.Parse(row.Fill, null);
                // Remembers types already reported, so a type parameter shared by many instances
                // yields one issue.
                HashSet<long> reported = new HashSet<long>();
                foreach (Element e in Elements(ctx, cats, c.Filter))
                {
                    Parameter p = Param(ctx.Doc, e, row.Parameter, place, out bool onType);
                    if (p == null)
                    {
                        long key = e.Category.Id.ToLong();
                        if (!absent.TryGetValue(key, out List<Element> list))
                        {
                            absent[key] = list = new List<Element>();
                        }
                        list.Add(e);
                        continue;
                    }
                    // When the value lives on the type, the issue belongs to the type, not to the
                    // instance that led to it.
                    Element owner = onType ? ctx.Doc.GetElement(e.GetTypeId()) : e;
                    if (owner == null || onType && !reported.Add(owner.Id.ToLong()))
                    {
                        continue;
                    }
                    string value = ModelAuditService.Text(p);
                    // A value of only whitespace counts as empty.
                    if (value.Trim().Length == 0)
                    {
                        string filled = null;
                        // Стандарт сказал «по чему заполнить, если пусто» — и об этом следует знать ещё до запуска:
                        // кнопка на строке обещает то, что программа может сделать, а не то, что она попробует.
                        if (fill != null)
                        {
                            // The fill template is rendered now, so the issue only offers a value
                            // when every token resolved for this element.
                            Level level = LevelFor(ctx.Doc, e);
                            RenderResult r = fill.Render(t => Token(ctx, t, e, level));
                            if (r.IsComplete)
                            {
                                filled = r.Value;
                            }
                        }
                        // AuditFix.WriteValue is offered only with a rendered value and a writable
                        // parameter; otherwise FixBlocked gives the reason.
                        ctx.Issues.Add(new AuditIssue
                        {
                            ElementId = owner.Id.ToLong(),
                            Name = ModelAuditService.Name(owner),
                            Sub = SubOf(owner, onType),
                            Col1 = row.Parameter,
                            Col2 = "пусто",
                            Col3 = filled ?? "вручную",
                            Fix = filled != null && !p.IsReadOnly ? AuditFix.WriteValue : AuditFix.None,
                            FixBlocked = filled == null ? "в стандарте не указано, чем заполнить"
                                : p.IsReadOnly ? "параметр только для чтения" : null,
                            Parameter = row.Parameter,
                            Value = filled ?? "",
                            ShowIds = { e.Id.ToLong() }
                        });
                    }
                    else if (format != null && !format.IsMatch(value.Trim()))
                    {
                        ctx.Issues.Add(new AuditIssue
                        {
                            ElementId = owner.Id.ToLong(),
                            Name = ModelAuditService.Name(owner),
                            Sub = SubOf(owner, onType),
                            Col1 = row.Parameter,
                            Col2 = value,
                            Col3 = "не по формату",
                            Fix = AuditFix.None,
                            FixBlocked = "исправьте значение вручную",
                            ShowIds = { e.Id.ToLong() }
                        });
                    }
                }
                foreach (KeyValuePair<long, List<Element>> kv in absent)
                {
                    // The category comes from the first element of the group; every list here has
                    // at least one element.
                    Category cat = kv.Value[0].Category;
                    // Where the parameter must live follows the row's place setting: a type
                    // parameter has to be added inside families, while anything else can be added
                    // as a project parameter.
                    bool onType = string.Equals(place, "type", StringComparison.OrdinalIgnoreCase);
                    AuditIssue i = new AuditIssue
                    {
                        ElementId = 0,
                        Name = cat.Name,
                        Sub = $"{kv.Value.Count} эл. без параметра",
                        Col1 = row.Parameter,
                        Col2 = "нет параметра",
                        Col3 = onType ? "добавьте в семейства (параметр типа)" : "добавить параметр проекта из ФОП",
                        Fix = onType ? AuditFix.None : AuditFix.AddSharedParameter,
                        Parameter = row.Parameter,
                        FixBlocked = onType ? "параметр типа добавляется в семейство" : null
                    };
                    i.Categories.Add(kv.Key);
                    // At most 200 element ids are attached for display.
                    i.ShowIds.AddRange(kv.Value.Take(200).Select(e => e.Id.ToLong()));
                    ctx.Issues.Add(i);
                }
            }
        }

        /// <summary>
        /// Appends " · тип" when the issue belongs to a type; a null category gives just the
        /// suffix.
        /// </summary>
        static string SubOf(Element e, bool onType)
        {
            return e.Category?.Name + (onType ? " · тип" : "");
        }

        /// <summary>
        /// Checks each listed parameter of each element in scope against one ValueRule and reports
        /// invalid values, offering the rule's replacement when it can be written.
        /// </summary>
        static void CheckFormat(Ctx ctx, StandardCheck c)
        {
            ValueRule rule = ValueRule.From(c);
            // Without categories in the filter, the default audit category set is used.
            HashSet<long> cats = c.Filter.Categories.Count > 0 ? Cats(ctx, c.Filter.Categories) : new HashSet<long>(ModelAuditService.Categories.Select(x => (long)x));
            List<Element> elements = Elements(ctx, cats, c.Filter).ToList();
            // Project information is added directly when the filter names it, by English or
            // Russian name, and is not subject to the audit scope.
            if (c.Filter.Categories.Any(x => x.IndexOf("ProjectInformation", StringComparison.OrdinalIgnoreCase) >= 0 || x.Contains("Сведения о проекте")))
            {
                elements.Add(ctx.Doc.ProjectInformation);
            }
            HashSet<long> reported = new HashSet<long>();
            foreach (Element e in elements)
            {
                foreach (string name in c.Parameters)
                {
                    // A parameter missing on both instance and type is skipped without an issue.
                    Parameter p = Param(ctx.Doc, e, name, "any", out bool onType);
                    if (p == null)
                    {
                        continue;
                    }
                    Element owner = onType ? ctx.Doc.GetElement(e.GetTypeId()) : e;
                    // The key mixes the type id with the parameter name's hash, so each type
                    // reports each parameter once.
                    if (owner == null || onType && !reported.Add(owner.Id.ToLong() * 31 + name.GetHashCode()))
                    {
                        continue;
                    }
                    string value = ModelAuditService.Text(p);
                    ValueVerdict verdict = rule.Check(value);
                    if (!verdict.IsValid)
                    {
                        // The replacement is written automatically only when one exists, the
                        // parameter is writable and it stores text.
                        bool wet = verdict.Fixed != null && !p.IsReadOnly && p.StorageType == StorageType.String;
                        ctx.Issues.Add(new AuditIssue
                        {
                            ElementId = owner.Id.ToLong(),
                            Name = ModelAuditService.Name(owner),
                            Sub = SubOf(owner, onType),
                            Col1 = name,
                            Col2 = value.Length == 0 ? "—" : value,
                            Col3 = verdict.Fixed ?? verdict.Reason,
                            Fix = wet ? AuditFix.WriteValue : AuditFix.None,
                            FixBlocked = wet ? null
                                : verdict.Fixed == null ? "замены в стандарте нет — исправьте вручную"
                                : "параметр не текстовый или только для чтения",
                            Parameter = name,
                            Value = verdict.Fixed ?? "",
                            ShowIds = { e.Id.ToLong() }
                        });
                    }
                }
            }
        }

        // --- Рабочие наборы ---

        static void CheckWorksets(Ctx ctx, StandardCheck c)
        {
            // Checks required worksets, the workset of elements in given categories and the
            // workset of each Revit link, each against names rendered from templates.
            Document doc = ctx.Doc;
            // Without worksharing the whole check becomes a note.
            if (!doc.IsWorkshared)
            {
                ctx.Notes.Add(c.Title + ": модель без рабочих наборов — проверка пропущена");
                return;
            }
            WorksetTable table = doc.GetWorksetTable();
            // Workset names are compared case-sensitively here and below.
            HashSet<string> names = new HashSet<string>(
                new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).Select(w => w.Name),
                StringComparer.Ordinal);
            // Renders a workset template: variable tokens come from Ctx.Vars, a {Файл} or {File}
            // token gets the given file stem, and any other token resolves to null.
            string Fill(string template, string file = null)
            {
                return NameTemplate.Parse(template, null).Render(t =>
                {
                    if (t.Kind == TokenKind.Variable)
                    {
                        return ctx.Vars.TryGetValue(t.Arg, out string v) ? v : null;
                    }
                    return t.Key == "Файл" || t.Key == "File" ? file : null;
                }).Value;
            }
            // Each rendered, non-empty required name that does not exist becomes an issue offering
            // AuditFix.CreateWorkset.
            foreach (string r in c.RequiredWorksets.Select(r => Fill(r)).Where(r => r.Length > 0 && !names.Contains(r)))
            {
                ctx.Issues.Add(new AuditIssue { Name = r, Sub = "Рабочий набор", Col1 = "нет набора", Col2 = r, Fix = AuditFix.CreateWorkset, TargetName = r });
            }
            foreach (CategoryWorkset cw in c.CategoryWorksets)
            {
                string want = Fill(cw.Workset);
                HashSet<long> cats = Cats(ctx, cw.Categories);
                // Rules whose categories do not resolve or whose workset renders empty are
                // skipped.
                if (cats.Count == 0 || want.Length == 0)
                {
                    continue;
                }
                foreach (Element e in Elements(ctx, cats, c.Filter))
                {
                    // An element whose workset cannot be found reads as an empty name and so
                    // always differs from a non-empty target.
                    string have = table.GetWorkset(e.WorksetId)?.Name ?? "";
                    if (!string.Equals(have, want, StringComparison.Ordinal))
                    {
                        ctx.Issues.Add(new AuditIssue
                        {
                            ElementId = e.Id.ToLong(),
                            Name = ModelAuditService.Name(e),
                            Sub = e.Category?.Name ?? "",
                            Col1 = have,
                            Col2 = want,
                            Fix = AuditFix.SetWorkset,
                            TargetName = want
                        });
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(c.LinkWorkset))
            {
                // Each link instance gets its own target name because the template may include the
                // link's file stem.
                foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    // The link type's name is preferred; the instance name is used when the type
                    // is missing.
                    string display = doc.GetElement(li.GetTypeId())?.Name ?? li.Name;
                    string want = Fill(c.LinkWorkset, LinkWorksetNaming.FileStem(display));
                    string have = table.GetWorkset(li.WorksetId)?.Name ?? "";
                    if (!string.Equals(have, want, StringComparison.Ordinal))
                    {
                        ctx.Issues.Add(new AuditIssue
                        {
                            ElementId = li.Id.ToLong(),
                            Name = display,
                            Sub = "Связь Revit",
                            Col1 = have,
                            Col2 = want,
                            Fix = AuditFix.SetWorkset,
                            TargetName = want
                        });
                    }
                }
            }
        }

        // --- Настройки проекта ---

        static void CheckSettings(Ctx ctx, StandardCheck c)
        {
            Document doc = ctx.Doc;
            Units units = doc.GetUnits();
            // Compares each unit rule with the project's format options, then checks required
            // project information, then the Navisworks view.
            foreach (UnitRule ur in c.Units)
            {
                // Spec and unit keys are looked up case-insensitively; an unknown pair becomes a
                // note.
                if (!Specs.TryGetValue(ur.Spec, out var spec) || !UnitIds.TryGetValue(ur.Unit, out var unit))
                {
                    ctx.Notes.Add(c.Title + ": единица «" + ur.Spec + " / " + ur.Unit + "» не поддерживается");
                    continue;
                }
                FormatOptions fo = units.GetFormatOptions(spec.Unit);
                ForgeTypeId currentUnit = fo.GetUnitTypeId();
                // The units match when the unit is the same and the standard either gives no
                // accuracy (zero or less) or one within 1e-9 of the project's. Example: standard
                // mm at 1, project mm at 0.5 gives an issue.
                bool exact = currentUnit == unit.Unit && (ur.Accuracy <= 0 || Math.Abs(fo.Accuracy - ur.Accuracy) < 1e-9);
                if (!exact)
                {
                    // A current unit not in UnitIds gives a tuple whose Name is null, so Revit's
                    // own label is used.
                    string names = UnitIds.Values.FirstOrDefault(x => x.Unit == currentUnit).Name ?? LabelUtils.GetLabelForUnit(currentUnit);
                    ctx.Issues.Add(new AuditIssue
                    {
                        Name = spec.Name,
                        Sub = "Единицы проекта",
                        Col1 = names + ", точность " + fo.Accuracy.ToString(CultureInfo.CurrentCulture),
                        Col2 = unit.Name + ", точность " + ur.Accuracy.ToString(CultureInfo.CurrentCulture),
                        Fix = AuditFix.SetUnits,
                        Parameter = ur.Spec,
                        Value = ur.Unit,
                        TargetName = ur.Accuracy.ToString(CultureInfo.InvariantCulture)
                    });
                }
            }
            foreach (string name in c.ProjectInfo)
            {
                Parameter p = doc.ProjectInformation.LookupParameter(name);
                // A missing parameter and a blank one are both reported, with no automatic
                // correction.
                if (string.IsNullOrWhiteSpace(p == null ? null : ModelAuditService.Text(p)))
                {
                    ctx.Issues.Add(new AuditIssue
                    {
                        ElementId = doc.ProjectInformation.Id.ToLong(),
                        Name = name,
                        Sub = "Сведения о проекте",
                        Col1 = p == null ? "нет параметра" : "пусто",
                        Col2 = "заполните в «Сведениях о проекте»",
                        Fix = AuditFix.None,
                        FixBlocked = "значение знает только автор модели"
                    });
                }
            }
            // «3D-вид для Navisworks с именем X»: ни переименования, ни создания видов по стандарту программа не делает.
            NavisViewRule nv = c.NavisView;
            if (nv != null && !string.IsNullOrWhiteSpace(nv.Name))
            {
                // A name starting with "re:" is treated as a case-sensitive regular expression
                // over the rest; any other name must match exactly.
                bool Named(string n)
                {
                    if (nv.Name.StartsWith("re:"))
                    {
                        return Regex.IsMatch(n, nv.Name.Substring(3));
                    }
                    return string.Equals(n, nv.Name, StringComparison.Ordinal);
                }
                // The first non-template 3D view that matches is the one checked.
                View3D navis = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && Named(v.Name));
                if (navis == null)
                {
                    ctx.Issues.Add(new AuditIssue { Name = nv.Name, Sub = "Вид для Navisworks", Col1 = "нет вида", Col2 = "создайте 3D-вид с этим именем", Fix = AuditFix.None, FixBlocked = "создаётся вручную" });
                }
                else
                {
                    foreach (string catName in nv.HiddenCategories)
                    {
                        // Имя категории из стандарта ищется тем же разбором, что всюду: старые модели несут её английской.
                        Category cat = Category(ctx, catName);
                        // Only categories that resolve, can be hidden in that view and are
                        // currently visible are reported.
                        if (cat != null && navis.CanCategoryBeHidden(cat.Id) && !navis.GetCategoryHidden(cat.Id))
                        {
                            ctx.Issues.Add(new AuditIssue { ElementId = navis.Id.ToLong(), Name = navis.Name, Sub = "Вид для Navisworks", Col1 = cat.Name + " видны", Col2 = "скрыть", Fix = AuditFix.None, FixBlocked = "скройте категорию в «Видимость/графика»", ShowIds = { navis.Id.ToLong() } });
                        }
                    }
                }
            }
        }

        /// <summary>Единицы — через транзакцию вызывающего кода: Document.SetUnits тоже меняет модель.</summary>
        public static void ApplyUnits(Document doc, AuditIssue issue)
        {
            // Reads back the keys CheckSettings stored in Parameter and Value; keys not in the
            // tables throw.
            if (!Specs.TryGetValue(issue.Parameter, out var spec) || !UnitIds.TryGetValue(issue.Value, out var unit))
            {
                throw new InvalidOperationException("единица не поддерживается");
            }
            Units units = doc.GetUnits();
            // Starts from fresh format options for the unit, so only the unit and, when given, the
            // accuracy are set.
            FormatOptions fo = new FormatOptions(unit.Unit);
            // An accuracy of zero or less, or text that fails to parse, leaves the default
            // accuracy of the new options.
            if (double.TryParse(issue.TargetName, NumberStyles.Float, CultureInfo.InvariantCulture, out double acc) && acc > 0)
            {
                fo.Accuracy = acc;
            }
            units.SetFormatOptions(spec.Unit, fo);
            doc.SetUnits(units);
        }

        // --- Отверстия ---

        static void CheckOpenings(Ctx ctx, StandardCheck c)
        {
            Document doc = ctx.Doc;
            // An opening is any family instance whose family name matches one of the masks in
            // c.Families and which is inside the audit scope.
            List<FamilyInstance> holes = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(fi => fi.Symbol != null && c.Families.Any(m => Mask(m, fi.Symbol.FamilyName)))
                .Where(fi => InScope(ctx, fi))
                .ToList();
            if (holes.Count == 0)
            {
                return;
            }
            // The workset table is only read for workshared models; without it the workset check
            // below is skipped.
            WorksetTable table = doc.IsWorkshared ? doc.GetWorksetTable() : null;
            List<OpeningFact> facts = new List<OpeningFact>();
            foreach (FamilyInstance fi in holes)
            {
                // A number that does not parse as an integer is passed on as null.
                string number = ParamText(doc, fi, c.NumberParameter, "any");
                // Deletion is detected only when both the revision parameter and the deleted value
                // are configured, comparing the trimmed value case-insensitively.
                bool deleted = c.RevisionParameter.Length > 0 && c.DeletedValue.Length > 0
                    && string.Equals(ParamText(doc, fi, c.RevisionParameter, "any").Trim(), c.DeletedValue, StringComparison.OrdinalIgnoreCase);
                facts.Add(new OpeningFact
                {
                    Id = fi.Id.ToLong(),
                    System = ParamText(doc, fi, c.SystemParameter, "any"),
                    Number = int.TryParse(number.Trim(), out int n) ? n : (int?)null,
                    Deleted = deleted
                });
                // A deleted opening outside the configured workset gets an issue offering
                // AuditFix.SetWorkset.
                if (deleted && table != null && c.DeletedWorkset.Length > 0 && table.GetWorkset(fi.WorksetId)?.Name != c.DeletedWorkset)
                {
                    ctx.Issues.Add(new AuditIssue
                    {
                        ElementId = fi.Id.ToLong(),
                        Name = ModelAuditService.Name(fi),
                        Sub = "удалённое отверстие",
                        Col1 = "не в наборе удалённых",
                        Col2 = c.DeletedWorkset,
                        Fix = AuditFix.SetWorkset,
                        TargetName = c.DeletedWorkset
                    });
                }
                // A positive Multiple turns on the size check.
                if (c.Multiple > 0)
                {
                    foreach (string sizeName in c.SizeParameters)
                    {
                        // Only writable, set, numeric instance parameters are checked.
                        Parameter p = Param(doc, fi, sizeName, "instance", out bool onType);
                        if (p == null || p.StorageType != StorageType.Double || !p.HasValue || p.IsReadOnly)
                        {
                            continue;
                        }
                        // The size is converted to millimetres and rounded to 3 decimals to drop
                        // floating noise before comparing.
                        double mm = Math.Round(p.AsDouble() * FtToMm, 3);
                        double rounded = OpeningNumbering.RoundUp(mm, c.Multiple);
                        // Differences below 0.01 mm are not reported.
                        if (Math.Abs(rounded - mm) >= 0.01)
                        {
                            ctx.Issues.Add(new AuditIssue
                            {
                                ElementId = fi.Id.ToLong(),
                                Name = ModelAuditService.Name(fi),
                                Sub = sizeName,
                                Col1 = $"{sizeName} {mm.ToString("0.#", CultureInfo.CurrentCulture)} не кратно {c.Multiple}",
                                Col2 = rounded.ToString("0.#", CultureInfo.CurrentCulture),
                                Fix = AuditFix.WriteValue,
                                Parameter = sizeName,
                                Value = (rounded / FtToMm).ToString("R", CultureInfo.InvariantCulture)
                            });
                        }
                    }
                }
            }
            // Numbering is checked only when the standard gives number ranges.
            if (c.Ranges.Count == 0)
            {
                return;
            }
            // Each numbering issue is mapped back to its instance to show its name and system.
            foreach (OpeningIssue issue in OpeningNumbering.Check(facts, c.Ranges))
            {
                FamilyInstance fi = holes.First(x => x.Id.ToLong() == issue.Id);
                ctx.Issues.Add(new AuditIssue
                {
                    ElementId = issue.Id,
                    Name = ModelAuditService.Name(fi),
                    Sub = ParamText(doc, fi, c.SystemParameter, "any"),
                    Col1 = issue.Reason,
                    Col2 = issue.NewNumber?.ToString() ?? "—",
                    Fix = issue.NewNumber != null ? AuditFix.WriteValue : AuditFix.None,
                    FixBlocked = issue.NewNumber == null ? issue.Reason : null,
                    Parameter = c.NumberParameter,
                    Value = issue.NewNumber?.ToString() ?? ""
                });
            }
        }

        // --- Шаблоны семейств ---

        static void CheckFamilies(Ctx ctx, StandardCheck c)
        {
            Document doc = ctx.Doc;
            // The check's own categories take precedence over the filter's; when both are empty
            // the default audit category set is used.
            List<string> view = c.Categories.Count > 0 ? c.Categories : c.Filter.Categories;
            HashSet<long> cats = view.Count > 0 ? Cats(ctx, view) : new HashSet<long>(ModelAuditService.Categories.Select(x => (long)x));
            NameTemplate tpl = string.IsNullOrWhiteSpace(c.Pattern) ? null : NameTemplate.Parse(c.Pattern, c.Parts);
            foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => !f.IsInPlace && f.FamilyCategory != null && cats.Contains(f.FamilyCategory.Id.ToLong()) && Mask(c.Filter.Family, f.Name)))
            {
                // The family's first type stands for all its types; families without types are
                // skipped.
                FamilySymbol sym = f.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
                if (sym == null)
                {
                    continue;
                }
                // Any placed instance in the whole document, not only in scope, is used to tell
                // instance parameters from missing ones.
                Element probe = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .FirstOrDefault(fi => fi.Symbol != null && fi.Symbol.Family != null && fi.Symbol.Family.Id == f.Id);
                List<(string what, string why)> problems = new List<(string what, string why)>();
                foreach (string rule in c.RequiredTypeParameters)
                {
                    // A rule is either "Name" or "Name=Value"; the part before the first '=' is
                    // the parameter name.
                    string[] pair = rule.Split('=');
                    string name = pair[0].Trim();
                    Parameter p = sym.LookupParameter(name);
                    if (p == null)
                    {
                        // When the type lacks the parameter but an instance has it, the problem is
                        // that it is an instance parameter; otherwise it is missing.
                        problems.Add(probe?.LookupParameter(name) != null
                            ? ((name + " — параметр экземпляра"), "сделайте параметром типа")
                            : ("нет " + name + " (тип)", "добавьте общий параметр из ФОП в тип"));
                        continue;
                    }
                    if (pair.Length > 1)
                    {
                        string want = pair[1].Trim();
                        string have = ModelAuditService.Text(p).Trim();
                        // Values agree when they match as text ignoring case or when both parse as
                        // numbers within 1e-9. Example: "100.0" and "100" agree.
                        if (!string.Equals(have, want, StringComparison.OrdinalIgnoreCase) && (!ValueRule.TryNumber(have, out double dh) || !ValueRule.TryNumber(want, out double dw) || Math.Abs(dh - dw) >= 1e-9))
                        {
                            problems.Add((name + " = " + (have.Length == 0 ? "пусто" : have), "задайте формулу = " + want));
                        }
                    }
                }
                foreach (string name in c.ForbiddenParameters)
                {
                    // A forbidden name is found on the type or on a placed instance.
                    if (sym.LookupParameter(name) != null || probe?.LookupParameter(name) != null)
                    {
                        // Общий параметр ФОП — живой параметр проекта: «мусор в семействе» для него неверно.
                        if (!IsProjectParameter(doc, name))
                        {
                            problems.Add(("есть " + name, "удалите из семейства — это параметр проекта"));
                        }
                    }
                }
                if (tpl != null && !tpl.IsMatch(f.Name))
                {
                    problems.Add(("имя не по шаблону", "переименуйте семейство: " + c.Pattern));
                }
                // Each problem becomes its own issue carrying the family id and the advice as a
                // hint.
                foreach ((string what, string why) in problems)
                {
                    ctx.Issues.Add(new AuditIssue
                    {
                        ElementId = f.Id.ToLong(),
                        Name = f.Name,
                        Sub = f.FamilyCategory.Name,
                        Col1 = what,
                        Col2 = why,
                        Fix = AuditFix.None,
                        FixBlocked = "исправляется в редакторе семейств",
                        FamilyId = f.Id.ToLong(),
                        Hint = why
                    });
                }
            }
        }

        /// <summary>
        /// True when any parameter binding in the document has a definition with exactly this name,
        /// compared case-sensitively.
        /// </summary>
        static bool IsProjectParameter(Document doc, string name)
        {
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                if (it.Key?.Name == name)
                {
                    return true;
                }
            }
            return false;
        }

        // --- Общие помощники ---

        static Category Category(Ctx ctx, string name)
        {
            // Returns the cached result for this exact name, including a cached null.
            if (ctx.Categories.TryGetValue(name, out Category cached))
            {
                return cached;
            }
            Category found = null;
            string wanted = name.Trim();
            // An enum name such as OST_Walls is tried first, case-insensitively.
            if (Enum.TryParse(wanted, true, out BuiltInCategory bic))
            {
                found = Autodesk.Revit.DB.Category.GetCategory(ctx.Doc, bic);
            }
            if (found == null)
            {
                // Otherwise the display name is matched case-insensitively in the current culture
                // over Settings.Categories, without descending into subcategories.
                foreach (Category c in ctx.Doc.Settings.Categories)
                {
                    if (string.Equals(c.Name, wanted, StringComparison.CurrentCultureIgnoreCase))
                    {
                        found = c;
                        break;
                    }
                }
            }
            ctx.Categories[name] = found;
            return found;
        }

        static HashSet<long> Cats(Ctx ctx, IEnumerable<string> names)
        {
            // Names that do not resolve are dropped and duplicates collapse, so an empty result
            // means none resolved.
            return new HashSet<long>(names.Select(n => Category(ctx, n)).Where(c => c != null).Select(c => c.Id.ToLong()));
        }

        /// <summary>
        /// Yields non-type elements of the given categories within the audit scope that pass the
        /// family and type masks and the filter conditions.
        /// </summary>
        static IEnumerable<Element> Elements(Ctx ctx, HashSet<long> cats, StandardFilter f)
        {
            if (cats.Count == 0)
            {
                // An empty category set yields nothing, unlike the targets in NameTargetsOf where
                // it means no restriction.
                yield break;
            }
            // Category ids are cast back to BuiltInCategory to build one filter for all of them.
            ElementMulticategoryFilter filter = new ElementMulticategoryFilter(cats.Select(c => (BuiltInCategory)(long)c).ToList());
            IEnumerable<Element> source;
            switch (ctx.Scope)
            {
                case AuditScope.ActiveView:
                    source = ctx.ViewId != ElementId.InvalidElementId
                        ? new FilteredElementCollector(ctx.Doc, ctx.ViewId).WherePasses(filter).WhereElementIsNotElementType()
                        : new FilteredElementCollector(ctx.Doc).WherePasses(filter).WhereElementIsNotElementType();
                    break;
                case AuditScope.Selection:
                    // Selected ids are resolved one by one and their category is checked here; the
                    // element-type filter is not applied on this path.
                    source = ctx.Selection.Select(ctx.Doc.GetElement).Where(e => e?.Category != null && cats.Contains(e.Category.Id.ToLong()));
                    break;
                default:
                    source = new FilteredElementCollector(ctx.Doc).WherePasses(filter).WhereElementIsNotElementType();
                    break;
            }
            foreach (Element e in source)
            {
                if (e?.Category == null)
                {
                    continue;
                }
                // Type lookups are done only when a family or type mask is set; an element without
                // a type is matched against an empty name.
                if (f.Family.Length > 0 || f.TypeName.Length > 0)
                {
                    ElementType t = ctx.Doc.GetElement(e.GetTypeId()) as ElementType;
                    if (!Mask(f.Family, t?.FamilyName ?? "") || !Mask(f.TypeName, t?.Name ?? ""))
                    {
                        continue;
                    }
                }
                if (!Conditions(ctx, e, f))
                {
                    continue;
                }
                yield return e;
            }
        }

        /// <summary>
        /// Decides scope membership for one element: in ActiveView scope it must be collected by
        /// the view's collector, in Selection scope it must be selected, otherwise always true.
        /// </summary>
        static bool InScope(Ctx ctx, Element e)
        {
            switch (ctx.Scope)
            {
                case AuditScope.ActiveView:
                    return ctx.ViewId == ElementId.InvalidElementId || new FilteredElementCollector(ctx.Doc, ctx.ViewId)
                        .WherePasses(new ElementIdSetFilter(new List<ElementId> { e.Id })).Any();
                case AuditScope.Selection:
                    return ctx.Selection.Contains(e.Id);
                default:
                    return true;
            }
        }

        /// <summary>И-цепочка условий фильтра: все должны выполниться.</summary>
        static bool Conditions(Ctx ctx, Element e, StandardFilter f)
        {
            // An empty condition list lets every element through.
            foreach (ParameterCondition c in f.Conditions)
            {
                // A missing parameter reads as an empty string, so "empty" passes and "notempty"
                // fails for it.
                string value = ParamText(ctx.Doc, e, c.Parameter, "any");
                string arg = c.Value ?? "";
                bool ok;
                // A missing operator means equals; operator names are compared case-insensitively.
                switch ((c.Op ?? "equals").ToLowerInvariant())
                {
                    case "equals":
                        ok = string.Equals(value, arg, StringComparison.CurrentCultureIgnoreCase);
                        break;
                    case "notequals":
                        ok = !string.Equals(value, arg, StringComparison.CurrentCultureIgnoreCase);
                        break;
                    case "contains":
                        ok = value.IndexOf(arg, StringComparison.CurrentCultureIgnoreCase) >= 0;
                        break;
                    case "notcontains":
                        ok = value.IndexOf(arg, StringComparison.CurrentCultureIgnoreCase) < 0;
                        break;
                    case "startswith":
                        ok = value.StartsWith(arg, StringComparison.CurrentCultureIgnoreCase);
                        break;
                    case "endswith":
                        ok = value.EndsWith(arg, StringComparison.CurrentCultureIgnoreCase);
                        break;
                    case "regex":
                        // The value from the standard is used as a case-sensitive regular
                        // expression.
                        ok = Regex.IsMatch(value, arg);
                        break;
                    case "inlist":
                        // Compares against the Values list, not Value.
                        ok = c.Values.Any(v => string.Equals(v, value, StringComparison.CurrentCultureIgnoreCase));
                        break;
                    case "empty":
                        ok = value.Trim().Length == 0;
                        break;
                    case "notempty":
                        ok = value.Trim().Length > 0;
                        break;
                    case "greater":
                        // Both sides must parse as numbers, otherwise the condition fails.
                        ok = ValueRule.TryNumber(value, out double gv) && ValueRule.TryNumber(arg, out double ga) && gv > ga;
                        break;
                    case "less":
                        ok = ValueRule.TryNumber(value, out double lv) && ValueRule.TryNumber(arg, out double la) && lv < la;
                        break;
                    default:
                        // An unknown operator does not exclude anything.
                        ok = true;
                        break;
                }
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Matches a wildcard mask where * is any run and ? one character, anchored at both ends
        /// and ignoring case. Example: "ABC_*" matches "ABC_Door" but not "XABC_Door"; a blank mask
        /// matches everything.
        /// </summary>
        static bool Mask(string mask, string value)
        {
            if (string.IsNullOrWhiteSpace(mask))
            {
                return true;
            }
            // Regex.Escape turns * and ? into \* and \?, which are then replaced by their regex
            // forms, so every other character stays literal.
            string pattern = "^" + Regex.Escape(mask.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(value ?? "", pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>place: type | instance | any — где ищем параметр: экземпляр сначала, тип — любой.</summary>
        static Parameter Param(Document doc, Element e, string name, string place, out bool onType)
        {
            // With "instance" the instance result is returned even when null; with "type" the
            // instance is skipped; any other place falls back to the type.
            onType = false;
            if (place != "type")
            {
                Parameter p = e.LookupParameter(name);
                if (p != null || place == "instance")
                {
                    return p;
                }
            }
            // onType is true whenever the type was searched, even if nothing was found there.
            onType = true;
            return doc.GetElement(e.GetTypeId())?.LookupParameter(name);
        }

        static string ParamText(Document doc, Element e, string name, string place)
        {
            // A missing parameter gives an empty string instead of null.
            Parameter p = Param(doc, e, name, place, out bool _);
            return p == null ? "" : ModelAuditService.Text(p);
        }

        /// <summary>
        /// Maps the spec keys used in standards, case-insensitively, to Revit spec ids and the
        /// labels shown in issues.
        /// </summary>
        static readonly Dictionary<string, (ForgeTypeId Unit, string Name)> Specs = new Dictionary<string, (ForgeTypeId, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["length"] = (SpecTypeId.Length, "Длина"),
            ["area"] = (SpecTypeId.Area, "Площадь"),
            ["volume"] = (SpecTypeId.Volume, "Объём"),
            ["angle"] = (SpecTypeId.Angle, "Угол"),
            ["airflow"] = (SpecTypeId.AirFlow, "Расход воздуха"),
            ["flow"] = (SpecTypeId.Flow, "Расход (трубы)"),
            ["hvacPower"] = (SpecTypeId.HvacPower, "Мощность (ОВ)"),
            ["electricalPower"] = (SpecTypeId.ElectricalPower, "Мощность (ЭО)"),
            ["temperature"] = (SpecTypeId.HvacTemperature, "Температура (ОВ)"),
            ["pressure"] = (SpecTypeId.HvacPressure, "Давление (ОВ)"),
            ["pipingPressure"] = (SpecTypeId.PipingPressure, "Давление (трубы)"),
            ["velocity"] = (SpecTypeId.HvacVelocity, "Скорость (ОВ)"),
            ["mass"] = (SpecTypeId.Mass, "Масса")
        };

        /// <summary>
        /// Maps the unit keys used in standards, case-insensitively, to Revit unit ids and short
        /// labels; CheckSettings and ApplyUnits both read this table.
        /// </summary>
        static readonly Dictionary<string, (ForgeTypeId Unit, string Name)> UnitIds = new Dictionary<string, (ForgeTypeId, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["mm"] = (UnitTypeId.Millimeters, "мм"),
            ["m"] = (UnitTypeId.Meters, "м"),
            ["m2"] = (UnitTypeId.SquareMeters, "м²"),
            ["m3"] = (UnitTypeId.CubicMeters, "м³"),
            ["deg"] = (UnitTypeId.Degrees, "°"),
            ["m3h"] = (UnitTypeId.CubicMetersPerHour, "м³/ч"),
            ["ls"] = (UnitTypeId.LitersPerSecond, "л/с"),
            ["W"] = (UnitTypeId.Watts, "Вт"),
            ["kW"] = (UnitTypeId.Kilowatts, "кВт"),
            ["C"] = (UnitTypeId.Celsius, "°C"),
            ["Pa"] = (UnitTypeId.Pascals, "Па"),
            ["kPa"] = (UnitTypeId.Kilopascals, "кПа"),
            ["ms"] = (UnitTypeId.MetersPerSecond, "м/с"),
            ["kg"] = (UnitTypeId.Kilograms, "кг")
        };
    }
}
