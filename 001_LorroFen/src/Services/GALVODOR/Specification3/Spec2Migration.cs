/*
 * Builds new specification settings from a previous command version's JSON. The JSON is read first
 * from an extensible storage entity on the project information and otherwise from a file under the
 * roaming application data folder. TryMigrate parses it, and Convert starts from the MEP defaults
 * and overwrites only what the JSON supplies, collecting user notes along the way. MigrateCurves
 * turns the per-type naming formulas of pipes and ducts into one category rule plus detached type
 * rules. The small readers return null for an absent key or a wrong JSON kind, so such keys keep
 * their defaults. A parse or conversion exception makes TryMigrate return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using LorroFen.Core.Specification;
using RevitPipeType = Autodesk.Revit.DB.Plumbing.PipeType;

namespace LorroFen.Services.GALVODOR.Specification3
{
    /// <summary>
    /// Переносит настройки спецификации из прошлой версии команды. Источники: Extensible Storage
    /// проекта (ConfigData) и JSON в %AppData%. Переносятся параметры результата, формулы по
    /// категориям, таблицы толщин, ключевые слова и коэффициенты фасонных частей для изоляции.
    /// Флаги Process* становятся состоянием «Рассчитывать».
    /// </summary>
    public static class Spec2Migration
    {
        /// <summary>
        /// Identifier of the storage schema read by ReadV2; if no schema with it is registered, the
        /// JSON file is the only source.
        /// </summary>
        private static readonly Guid V2Schema = new Guid("a2b3c4d5-e6f7-8901-a2b3-c4d5e6f78901");

        /// <summary>Настройки новой команды из настроек v2 или null; note — текст для пользователя.</summary>
        public static SpecSettings TryMigrate(Document doc, out string note)
        {
            // Note stays null on every path except a successful conversion.
            note = null;
            var json = ReadV2(doc);
            if (json == null) return null;
            try
            {
                // JsonDocument is disposed when the using block ends, so Convert copies strings
                // and numbers out instead of keeping JsonElements.
                using (var parsed = JsonDocument.Parse(json))
                {
                    var notes = new List<string>();
                    var result = Convert(doc, parsed.RootElement, notes);
                    // The fixed header is followed by each collected note on its own line,
                    // prefixed with a bullet.
                    note = "Настройки перенесены из прошлой версии команды. Проверьте правила и сохраните.\n\n"
                        + string.Join("\n", notes.Select(n => "• " + n));
                    return result;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Storage wins over the file; a missing schema, a missing entity, a blank ConfigData
        /// string or an exception in the storage calls all fall through to the file.
        /// </summary>
        private static string ReadV2(Document doc)
        {
            try
            {
                var schema = Schema.Lookup(V2Schema);
                if (schema != null)
                {
                    var entity = doc.ProjectInformation.GetEntity(schema);
                    // GetEntity returns an invalid entity when the element holds no data for this
                    // schema.
                    if (entity.IsValid())
                    {
                        var data = entity.Get<string>("ConfigData");
                        if (!string.IsNullOrWhiteSpace(data)) return data;
                    }
                }
            }
            catch (Exception) { }
            var backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LorroFen", "specification2.json");
            // A missing file yields null, which TryMigrate reports as nothing to migrate.
            return File.Exists(backup) ? File.ReadAllText(backup) : null;
        }

        private static SpecSettings Convert(Document doc, JsonElement root, List<string> notes)
        {
            // The defaults give every category a rule, so the Get calls below have something to
            // modify.
            var settings = SpecSettings.CreateDefault(SpecProfile.Mep);
            settings.TargetNameParameter = Str(root, "TargetNameParam") ?? settings.TargetNameParameter;
            settings.TargetQuantityParameter = Str(root, "TargetQuantityParam") ?? settings.TargetQuantityParameter;
            var refs = settings.References;

            var duct = Obj(root, "DuctSettings");
            // True only when DuctSettings has a literal true for AddAirtightnessClass; Row uses it
            // for pipes, ducts and pipe insulation, so while it is false every airtightness
            // placeholder is dropped.
            bool airtight = duct != null && Bool(duct.Value, "AddAirtightnessClass") == true;
            if (duct != null)
            {
                var airtightText = Str(duct.Value, "AirtightnessText")?.Trim();
                if (!string.IsNullOrEmpty(airtightText)) refs.AirtightnessText = airtightText;
                var round = Table(duct.Value, "TableRoundStd");
                if (round != null) refs.RoundThickness = round;
                var rect = Table(duct.Value, "TableRectStd");
                // A rectangular table recognised as the old default is not copied, so the new
                // default stays in place and a note explains the swap; any other valid table
                // overrides it.
                if (rect != null && !IsV2DefaultRect(rect)) refs.RectangularThickness = rect;
                else if (rect != null)
                    notes.Add("Таблица толщин прямоугольных воздуховодов заменена на СП 60.13330.2020 (в прошлой версии было 0,9 мм от 200 мм).");
                var fire = Strings(duct.Value, "FireKeywords");
                // A list equal to exactly the two old default words in that order is skipped so
                // the new defaults remain; the same words in another order are copied.
                if (fire != null && !(fire.Count == 2 && fire[0] == "Огнезащита" && fire[1] == "Wired"))
                    refs.FireInsulationKeywords = fire;
                var smoke = Strings(duct.Value, "SmokeKeywords");
                if (smoke != null && !(smoke.Count == 2 && smoke[0] == "Д" && smoke[1] == "Дымоудаление"))
                    refs.SmokeSystemKeywords = smoke;
            }
            var fittings = Obj(root, "DuctFittingSettings");
            if (fittings != null)
            {
                var angles = Numbers(fittings.Value, "StandardAngles");
                // An empty or non-numeric angle list keeps the default angles.
                if (angles != null && angles.Count > 0) refs.StandardAngles = angles;
            }

            var pipe = Obj(root, "PipeSettings");
            if (pipe != null)
                MigrateCurves(doc, settings.Get(SpecCategory.Pipe), pipe.Value, "Трубы: ",
                    new FilteredElementCollector(doc).OfClass(typeof(RevitPipeType)).Cast<ElementType>(),
                    row => Row(row, "Толщина стенки", airtight), notes, "труб");
            // Ducts use metal thickness for the thickness placeholder and pass each row through
            // DuctSize to replace a plain size parameter.
            if (duct != null)
                MigrateCurves(doc, settings.Get(SpecCategory.Duct), duct.Value, "Воздуховоды: ",
                    new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<ElementType>(),
                    row => DuctSize(Row(row, "Толщина металла", airtight)), notes, "воздуховодов");

            // Формула наименования фасонных частей воздуховодов задаётся заново.
            var ductFitting = settings.Get(SpecCategory.DuctFitting);
            // The fitting name rows are rebuilt whatever the v2 formula was: type comment,
            // normalized size and standard angle, then optional thickness and airtightness rows in
            // that order. The airtightness row depends on the fitting section's own flag, not on
            // the duct one.
            var fittingRows = new List<NameRow>
            {
                new NameRow("", "Комментарии к типоразмеру", "", false),
                NameRow.Calc(" ", "Размер (норм.)", ""),
                NameRow.Calc(" ", "Угол (станд.)", ""),
            };
            if (fittings != null)
            {
                if (Bool(fittings.Value, "AddWallThickness") == true)
                    fittingRows.Add(NameRow.Calc(", b=", "Толщина металла", " мм"));
                if (Bool(fittings.Value, "AddAirtightnessClass") == true)
                    fittingRows.Add(NameRow.Calc(" ", "Класс герметичности", ""));
            }
            ductFitting.Rule.Name.Rows = fittingRows;

            var pipeInsulation = Obj(root, "PipeInsulationSettings");
            if (pipeInsulation != null)
            {
                var rows = Rows(pipeInsulation.Value, "TubeNamingFormula",
                    r => Row(r, "Толщина стенки", airtight));
                // An empty converted formula leaves the default name rows of pipe insulation.
                if (rows.Count > 0)
                    settings.Get(SpecCategory.PipeInsulation).Rule.Name.Rows = rows;
                // A missing Rounding value becomes 0.01 rather than keeping the default.
                settings.Get(SpecCategory.PipeInsulation).Rule.Quantity.Rounding =
                    Num(pipeInsulation.Value, "Rounding") ?? 0.01;
                // True routes the values into the pipe column of the fitting factors.
                SetFactors(refs, pipeInsulation.Value, true);
                notes.Add("Изоляция труб: перенесена формула «трубок»; маты и рулоны настраиваются своими правилами типов (способ «Площадь»).");
            }
            var ductInsulation = Obj(root, "DuctInsulationSettings");
            if (ductInsulation != null)
            {
                var rule = settings.Get(SpecCategory.DuctInsulation).Rule;
                // The name formula becomes the NameParameter value (or the type comment when
                // absent) followed by the computed insulation thickness, for example ", b=" +
                // thickness + " мм".
                rule.Name.Rows = new List<NameRow>
                {
                    new NameRow("", Str(ductInsulation.Value, "NameParam") ?? "Комментарии к типоразмеру", "", false),
                    NameRow.Calc(", b=", "Толщина изоляции, мм", " мм"),
                };
                rule.Quantity.Rounding = Num(ductInsulation.Value, "Rounding") ?? 0.01;
                SetFactors(refs, ductInsulation.Value, false);
            }

            // An absent or non-boolean flag leaves the category's default Enabled state.
            Enable(settings, root, "ProcessPipes", SpecCategory.Pipe);
            Enable(settings, root, "ProcessDucts", SpecCategory.Duct);
            Enable(settings, root, "ProcessDuctFittings", SpecCategory.DuctFitting);
            Enable(settings, root, "ProcessPipeInsulation", SpecCategory.PipeInsulation);
            Enable(settings, root, "ProcessDuctInsulation", SpecCategory.DuctInsulation);
            return settings.Normalize();
        }

        /// <summary>
        /// Самая частая формула наименования v2 становится правилом категории; типы, чья формула
        /// (по маркировке типа) отличается, получают свои правила. Формула количества переносится
        /// как расчёт по длине с запасом из коэффициента и округлением.
        /// </summary>
        private static void MigrateCurves(Document doc, CategoryRules rules, JsonElement settings,
            string keyPrefix, IEnumerable<ElementType> types, Func<JsonElement, NameRow> convert,
            List<string> notes, string what)
        {
            // Two formulas match only when every row's prefix, parameter, suffix and computed flag
            // match in the same order; the comparison is case-sensitive.
            string Sig(List<NameRow> rows) => string.Join("|",
                rows.Select(r => r.Prefix + "¦" + r.Parameter + "¦" + r.Suffix + "¦" + r.Computed));
            // Keys ignore case, so type marks differing only in case share a formula; a later
            // duplicate key overwrites an earlier one.
            var byKey = new Dictionary<string, List<NameRow>>(StringComparer.OrdinalIgnoreCase);
            if (settings.TryGetProperty("NamingFormulas", out var formulas)
                && formulas.ValueKind == JsonValueKind.Object)
                foreach (var prop in formulas.EnumerateObject())
                {
                    // A non-array entry becomes empty, and rows that Row turns into null are
                    // removed; formulas left empty are ignored.
                    var rows = prop.Value.ValueKind == JsonValueKind.Array
                        ? prop.Value.EnumerateArray().Select(convert).Where(r => r != null).Select(r => r).ToList()
                        : new List<NameRow>();
                    if (rows.Count == 0) continue;
                    // With the prefix "Трубы: ", the key "Трубы: A1" becomes "A1"; a key without
                    // the prefix is kept as it is.
                    var key = prop.Name.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase)
                        ? prop.Name.Substring(keyPrefix.Length).Trim() : prop.Name;
                    byKey[key] = rows;
                }
            var quantity = rules.Rule.Quantity;
            // Only the first element of QuantityFormula is read.
            if (settings.TryGetProperty("QuantityFormula", out var qty)
                && qty.ValueKind == JsonValueKind.Array && qty.GetArrayLength() > 0)
            {
                var first = qty[0];
                var factor = Num(first, "Factor") ?? 1;
                quantity.Method = QuantityMethod.Length;
                // Example: Factor 1.15 gives (0.15)·100, rounded to two digits = 15 percent
                // reserve; a missing Factor gives 1 and a reserve of 0.
                quantity.ReservePercent = Math.Round((factor - 1) * 100, 2);
                quantity.Rounding = Num(first, "Rounding") ?? 0.01;
            }
            // Quantity is migrated even without naming formulas; the name rule and the notes are
            // then left untouched.
            if (byKey.Count == 0) return;

            // Groups identical formulas and takes a formula from the largest group; on a tie, the
            // group enumerated first wins.
            var main = byKey.Values
                .GroupBy(Sig)
                .OrderByDescending(g => g.Count()).First().First();
            // Clones keep the category rule and the detached type rules from sharing row objects.
            rules.Rule.Name.Rows = main.Select(r => r.Clone()).ToList();
            int moved = 0;
            // Types without a type mark are grouped under an empty string, which matches only a
            // key that trims to empty.
            foreach (var g in types.GroupBy(t => t.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() ?? string.Empty))
            {
                // Types whose mark has no formula, or whose formula equals the main one, stay on
                // the category rule.
                if (!byKey.TryGetValue(g.Key, out var rows) || Sig(rows) == Sig(main)) continue;
                foreach (var t in g)
                {
                    // Each type in a differing group is detached by name and counted, so three
                    // types sharing one mark add 3.
                    rules.DetachType(t.Name).Name.Rows = rows.Select(r => r.Clone()).ToList();
                    moved++;
                }
            }
            notes.Add(moved == 0 ? "Формула " + what + " стала правилом категории."
                : "Самая частая формула " + what + " стала правилом категории, ещё " + moved
                    + " тип(ов) получили свои правила по маркировке.");
        }

        /// <summary>«Размер» воздуховода заменяется вычисляемым «Размер (норм.)» без знака диаметра в префиксе.</summary>
        private static NameRow DuctSize(NameRow row)
        {
            // Null and computed rows pass through unchanged, and so does any parameter other than
            // "Размер" (compared case-insensitively).
            if (row == null || row.Computed || !string.Equals(row.Parameter, "Размер", StringComparison.OrdinalIgnoreCase)) return row;
            // Example: the prefix "Ø" becomes empty and is replaced by a single space, so the size
            // stays separated from the preceding text.
            var prefix = row.Prefix.Replace("⌀", "").Replace("Ø", "").Replace("ø", "");
            return NameRow.Calc(prefix.Length == 0 ? " " : prefix, "Размер (норм.)", row.Suffix);
        }

        /// <summary>Строка формулы v2: ключи в фигурных скобках становятся вычисляемыми параметрами, пустая строка пропускается.</summary>
        private static NameRow Row(JsonElement row, string thicknessCalc, bool airtight)
        {
            var paramName = Str(row, "ParamName") ?? string.Empty;
            var prefix = Str(row, "Prefix") ?? string.Empty;
            var suffix = Str(row, "Suffix") ?? string.Empty;
            // Placeholders match exactly and case-sensitively, braces included.
            switch (paramName)
            {
                // Null results are filtered out by Rows and MigrateCurves.
                case "": return null;
                // The computed name comes from the caller: wall thickness for pipes, metal
                // thickness for ducts.
                case "{Толщина стенки}": return NameRow.Calc(prefix, thicknessCalc, suffix);
                case "{Толщина изоляции мм}": return NameRow.Calc(prefix, "Толщина изоляции, мм", suffix);
                case "{Диаметр трубы}": return NameRow.Calc(prefix, "Диаметр трубы", suffix);
                case "{Класс герметичности}":
                    if (!airtight) return null;
                    return NameRow.Calc(prefix.Length == 0 ? " " : prefix, "Класс герметичности", suffix);
                // Any other text is kept as a plain, non-computed parameter name.
                default: return new NameRow(prefix, paramName, suffix, false);
            }
        }

        private static List<NameRow> Rows(JsonElement obj, string property, Func<JsonElement, NameRow> convert)
        {
            // An empty list signals the caller to keep its defaults.
            if (!obj.TryGetProperty(property, out var rows) || rows.ValueKind != JsonValueKind.Array)
                return new List<NameRow>();
            return rows.EnumerateArray().Select(convert).Where(r => r != null).Select(r => r).ToList();
        }

        private static void SetFactors(SpecReferences refs, JsonElement obj, bool pipe)
        {
            // Maps each fitting kind to its v2 key; caps are read from CapFlangeK.
            var map = new Dictionary<FittingKind, string>
            {
                { FittingKind.Elbow, "ElbowK" }, { FittingKind.Tee, "TeeK" }, { FittingKind.Cross, "CrossK" },
                { FittingKind.Transition, "TransitionK" }, { FittingKind.Cap, "CapFlangeK" }, { FittingKind.Other, "OthersK" },
            };
            foreach (var entry in map)
            {
                var value = Num(obj, entry.Value);
                // A missing or non-numeric key leaves the existing factor unchanged.
                if (value == null) continue;
                var row = refs.FittingFactor(entry.Key);
                // Pipe and duct insulation write separate columns of the same shared factor row.
                if (pipe) row.PipeFactor = value.Value; else row.DuctFactor = value.Value;
            }
        }

        /// <summary>
        /// Recognises the old default only by six steps with a first step of 200 mm at 0.9 mm
        /// (within 1e-9); later steps are not checked.
        /// </summary>
        private static bool IsV2DefaultRect(List<ThicknessStep> table)
            => table.Count == 6 && table[0].MaxSizeMm == 200 && Math.Abs(table[0].ThicknessMm - 0.9) < 1e-9;

        /// <summary>
        /// Only a literal JSON boolean changes Enabled.
        /// </summary>
        private static void Enable(SpecSettings s, JsonElement root, string flag, SpecCategory category)
        {
            var value = Bool(root, flag);
            if (value != null) s.Get(category).Enabled = value.Value;
        }

        /// <summary>
        /// Returns a nullable so callers test for null and then read Value.
        /// </summary>
        private static JsonElement? Obj(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object) return null;
            return value;
        }

        private static string Str(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
            return value.GetString();
        }

        /// <summary>
        /// A string "true" or a number yields null, not a boolean.
        /// </summary>
        private static bool? Bool(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var value)
                || value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False) return null;
            return value.GetBoolean();
        }

        /// <summary>
        /// Numbers stored as strings are ignored.
        /// </summary>
        private static double? Num(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number) return null;
            return value.GetDouble();
        }

        private static List<string> Strings(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return null;
            // Non-string items are skipped silently, so the list can be shorter than the JSON
            // array.
            return value.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString() ?? "").ToList();
        }

        private static List<double> Numbers(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return null;
            // Non-numbers are skipped, so the result can be empty; callers check Count.
            return value.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number)
                .Select(x => x.GetDouble()).ToList();
        }

        private static List<ThicknessStep> Table(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return null;
            // A missing MaxSize or Thickness becomes 0, and such a step is removed; for example
            // {"MaxSize":200} with no Thickness is dropped.
            var steps = value.EnumerateArray()
                .Select(x => new ThicknessStep(Num(x, "MaxSize") ?? 0, Num(x, "Thickness") ?? 0))
                .Where(x => x.MaxSizeMm > 0 && x.ThicknessMm > 0)
                .ToList();
            // A table with no valid steps reads as absent, so the default table stays.
            return steps.Count > 0 ? steps : null;
        }
    }
}
