/*
 * Checks elements against the MGE classifier or a discipline's parameter list, and writes
 * corrections back in one transaction per call. CheckIds groups classifier rows by the built-in
 * category each one names, picks one row per element and compares the element's code with the
 * expected one. ApplyMgeCodes writes the expected code into the rows still selected.
 * CheckParameters reads every listed parameter of each element in the discipline's categories, and
 * ApplyParameterChanges writes the non-blank values the user entered. Elements and Param are the
 * shared helpers for collecting elements and finding parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Models.BIM.CheckMge;

namespace LorroFen.Services.BIM.CheckMge
{
    /// <summary>
    /// Проверка элементов активного вида: код МГЭ против классификатора и заполненность параметров раздела.
    /// Параметр ищется у экземпляра, затем у типа.
    /// </summary>
    public class MgeCheckService : IMgeCheckService
    {
        public List<MgeCheckResult> CheckIds(Document doc, View activeView, List<MgeClassifierEntry> classifier)
        {
            // A category name that doesn't parse as a BuiltInCategory gives a null key, and its
            // rows are dropped. The remaining keys also limit which elements are collected, so the
            // byCategory lookup in the loop always finds its entry.
            var byCategory = classifier.GroupBy(e => CategoryId(e.Category)).Where(g => g.Key != null)
                .ToDictionary(g => g.Key.Value, g => g.ToList());
            var results = new List<MgeCheckResult>();
            foreach (Element e in Elements(doc, activeView, byCategory.Keys))
            {
                List<MgeClassifierEntry> candidates = byCategory[e.Category.Id.Value];
                // With no type, the null parts concatenate as empty strings, so names is then just
                // two spaces plus the element name. Both sides are lowered, so matching ignores
                // case.
                string names = (TypeOf(doc, e)?.FamilyName + " " + TypeOf(doc, e)?.Name + " " + e.Name).ToLowerInvariant();
                // Строка со словом из имени семейства или типа точнее строки без слов.
                MgeClassifierEntry entry = candidates.FirstOrDefault(c => c.Keywords.Count > 0 && c.Keywords.Any(k => names.Contains(k.ToLowerInvariant())))
                    ?? candidates.FirstOrDefault(c => c.Keywords.Count == 0);
                // An element whose rows all carry keywords, none of them matching, and that has no
                // keyword-free row gets no result at all.
                if (entry == null) continue;
                Parameter p = Param(doc, e, entry.Parameter);
                var result = new MgeCheckResult
                {
                    ElementId = e.Id.Value,
                    ElementName = e.Name,
                    Category = e.Category.Name,
                    CurrentCode = p?.AsString() ?? "",
                    ExpectedCode = entry.Code,
                    ExpectedName = entry.Name,
                    Parameter = entry.Parameter,
                    ParameterMissing = p == null || p.IsReadOnly || p.StorageType != StorageType.String
                };
                // A row starts ticked only when HasError is true and the parameter exists, is
                // writable and holds a string.
                result.IsSelected = result.HasError && !result.ParameterMissing;
                results.Add(result);
            }
            return results;
        }

        public int ApplyMgeCodes(Document doc, List<MgeCheckResult> results)
        {
            int changed = 0;
            // All writes share one transaction, which is committed even when nothing changed.
            using var tx = new Transaction(doc, "Запись кодов МГЭ");
            tx.Start();
            // The filter repeats the selection rule, so rows the user unticked are skipped. A
            // successful write copies the code into the row and unticks it, and an element deleted
            // since the check is skipped.
            foreach (MgeCheckResult r in results.Where(r => r.IsSelected && r.HasError && !r.ParameterMissing))
            {
                Element e = doc.GetElement(new ElementId(r.ElementId));
                Parameter p = e == null ? null : Param(doc, e, r.Parameter);
                if (p != null && !p.IsReadOnly && p.Set(r.ExpectedCode))
                {
                    r.CurrentCode = r.ExpectedCode;
                    r.IsSelected = false;
                    changed++;
                }
            }
            tx.Commit();
            return changed;
        }

        public List<ParamCheckResult> CheckParameters(Document doc, View activeView, DisciplineParameters discipline)
        {
            // Unparsable category names are dropped; if none parse, no elements are collected and
            // the list is empty.
            var categories = discipline.Categories.Select(CategoryId).Where(id => id != null).Select(id => id.Value).ToList();
            return Elements(doc, activeView, categories).Select(e => new ParamCheckResult
            {
                ElementId = e.Id.Value,
                ElementName = e.Name,
                Category = e.Category.Name,
                Parameters = discipline.Parameters.Select(name =>
                {
                    Parameter p = Param(doc, e, name);
                    // String parameters are read raw, others as their display string. A missing
                    // parameter gives an empty value with IsEmpty false and IsReadOnly true.
                    string value = p == null ? "" : p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
                    return new ParamStatus { Name = name, Exists = p != null, IsEmpty = p != null && value.Trim().Length == 0, IsReadOnly = p?.IsReadOnly ?? true, Value = value };
                }).ToList()
            }).ToList();
        }

        public int ApplyParameterChanges(Document doc, List<ParamCheckResult> results)
        {
            int changed = 0;
            using var tx = new Transaction(doc, "Запись параметров МГЭ");
            tx.Start();
            foreach (ParamCheckResult r in results)
            {
                Element e = doc.GetElement(new ElementId(r.ElementId));
                if (e == null) continue;
                bool any = false;
                // Only existing parameters with a non-blank NewValue are tried, and the value is
                // written trimmed. A refused or failed write leaves NewValue in place for another
                // attempt.
                foreach (ParamStatus s in r.Parameters.Where(s => s.Exists && s.NewValue.Trim().Length > 0))
                {
                    Parameter p = Param(doc, e, s.Name);
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String || !p.Set(s.NewValue.Trim())) continue;
                    s.Value = s.NewValue.Trim();
                    s.IsEmpty = false;
                    s.NewValue = "";
                    any = true;
                }
                // changed counts elements that got at least one write, not individual parameters.
                if (any) changed++;
            }
            tx.Commit();
            return changed;
        }

        static IEnumerable<Element> Elements(Document doc, View view, IEnumerable<long> categories)
        {
            var wanted = new HashSet<long>(categories);
            // A null view collects from the whole document.
            var collector = view != null ? new FilteredElementCollector(doc, view.Id) : new FilteredElementCollector(doc);
            return collector.WhereElementIsNotElementType().Where(e => e.Category != null && wanted.Contains(e.Category.Id.Value));
        }

        /// <summary>
        /// The name is parsed ignoring case, e.g. "ost_ductcurves", then cast to long to compare
        /// with Category.Id.Value. An unknown name gives null.
        /// </summary>
        static long? CategoryId(string name) => Enum.TryParse(name, true, out BuiltInCategory bic) ? (long)bic : null;

        static ElementType TypeOf(Document doc, Element e) => doc.GetElement(e.GetTypeId()) as ElementType;

        /// <summary>
        /// An empty name gives null. An instance parameter wins over a type parameter of the same
        /// name.
        /// </summary>
        static Parameter Param(Document doc, Element e, string name)
            => string.IsNullOrEmpty(name) ? null : e.LookupParameter(name) ?? TypeOf(doc, e)?.LookupParameter(name);
    }
}
