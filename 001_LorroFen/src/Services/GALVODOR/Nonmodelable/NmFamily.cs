/*
 * Checks whether the project's family for non-modeled elements can be used for placement, and
 * loads the copy from the plugin folder when asked. Check resolves the symbol and the helper
 * workset state through NmPlacement and DummyPlacement. Only when a symbol exists does it read the
 * family's parameter names and pass them to Fill, which sorts the configured fields the family
 * lacks into required and optional lists. NmFamilyState turns those lists and the workset state
 * into Ready, Problem and Warning. LoadBundled loads the family inside its own transaction, then
 * saves settings, and reports failures through its out parameter.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR;

namespace LorroFen.Services.GALVODOR.Nonmodelable
{
    /// <summary>
    /// состояние семейства немоделируемых элементов в проекте
    /// </summary>
    public sealed class NmFamilyState
    {
        /// <summary>
        /// Holds field labels (field.Label), not parameter names, of required fields whose
        /// parameter is unset or absent from the family; filled only by NmFamily.Fill.
        /// </summary>
        public List<string> MissingRequired { get; } = new List<string>();
        /// <summary>
        /// Labels of optional fields that are set in settings but absent from the family; optional
        /// fields left blank in settings never land here.
        /// </summary>
        public List<string> MissingOptional { get; } = new List<string>();

        /// <summary>
        /// Null when no symbol could be resolved; Loaded, Ready and Problem all key off this.
        /// </summary>
        public FamilySymbolInfo Symbol { get; set; }

        /// <summary>
        /// Семейство загружено в этот проект.
        /// Без семейства размещать нечего.
        /// </summary>
        public bool Loaded => Symbol != null;

        /// <summary>
        /// Можно размещать: семейство загружено, обязательные параметры есть,
        /// вспомогательный рабочий набор на месте.
        /// </summary>
        public bool Ready => Loaded &&
            MissingRequired.Count == 0 &&
            !Workset.Missing;
        /// <summary>
        /// что именно мешает размещению
        /// </summary>
        public string Problem
        {
            get
            {
                // Checks run in a fixed order: family, then required parameters, then workset.
                // When the family is missing, Check returns before Fill, so the parameter lists
                // are empty and only this message can appear.
                if (!Loaded)
                    return "Семейство для немоделируемых элементов не загружено в этот проект.";
                if (MissingRequired.Count > 0)
                    return "В семействе нет параметров для граф: " +
                        string.Join(", ", MissingRequired) + ".";
                // Reached only when the family and required parameters are fine; whatever the
                // workset state reports is returned as is.
                return Workset.Problem;
            }
        }
        /// <summary>
        /// не мешает, но надо знать
        /// </summary>
        public string Warning => Ready ? Workset.Warning : string.Empty;

        /// <summary>
        /// состояние вспомогательных рабочих наборов
        /// </summary>
        public DummyWorksetState Workset { get; set; } = new DummyWorksetState();


    }

    /// <summary>
    /// смотрит, годится ли семейство для размещения
    /// </summary>
    public static class NmFamily
    {
        /// <summary>
        /// Builds a fresh state on each call; the workset is checked even when the symbol is
        /// missing, so Problem can fall through to it later.
        /// </summary>
        public static NmFamilyState Check(Document doc,
            INonModeledElementsService elements,
            NonModeledSettingsModel settings)
        {
            var state = new NmFamilyState
            {
                Symbol = NmPlacement.ResolveSymbol(doc, elements, settings),
                Workset = DummyPlacement.CheckWorkset(doc, settings)
            };

            // Returning here skips Fill and leaves both lists empty; Ready is still false because
            // Loaded is false.
            if (state.Symbol == null)
                return state;

            // какие параметры в семействе действительно есть
            var parameters = new HashSet<string>(
                elements.GetParameterNames(doc, state.Symbol.Id),
                StringComparer.Ordinal);

            // The HashSet built above is case-sensitive (Ordinal), so a parameter that differs
            // from the setting only by letter case counts as missing.
            Fill(state, settings, parameters);
            return state;
        }

        /// <summary>
        /// расскладывает выбранные поля по двум спискам: обязательные и второстепенные которых нет в семействе
        /// </summary>
        public static void Fill(NmFamilyState state,
            NonModeledSettingsModel settings, ICollection<string> parameters)
        {
            // Clearing first lets Fill be run again on the same state without piling up duplicate
            // labels.
            state.MissingRequired.Clear();
            state.MissingOptional.Clear();

            foreach (var field in NmFamilyField.All)
            {
                string name = field.Get(settings);

                // A field counts as present only when its setting names a parameter and the given
                // collection contains that name; matching follows the collection's own comparer.
                if (!string.IsNullOrWhiteSpace(name) && parameters.Contains(name))
                    continue;

                // A required field with a blank setting is reported as missing. An optional field
                // with a blank setting is ignored. An optional field naming a parameter the family
                // lacks is reported as optional.
                if (field.Required)
                    state.MissingRequired.Add(field.Label);
                else if (!string.IsNullOrWhiteSpace(name))
                    state.MissingOptional.Add(field.Label);
            }
        }

        /// <summary>
        /// загружает семейство из папки плагина
        /// </summary>
        public static FamilySymbolInfo LoadBundled(Document doc,
            INonModeledElementsService elements,
            INonModeledSettingsService settingsService,
            NonModeledSettingsModel settings,
            out string problem)
        {
            problem = null;

            // An empty path means no bundled family file was found, and nothing is loaded.
            string path = NmPlacement.BundledFamilyPath();
            if (path.Length == 0)
            {
                problem = "Семейство LorroFen не найдено в папке плагина " +
                    "(Resources\\Families). Переустановите плагин " +
                    "или выберите своё семейство.";
                return null;
            }

            FamilySymbolInfo symbol;
            // Loading a family changes the document and so needs an open transaction; on a null
            // symbol it is rolled back so no partial load stays.
            using (var trans = new Transaction(doc, "LorroFen: загрузка семейства немоделируемых"))
            {
                trans.Start();
                symbol = elements.LoadFamilyFromFile(doc, path, settings);
                if (symbol == null)
                {
                    trans.RollBack();
                    problem = "Revit не смог загрузить семейство: " +
                        System.IO.Path.GetFileName(path);
                    return null;
                }
                trans.Commit();
            }

            // Settings are saved only after the load commits. A save failure does not undo the
            // load: the symbol is still returned and problem is set, so success must be judged by
            // the returned symbol, not by problem being null.
            try
            {
                settingsService.SaveSettings(doc, settings, settingsService.StorageOf(doc));
            }
            catch (Exception ex)
            {
                problem = "Семейство загружено, но настройки не сохранены. " + ex.Message;
            }

            return symbol;
        }
    }
}
