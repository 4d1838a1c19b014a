/*
 * Writes specification names and quantities into Revit MEP elements: pipes, ducts, duct fittings,
 * pipe fittings, and pipe and duct insulation. The settings come from a JSON config, which can be
 * stored in the project's Project Information or in a per-user file. Execute runs the enabled
 * category processors in a fixed order. Each processor opens its own transaction, handles elements
 * one at a time and returns one ElementProcessingResult per element. Shared helpers read
 * parameters from the instance or its type, convert from Revit internal feet to millimetres or
 * metres, and build names from formula entries. SetParam writes the results, but only to writable
 * instance parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.ExtensibleStorage;
using ElementFilter = Autodesk.Revit.DB.ElementFilter;
using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Models.GALVODOR.Specification2;

namespace LorroFen.Services.GALVODOR.Specification2
{
    /// <summary>
    /// Has no state except the path of the per-user config file. The schema GUID ties the
    /// project-stored config to the extensible-storage schema, which is looked up or built on
    /// demand.
    /// </summary>
    public class Specification2Service : ISpecification2Service
    {
        /// <summary>
        /// File name inside the per-user LorroFen folder; used only when the project holds no valid
        /// stored config.
        /// </summary>
        private const string ConfigFile = "specification2.json";
        private readonly string _configPath;
        /// <summary>
        /// Identifies the extensible-storage schema that holds the project-level config; changing
        /// it makes configs saved earlier unreachable.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("a2b3c4d5-e6f7-8901-a2b3-c4d5e6f78901");

        public Specification2Service()
        {
            // Builds the path under the roaming application-data folder and creates the LorroFen
            // folder up front, so a later File.WriteAllText in SaveConfig does not fail on a
            // missing directory.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folder = Path.Combine(appData, "LorroFen");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            _configPath = Path.Combine(folder, ConfigFile);
        }

        /// <summary>
        /// Resolves config in priority order: the project's stored entity first, then the per-user
        /// JSON file, then defaults. Any exception or null result at one level silently falls
        /// through to the next, so a corrupt project entry still yields a usable config.
        /// </summary>
        public Specification2Config LoadConfig(Document doc)
        {
            try
            {
                // Lookup returns null when no schema with this GUID is loaded in the session,
                // meaning nothing was ever saved project-wide; the code then skips to the file.
                var schema = Schema.Lookup(SchemaGuid);
                if (schema != null)
                {
                    var entity = doc.ProjectInformation.GetEntity(schema);
                    // GetEntity returns an invalid entity rather than null when Project
                    // Information has no data for this schema.
                    if (entity.IsValid())
                    {
                        string json = entity.Get<string>("ConfigData");
                        if (!string.IsNullOrEmpty(json))
                        {
                            var cfg = JsonSerializer.Deserialize<Specification2Config>(json);
                            if (cfg != null) return cfg;
                        }
                    }
                }
            }
            catch { }

            if (File.Exists(_configPath))
            {
                try
                {
                    // The ?? guards against a file containing the JSON literal null, which
                    // deserializes to null without throwing.
                    return JsonSerializer.Deserialize<Specification2Config>(File.ReadAllText(_configPath)) 
                           ?? new Specification2Config();
                }
                catch { }
            }
            return new Specification2Config();
        }

        /// <summary>
        /// Project-specific save stores JSON only in the project entity. Global save writes the
        /// user file and removes the project entity, so LoadConfig in this document falls back to
        /// the file again. All failures, including a transaction that cannot start, are swallowed
        /// without reporting.
        /// </summary>
        public void SaveConfig(Document doc, Specification2Config config, bool isProjectSpecific)
        {
            try
            {
                var opts = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(config, opts);

                // The file is written before the transaction, so a failing transaction can leave
                // the file updated while the project entity is unchanged.
                if (!isProjectSpecific)
                    File.WriteAllText(_configPath, json);

                // Setting or deleting an entity changes the document, so it must run inside a
                // started transaction.
                using (var t = new Transaction(doc, "LorroFen: Сохранение настроек Specification2"))
                {
                    t.Start();
                    // The schema is created even for a global save because DeleteEntity needs a
                    // Schema object.
                    var schema = GetOrCreateSchema();
                    if (isProjectSpecific)
                    {
                        var entity = new Entity(schema);
                        entity.Set<string>("ConfigData", json);
                        doc.ProjectInformation.SetEntity(entity);
                    }
                    else
                    {
                        doc.ProjectInformation.DeleteEntity(schema);
                    }
                    t.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Reuses the schema already registered for the session; otherwise it builds one with a
        /// single string field "ConfigData" that holds the whole serialized config. Public read and
        /// write access lets any add-in read or change the field.
        /// </summary>
        private Schema GetOrCreateSchema()
        {
            var existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            var sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName("LorroFenSpecification2Settings");
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField("ConfigData", typeof(string));
            return sb.Finish();
        }

        /// <summary>
        /// The flags are independent, so any subset of categories can run. Each category commits in
        /// its own transaction, so an exception that escapes one processor leaves the categories
        /// before it already committed.
        /// </summary>
        public List<ElementProcessingResult> Execute(Document doc, Specification2Config config)
        {
            var results = new List<ElementProcessingResult>();
            if (config.ProcessPipes) results.AddRange(ProcessPipes(doc, config));
            if (config.ProcessDucts) results.AddRange(ProcessDucts(doc, config));
            if (config.ProcessDuctFittings) results.AddRange(ProcessDuctFittings(doc, config));
            if (config.ProcessPipeFittings) results.AddRange(ProcessPipeFittings(doc, config));
            if (config.ProcessPipeInsulation) results.AddRange(ProcessPipeInsulation(doc, config));
            if (config.ProcessDuctInsulation) results.AddRange(ProcessDuctInsulation(doc, config));
            return results;
        }

        // ── ТРУБОПРОВОДЫ ─────────────────────────────────────────
        private List<ElementProcessingResult> ProcessPipes(Document doc, Specification2Config config)
        {
            var results = new List<ElementProcessingResult>();
            // OfClass(Pipe) returns instances only, because Pipe is not an element type class.
            // Pipe insulation is a separate class and is not included here.
            var pipes = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
            // Returning before starting a transaction avoids committing an empty transaction for a
            // category that has no elements.
            if (!pipes.Any()) return results;

            var s = config.PipeSettings;
            using (var t = new Transaction(doc, "LorroFen Specification2: Трубы"))
            {
                t.Start();
                foreach (var pipe in pipes)
                {
                    // Each element gets a result record before the try, so a failure still reports
                    // its id and category.
                    var res = new ElementProcessingResult { ElementId = pipe.Id, CategoryName = "Трубы" };
                    try
                    {
                        var type = doc.GetElement(pipe.GetTypeId()) as ElementType;
                        res.TypeName = type?.Name ?? "";
                        res.FamilyName = type?.FamilyName ?? "";

                        // The system type's display string forms the key "Трубы: <system type>"
                        // into NamingFormulas. Pipes whose system has no formula keep their name
                        // unchanged but still get a quantity.
                        string sysType = pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsValueString() ?? "";
                        string fullSysName = "Трубы: " + sysType;

                        if (s.NamingFormulas.TryGetValue(fullSysName, out var nameFormula) && nameFormula.Count > 0)
                        {
                            // The resolver lets the formula use the computed token "{Толщина
                            // стенки}" along with ordinary parameter names.
                            string newName = BuildNameFromFormula(pipe, nameFormula, pn => GetPipeSpecialValue(pipe, pn));
                            SetParam(pipe, config.TargetNameParam, newName);
                            res.NewValue = newName;
                        }

                        // The quantity is written whether or not a naming formula matched.
                        double qty = ComputeQuantity(pipe, s.QuantityFormula);
                        SetParam(pipe, config.TargetQuantityParam, qty);

                        res.Status = ProcessingStatus.Success;
                    }
                    catch (Exception ex) { res.Status = ProcessingStatus.Error; res.ErrorMessage = ex.Message; }
                    results.Add(res);
                }
                t.Commit();
            }
            return results;
        }

        // ── ВОЗДУХОВОДЫ ──────────────────────────────────────────
        private List<ElementProcessingResult> ProcessDucts(Document doc, Specification2Config config)
        {
            var results = new List<ElementProcessingResult>();
            // The collector is left typed as Element. This lets the loop reuse the Element-based
            // helpers, which also accept fittings.
            var ducts = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                        .OfClass(typeof(Duct)).ToList();
            if (!ducts.Any()) return results;

            var s = config.DuctSettings;
            using (var t = new Transaction(doc, "LorroFen Specification2: Воздуховоды"))
            {
                t.Start();
                foreach (var el in ducts)
                {
                    var res = new ElementProcessingResult { ElementId = el.Id, CategoryName = "Воздуховоды" };
                    try
                    {
                        var type = doc.GetElement(el.GetTypeId()) as ElementType;
                        res.TypeName = type?.Name ?? "";
                        res.FamilyName = type?.FamilyName ?? "";

                        string sysType = el.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)?.AsValueString() ?? "";
                        string fullSysName = "Воздуховоды: " + sysType;

                        // Shape and largest size in mm select the wall-thickness table row below;
                        // both come from the same helpers used for duct fittings.
                        bool isRound = IsRoundDuct(el);
                        double maxDim = GetMaxDuctDim(el);

                        string sysName = GetParamValue(el, s.SystemNameParam);
                        string insType = GetParamValue(el, s.InsulationTypeParam);
                        // An element counts as special, which selects the smoke tables, when any
                        // smoke keyword appears in the system name. Fire keywords also match
                        // against the insulation type value. Matching is a case-insensitive
                        // substring test. An empty keyword matches every name, since IndexOf("")
                        // returns 0.
                        bool isSpecial = s.SmokeKeywords.Any(kw => sysName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                                         || s.FireKeywords.Any(kw => sysName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                                                                 || insType.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);

                        // The thickness is computed for every duct but used only when the naming
                        // formula contains "{Толщина стенки}".
                        double thickness = GetDuctThickness(maxDim, isRound, isSpecial, s);

                        if (s.NamingFormulas.TryGetValue(fullSysName, out var nameFormula) && nameFormula.Count > 0)
                        {
                            string newName = BuildNameFromFormula(el, nameFormula, pn => GetDuctSpecialValue(el, pn, thickness, s));
                            SetParam(el, config.TargetNameParam, newName);
                            res.NewValue = newName;
                        }

                        if (el is Duct duct)
                        {
                            double qty = ComputeQuantity(el, s.QuantityFormula);
                            SetParam(el, config.TargetQuantityParam, qty);
                        }

                        res.Status = ProcessingStatus.Success;
                    }
                    catch (Exception ex) { res.Status = ProcessingStatus.Error; res.ErrorMessage = ex.Message; }
                    results.Add(res);
                }
                t.Commit();
            }
            return results;
        }

        // ── ВОЗДУХОВОДЫ. ФАСОННЫЕ ИЗДЕЛИЯ ──────────────────────
        private List<ElementProcessingResult> ProcessDuctFittings(Document doc, Specification2Config config)
        {
            var results = new List<ElementProcessingResult>();
            // The filter chain keeps only placed family instances in the duct fitting category and
            // drops the type elements of that category.
            var fittings = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DuctFitting)
                .WhereElementIsNotElementType()
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().ToList();
            if (!fittings.Any()) return results;

            var s = config.DuctFittingSettings;
            // Duct fittings borrow the duct settings for the thickness tables and the airtightness
            // text, so changes there affect both categories.
            var dS = config.DuctSettings;
            var stdAngles = s.StandardAngles;

            using (var t = new Transaction(doc, "LorroFen Specification2: Фасонина воздуховодов"))
            {
                t.Start();
                foreach (var fi in fittings)
                {
                    var res = new ElementProcessingResult { ElementId = fi.Id, CategoryName = "Фасонина воздуховодов" };
                    try
                    {
                        res.FamilyName = fi.Symbol.Family.Name;
                        res.TypeName = fi.Symbol.Name;

                        // The name is built as "type comments, size, angle", separated by single
                        // spaces, with empty parts skipped. Example: "Отвод" + "400x200" + "90°"
                        // gives "Отвод 400x200 90°".
                        string comments = GetParamValue(fi, "Комментарии к типоразмеру");
                        string size = GetNormalizedSize(fi);
                        string angle = GetNormalizedAngle(fi, stdAngles);

                        var sb = new System.Text.StringBuilder();
                        if (!string.IsNullOrEmpty(comments)) sb.Append(comments);
                        if (!string.IsNullOrEmpty(size)) { if (sb.Length > 0) sb.Append(' '); sb.Append(size); }
                        if (!string.IsNullOrEmpty(angle)) { if (sb.Length > 0) sb.Append(' '); sb.Append(angle); }

                        if (s.AddWallThickness)
                        {
                            bool isRound = IsRoundDuct(fi);
                            double maxDim = GetMaxDuctDim(fi);
                            // The thickness always comes from the standard tables (isSpecial is
                            // false), whatever the duct system is. A zero thickness adds nothing.
                            double th = GetDuctThickness(maxDim, isRound, false, dS);
                            if (th > 0) sb.Append($", b={th:G} мм");
                        }

                        // The airtightness text is appended with no separator, so any spacing or
                        // comma must be part of the configured text itself.
                        if (s.AddAirtightnessClass && !string.IsNullOrEmpty(dS.AirtightnessText))
                            sb.Append(dS.AirtightnessText);

                        string newName = sb.ToString().Trim();
                        SetParam(fi, config.TargetNameParam, newName);
                        // Each fitting counts as one piece.
                        SetParam(fi, config.TargetQuantityParam, 1.0);
                        res.NewValue = newName;
                        res.Status = ProcessingStatus.Success;
                    }
                    catch (Exception ex) { res.Status = ProcessingStatus.Error; res.ErrorMessage = ex.Message; }
                    results.Add(res);
                }
                t.Commit();
            }
            return results;
        }

        // ── ТРУБОПРОВОДЫ. АРМАТУРА ──────────────────────────────
        private List<ElementProcessingResult> ProcessPipeFittings(Document doc, Specification2Config config)
        {
            var results = new List<ElementProcessingResult>();
            // Only the quantity of 1 is written here. The name parameter is left untouched for
            // this category.
            var fittings = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipeFitting)
                .WhereElementIsNotElementType()
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().ToList();
            if (!fittings.Any()) return results;

            using (var t = new Transaction(doc, "LorroFen Specification2: Арматура трубопроводная"))
            {
                t.Start();
                foreach (var fi in fittings)
                {
                    var res = new ElementProcessingResult { ElementId = fi.Id, CategoryName = "Арматура трубопроводная" };
                    try
                    {
                        res.FamilyName = fi.Symbol.Family.Name;
                        res.TypeName = fi.Symbol.Name;
                        SetParam(fi, config.TargetQuantityParam, 1.0);
                        res.Status = ProcessingStatus.Success;
                    }
                    catch (Exception ex) { res.Status = ProcessingStatus.Error; res.ErrorMessage = ex.Message; }
                    results.Add(res);
                }
                t.Commit();
            }
            return results;
        }

        // ── ИЗОЛЯЦИЯ ТРУБОПРОВОДОВ ───────────────────────────────
        private List<ElementProcessingResult> ProcessPipeInsulation(Document doc, Specification2Config config)
        {
            var results = new List<ElementProcessingResult>();
            // Iterates every pipe insulation element. Its name formula and quantity depend on
            // whether the mark says mat, roll or tube, and on whether the host is a pipe or a
            // fitting.
            var insulations = new FilteredElementCollector(doc)
                .OfClass(typeof(PipeInsulation))
                .Cast<PipeInsulation>().ToList();
            if (!insulations.Any()) return results;

            var s = config.PipeInsulationSettings;
            using (var t = new Transaction(doc, "LorroFen Specification2: Изоляция труб"))
            {
                t.Start();
                foreach (var ins in insulations)
                {
                    var res = new ElementProcessingResult { ElementId = ins.Id, CategoryName = "Изоляция труб" };
                    try
                    {
                        var type = doc.GetElement(ins.GetTypeId()) as ElementType;
                        res.FamilyName = type?.FamilyName ?? "";
                        res.TypeName = type?.Name ?? "";

                        var host = doc.GetElement(ins.HostElementId);
                        // Insulation thickness is converted from internal feet to millimetres and
                        // rounded to 0.1 mm, because it is shown in names.
                        double thickMm = Math.Round(ins.Thickness * 304.8, 1);

                        string mark = GetParamValue(ins, s.MarkParam);
                        // Mat takes precedence: roll is tested only when no mat keyword matched,
                        // and anything else uses the tube formula. Empty keywords are skipped
                        // here, unlike the duct keyword check.
                        bool isMat = s.MatKeywords.Any(kw => !string.IsNullOrEmpty(kw) && mark.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);
                        bool isRoll = !isMat && s.RollKeywords.Any(kw => !string.IsNullOrEmpty(kw) && mark.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);

                        double pipeDiamMm = 0;
                        // For a pipe host the outer-diameter parameter is read. A missing
                        // parameter makes the nullable product null, and ?? turns that into 0.
                        // Fitting hosts use the largest end-connector diameter instead.
                        if (host is Autodesk.Revit.DB.MEPCurve mpc)
                            pipeDiamMm = mpc.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)?.AsDouble() * 304.8 ?? 0;
                        else if (host is Autodesk.Revit.DB.FamilyInstance fi)
                            pipeDiamMm = GetMaxConnectorDiameterMm(fi);

                        var nameFormula = isMat ? s.MatNamingFormula : (isRoll ? s.RollNamingFormula : s.TubeNamingFormula);
                        string newName = BuildNameFromFormula(ins, nameFormula, pn => GetPipeInsulationSpecialValue(ins, pn, thickMm, pipeDiamMm));
                        SetParam(ins, config.TargetNameParam, newName);

                        double qty;
                        if (isMat)
                        {
                            if (host is Autodesk.Revit.DB.MEPCurve)
                            {
                                // Mat on a pipe is measured as lateral surface area: π × outer
                                // diameter × length in square feet, times 0.0929 to give square
                                // metres. Example: a 57 mm pipe with 20 mm insulation over 10 ft
                                // gives an outer diameter of about 0.318 ft, an area of about 9.99
                                // ft², and about 0.93 m² before rounding.
                                double len = ins.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0;
                                double outerDiam = (pipeDiamMm / 304.8) + 2.0 * ins.Thickness;
                                double surf = Math.PI * outerDiam * len * 0.0929;
                                qty = RoundTo(surf, s.Rounding);
                            }
                            else if (host is Autodesk.Revit.DB.FamilyInstance fitting)
                            {
                                double k = GetPipeFittingK(fitting, s);
                                // For a fitting the diameter is converted to metres and the area
                                // is taken as π·D²·k, with k chosen by the fitting's part type.
                                // Example: 57 mm plus 2×20 mm gives D = 0.097 m, and with k = 1.5
                                // this is about 0.0443.
                                double outerD = (pipeDiamMm + 2 * thickMm) / 1000.0;
                                qty = RoundTo(Math.PI * outerD * outerD * k, s.Rounding);
                            }
                            else qty = 1;
                        }
                        else
                        {
                            if (host is Autodesk.Revit.DB.MEPCurve)
                            {
                                // Despite the variable's name, the length is read in feet and
                                // converted to metres by the 0.3048 factor on the next line.
                                double lenM = ins.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0;
                                qty = RoundTo(lenM * 0.3048, s.Rounding);
                            }
                            else if (host is Autodesk.Revit.DB.FamilyInstance fitting)
                            {
                                double k = GetPipeFittingK(fitting, s);
                                // Roll or tube on a fitting becomes an equivalent length of k ×
                                // pipe diameter in metres. It is 0 when the host has no end
                                // connectors.
                                qty = RoundTo(k * pipeDiamMm / 1000.0, s.Rounding);
                            }
                            else qty = 1;
                        }

                        SetParam(ins, config.TargetQuantityParam, qty);
                        res.NewValue = newName;
                        res.Status = ProcessingStatus.Success;
                    }
                    catch (Exception ex) { res.Status = ProcessingStatus.Error; res.ErrorMessage = ex.Message; }
                    results.Add(res);
                }
                t.Commit();
            }
            return results;
        }

        // ── ИЗОЛЯЦИЯ ВОЗДУХОВОДОВ ──────────────────────────────
        private List<ElementProcessingResult> ProcessDuctInsulation(Document doc, Specification2Config config)
        {
            var results = new List<ElementProcessingResult>();
            // Duct insulation is named "<name parameter>, b=<thickness> мм" and measured in square
            // metres of outer surface; there are no mat, roll or tube variants.
            var insulations = new FilteredElementCollector(doc)
                .OfClass(typeof(DuctInsulation))
                .Cast<DuctInsulation>().ToList();
            if (!insulations.Any()) return results;

            var s = config.DuctInsulationSettings;
            using (var t = new Transaction(doc, "LorroFen Specification2: Изоляция воздуховодов"))
            {
                t.Start();
                foreach (var ins in insulations)
                {
                    var res = new ElementProcessingResult { ElementId = ins.Id, CategoryName = "Изоляция воздуховодов" };
                    try
                    {
                        var type = doc.GetElement(ins.GetTypeId()) as ElementType;
                        res.FamilyName = type?.FamilyName ?? "";
                        res.TypeName = type?.Name ?? "";

                        var host = doc.GetElement(ins.HostElementId);
                        double thickFt = ins.Thickness;
                        // The thickness is not rounded here. A value that does not convert exactly
                        // to millimetres can print with many digits under the G format.
                        double thickMm = thickFt * 304.8;

                        string baseName = GetParamValue(ins, s.NameParam);
                        double qty;

                        if (host is Autodesk.Revit.DB.Mechanical.Duct duct)
                        {
                            // The length is read from the host duct, not from the insulation
                            // element, so the whole duct length counts.
                            double len = duct.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0;
                            double perimeterFt;
                            // The perimeter includes the insulation thickness. Round ducts use π(D
                            // + 2t); rectangular ducts use 2W + 2H + 4t, so each side grows by t
                            // and the corners are not rounded.
                            if (duct.DuctType.Shape == ConnectorProfileType.Round)
                                perimeterFt = Math.PI * (duct.Diameter + 2 * thickFt);
                            else
                                perimeterFt = 2.0 * duct.Width + 2.0 * duct.Height + 4.0 * thickFt;
                            // Square feet are converted to square metres with the 0.0929 factor
                            // and then rounded to the configured step.
                            qty = RoundTo(perimeterFt * len * 0.0929, s.Rounding);
                        }
                        else if (host is Autodesk.Revit.DB.FamilyInstance fi)
                        {
                            // Fitting area is estimated as the largest connector perimeter × the
                            // largest connector size × a part-type coefficient. Both are in feet,
                            // so the same ft² to m² factor applies. The insulation thickness does
                            // not enter this estimate.
                            double k = GetDuctFittingK(fi, s);
                            double connPerimFt = GetDuctConnectorPerimeterFt(fi);
                            double nomSizeFt = GetDuctConnectorNominalFt(fi);
                            qty = RoundTo(connPerimFt * nomSizeFt * k * 0.0929, s.Rounding);
                        }
                        else qty = 1;

                        string newName = $"{baseName}, b={thickMm:G} мм";
                        SetParam(ins, config.TargetNameParam, newName);
                        SetParam(ins, config.TargetQuantityParam, qty);
                        res.NewValue = newName;
                        res.Status = ProcessingStatus.Success;
                    }
                    catch (Exception ex) { res.Status = ProcessingStatus.Error; res.ErrorMessage = ex.Message; }
                    results.Add(res);
                }
                t.Commit();
            }
            return results;
        }

        // ═══════════════════════════════════════════════════════
        //  ВСПОМОГАТЕЛЬНЫЕ МЕТОДЫ
        // ═══════════════════════════════════════════════════════

        private static string BuildNameFromFormula(Element el, IEnumerable<Spec2NamingEntry> formula, Func<string, string> resolver)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var entry in formula)
            {
                string val = resolver(entry.ParamName);
                if (!string.IsNullOrEmpty(val))
                    sb.Append(entry.Prefix).Append(val).Append(entry.Suffix);
            }
            return sb.ToString().Trim();
        }

        private string GetPipeSpecialValue(Element el, string paramName)
        {
            // Wall thickness is half the difference of the outer and inner diameters, converted to
            // mm and rounded to 0.1. Example: 57 mm outer and 50 mm inner give 3.5. It first tries
            // the built-in parameters, then named ones on the instance or type.
            if (paramName == "{Толщина стенки}")
            {
                var po = el.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) ?? GetParameter(el, "Внешний диаметр");
                var pi = el.get_Parameter(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM) ?? GetParameter(el, "Внутренний диаметр");
                if (po != null && pi != null)
                {
                    double th = Math.Round((po.AsDouble() - pi.AsDouble()) / 2.0 * 304.8, 1);
                    return string.Format("{0:G}", th);
                }
                return "";
            }
            return GetParamValue(el, paramName);
        }

        private string GetDuctSpecialValue(Element el, string paramName, double thickness, Duct2Settings s)
        {
            // The thickness is passed in already computed by the caller from the duct tables, so
            // it is not looked up again here.
            if (paramName == "{Толщина стенки}") return string.Format("{0:G}", thickness);
            if (paramName == "{Класс герметичности}")
                return s.AddAirtightnessClass ? s.AirtightnessText : "";

            string val = GetParamValue(el, paramName);

            // For a fitting, repeated size segments are removed, keeping their first order.
            // Example: "200-200" becomes "200" and "400x200-400x200-250" becomes "400x200-250".
            if (paramName == "Размер" || paramName == "Size")
            {
                if (el is FamilyInstance)
                {
                    var parts = val.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Distinct();
                    val = string.Join("-", parts);
                }
            }
            return val;
        }

        private static string GetPipeInsulationSpecialValue(Element ins, string paramName, double thickMm, double pipeDiamMm)
        {
            // The two computed tokens come from values the caller already has. A zero diameter
            // gives an empty string, so BuildNameFromFormula drops that entry.
            if (paramName == "{Толщина изоляции мм}") return string.Format("{0:G}", thickMm);
            if (paramName == "{Диаметр трубы}") return pipeDiamMm > 0 ? string.Format("{0:G}", pipeDiamMm) : "";

            var p = ins.LookupParameter(paramName);
            // Falls back to the type's parameter when the instance lacks one, the same way
            // GetParameter does.
            if (p == null) p = ins.Document.GetElement(ins.GetTypeId())?.LookupParameter(paramName);
            return p?.AsValueString() ?? p?.AsString() ?? "";
        }

        private string GetNormalizedSize(FamilyInstance fi)
        {
            string size = GetParamValue(fi, "Размер");
            // The localized parameter name is tried first; the English name is used only when the
            // value comes back empty.
            if (string.IsNullOrEmpty(size)) size = GetParamValue(fi, "Size");
            var parts = size.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Distinct();
            return string.Join("-", parts);
        }

        private string GetNormalizedAngle(FamilyInstance fi, List<double> standardAngles)
        {
            // Angle parameters hold radians internally; the value is converted to degrees before
            // matching.
            var p = fi.LookupParameter("Угол") ?? fi.LookupParameter("Angle");
            if (p == null || !p.HasValue) return "";
            double deg = p.AsDouble() * 180.0 / Math.PI;
            // Angles below 5° count as straight and leave no angle text.
            if (deg < 5.0) return "";
            // Chooses the smallest standard angle that is at least deg − 1, so a value slightly
            // under a standard snaps up. When none qualifies, FirstOrDefault gives 0 and the
            // rounded measured angle is used. Example: with standards 15, 30, 45, 60 and 90, 44.6°
            // gives 45°, 120° gives 120°, and 91.5° gives 92°.
            double closest = standardAngles.Where(a => a >= deg - 1.0).OrderBy(a => a).FirstOrDefault();
            if (closest < 1.0) closest = Math.Round(deg);
            return $"{closest:G}°";
        }

        private bool IsRoundDuct(Element el)
        {
            // A fitting counts as round when any one connector is round. A round-to-rectangular
            // transition therefore uses the round tables.
            if (el is Duct d) return d.DuctType.Shape == ConnectorProfileType.Round;
            if (el is FamilyInstance fi)
            {
                var mgr = fi.MEPModel?.ConnectorManager;
                if (mgr != null)
                    foreach (Connector c in mgr.Connectors)
                        if (c.Shape == ConnectorProfileType.Round) return true;
            }
            return false;
        }

        private double GetMaxDuctDim(Element el)
        {
            // Width and Height throw for a round duct, and the catch falls back to the diameter.
            // The result is in mm.
            if (el is Duct d)
                try { return Math.Max(d.Width, d.Height) * 304.8; } catch { return d.Diameter * 304.8; }
            double maxDim = 0;
            if (el is FamilyInstance fi)
            {
                var mgr = fi.MEPModel?.ConnectorManager;
                if (mgr != null)
                    foreach (Connector c in mgr.Connectors)
                    {
                        double v;
                        // The same fallback applies to each connector, and the result is the
                        // largest size over all connectors. It stays 0 when the instance has no
                        // connector manager.
                        try { v = Math.Max(c.Width, c.Height) * 304.8; } catch { v = c.Radius * 2.0 * 304.8; }
                        if (v > maxDim) maxDim = v;
                    }
            }
            return maxDim;
        }

        private double GetDuctThickness(double sizeMm, bool isRound, bool isSpecial, Duct2Settings s)
        {
            var table = isRound
                ? (isSpecial ? s.TableRoundSmoke : s.TableRoundStd)
                : (isSpecial ? s.TableRectSmoke : s.TableRectStd);
            // Rows are sorted by MaxSize, and the first row whose limit (plus a 0.1 mm tolerance)
            // covers the size wins. Example: rows with MaxSize 250, 1000 and 2000 and a size of
            // 400 give the 1000 row. Sizes above every row fall back to the table's last row in
            // stored order, and an empty table gives 0.
            var found = table.OrderBy(e => e.MaxSize).FirstOrDefault(e => sizeMm <= e.MaxSize + 0.1);
            if (found == null) return table.LastOrDefault()?.Thickness ?? 0;
            return found.Thickness;
        }

        private double GetMaxConnectorDiameterMm(Element el)
        {
            double maxD = 0;
            ConnectorManager mgr = null;
            if (el is FamilyInstance fi) mgr = fi.MEPModel?.ConnectorManager;
            else if (el is Autodesk.Revit.DB.MEPCurve mc) mgr = mc.ConnectorManager;
            if (mgr == null) return 0;

            foreach (Connector c in mgr.Connectors)
            {
                // Only End connectors are counted, so curve or other connector types do not affect
                // the diameter.
                if (c.ConnectorType == ConnectorType.End)
                {
                    double d = c.Radius * 2.0 * 304.8;
                    if (d > maxD) maxD = d;
                }
            }
            return maxD;
        }

        private double GetPipeFittingK(FamilyInstance fi, PipeInsulation2Settings s)
        {
            // The part type is read from the family's part-type parameter. A missing parameter
            // reads as 0 before the cast, and any part type not listed uses OthersK.
            var partType = (PartType)(fi.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE)?.AsInteger() ?? 0);
            switch (partType)
            {
                case PartType.Elbow: return s.ElbowK;
                case PartType.Tee: return s.TeeK;
                case PartType.Cross: return s.CrossK;
                case PartType.Transition: return s.TransitionK;
                // Caps use the cap-flange coefficient. The duct version below has no such case, so
                // caps there use OthersK.
                case PartType.Cap: return s.CapFlangeK;
                default: return s.OthersK;
            }
        }

        private double GetDuctFittingK(FamilyInstance fi, DuctInsulation2Settings s)
        {
            var partType = (PartType)(fi.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE)?.AsInteger() ?? 0);
            switch (partType)
            {
                case PartType.Elbow: return s.ElbowK;
                case PartType.Tee: return s.TeeK;
                case PartType.Cross: return s.CrossK;
                case PartType.Transition: return s.TransitionK;
                default: return s.OthersK;
            }
        }

        private double GetDuctConnectorPerimeterFt(FamilyInstance fi)
        {
            double maxPerim = 0;
            var mgr = fi.MEPModel?.ConnectorManager;
            if (mgr == null) return 0;
            foreach (Connector c in mgr.Connectors)
            {
                double perim;
                try
                {
                    // Round connectors give their circumference and rectangular ones give 2(W +
                    // H), in feet. A connector that throws while its dimensions are read counts as
                    // 0, and the largest value wins.
                    perim = c.Shape == ConnectorProfileType.Round
                        ? Math.PI * c.Radius * 2.0
                        : 2.0 * (c.Width + c.Height);
                }
                catch { perim = 0; }
                if (perim > maxPerim) maxPerim = perim;
            }
            return maxPerim;
        }

        private double GetDuctConnectorNominalFt(FamilyInstance fi)
        {
            double maxSize = 0;
            var mgr = fi.MEPModel?.ConnectorManager;
            // With no connector manager, or no connector of positive size, the method returns 0.5
            // ft as the nominal size, so the area estimate is not zeroed by that factor alone.
            if (mgr == null) return 0.5;

            foreach (Connector c in mgr.Connectors)
            {
                double size;
                try
                {
                    size = c.Shape == ConnectorProfileType.Round
                        ? c.Radius * 2.0
                        : Math.Max(c.Width, c.Height);
                }
                catch { size = 0; }
                if (size > maxSize) maxSize = size;
            }
            return maxSize > 0 ? maxSize : 0.5;
        }

        /// <summary>
        /// Adds up the parameters listed in the formula, each converted from internal units to its
        /// entry's unit and scaled by its optional factor. Missing or empty parameters add 0. Only
        /// the last entry's Rounding applies to the sum, and an empty formula returns 0.
        /// </summary>
        private double ComputeQuantity(Element el, System.Collections.ObjectModel.ObservableCollection<Spec2QtyEntry> formula)
        {
            double sum = 0;
            foreach (var entry in formula)
            {
                var p = GetParameter(el, entry.ParamName);
                if (p != null && p.HasValue)
                {
                    // An unknown unit id makes ConvertUnit return the raw internal value instead
                    // of failing the element.
                    double val = ConvertUnit(p.AsDouble(), entry.UnitTypeId);
                    if (entry.Factor.HasValue) val *= entry.Factor.Value;
                    sum += val;
                }
            }
            var last = formula.LastOrDefault();
            return last == null ? sum : RoundTo(sum, last.Rounding);
        }

        private Parameter GetParameter(Element el, string name)
        {
            // Instance parameters win over type parameters with the same name.
            Parameter p = el.LookupParameter(name);
            if (p == null) p = el.Document.GetElement(el.GetTypeId())?.LookupParameter(name);
            return p;
        }

        private string GetParamValue(Element el, string name)
        {
            var p = GetParameter(el, name);
            // The display string, which includes units formatting, is preferred; raw text is used
            // for string parameters, which have no value string.
            return p?.AsValueString() ?? p?.AsString() ?? "";
        }

        private void SetParam(Element el, string name, object val)
        {
            // Only instance parameters are written; a name that exists only on the type is
            // skipped. Values that are neither string nor double are also ignored. A double is
            // stored in the parameter's internal units as given.
            var p = el.LookupParameter(name);
            if (p == null || p.IsReadOnly) return;
            if (val is string s) p.Set(s);
            else if (val is double d) p.Set(d);
        }

        private double ConvertUnit(double val, string unitTypeId)
        {
            if (string.IsNullOrEmpty(unitTypeId)) return val;
            // The string must be a valid unit type id such as those in UnitTypeId; anything
            // invalid throws and the value passes through unchanged.
            try { return UnitUtils.ConvertFromInternalUnits(val, new ForgeTypeId(unitTypeId)); }
            catch { return val; }
        }

        private double RoundTo(double v, double precision)
        {
            if (precision <= 0) return v;
            // Rounds to the nearest multiple of the step; a step of zero or less leaves the value
            // unrounded. Example: 2.37 with step 0.5 gives 4.74, which rounds to 5 and then
            // becomes 2.5. Math.Round uses banker's rounding at exact halves.
            return Math.Round(v / precision) * precision;
        }
    }
}
