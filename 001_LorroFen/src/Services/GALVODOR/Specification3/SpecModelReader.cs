/*
 * Turns Revit MEP elements into plain snapshot objects that carry parameter text and numbers,
 * sizes in millimetres, lengths in metres, areas in square metres, and whether the target name and
 * quantity parameters can be written. ReadOverview walks the whole project for each category of
 * the profile. It counts elements per type, keeps up to three sample snapshots per type, and
 * builds the list of parameters to choose from using the first sample. ReadSnapshots walks only
 * the enabled category rules within the chosen scope and reads only the parameters those rules
 * reference. Both get elements from Collect and build each snapshot in Snapshot, which runs
 * ReadValues, ReadFacts and ReadTargets in that order. Insulation and lining areas are computed
 * from the host's geometry plus or minus the layer thickness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using LorroFen.Models.GALVODOR;
using LorroFen.Core.Extensions;
using LorroFen.Core.Specification;

namespace LorroFen.Services.GALVODOR.Specification3
{
    /// <summary>
    /// Чтение модели параметров Revit — компонент ФУНКЦИЙ, не интерфейса.
    /// </summary>
    public static class SpecModelReader
    {
        /// <summary>
        /// Revit keeps lengths in internal feet, and 1 ft is 304.8 mm, so 0.5 ft becomes 152.4 mm.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// This is 0.3048², the factor from square feet to square metres; plain lengths use 0.3048
        /// written inline.
        /// </summary>
        private const double SqFeetToSqM = 0.09290304;
        /// <summary>
        /// The overview keeps at most this many snapshots per type; further elements of the type
        /// are only counted.
        /// </summary>
        private const int SamplesPerType = 3;

        /// <summary>Настройки для программных расчётов (площадь изоляции).</summary>
        private static SpecSettings _defaultSettings;
        /// <summary>
        /// Categories come from the settings profile, not from the enabled rules. SelectionCount is
        /// the number of selected ids, counted whatever scope is used later.
        /// </summary>
        public static SpecOverview ReadOverview(UIDocument uidoc, SpecSettings settings)
        {
            Document doc = uidoc.Document;
            var overview = new SpecOverview
            {
                SelectionCount = uidoc.Selection.GetElementIds().Count
            };

            foreach (SpecCategory category in SpecCategories.For(settings.Profile))
            {
                var cat = new CategoryOverview { Category = category };
                var types = new Dictionary<string, TypeOverview>(StringComparer.Ordinal);
                // The comparison ignores case, so parameter names that differ only by case merge
                // into one entry, and the first one seen wins.
                var paramInfo = new Dictionary<string, SpecParameterInfo>(StringComparer.OrdinalIgnoreCase);

                // Один проход по проекту: счётчики, образцы и список параметров.
                foreach (Element element in Collect(doc, category, SpecScope.Project, uidoc))
                {
                    (string key, string name) = TypeKey(doc, element);
                    // The first element met for a type fixes its display name; later elements only
                    // raise the counters.
                    if (!types.TryGetValue(key, out TypeOverview type))
                        types[key] = type = new TypeOverview { Key = key, Name = name };
                    type.Count++;
                    cat.Count++;

                    // Образцы — первые элементы типа; список параметров — с первого из них.
                    if (type.Samples.Count < SamplesPerType)
                    {
                        // Passing null as the name set makes ReadValues keep every parameter of
                        // the sample.
                        type.Samples.Add(Snapshot(doc, element, category, settings, null));
                        // Parameter candidates come only from the first sample of each type, so a
                        // parameter found only on later elements of that type is not listed.
                        if (type.Samples.Count == 1)
                            CollectParameters(doc, element, paramInfo);
                    }
                }

                // Types and parameters are sorted for display by NaturalComparer on their names.
                cat.Types.AddRange(types.Values.OrderBy(t => t.Name, NaturalComparer.Instance));
                cat.Parameters.AddRange(paramInfo.Values.OrderBy(p => p.Name, NaturalComparer.Instance));
                overview.Categories.Add(cat);
            }

            return overview;
        }

        /// <summary>Снимки для объёма работ — только выбранная область.</summary>
        public static List<ElementSnapshot> ReadSnapshots(
            UIDocument uidoc, SpecSettings settings, SpecScope scope,
            NonModeledSettingsModel nm = null)
        {
            Document doc = uidoc.Document;

            // The extra pieces are keyed by element UniqueId and are matched to snapshots inside
            // Snapshot.
            Dictionary<string, List<ExtraElement>> extras = PieceExtras.FindAll(doc, nm);

            var snapshots = new List<ElementSnapshot>();
            // Categories whose rule is disabled are skipped entirely and produce no snapshots.
            foreach (CategoryRules rule in settings.Categories.Where(c => c.Enabled))
            {
                // Параметры, на которые ссылаются правило категории и правила по типам.
                var names = new HashSet<string>(rule.Rule.GetReferencedParameters(), StringComparer.OrdinalIgnoreCase);
                foreach (SpecRule typeRule in rule.TypeRules.Values)
                    foreach (string key in typeRule.GetReferencedParameters())
                        names.Add(key);

                foreach (Element element in Collect(doc, rule.Category, scope, uidoc))
                    snapshots.Add(Snapshot(doc, element, rule.Category, settings, names, extras));
            }

            return snapshots;
        }


        /// <summary>
        /// Picks the elements of one category for a scope. ActiveView uses a collector limited to
        /// the view, Selection filters the user's selection, and any other scope collects the whole
        /// project. Element types are excluded in the collector branches.
        /// </summary>
        internal static IEnumerable<Element> Collect(
            Document doc, SpecCategory category, SpecScope scope, UIDocument uidoc)
        {
            BuiltInCategory bic = SpecRevitCategories.Of(category);
            switch (scope)
            {
                case SpecScope.ActiveView:
                    return new FilteredElementCollector(doc, uidoc.ActiveView.Id)
                        .OfCategory(bic).WhereElementIsNotElementType().ToElements();
                case SpecScope.Selection:
                    System.Collections.Generic.ICollection<ElementId> selected =
                        uidoc.Selection.GetElementIds();
                    // The hash set removes duplicates when a layer is both selected directly and
                    // reached through its host.
                    var selection = new HashSet<ElementId>(selected);

                    // Изоляцию и облицовку выбирают через основу: добавляем
                    // слои, принадлежащие выбранным элементам.
                    bool parts =
                        category == SpecCategory.PipeInsulation ||
                        category == SpecCategory.DuctInsulation ||
                        category == SpecCategory.DuctLining;
                    // Insulation and lining are reached through their host. Selecting a pipe
                    // therefore brings in its insulation even when the layer itself was not
                    // picked.
                    if (parts)
                    {
                        // The loop walks the original selection, not the growing set, so only the
                        // directly selected elements are asked for layers.
                        foreach (ElementId id in selected)
                        {
                            foreach (ElementId part in InsulationLiningBase.GetInsulationIds(doc, id))
                                selection.Add(part);
                            foreach (ElementId part in InsulationLiningBase.GetLiningIds(doc, id))
                                selection.Add(part);
                        }
                    }

                    // Из выбранного — только элементы этой категории.
                    var target = new ElementId(bic);
                    // The null checks drop ids that resolve to no element and elements without a
                    // category. The category id comparison keeps only this category.
                    return selection.Select(doc.GetElement)
                        .Where(e => e != null && e.Category != null && e.Category.Id.Equals(target))
                        .ToList();
                default:
                    return new FilteredElementCollector(doc)
                        .OfCategory(bic).WhereElementIsNotElementType().ToElements();
            }
        }


        /// <summary>Ключ типа: «семейство : тип» или имя типа.</summary>
        private static (string key, string name) TypeKey(Document doc, Element element)
        {
            // An element without a resolvable type gets the shared key "—", so all such elements
            // group into one type.
            if (!(doc.GetElement(element.GetTypeId()) is ElementType type))
                return ("—", "Без типа");

            // The family name is prefixed so that equal type names in different families stay
            // separate; the key and the display name are the same string.
            if (type is FamilySymbol symbol)
                return (symbol.FamilyName + " : " + symbol.Name, symbol.FamilyName + " : " + symbol.Name);

            return (type.Name, type.Name);
        }

        /// <summary>
        /// Builds one snapshot. ReadValues runs first, then ReadFacts fills geometry, then
        /// ReadTargets checks the name and quantity targets. The order matters because
        /// ReadInsulation keeps SystemName and LengthM already set by ReadFacts through ??=.
        /// </summary>
        private static ElementSnapshot Snapshot(
            Document doc, Element element, SpecCategory category, SpecSettings settings,
            ISet<string> names,
            Dictionary<string, List<ExtraElement>> extras = null)
        {
            (string key, string name) = TypeKey(doc, element);
            var e = new ElementSnapshot
            {
                Id = element.Id.ToInt(),
                Category = category,
                TypeKey = key,
                TypeName = name
            };

            // The type element may be null; ReadValues and ReadTargets both tolerate that.
            Element type = doc.GetElement(element.GetTypeId());

            ReadValues(doc, element, type, e, names);
            ReadFacts(doc, element, e, settings);
            ReadTargets(doc, element, type, e, settings);

            // Extras exist only on the ReadSnapshots path; ReadOverview passes none.
            if (extras != null && extras.TryGetValue(element.UniqueId, out List<ExtraElement> pieces))
                e.CurrentExtras.AddRange(pieces.Select(x => x.Line));

            return e;
        }

        /// <summary>
        /// Значения параметров экземпляра, затем типа; если задан список
        /// имён — только они. Числовые сохраняем вместе с единицей модели.
        /// </summary>
        private static void ReadValues(Document doc, Element element, Element type, ElementSnapshot e, ISet<string> names)
        {
            // Приоритет за экземпляром: параметры типа с тем же именем не перезаписывают его.
            void Read(Element holder)
            {
                if (holder == null)
                    return;

                foreach (Parameter p in holder.Parameters)
                {
                    // Parameters with no storage have no value to read.
                    if (p.StorageType == StorageType.None)
                        continue;

                    string name = p.Definition?.Name;
                    // The instance is read before the type, so a name already present blocks the
                    // type's value. If both define the same name, the instance's text is kept.
                    if (string.IsNullOrEmpty(name) || e.Values.ContainsKey(name))
                        continue;

                    // A null name set means read everything, which is the overview-sample case.
                    if (names != null && !names.Contains(name))
                        continue;

                    // Text is stored for every kept parameter. A number is added only when Number
                    // yields one, so Values can have keys that Numbers lacks.
                    e.Values[name] = Text(p);

                    NumericValue numeric = Number(doc, p);
                    if (numeric != null)
                        e.Numbers[name] = numeric;
                }
            }

            Read(element);
            Read(type);
        }

        /// <summary>
        /// Кандидаты для выбора параметров: параметры экземпляра и типа,
        /// кроме ссылок на элементы.
        /// </summary>
        private static void CollectParameters(
            Document doc, Element element, Dictionary<string, SpecParameterInfo> into)
        {
            Element type = doc.GetElement(element.GetTypeId());
            // Instance parameters are taken first, so a name present on both is recorded with
            // isType false.
            foreach ((Element holder, bool isType) in new[] { (element, false), (type, true) })
            {
                if (holder == null)
                    continue;
                foreach (Parameter p in holder.Parameters)
                {
                    // Element-id references are left out of the candidates here, though ReadValues
                    // still stores their display text.
                    if (p.StorageType == StorageType.None || p.StorageType == StorageType.ElementId)
                        continue;

                    string name = p.Definition?.Name;
                    if (string.IsNullOrEmpty(name) || into.ContainsKey(name))
                        continue;

                    NumericValue numeric = Number(doc, p);
                    // The unit is empty for non-numeric parameters and for unitless numbers.
                    into[name] = new SpecParameterInfo(name, isType, numeric != null, numeric?.Unit ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Как Revit показывает параметр пользователю — он знает все форматы
        /// (Да/Нет, вид спецификации и т. д.), нам делать это не нужно.
        /// </summary>
        private static string Text(Parameter p)
        {
            // A parameter with no value shows as an empty string rather than null.
            if (!p.HasValue)
                return string.Empty;

            // Strings come back raw. Every other storage type uses AsValueString, which formats
            // with the project's display settings.
            return p.StorageType == StorageType.String
                ? p.AsString() ?? string.Empty
                : p.AsValueString() ?? string.Empty;
        }

        /// <summary>
        /// Число в единицах отображения проекта и символ единицы.
        /// </summary>
        private static NumericValue Number(Document doc, Parameter p)
        {
            // Integers return their raw value, except Yes/No, which returns null. Doubles are
            // converted to display units. String and ElementId storage give null.
            if (!p.HasValue)
                return null;

            switch (p.StorageType)
            {
                case StorageType.Integer:
                    // Yes/No values are stored as 0/1 integers; returning null keeps checkboxes
                    // from showing up as numeric parameters.
                    return IsYesNo(p) ? null : new NumericValue(p.AsInteger(), string.Empty);
                case StorageType.Double:
                    try
                    {
                        ForgeTypeId spec = SpecOf(p);
                        // Doubles without a measurable spec keep their raw internal value and no
                        // unit symbol.
                        if (spec == null || !SpecUnits.IsMeasurable(spec))
                            return new NumericValue(p.AsDouble(), string.Empty);

                        FormatOptions options = doc.GetUnits().GetFormatOptions(spec);
                        // The value is converted with the project's format units. A length of 1
                        // internal foot in a project that displays millimetres comes out as 304.8.
                        double value = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), options.GetUnitTypeId());
                        ForgeTypeId symbolId = options.GetSymbolTypeId();
                        // A format with no symbol gives an empty unit string.
                        string symbol = symbolId == null || symbolId.Empty()
                            ? string.Empty
                            : LabelUtils.GetLabelForSymbol(symbolId);

                        return new NumericValue(value, symbol);
                    }
                    catch (Exception)
                    {
                        // If the conversion throws, the raw internal value is returned without a
                        // unit instead of failing the whole snapshot.
                        return new NumericValue(p.AsDouble(), string.Empty);
                    }
                default:
                    return null;
            }
        }

        private static ForgeTypeId SpecOf(Parameter p)
        {
            return p.Definition?.GetDataType();
        }

        private static bool IsYesNo(Parameter p)
        {
            ForgeTypeId spec = SpecOf(p);
            return spec != null && spec == SpecTypeId.Boolean.YesNo;
        }
        /// <summary>Геометрия, марки и назначение.</summary>
        private static void ReadFacts(Document doc, Element element, ElementSnapshot e, SpecSettings settings)
        {
            // Feet returns null when the parameter is missing, and null times 0.3048 stays null.
            // Elements without a curve length therefore get no LengthM.
            e.SizeText = Str(element, BuiltInParameter.RBS_CALCULATED_SIZE);
            e.SystemName = Str(element, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            e.LengthM = Feet(element, BuiltInParameter.CURVE_ELEM_LENGTH) * 0.3048;

            // The pattern cases are tried in order. FamilyInstance comes last and catches every
            // family-based element, such as fittings and accessories; other element kinds get only
            // the three common facts above.
            switch (element)
            {
                case Pipe _:
                case FlexPipe _:
                    e.OuterDiameterMm = Mm(element, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                    e.InnerDiameterMm = Mm(element, BuiltInParameter.RBS_PIPE_INNER_DIAMETER);
                    e.NominalDiameterMm = Mm(element, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                    // For pipes the generic diameter mirrors the nominal diameter.
                    e.DiameterMm = e.NominalDiameterMm;
                    break;

                case Duct duct:
                    // The shape comes from the duct type; a missing type maps to Unknown.
                    e.Shape = Shape(duct.DuctType?.Shape);
                    e.WidthMm = Mm(element, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    e.HeightMm = Mm(element, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                    e.DiameterMm = Mm(element, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                    // Revit's surface area is in square feet and is converted to square metres
                    // here.
                    e.AreaM2 = Feet(element, BuiltInParameter.RBS_CURVE_SURFACE_AREA) * SqFeetToSqM;
                    e.InsulationType = Str(element, BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE);
                    break;

                case FlexDuct _:
                    // Flex ducts are always treated as round.
                    e.Shape = DuctShape.Round;
                    e.DiameterMm = Mm(element, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                    break;

                case CableTray _:
                    e.WidthMm = Mm(element, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                    e.HeightMm = Mm(element, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                    break;

                case Conduit _:
                    e.DiameterMm = Mm(element, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                    e.OuterDiameterMm = Mm(element, BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM);
                    break;

                case InsulationLiningBase ins:
                    ReadInsulation(doc, ins, e, settings);
                    break;

                case FamilyInstance fi:
                    ReadFitting(fi, e);
                    break;
            }
        }

        private static void ReadFitting(FamilyInstance fi, ElementSnapshot e)
        {
            e.FittingKind = Kind(fi);

            // Угол — из параметра семейства «Угол»/«Angle» (в радианах).
            Parameter angle = fi.LookupParameter("Угол") ?? fi.LookupParameter("Angle");
            // The family angle is stored in radians, so 1.5708 becomes 90°.
            if (angle != null && angle.StorageType == StorageType.Double && angle.HasValue)
                e.AngleDegrees = angle.AsDouble() * 180.0 / Math.PI;

            List<Connector> connectors = Connectors(fi);
            if (connectors.Count > 0)
            {
                var profiles = connectors.Select(c => c.Shape).ToList();

                // Форма: прямоугольная, если есть прямоугольный коннектор, затем овальная, иначе круглая.
                e.Shape = profiles.Contains(ConnectorProfileType.Rectangular) ? DuctShape.Rectangular
                        : profiles.Contains(ConnectorProfileType.Oval)        ? DuctShape.Oval
                        : DuctShape.Round;

                // Сечение фитинга — по наибольшему коннектору.
                double widest = 0;
                // Each connector is measured as its diameter (2r) if round, otherwise as max(W,
                // H); the largest wins. A round connector with r = 0.25 ft measures 152.4 mm, and
                // a 0.6 × 0.4 ft rectangle measures 182.88 mm. Only the winner writes sizes, so
                // DiameterMm and Width/Height can come from different connectors when winners of
                // both kinds appear in turn.
                foreach (Connector connector in connectors)
                {
                    double size = connector.Shape == ConnectorProfileType.Round
                        ? connector.Radius * 2
                        : Math.Max(connector.Width, connector.Height);

                    // Equal sizes are skipped, so the first of several equal connectors keeps the
                    // result.
                    if (size * FeetToMm <= widest)
                        continue;

                    widest = size * FeetToMm;

                    if (connector.Shape == ConnectorProfileType.Round)
                        e.DiameterMm = widest;
                    else
                    {
                        e.WidthMm = connector.Width * FeetToMm;
                        e.HeightMm = connector.Height * FeetToMm;
                    }
                }

                // This stays 0 when every connector measures zero.
                e.MaxConnectorSizeMm = widest;
                if (e.Category == SpecCategory.PipeFitting)
                {
                    // У трубных фитингов номинал и наружный диаметр — по наибольшему коннектору.
                    e.NominalDiameterMm = widest;
                    e.OuterDiameterMm = widest;
                }
                // When the axis length can be computed it replaces the curve length; otherwise the
                // earlier LengthM is kept.
                e.LengthM = AxisLengthM(fi, connectors) ?? e.LengthM;
            }

            // The duct fitting area is computed even with no usable connectors; then nothing is
            // subtracted for openings.
            if (e.Category == SpecCategory.DuctFitting)
            {
                // Тип изоляции и площадь поверхности фитинга.
                e.InsulationType = Str(fi, BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE);
                e.AreaM2 = FittingSurfaceM2(fi, connectors);
            }
        }

        /// <summary>
        /// Снимок изоляции или облицовки: толщина, размеры основы и площадь.
        /// </summary>
        public static ElementSnapshot InsulationGeometry(Document doc, InsulationLiningBase ins)
        {
            var snapshot = new ElementSnapshot
            {
                Category = ins is DuctLining ? SpecCategory.DuctLining
                         : ins is DuctInsulation ? SpecCategory.DuctInsulation
                         : SpecCategory.PipeInsulation
            };
            ReadInsulation(doc, ins, snapshot,
                _defaultSettings ?? (_defaultSettings = SpecSettings.CreateDefault(SpecProfile.Mep)));
            return snapshot;
        }

        private static void ReadInsulation(Document doc, InsulationLiningBase ins, ElementSnapshot e, SpecSettings settings)
        {
            // Толщина — свойство самого слоя.
            double thickness = ins.Thickness;
            // Thickness is converted from internal feet, so 0.164 ft gives about 50 mm.
            e.InsulationThicknessMm = thickness * FeetToMm;

            Element host = doc.GetElement(ins.HostElementId);
            // Without a host, only the thickness is filled.
            if (host == null)
                return;

            e.HostId = host.Id.ToInt();
            // ??= keeps a system name already read from the layer itself. On the
            // InsulationGeometry path it is still null, so the host's value is taken.
            e.SystemName ??= Str(host, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            // The host's name is read from the same target name parameter; a non-string parameter
            // gives null.
            e.HostName = host.LookupParameter(settings.TargetNameParameter)?.AsString();
            // The host's insulation type replaces any value read from the layer.
            e.InsulationType = Str(host, BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE);

            if (host is FamilyInstance fi)
            {
                e.HostIsFitting = true;
                e.HostFittingKind = Kind(fi);

                List<Connector> connectors = Connectors(fi);
                if (connectors.Count > 0)
                {
                    // The main connector is the largest by ConnectorSize; its size, shape and
                    // perimeter describe the host.
                    Connector main = connectors.OrderByDescending(ConnectorSize).First();

                    // Размеры основы — по наибольшему коннектору.
                    e.HostOuterDiameterMm = ConnectorSize(main) * FeetToMm;
                    e.HostShape = Shape(main.Shape);

                    // The rectangle perimeter is 2(W+H), the oval is approximated as π(W+H)/2, and
                    // the round perimeter is 2πr. A 0.5 × 0.3 ft rectangle gives 1.6 ft, or 487.68
                    // mm.
                    e.HostPerimeterMm = (main.Shape == ConnectorProfileType.Rectangular
                        ? 2 * (main.Width + main.Height)
                        : main.Shape == ConnectorProfileType.Oval
                            ? Math.PI * (main.Width + main.Height) / 2
                            : 2 * Math.PI * main.Radius) * FeetToMm;

                    e.HostAxisLengthM = AxisLengthM(fi, connectors);
                    e.HostAngleDegrees = FittingAngle(fi, connectors);
                }

                // Fitting layers are measured by area, not length, so LengthM is cleared.
                e.LengthM = null;
                // This is the fitting body's surface; the layer thickness is not added for
                // fittings.
                e.AreaM2 = FittingSurfaceM2(fi, connectors);
            }
            else
            {
                // A missing host length counts as 0, which makes the computed areas 0.
                double length = Feet(host, BuiltInParameter.CURVE_ELEM_LENGTH) ?? 0;
                // ??= keeps a length already read from the layer's own curve length parameter.
                e.LengthM ??= length * 0.3048;

                if (host is Pipe || host is FlexPipe)
                {
                    // Площадь — по наружному Ø изоляции: Ø трубы + 2 × t.
                    double outer = Feet(host, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) ?? 0;
                    e.HostOuterDiameterMm = outer * FeetToMm;

                    e.OuterDiameterMm = e.HostOuterDiameterMm;
                    // The layer's outer diameter is D + 2t. With D = 0.2 ft, t = 0.05 ft and a
                    // length of 10 ft, the area is π·0.3·10 ≈ 9.425 ft², or about 0.876 m².
                    e.AreaM2 = Math.PI * (outer + 2 * thickness) * length * SqFeetToSqM;
                }
                else if (host is Duct duct)
                {
                    bool lining = e.Category == SpecCategory.DuctLining;

                    // Облицовка лежит внутри воздуховода, изоляция — снаружи:
                    // периметр слоя меньше или больше на толщину.
                    if (Shape(duct.DuctType?.Shape) == DuctShape.Round)
                    {
                        double dn = Feet(host, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) ?? 0;
                        // The round duct layer's perimeter is π(D + 2t) for insulation and π(D −
                        // 2t) for lining.
                        e.AreaM2 = Math.PI * (lining ? dn - 2 * thickness : dn + 2 * thickness) * length * SqFeetToSqM;
                    }
                    else
                    {
                        double width = Feet(host, BuiltInParameter.RBS_CURVE_WIDTH_PARAM) ?? 0;
                        double height = Feet(host, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM) ?? 0;

                        // Развёртка: [2(W+H) ∓ 8t] × длина; овал — [π(W+H)/2 ∓ 2πt] × длина.
                        double surface = Shape(duct.DuctType?.Shape) == DuctShape.Oval
                            ? Math.PI * (width + height) / 2 + (lining ? -2 : 2) * Math.PI * thickness
                            : lining
                            ? 2 * (width + height) - 8 * thickness
                            : 2 * (width + height) + 8 * thickness;
                        // The clamp keeps a lining thicker than the duct allows from giving a
                        // negative area.
                        e.AreaM2 = Math.Max(0, surface) * length * SqFeetToSqM;
                    }
                }
            }
        }
        /// <summary>
        /// Площадь поверхности фитинга: грани его тел за вычетом
        /// отверстий коннекторов.
        /// </summary>
        private static double? FittingSurfaceM2(FamilyInstance fi, IReadOnlyList<Connector> connectors)
        {
            // Sums the face areas of every solid in the fine-detail geometry, then subtracts each
            // connector opening. It returns null when there is no geometry or when anything
            // throws.
            try
            {
                double surface = 0;
                var options = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false };

                foreach (Solid solid in Solids(fi.get_Geometry(options)))
                {
                    foreach (Face face in solid.Faces)
                        surface += face.Area;
                }
                // With no solids, null is returned rather than 0, so a missing area can be told
                // apart from a zero area.
                if (surface <= 0)
                    return null;

                foreach (Connector c in connectors)
                {
                    // A round opening counts as πr²; any other profile counts as W × H, so an oval
                    // opening is treated as a rectangle.
                    surface -= c.Shape == ConnectorProfileType.Round
                        ? Math.PI * c.Radius * c.Radius
                        : c.Width * c.Height;
                }

                // Subtracting the openings could go below zero; the clamp keeps the area at least
                // 0.
                return Math.Max(0, surface) * SqFeetToSqM;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Nested family geometry is walked recursively through GetInstanceGeometry. Solids with
        /// zero volume are skipped, so they add no faces.
        /// </summary>
        private static IEnumerable<Solid> Solids(GeometryElement geometry)
        {
            if (geometry == null)
                yield break;

            foreach (GeometryObject go in geometry)
            {
                if (go is Solid s && s.Volume > 0)
                    yield return s;
                else if (go is GeometryInstance gi)
                    foreach (Solid inner in Solids(gi.GetInstanceGeometry()))
                        yield return inner;
            }
        }

        /// <summary>Концевые коннекторы круглого, прямоугольного или овального профиля.</summary>
        private static List<Connector> Connectors(FamilyInstance fi)
        {
            var result = new List<Connector>();
            // An instance without an MEP model or connector manager yields an empty list, and
            // callers then skip connector-based sizing.
            ConnectorManager cm = fi.MEPModel?.ConnectorManager;
            if (cm == null)
                return result;

            foreach (Connector c in cm.Connectors)
            {
                // Only end and curve connectors whose profile passes the comparison are kept, so
                // connector sizes are read only from these.
                bool sizable =
                    (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve)
                    && c.Shape <= ConnectorProfileType.Oval;
                if (sizable)
                    result.Add(c);
            }
            return result;
        }

        private static FittingKind Kind(FamilyInstance fi)
        {
            // The part type is read from the family's part type parameter. A missing symbol,
            // family or parameter gives −1, which falls through to Other.
            PartType part = (PartType)(fi.Symbol?.Family?.get_Parameter(BuiltInParameter.ELEM_PART_TYPE_PARAM)?.AsInteger() ?? -1);

            switch (part)
            {
                case PartType.Transition:
                    return FittingKind.Transition;
                case PartType.Elbow:
                    return FittingKind.Elbow;
                case PartType.Tee:
                    return FittingKind.Tee;
                case PartType.Cross:
                    return FittingKind.Cross;
                case PartType.Cap:
                    return FittingKind.Cap;
                default:
                    return FittingKind.Other;
            }
        }

        /// <summary>
        /// This is the same size measure ReadFitting uses: the diameter for round connectors,
        /// otherwise the larger of width and height.
        /// </summary>
        private static double ConnectorSize(Connector c)
        {
            return c.Shape == ConnectorProfileType.Round ? c.Radius * 2 : Math.Max(c.Width, c.Height);
        }

        /// <summary>Длина оси фитинга: сумма расстояний от точки размещения до патрубков.</summary>
        private static double? AxisLengthM(FamilyInstance fi, IReadOnlyList<Connector> connectors)
        {
            // Only point-placed instances with at least one connector have an axis length.
            if (!(fi.Location is LocationPoint point) || connectors.Count == 0)
                return null;

            // The distances from the insertion point to each connector origin are summed and
            // converted to metres. An elbow with both ends 0.5 ft away gives 1 ft, or 0.3048 m; a
            // tee adds all three distances.
            return connectors.Sum(c => c.Origin.DistanceTo(point.Point)) * 0.3048;
        }

        /// <summary>Угол между патрубками: если параметр «Угол» не задан, считаем по нормалям.</summary>
        private static double? FittingAngle(FamilyInstance fi, IReadOnlyList<Connector> connectors)
        {
            // A family "Угол"/"Angle" parameter takes precedence over the geometric estimate.
            Parameter angle = fi.LookupParameter("Угол") ?? fi.LookupParameter("Angle");
            if (angle != null && angle.StorageType == StorageType.Double && angle.HasValue)
                return angle.AsDouble() * 180.0 / Math.PI;

            // The geometric estimate needs exactly two connectors; tees and crosses return null.
            if (connectors.Count != 2)
                return null;

            try
            {
                // Connector Z axes point outward. A straight run has opposite axes (180° apart)
                // and gives 0°, and a 90° elbow has perpendicular axes and gives 90°.
                double between = connectors[0].CoordinateSystem.BasisZ.AngleTo(connectors[1].CoordinateSystem.BasisZ);
                return 180.0 - between * 180.0 / Math.PI;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static DuctShape Shape(ConnectorProfileType? shape)
        {
            // A null or unrecognised profile maps to Unknown.
            return shape switch
            {
                ConnectorProfileType.Round => DuctShape.Round,
                ConnectorProfileType.Rectangular => DuctShape.Rectangular,
                ConnectorProfileType.Oval => DuctShape.Oval,
                _ => DuctShape.Unknown
            };
        }

        /// <summary>
        /// Decides whether the name and quantity targets can be written per element and records
        /// their current values. The name must be a writable instance text parameter. The quantity
        /// must be a writable instance parameter that is not text.
        /// </summary>
        private static void ReadTargets(Document doc, Element element, Element type, ElementSnapshot e, SpecSettings settings)
        {
            // Имя пишется в параметр экземпляра; параметр типа по отдельным
            // элементам не записать.
            Parameter nameParam = element.LookupParameter(settings.TargetNameParameter);
            e.NameUnwritableReason = Unwritable(nameParam, type, settings.TargetNameParameter, StorageType.String);
            e.NameWritable = e.NameUnwritableReason == null;

            // The current name is still shown from the type when the instance lacks it, even
            // though it cannot be written.
            Parameter nameFrom = nameParam ?? type?.LookupParameter(settings.TargetNameParameter);
            if (nameFrom != null && nameFrom.StorageType == StorageType.String)
                e.CurrentName = nameFrom.AsString() ?? string.Empty;

            Parameter quantity = element.LookupParameter(settings.TargetQuantityParameter);
            // No storage type is required here; text quantities are rejected just below instead.
            e.QuantityUnwritableReason = Unwritable(quantity, type, settings.TargetQuantityParameter);

            // Количество должно быть числовым параметром.
            if (e.QuantityUnwritableReason == null && quantity.StorageType == StorageType.String)
                e.QuantityUnwritableReason = $"«{settings.TargetQuantityParameter}» — текстовый параметр, нужен числовой";

            e.QuantityWritable = e.QuantityUnwritableReason == null;

            Parameter quantityFrom = quantity ?? type?.LookupParameter(settings.TargetQuantityParameter);
            // Like the name, the current quantity falls back to the type's parameter so it can be
            // compared with the computed value.
            if (quantityFrom != null && quantityFrom.HasValue)
                e.CurrentQuantity = ReadQuantity(doc, quantityFrom);

            // In a workshared model, elements owned by another user record that user's name.
            if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, element.Id, out string owner)
                == CheckoutStatus.OwnedByOtherUser)
            {
                e.BorrowedBy = owner;
            }
        }

        /// <summary>Причина, почему параметр нельзя записать; null — можно.</summary>
        private static string Unwritable(Parameter p, Element type, string name, StorageType? required = null)
        {
            // A missing instance parameter is explained differently when the type has it, because
            // a type parameter cannot be set per element.
            if (p == null)
            {
                return type?.LookupParameter(name) == null
                    ? $"Нет параметра «{name}»"
                    : $"«{name}» — параметр типа: у отдельных элементов его не записать";
            }

            if (p.IsReadOnly)
                return $"«{name}» только для чтения";

            // The only required storage type passed in this code is String, so the message speaks
            // of a text parameter.
            if (required != null && p.StorageType != required)
                return $"«{name}» — не текстовый параметр";

            return null;
        }

        /// <summary>Числовое значение количества для сравнения с расчётом.</summary>
        internal static double? ReadQuantity(Document doc, Parameter p)
        {
            // Integers are returned raw. Doubles are returned in display units via Number, falling
            // back to the internal value. Any other storage gives null.
            if (p.StorageType == StorageType.Integer)
                return p.AsInteger();

            if (p.StorageType == StorageType.Double)
                return Number(doc, p)?.Value ?? p.AsDouble();

            return null;
        }

        private static string Str(Element element, BuiltInParameter bip)
        {
            Parameter p = element.get_Parameter(bip);
            if (p == null || !p.HasValue)
                return null;

            // Returns null for missing, valueless, empty or whitespace values, so callers can use
            // ?? and ??=.
            string value = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static double? Feet(Element element, BuiltInParameter bip)
        {
            Parameter p = element.get_Parameter(bip);
            // Returns the raw internal value in feet, or null when the parameter is missing,
            // valueless or not a double.
            return p != null && p.StorageType == StorageType.Double && p.HasValue ? p.AsDouble() : (double?)null;
        }

        private static double? Mm(Element element, BuiltInParameter bip)
        {
            double? value = Feet(element, bip);
            // Zero or negative sizes become null rather than 0 mm, so a duct with width 0 reports
            // no width.
            return value != null && value > 0 ? value * FeetToMm : (double?)null;
        }
    }
}
