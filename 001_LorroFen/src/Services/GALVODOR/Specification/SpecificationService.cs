/*
 * Fills a chosen name parameter and quantity parameter on pipes, pipe insulation and ducts, using
 * a SpecificationConfig that is kept as JSON in three places. LoadConfig and SaveConfig decide
 * between those places: an Extensible Storage entity on the project information, a per-user file
 * under application data, and a defaults file next to the plugin assembly. Each Process method
 * collects its elements, checks that the first one has both writable target parameters, and then
 * writes every element in one transaction. The private helpers read parameters from the instance
 * or its type, convert units, round values, and look up wall thickness in the configured tables.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using LorroFen.Models.GALVODOR.Specification;

namespace LorroFen.Services.GALVODOR.Specification
{
    /// <summary>
    /// Holds no state apart from the path of the per-user file, so the Process methods can be
    /// called in any order once a config has been loaded.
    /// </summary>
    public class SpecificationService : ISpecificationService
    {
        /// <summary>
        /// The per-user file, used when the project does not store its own settings.
        /// </summary>
        private const string ConfigFileName = "SpecificationConfig.json";
        /// <summary>
        /// Set once in the constructor and shared by LoadConfig and SaveConfig.
        /// </summary>
        private readonly string _configPath;

        /// <summary>
        /// Creates the LorroFen folder under the roaming application data folder if it is missing,
        /// so that a later write of the per-user file does not fail for lack of a directory.
        /// </summary>
        public SpecificationService()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            _configPath = Path.Combine(folder, ConfigFileName);
        }

        /// <summary>
        /// Reads the defaults file beside the assembly. If the file is missing, or cannot be read
        /// or parsed, control falls through to a fresh SpecificationConfig, which is written back
        /// to that path. A corrupt defaults file is therefore replaced by a fresh default one.
        /// </summary>
        public SpecificationConfig GetDefaultConfig()
        {
            // Пытаемся загрузить дефолтный конфиг из папки с плагином
            var assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            var defaultConfigPath = Path.Combine(assemblyPath, "SpecificationConfigDefaults.json");

            if (File.Exists(defaultConfigPath))
            {
                try
                {
                    var json = File.ReadAllText(defaultConfigPath);
                    return System.Text.Json.JsonSerializer.Deserialize<SpecificationConfig>(json) ?? new SpecificationConfig();
                }
                catch { }
            }

            // Если файла нет — создаем прямо в памяти
            var newConfig = new SpecificationConfig();
            // A failed write, for example to a read-only plugin folder, is ignored and the
            // in-memory default is still returned.
            try {
                var json = System.Text.Json.JsonSerializer.Serialize(newConfig, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(defaultConfigPath, json); // Попытка создать файл при первом запуске
            } catch { }

            return newConfig;
        }

        /// <summary>
        /// Schema.Lookup returns the schema already registered in this session, so the builder runs
        /// only the first time. The single string field holds the whole config as JSON.
        /// </summary>
        private Schema GetOrCreateSchema()
        {
            var schemaGuid = new Guid("7b4a2e58-3d1f-4c92-b6cf-20e3ad5d0c72");
            var schema = Schema.Lookup(schemaGuid);
            if (schema != null) return schema;

            var builder = new SchemaBuilder(schemaGuid);
            builder.SetSchemaName("LorroFenSpecificationSettings");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("ConfigData", typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Precedence is project entity, then per-user file, then defaults. isProjectSpecific comes
        /// back true only when the entity exists and its JSON parses to a non-null config. Any
        /// failure while reading the project falls through to the file without reporting it.
        /// </summary>
        public SpecificationConfig LoadConfig(Document doc, out bool isProjectSpecific)
        {
            isProjectSpecific = false;
            try
            {
                var schema = GetOrCreateSchema();
                var entity = doc.ProjectInformation.GetEntity(schema);
                if (entity.IsValid())
                {
                    var json = entity.Get<string>("ConfigData");
                    if (!string.IsNullOrEmpty(json))
                    {
                        var config = System.Text.Json.JsonSerializer.Deserialize<SpecificationConfig>(json);
                        if (config != null)
                        {
                            isProjectSpecific = true;
                            return config;
                        }
                    }
                }
            }
            catch { }

            // A file that exists but parses to null falls back to the defaults. A file that throws
            // while parsing is skipped and also ends in the defaults.
            if (File.Exists(_configPath))
            {
                try
                {
                    var json = File.ReadAllText(_configPath);
                    return System.Text.Json.JsonSerializer.Deserialize<SpecificationConfig>(json) ?? GetDefaultConfig();
                }
                catch { }
            }

            return GetDefaultConfig();
        }

        /// <summary>
        /// The project flag decides both targets. When it is true, the JSON goes only into the
        /// document entity and the per-user file is left untouched. When it is false, the file is
        /// overwritten and the document entity is removed, so a later LoadConfig reads the file.
        /// Every exception, including one from starting the transaction, is swallowed, so the
        /// caller gets no sign of failure.
        /// </summary>
        public void SaveConfig(Document doc, SpecificationConfig config, bool isProjectSpecific)
        {
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                
                // Глобальную локальную настройку сохраняем, только если настройка не привязана к проекту
                if (!isProjectSpecific)
                {
                    File.WriteAllText(_configPath, json);
                }

                // Writing the entity changes the document, so this needs its own transaction. A
                // transaction cannot be started while another one is already open in the document.
                using (Transaction trans = new Transaction(doc, "LorroFen: Сохранение настроек"))
                {
                    trans.Start();
                    var schema = GetOrCreateSchema();

                    if (isProjectSpecific)
                    {
                        var entity = new Entity(schema);
                        entity.Set("ConfigData", json);
                        doc.ProjectInformation.SetEntity(entity);
                    }
                    else
                    {
                        // Если сняли галочку, удаляем настройку из документа, действует файл на диске
                        doc.ProjectInformation.DeleteEntity(schema);
                    }

                    trans.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Checks only the sample element. Other elements of the same kind that lack the parameters
        /// are later skipped silently by SetParam. Every problem is collected into one dialog
        /// rather than stopping at the first one.
        /// </summary>
        private bool CheckTargetParams(Document doc, Element sample, string nameParam, string qtyParam)
        {
            var pName = sample?.LookupParameter(nameParam);
            var pQty = sample?.LookupParameter(qtyParam);

            var errors = new List<string>();
            if (pName == null)
            {
                errors.Add($"Параметр Наименования '{nameParam}' не найден у элементов.");
            }
            else if (pName.IsReadOnly)
            {
                errors.Add($"Параметр '{nameParam}' доступен только для чтения.");
            }

            if (pQty == null)
            {
                errors.Add($"Параметр Количества '{qtyParam}' не найден у элементов.");
            }
            else if (pQty.IsReadOnly)
            {
                errors.Add($"Параметр '{qtyParam}' доступен только для чтения.");
            }

            if (errors.Any())
            {
                TaskDialog.Show("Ошибка параметров", string.Join("\n", errors));
                return false;
            }
            return true;
        }

        /// <summary>
        /// The name parameter is written only when a naming formula exists for the pipe type's key.
        /// The quantity parameter is written for every pipe, even as 0 when the quantity formula is
        /// empty or none of its parameters has a value.
        /// </summary>
        public void ProcessPipes(Document doc, SpecificationConfig config)
        {
            var pipes = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .ToList();

            if (!pipes.Any()) return;

            // Сначала проверяем параметры на первом найденном трубопроводе и показываем диалог, если чего-то нет
            var sample = pipes.First();
            if (!CheckTargetParams(doc, sample, config.TargetNameParam, config.TargetQuantityParam))
            {
                return;
            }

            using (Transaction trans = new Transaction(doc, "Расчет труб"))
            {
                trans.Start();

                foreach (var pipe in pipes)
                {
                    var typeEl = doc.GetElement(pipe.GetTypeId()) as ElementType;
                    // The key is built from the type name, as the window lists the types. An
                    // empty or missing name still builds a key, with nothing after the colon. It
                    // then only finds a formula if one is configured under that exact key.
                    string systemClassification = typeEl?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)?.AsString() ?? "";
                    string keyPipe = $"Трубы: {systemClassification}";

                    // Parts whose value is empty are left out together with their prefix and
                    // suffix. For example, parts "Ø" + 57 + " мм" and "" + (empty) + "x" give "Ø57
                    // мм". The result is trimmed and written only if it is not empty.
                    if (config.PipeSettings.NamingFormulas.TryGetValue(keyPipe, out var fNames))
                    {
                        var nameSb = new System.Text.StringBuilder();
                        foreach (var f in fNames)
                        {
                            string val = GetPipeSpecialParamValue(pipe, f.ParamName);
                            if (!string.IsNullOrEmpty(val))
                            {
                                nameSb.Append(f.Prefix).Append(val).Append(f.Suffix);
                            }
                        }
                        if (nameSb.Length > 0) SetParam(pipe, config.TargetNameParam, nameSb.ToString().Trim());
                    }

                    // Объем позиции
                    double qty = 0.0;
                    // Sums every formula parameter that has a value, each converted from internal
                    // units to its own unit and optionally scaled by its factor. Parameters are
                    // looked up on the instance first and then on the type.
                    foreach (var f in config.PipeSettings.QuantityFormula)
                    {
                        Parameter p = GetParameter(pipe, f.ParamName);
                        if (p != null && p.HasValue)
                        {
                            double val = ConvertToUnitTypeId(p.AsDouble(), f.UnitTypeId);
                            if (f.Factor.HasValue) val *= f.Factor.Value;
                            qty += val;
                        }
                    }
                    // The rounding step comes from the last formula entry only. For a sum of 12.34
                    // and a step of 0.1 the result is 12.3.
                    var lastQtyFormula = config.PipeSettings.QuantityFormula.LastOrDefault();
                    if (lastQtyFormula != null) qty = Round(qty, lastQtyFormula.Rounding);
                    
                    SetParam(pipe, config.TargetQuantityParam, qty);
                }

                trans.Commit();
            }
        }

        /// <summary>
        /// Only insulation whose host is a FamilyInstance is written; insulation on a straight pipe
        /// segment is not a FamilyInstance host and gets no values here. The diameter comes from
        /// the host's End connectors in mm, and the thickness is converted from feet to mm.
        /// </summary>
        public void ProcessPipeInsulation(Document doc, SpecificationConfig config)
        {
            var insulations = new FilteredElementCollector(doc)
                .OfClass(typeof(PipeInsulation))
                .Cast<PipeInsulation>()
                .ToList();

            if (!insulations.Any()) return;

            var sample = insulations.First();
            if (!CheckTargetParams(doc, sample, config.TargetNameParam, config.TargetQuantityParam))
            {
                return;
            }

            using (Transaction trans = new Transaction(doc, "Расчет изоляции труб"))
            {
                trans.Start();

                foreach (var ins in insulations)
                {
                    string mark;
                    var host = doc.GetElement(ins.HostElementId) as FamilyInstance;
                    if (host != null)
                    {
                        double outerD = GetMaxConnectorDiameter(host);
                        double thick = ins.Thickness * 304.8;
                        double k = GetPipeFittingFactor(host, config.PipeInsulationSettings);
                        mark = GetParamValue(ins, config.PipeInsulationSettings.MarkParam);

                        // A mark containing any tube keyword, compared case-insensitively, gets a
                        // length in metres: k × D / 1000. For D = 57 and k = 2 that is 0.114. Any
                        // other mark gets π × (D + 2t)² × k in m². For D = 57, t = 9 and k = 1
                        // that is π × 0.075² ≈ 0.01767.
                        bool isTube = config.PipeInsulationSettings.TubeKeywords.Any(kw => mark.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);

                        if (isTube)
                        {
                            double length = k * outerD / 1000.0;
                            SetParam(ins, config.TargetQuantityParam, length);
                        }
                        else
                        {
                            double area = Math.PI * Math.Pow((outerD / 1000.0) + (2.0 * thick / 1000.0), 2) * k;
                            SetParam(ins, config.TargetQuantityParam, area);
                        }

                        string ibn = GetParamValue(ins, config.PipeInsulationSettings.NameParam);
                        // The "G" format uses the current culture, so the decimal separator in the
                        // name follows the machine's settings, for example "…, b=9 мм для труб
                        // 57".
                        string nameStr = $"{ibn}, b={thick:G} мм для труб {outerD:G}";
                        SetParam(ins, config.TargetNameParam, nameStr);
                    }
                }

                trans.Commit();
            }
        }

        /// <summary>
        /// Works like ProcessPipes, and also works out a wall thickness from the size, the shape
        /// and the smoke or fire status, which a naming formula can insert through a placeholder.
        /// </summary>
        public void ProcessDucts(Document doc, SpecificationConfig config)
        {
            var specSettings = config.DuctSettings;
            var ducts = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .OfCategory(BuiltInCategory.OST_DuctCurves)
                .ToList();

            if (!ducts.Any()) return;

            var sample = ducts.First();
            if (!CheckTargetParams(doc, sample, config.TargetNameParam, config.TargetQuantityParam))
            {
                return;
            }

            using (Transaction trans = new Transaction(doc, "Расчет воздуховодов"))
            {
                trans.Start();

                foreach (var duct in ducts)
                {
                    var typeEl = doc.GetElement(duct.GetTypeId()) as ElementType;
                    string systemClassification = typeEl?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)?.AsString() ?? "";
                    string keyDuct = $"Воздуховоды: {systemClassification}";

                    bool isRound = IsRoundDuct(duct);
                    double maxSize = GetMaxDuctDimension(duct);
                    
                    string systemName = GetParamValue(duct, specSettings.SystemNameParam);
                    string insType = GetParamValue(duct, specSettings.InsulationTypeParam);
                    // Smoke keywords are matched only against the system name. Fire keywords are
                    // matched against both the system name and the insulation type,
                    // case-insensitively. A match in either case selects the smoke tables.
                    bool isSmoke = specSettings.SmokeKeywords.Any(kw => systemName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) || 
                                   specSettings.FireKeywords.Any(kw => systemName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0 || insType.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);

                    double thickness = GetDuctThickness(maxSize, isRound, isSmoke, specSettings);
                    
                    if (specSettings.NamingFormulas.TryGetValue(keyDuct, out var fNames))
                    {
                        var nameSb = new System.Text.StringBuilder();
                        foreach (var f in fNames)
                        {
                            string val = GetDuctSpecialParamValue(duct, f.ParamName, thickness, specSettings);
                            if (!string.IsNullOrEmpty(val))
                            {
                                nameSb.Append(f.Prefix).Append(val).Append(f.Suffix);
                            }
                        }
                        if (nameSb.Length > 0) SetParam(duct, config.TargetNameParam, nameSb.ToString().Trim());
                    }

                    // Elements in the duct category that are not Duct instances keep a quantity of
                    // 1 and skip the quantity formula.
                    double qty = 1.0;
                    if (duct is Duct d)
                    {
                        qty = 0.0;
                        foreach (var f in specSettings.QuantityFormula)
                        {
                            Parameter p = GetParameter(d, f.ParamName);
                            if (p != null && p.HasValue)
                            {
                                double val = ConvertToUnitTypeId(p.AsDouble(), f.UnitTypeId);
                                if (f.Factor.HasValue) {
                                    val *= f.Factor.Value;
                                }
                                qty += val;
                            }
                        }
                        var lastQtyFormula = specSettings.QuantityFormula.LastOrDefault();
                        if (lastQtyFormula != null) qty = Round(qty, lastQtyFormula.Rounding);
                    }
                    
                    SetParam(duct, config.TargetQuantityParam, qty);
                }

                trans.Commit();
            }
        }

        /// <summary>
        /// Resolves one naming part for a duct element. Braced placeholders return computed text,
        /// and anything else is read as a parameter name. The airtightness placeholder returns ""
        /// when that option is off, which drops the part together with its prefix and suffix.
        /// </summary>
        private string GetDuctSpecialParamValue(Element el, string paramName, double thickness, DuctSpecSettings s)
        {
            if (paramName == "{Толщина стенки}")
            {
                return $"{thickness:G}";
            }
            if (paramName == "{Класс герметичности}")
            {
                if (!s.AddAirtightnessClass) return "";
                return s.AirtightnessText;
            }

            // A name ending in "{Ф}" applies only to fittings (FamilyInstance). The marker is
            // removed before the parameter is looked up, and for any other element the part is
            // empty.
            bool hasTemplate = paramName.EndsWith("{Ф}");
            string actualParamName = hasTemplate ? paramName.Replace("{Ф}", "").Trim() : paramName;

            if (hasTemplate && !(el is FamilyInstance)) return "";

            string val = GetParamValue(el, actualParamName);

            // A fitting's size such as "200-200-100" loses its repeated pieces and becomes
            // "200-100". Distinct keeps the order in which the pieces first appear.
            if (actualParamName == "Размер" || actualParamName == "Size")
            {
                if (el is FamilyInstance)
                {
                    var parts = val.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                    var unique = parts.Select(p => p.Trim()).Distinct().ToList();
                    val = string.Join("-", unique);
                }
            }

            // The check looks at the configured name, but the value is always read from a
            // parameter named exactly "Угол" or "Angle". If neither exists, the earlier text value
            // is kept.
            if (actualParamName.Contains("Угол") || actualParamName.Contains("Angle"))
            {
                var fi = el as FamilyInstance;
                if (fi != null)
                {
                    var p = fi.LookupParameter("Угол") ?? fi.LookupParameter("Angle");
                    if (p != null)
                    {
                        // Угол в Revit хранится в радианах. Переводим в градусы
                        double angleDeg = p.AsDouble() * 180.0 / Math.PI;
                        // Picks the smallest standard angle that is not more than 1° below the
                        // actual angle. With standards of 15, 30, 45, 60 and 90, an angle of 44.6°
                        // becomes 45°. An angle of 91° matches nothing, FirstOrDefault returns 0,
                        // and the angle is rounded to 91°.
                        double roundedAngle = s.StandardAngles.Where(a => a >= angleDeg - 1.0).OrderBy(a => a).FirstOrDefault();
                        if (roundedAngle == 0) roundedAngle = Math.Round(angleDeg);
                        val = $"{roundedAngle:G}°";
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// "{Толщина стенки}" is worked out as (outer − inner) / 2 in mm, rounded to one decimal:
        /// an outer diameter of 57 and an inner of 50 give 3.5. If either diameter is missing, the
        /// part is empty. Any other name returns the parameter's display text.
        /// </summary>
        private string GetPipeSpecialParamValue(Element pipe, string paramName)
        {
            if (paramName == "{Толщина стенки}")
            {
                // Ищем по встроенным параметрам трубы диаметры
                var od = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                var id = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM);
                
                // Если встроенных нет, ищем параметры "Внешний диаметр" / "Внутренний диаметр"
                if (od == null) od = GetParameter(pipe, "Внешний диаметр");
                if (id == null) id = GetParameter(pipe, "Внутренний диаметр");

                if (od != null && id != null)
                {
                    double outD = od.AsDouble() * 304.8; // футы в мм
                    double inD = id.AsDouble() * 304.8;
                    double th = Math.Round((outD - inD) / 2.0, 1);
                    return $"{th:G}";
                }
                return "";
            }
            else
            {
                return GetParamValue(pipe, paramName);
            }
        }

        /// <summary>
        /// An empty unit id, or one that ForgeTypeId or the conversion rejects, returns the value
        /// unchanged in internal units, so a mistyped unit id does not raise an error.
        /// </summary>
        private double ConvertToUnitTypeId(double val, string unitTypeId)
        {
            if (string.IsNullOrEmpty(unitTypeId)) return val;
            try
            {
                return UnitUtils.ConvertFromInternalUnits(val, new ForgeTypeId(unitTypeId));
            }
            catch
            {
                return val;
            }
        }

        /// <summary>
        /// A fitting counts as round if any one of its connectors is round. Elements other than
        /// Duct or FamilyInstance are rectangular.
        /// </summary>
        private bool IsRoundDuct(Element el)
        {
            if (el is Duct d)
            {
                return d.DuctType.Shape == ConnectorProfileType.Round;
            }
            else if (el is FamilyInstance fi)
            {
                var connectors = fi.MEPModel?.ConnectorManager;
                if (connectors != null)
                {
                    foreach (Connector c in connectors.Connectors)
                    {
                        if (c.Shape == ConnectorProfileType.Round) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the largest cross-section size in mm. When Width or Height throws, the catch
        /// uses the diameter instead. For fittings it takes the largest value over all connectors,
        /// and 0 when there are none.
        /// </summary>
        private double GetMaxDuctDimension(Element el)
        {
            if (el is Duct d)
            {
                try
                {
                    return Math.Max(d.Width, d.Height) * 304.8;
                }
                catch
                {
                    return d.Diameter * 304.8;
                }
            }
            else if (el is FamilyInstance fi)
            {
                double maxS = 0.0;
                var connectors = fi.MEPModel?.ConnectorManager;
                if (connectors != null)
                {
                    foreach (Connector c in connectors.Connectors)
                    {
                        double s;
                        try
                        {
                            s = Math.Max(c.Width, c.Height) * 304.8;
                        }
                        catch
                        {
                            s = c.Radius * 2.0 * 304.8;
                        }
                        if (s > maxS) maxS = s;
                    }
                }
                return maxS;
            }
            return 0.0;
        }

        /// <summary>
        /// The table is chosen by shape and by the smoke/fire flag. Entries are sorted by MaxSize,
        /// and the first one with size ≤ MaxSize + 0.1 wins; the 0.1 allows for rounding error from
        /// the feet-to-mm conversion. With entries of 250 and 1000, a size of 250.05 uses the 250
        /// entry.
        /// </summary>
        private double GetDuctThickness(double size, bool isRound, bool isSpecial, DuctSpecSettings s)
        {
            var table = isRound 
                ? (isSpecial ? s.TableRoundSmoke : s.TableRoundStd) 
                : (isSpecial ? s.TableRectSmoke : s.TableRectStd);

            var entry = table.OrderBy(e => e.MaxSize).FirstOrDefault(e => size <= e.MaxSize + 0.1);
            // A size above every entry uses the last entry in stored order, not sorted order. An
            // empty table gives a thickness of 0.
            if (entry == null)
            {
                return table.LastOrDefault()?.Thickness ?? 0.0;
            }
            return entry.Thickness;
        }

        /// <summary>
        /// The family's part type number selects the factor. A missing parameter reads as 0, which
        /// is not one of the listed cases, so it gets OthersK.
        /// </summary>
        private double GetPipeFittingFactor(FamilyInstance f, PipeInsulationSpecSettings s)
        {
            int partTypeId = f.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE)?.AsInteger() ?? 0;
            switch ((PartType)partTypeId)
            {
                case (PartType)5:
                    return s.ElbowK;
                case (PartType)6:
                    return s.TeeK;
                case (PartType)8:
                    return s.CrossK;
                case (PartType)7:
                    return s.TransitionK;
                case (PartType)9:
                    return s.CapFlangeK;
                default:
                    return s.OthersK;
            }
        }

        /// <summary>
        /// Only End connectors count, and their radius in feet is turned into a diameter in mm.
        /// Without an MEP model or matching connectors the result is 0, which then makes both the
        /// tube length and the diameter term in the area formula zero.
        /// </summary>
        private double GetMaxConnectorDiameter(FamilyInstance f)
        {
            double maxD = 0.0;
            var connectors = f.MEPModel?.ConnectorManager;
            if (connectors != null)
            {
                foreach (Connector c in connectors.Connectors)
                {
                    // Используем трубные присоединители (ConnectorType.End = 1)
                    if (c.ConnectorType == ConnectorType.End)
                    {
                        double d = c.Radius * 2.0 * 304.8;
                        if (d > maxD) maxD = d;
                    }
                }
            }
            return maxD;
        }

        /// <summary>
        /// Instance parameters take priority over type parameters with the same name.
        /// </summary>
        private Parameter GetParameter(Element el, string name)
        {
            var p = el.LookupParameter(name);
            if (p == null)
            {
                var typeEl = el.Document.GetElement(el.GetTypeId());
                p = typeEl?.LookupParameter(name);
            }
            return p;
        }

        private string GetParamValue(Element el, string name)
        {
            var p = GetParameter(el, name);
            // Prefers the unit-formatted display text, then the raw string, and gives "" rather
            // than null. This is why callers can use IndexOf on the result without a null check.
            return p?.AsValueString() ?? p?.AsString() ?? "";
        }

        /// <summary>
        /// Writes only instance parameters and silently skips ones that are missing or read-only.
        /// Values other than string or double are ignored. A double is passed to Parameter.Set as
        /// it is, so it is stored in the parameter's internal units.
        /// </summary>
        private void SetParam(Element el, string name, object val)
        {
            var p = el.LookupParameter(name);
            if (p == null || p.IsReadOnly) return;

            if (val is string s)
            {
                p.Set(s);
            }
            else if (val is double d)
            {
                p.Set(d);
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of the step: 3.14159 with a step of 0.01 gives 3.14. A
        /// step of zero, a negative step or NaN fails the test and leaves the value unchanged.
        /// </summary>
        private double Round(double v, double p)
        {
            if (!(p > 0)) return v;
            return Math.Round(v / p) * p;
        }

        public void ProcessDuctInsulation(Document doc, SpecificationConfig config)
        {
        }
    }
}
