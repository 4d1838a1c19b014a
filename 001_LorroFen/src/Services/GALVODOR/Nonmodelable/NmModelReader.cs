/*
 * Reads pipes, ducts and their insulation from a Revit document into plain NmModel facts for the
 * core, converting Revit's internal feet to millimetres and metres. Read takes the system
 * parameter and the element and insulation parameter names from the NmCatalog, then walks each
 * element class with a FilteredElementCollector. Parameter values are read as text, first from the
 * instance and then from its type. Insulation facts get geometry from SpecModelReader and
 * quantities from QuantityCalculator. Type-level values are cached per type id only for one Read
 * call. Two helpers list parameter names found on insulation types and system-like string
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using LorroFen.Core.Nonmodelable;
using LorroFen.Core.Specification;
using LorroFen.Services.GALVODOR.Specification3;

namespace LorroFen.Services.GALVODOR.Nonmodelable
{
    /// <summary>
    /// Читает модель Revit в чистые факты для ядра.
    /// </summary>
    public static class NmModelReader
    {
        /// <summary>
        /// Revit stores lengths in feet: 1 ft = 0.3048 m = 304.8 mm.
        /// </summary>
        private const double FeetToM = 0.3048;
        private const double FeetToMm = 304.8;

        /// <summary>
        /// стандартные параметры типа Revit, доступные по русскому имени
        /// </summary>
        private static readonly Dictionary<string, BuiltInParameter>
            KnownTypeParameters = new Dictionary<string, BuiltInParameter>(StringComparer.OrdinalIgnoreCase)
            {
                ["Изготовитель"] = BuiltInParameter.ALL_MODEL_MANUFACTURER,
                ["Модель"] = BuiltInParameter.ALL_MODEL_MODEL,
                ["Описание"] = BuiltInParameter.ALL_MODEL_DESCRIPTION,
                ["Комментарии к типоразмеру"] = BuiltInParameter.ALL_MODEL_TYPE_COMMENTS
            };
        /// <summary>
        /// Each call builds a new model and a new insulation type cache, so results never carry
        /// over between documents or calls.
        /// </summary>
        public static NmModel Read(Document doc, NmCatalog catalog,
            string settingsSystemParameter)
        {
            var model = new NmModel();

            // Параметр системы: один на весь плагин
            string systemParameter = catalog.ResolveSystemParameter(settingsSystemParameter);
            var elementParameters = catalog.ElementParameters();
            var insulationParameters = catalog.InsulationParameters();

            // --- Трубы ---
            foreach (Pipe pipe in new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe)).WhereElementIsNotElementType().Cast<Pipe>())
            {
                // The nominal diameter comes from the DN parameter and is converted from feet to
                // millimetres by Mm.
                var fact = new NmPipe
                {
                    System = SystemOf(pipe, systemParameter),
                    NominalDiameterMm = Mm(pipe, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)
                };
                // Наружный диаметр лучше из параметра, чем из DN.
                double outer = Mm(pipe, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                // Falls back to pipe.Diameter when the outer-diameter parameter is missing or
                // zero, e.g. 0.1 ft × 304.8 = 30.48 mm.
                fact.OuterDiameterMm = outer > 0 ? outer : pipe.Diameter * FeetToMm;
                // Missing length reads as 0; e.g. 10 ft × 0.3048 = 3.048 m.
                fact.LengthM = Feet(pipe, BuiltInParameter.CURVE_ELEM_LENGTH) * FeetToM;
                fact.Insulated = HasInsulation(doc, pipe);
                fact.Values = Values(doc, pipe, elementParameters);
                model.Pipes.Add(fact);
            }

            // --- Воздуховоды ---
            foreach (Duct duct in new FilteredElementCollector(doc)
                .OfClass(typeof(Duct)).WhereElementIsNotElementType().Cast<Duct>())
            {
                // A duct with no DuctType gives false here and is read as rectangular, with width
                // and height filled and diameter 0.
                bool round = duct.DuctType?.Shape == ConnectorProfileType.Round;
                model.Ducts.Add(new NmDuct
                {
                    System = SystemOf(duct, systemParameter),
                    Round = round,
                    DiameterMm = round
                        ? Mm(duct, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) : 0,
                    WidthMm = round ? 0 : Mm(duct, BuiltInParameter.RBS_CURVE_WIDTH_PARAM),
                    HeightMm = round ? 0 : Mm(duct, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM),
                    LengthM = Feet(duct, BuiltInParameter.CURVE_ELEM_LENGTH) * FeetToM,
                    Values = Values(doc, duct, elementParameters)
                });
            }

            // --- Изоляция ---
            var typeValues = new Dictionary<ElementId, Dictionary<string, string>>();
            // One cache of type values is shared across all insulation instances in this loop.
            foreach (InsulationLiningBase ins in new FilteredElementCollector(doc)
                .OfClass(typeof(InsulationLiningBase)).WhereElementIsNotElementType()
                .Cast<InsulationLiningBase>())
            {
                NmInsulation fact = Insulation(doc, ins, systemParameter,
                    insulationParameters, typeValues);
                // Insulation with no host element, or whose geometry could not be read, yields
                // null and is left out of the model.
                if (fact != null)
                    model.Insulations.Add(fact);
            }

            return model;
        }
        /// <summary>
        /// Builds one insulation fact; returns null rather than throwing when the host or the
        /// geometry is unavailable.
        /// </summary>
        private static NmInsulation Insulation(Document doc,
            InsulationLiningBase ins, string systemParameter,
            HashSet<string> parameters,
            Dictionary<ElementId, Dictionary<string, string>> typeValues)
        {
            Element host = doc.GetElement(ins.HostElementId);
            if (host == null) return null;

            // Геометрия изоляции: формулы спецификации знают поверхность трубы и воздуховода.
            ElementSnapshot g;
            // Any exception from the geometry read drops just this element instead of stopping the
            // whole read.
            try { g = SpecModelReader.InsulationGeometry(doc, ins); }
            catch (Exception) { return null; }

            // Every category other than pipe insulation, duct lining included, is treated as duct
            // insulation below.
            bool pipe = g.Category == SpecCategory.PipeInsulation;
            // Despite its name, host2 is the insulation's own type element; it supplies TypeName
            // and the type values.
            var host2 = doc.GetElement(ins.GetTypeId()) as ElementType;

            // Quantity is the raw number from Number, so a Double parameter arrives in Revit
            // internal units and a non-numeric one gives null.
            var fact = new NmInsulation
            {
                // Система сначала берется у хозяина, иначе у самой изоляции.
                System = SystemOf(host, systemParameter) is { Length: > 0 } s
                    ? s : SystemOf(ins, systemParameter),
                OnDuct = !pipe,
                OnFitting = g.HostIsFitting,
                TypeName = host2?.Name ?? string.Empty,
                ThicknessMm = g.InsulationThicknessMm ?? 0,
                HostOuterDiameterMm = !pipe ? 0 : g.HostOuterDiameterMm ?? 0,
                Quantity = Number(ins.LookupParameter("ADSK_Количество"))
            };
            // The first instance of a type reads all its parameters; later instances of the same
            // type reuse that dictionary.
            if (!typeValues.TryGetValue(ins.GetTypeId(), out var allTypeValues))
                typeValues[ins.GetTypeId()] = allTypeValues = AllTypeValues(host2);
            // The fact shares the cached dictionary unless instance values are merged in below.
            fact.TypeValues = allTypeValues;

            // Only names the type does not already define are looked up on the instance, so type
            // values win over instance values of the same name.
            var values = parameters
                .Where(name => !allTypeValues.ContainsKey(name))
                .Select(name => (name, Text(ins.LookupParameter(name))))
                .Where(x => x.Item2 != null).ToList();
            // Merging goes into a copy, so the cached dictionary shared by other instances of this
            // type stays unchanged.
            if (values.Count > 0)
            {
                fact.TypeValues = new Dictionary<string, string>(
                    allTypeValues, StringComparer.OrdinalIgnoreCase);
                foreach (var (name, value) in values)
                    fact.TypeValues[name] = value;
            }

            // Duct insulation uses the geometry area directly; on fittings it is scaled by the
            // fitting surface factor.
            if (!pipe)
            {
                double area = g.AreaM2 ?? 0;
                if (g.HostIsFitting)
                    area *= QuantityCalculator.DuctFittingSurfaceFactor(g);
                fact.AreaM2 = area;
            }
            else
            {
                // Pipe insulation area is the outer circumference times length, e.g. D = 57 mm, t
                // = 13 mm, L = 2 m: π × 83 / 1000 × 2 ≈ 0.52 m².
                fact.LengthM = QuantityCalculator.BaseLength(g, DefaultReferences) ?? 0;
                // двойная толщина, потому что изоляция снаружи с двух сторон
                fact.AreaM2 = Math.PI * (fact.HostOuterDiameterMm + 2 * fact.ThicknessMm)
                    / 1000 * fact.LengthM;
            }
            return fact;
        }
        /// <summary>
        /// One default SpecReferences instance serves every base-length calculation.
        /// </summary>
        private static readonly SpecReferences DefaultReferences = new SpecReferences();
        /// <summary>
        /// Returns only names that have a value; a name with none is absent rather than null, and
        /// lookups ignore case.
        /// </summary>
        private static Dictionary<string, string> Values(Document doc,
            Element element, HashSet<string> names)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // With no requested names, the type is not even fetched.
            if (names.Count == 0) return values;

            var type = doc.GetElement(element.GetTypeId()) as ElementType;
            foreach (string name in names)
            {
                // Сначала экземпляр, затем тип.
                string value = Text(element.LookupParameter(name)) ?? TypeValue(type, name);

                // Имя типоразмера. В русском Revit параметр называется «Тип».
                if (value == null && (name == "Тип" || name.Equals("Type", StringComparison.OrdinalIgnoreCase)))
                    value = type?.Name;
                if (value != null)
                    values[name] = value;
            }
            return values;
        }

        /// <summary>
        /// все заполненные параметры типа изоляции.
        /// Кэшируются по типу: читать на каждый экземпляр тяжело
        /// </summary>
        private static Dictionary<string, string> AllTypeValues(ElementType type)
        {
            // Reads every non-empty parameter of an insulation type into a dictionary keyed
            // case-insensitively by definition name.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (type == null) return values;

            // If two parameters share a name, the one read later overwrites the earlier one.
            foreach (Parameter p in type.Parameters)
            {
                if (p.Definition == null) continue;
                string value = Text(p);
                if (value != null)
                    values[p.Definition.Name] = value;
            }

            // Стандартные параметры добавляются под русскими именами,
            // если в типе они называются иначе.
            foreach (var known in KnownTypeParameters)
            {
                // A parameter already present under the Russian name is kept; the built-in one
                // only fills a gap.
                if (values.ContainsKey(known.Key))
                    continue;
                string value = Text(type.get_Parameter(known.Value));
                if (value != null)
                    values[known.Key] = value;
            }
            return values;
        }
        /// <summary>
        /// значение параметра из типа: вначале известный BuiltInParameter типа, затем обычное семейство
        /// </summary>
        private static string TypeValue(ElementType type, string name)
        {
            // With no type, nothing is read and null is returned.
            if (type == null) return null;
            // A known Russian name is read through its BuiltInParameter first; an empty result
            // falls back to lookup by name.
            if (KnownTypeParameters.TryGetValue(name, out var builtIn))
            {
                string value = Text(type.get_Parameter(builtIn));
                if (value != null) return value;
            }
            return Text(type.LookupParameter(name));
        }
        /// <summary>
        /// Always returns a trimmed string, empty when no value is found, never null.
        /// </summary>
        public static string SystemOf(Element element, string parameter)
        {
            // Параметр не задан: берется стандартное имя системы
            if (string.IsNullOrWhiteSpace(parameter))
                return Text(element.get_Parameter(
                    BuiltInParameter.RBS_SYSTEM_NAME_PARAM))?.Trim() ?? string.Empty;

            // A configured parameter is looked for on the instance first and then on its type.
            string value = Text(element.LookupParameter(parameter));
            if (value == null)
            {
                // у экземпляра нет — ищем у типа
                var type = element.Document.GetElement(element.GetTypeId()) as ElementType;
                if (type != null)
                    value = Text(type.LookupParameter(parameter));
            }

            return value?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// имена параметров типов изоляции и облицовки, кроме пустых и ссылочных
        /// </summary>
        public static List<string> InsulationTypeParameters(Document doc)
        {
            // Collects names from every pipe insulation, duct insulation and duct lining type,
            // skipping parameters with no storage or with element-id storage; duplicates that
            // differ only by case collapse, and the list is sorted in current culture.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Type t in new[] {
                typeof(PipeInsulationType),
                typeof(DuctInsulationType),
                typeof(DuctLiningType) })
            {
                foreach (ElementType type in new FilteredElementCollector(doc).OfClass(t))
                    foreach (Parameter p in type.Parameters)
                        if (p.Definition != null &&
                            p.StorageType != StorageType.None &&
                            p.StorageType != StorageType.ElementId)
                            names.Add(p.Definition.Name);
            }
            return names.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        /// <summary>
        /// Only the first instance of Pipe and of Duct is inspected, so parameters present only on
        /// other instances are not offered.
        /// </summary>
        public static List<string> SystemParameterCandidates(Document doc)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Type t in new[] { typeof(Pipe), typeof(Duct) })
            {
                var sample = new FilteredElementCollector(doc)
                    .OfClass(t).WhereElementIsNotElementType().FirstElement();
                // A class with no instances adds nothing; a project with neither returns an empty
                // list.
                if (sample == null) continue;
                foreach (Parameter p in sample.Parameters)
                    if (p.StorageType == StorageType.String && p.Definition != null &&
                        p.Definition.Name.IndexOf("систем",
                            StringComparison.OrdinalIgnoreCase) >= 0)
                        names.Add(p.Definition.Name);
            }
            return names.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // --- низкоуровневое чтение ---

        private static bool HasInsulation(Document doc, Element element)
        {
            try
            {
                // Reads as insulated when at least one insulation is attached to the element.
                return InsulationLiningBase.GetInsulationIds(doc, element.Id).Count > 0;
            }
            catch (Exception)
            {
                // Проверить не удалось — считаем, что изоляции нет.
                return false;
            }
        }

        /// <summary>
        /// Returns null for a missing parameter, no value, or blank text; non-string values use
        /// AsValueString, Revit's formatted display text.
        /// </summary>
        private static string Text(Parameter p)
        {
            if (p == null || !p.HasValue) return null;

            // Числа тоже нужны текстом: значения сравниваются строкой.
            string value = p.StorageType == StorageType.String
                ? p.AsString() : p.AsValueString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        /// <summary>
        /// значение параметра числом
        /// </summary>
        private static double? Number(Parameter p)
        {
            // Only Integer and Double storage give a number; a Double is returned in Revit
            // internal units without conversion.
            if (p == null || !p.HasValue) return null;

            switch (p.StorageType)
            {
                case StorageType.Integer: return p.AsInteger();
                case StorageType.Double: return p.AsDouble();
                default: return null;
            }
        }

        /// <summary>
        /// A missing or empty parameter reads as 0, so the callers' fallbacks and sizes see zero
        /// rather than an error.
        /// </summary>
        private static double Feet(Element e, BuiltInParameter bip)
        {
            Parameter p = e.get_Parameter(bip);
            return p is { HasValue: true } ? p.AsDouble() : 0;
        }
        private static double Mm(Element e, BuiltInParameter bip)
        {
            return Feet(e, bip) * FeetToMm;
        }
    }
}
