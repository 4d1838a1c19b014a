/*
 * Backs a settings window for a Revit specification tool. It reads pipe and duct elements from the
 * active document to offer parameter names and type keys, lets the user build per-type naming
 * formulas and per-category quantity formulas, and hands the resulting config to the specification
 * service to save or process. The constructor loads the config, then LoadProjectData fills the
 * choice lists, seeds empty naming formulas from defaults and selects the first type, which fires
 * the selection handlers. Those handlers point CurrentNamingFormula or CurrentDuctNamingFormula at
 * the collection stored in the config and hook its change events, so command edits change the
 * config in place and refresh the previews and IsAdded flags. Pipes and ducts use two parallel,
 * mirror-image sets of members that share only Config and UpdateUsageFlags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using LorroFen.Models.GALVODOR.Specification;
using LorroFen.Services.GALVODOR.Specification;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Specification
{
    public partial class SpecificationViewModel : ObservableObject
    {
        /// <summary>
        /// Service that loads, saves and resets the config and runs the pipe, insulation and duct
        /// processing; every command that writes goes through it.
        /// </summary>
        private readonly ISpecificationService _specService;
        /// <summary>
        /// Kept instead of a Document so that each call reads ActiveUIDocument.Document at that
        /// moment; the constructor, LoadProjectData and each run or save command fetch it anew.
        /// </summary>
        private readonly UIApplication _uiApp;
        
        /// <summary>
        /// Whole settings tree edited by the window; ResetSettings replaces it, after which
        /// LoadProjectData must run again to hook the new quantity collections.
        /// </summary>
        [ObservableProperty]
        private SpecificationConfig _config;

        /// <summary>
        /// Key into Config.PipeSettings.NamingFormulas, shaped as "Трубы: " plus the type name;
        /// setting it runs OnSelectedPipeTypeChanged, which swaps CurrentNamingFormula.
        /// </summary>
        [ObservableProperty]
        private string _selectedPipeType;
        
        /// <summary>
        /// Every parameter name found on the first pipe and its type, sorted, after the "{Толщина
        /// стенки}" placeholder; these are offered as blocks for the naming formula.
        /// </summary>
        public ObservableCollection<ParameterItem> AvailablePipeParams { get; } = new ObservableCollection<ParameterItem>();
        
        /// <summary>
        /// Holds only the pipe instance parameters that are the built-in length or surface area,
        /// each tagged with IsArea; these are offered for the quantity formula.
        /// </summary>
        public ObservableCollection<ParameterItem> AvailablePipeNumericParams { get; } = new ObservableCollection<ParameterItem>();
        
        /// <summary>
        /// Sorted type keys of the pipes in the document plus the bare "Трубы: " entry; it stays
        /// empty when the document has no pipes, which leaves SelectedPipeType null.
        /// </summary>
        public ObservableCollection<string> AvailablePipeTypes { get; } = new ObservableCollection<string>();

        [ObservableProperty]
        private ParameterItem _selectedAvailablePipeItem;
        
        [ObservableProperty]
        private ParameterItem _selectedAvailablePipeNumericItem;

        [ObservableProperty]
        private string _namingPreview = string.Empty;

        /// <summary>
        /// After a type is selected this is the same collection object held in
        /// Config.PipeSettings.NamingFormulas for that key, so adding, removing or moving entries
        /// here edits the config directly. The initial empty collection remains only while no pipe
        /// type has been selected.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<NamingFormulaEntry> _currentNamingFormula = new ObservableCollection<NamingFormulaEntry>();

        [ObservableProperty]
        private NamingFormulaEntry _selectedNamingEntry;
        
        /// <summary>
        /// Selection in the pipe quantity list; quantity formulas are kept once per category in
        /// Config.PipeSettings.QuantityFormula, not once per type.
        /// </summary>
        [ObservableProperty]
        private QuantityFormulaEntry _selectedQuantityEntry;

        [ObservableProperty]
        private string _selectedDuctType;

        public ObservableCollection<ParameterItem> AvailableDuctParams { get; } = new ObservableCollection<ParameterItem>();
        
        public ObservableCollection<ParameterItem> AvailableDuctNumericParams { get; } = new ObservableCollection<ParameterItem>();
        
        public ObservableCollection<string> AvailableDuctTypes { get; } = new ObservableCollection<string>();

        [ObservableProperty]
        private ParameterItem _selectedAvailableDuctItem;

        [ObservableProperty]
        private ParameterItem _selectedAvailableDuctNumericItem;
        
        [ObservableProperty]
        private string _namingPreviewDuct = string.Empty;

        /// <summary>
        /// Duct counterpart of CurrentNamingFormula, aliasing
        /// Config.DuctSettings.NamingFormulas[SelectedDuctType] once a duct type is selected.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<NamingFormulaEntry> _currentDuctNamingFormula = new ObservableCollection<NamingFormulaEntry>();

        [ObservableProperty]
        private NamingFormulaEntry _selectedDuctNamingEntry;

        [ObservableProperty]
        private QuantityFormulaEntry _selectedDuctQuantityEntry;

        /// <summary>
        /// Passed to SaveConfig with every save; it is set from LoadConfig's out value and cleared
        /// by ResetSettings.
        /// </summary>
        [ObservableProperty]
        private bool _isProjectSpecific = false;

        /// <summary>
        /// Fixed unit choices for the UI: two length units and their squared area forms.
        /// </summary>
        public List<string> AvailableUnits { get; } = new List<string> { "м", "мм", "м2", "мм2" };
        /// <summary>
        /// Fixed rounding steps offered to the UI, ranging from 0.01 up to 100.
        /// </summary>
        public List<double> AvailableRoundings { get; } = new List<double> { 0.01, 0.1, 1.0, 5.0, 10.0, 100.0 };

        public SpecificationViewModel(ISpecificationService specService, UIApplication uiApp)
        {
            _specService = specService;
            _uiApp = uiApp;
            
            bool isProjectSpecific;
            // LoadConfig reports through its out argument whether the returned config is project
            // specific; the flag is copied so a later save keeps the same choice.
            Config = _specService.LoadConfig(_uiApp.ActiveUIDocument.Document, out isProjectSpecific);
            IsProjectSpecific = isProjectSpecific;
            // Must run after Config is set, because it fills defaults into Config and subscribes
            // to its quantity collections.
            LoadProjectData();
        }

        private void LoadProjectData()
        {
            // Clearing first matters because ResetSettings calls this method again; without it
            // every list would hold its entries twice.
            AvailablePipeParams.Clear();
            AvailablePipeNumericParams.Clear();
            AvailableDuctParams.Clear();
            AvailableDuctNumericParams.Clear();
            AvailablePipeTypes.Clear();
            AvailableDuctTypes.Clear();
            
            var doc = _uiApp.ActiveUIDocument.Document;
            
            // Pipes
            var pipes = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
            // With no pipes nothing is populated, AvailablePipeTypes stays empty and
            // SetPipesDefaults has nothing to loop over.
            if (pipes.Any())
            {
                // Parameter names come only from the first pipe and its type; parameters that
                // exist only on other pipes or types are not listed.
                PopulatePipeParameters(doc, pipes.First());
                PopulatePipeTypes(pipes);
            }
            
            // Ducts and Duct Fittings
            var ducts = new FilteredElementCollector(doc).OfClass(typeof(Duct)).Cast<Duct>().ToList();
            // Fittings only widen the condition below. If the document has fittings but no ducts,
            // PopulateDuctParameters gets a null duct and adds just the two placeholders, and
            // PopulateDuctTypes adds only "Воздуховоды: ".
            var ductFittings = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DuctFitting)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .ToList();
            if (ducts.Any() || ductFittings.Any())
            {
                PopulateDuctParameters(doc, ducts.FirstOrDefault(), ductFittings.FirstOrDefault());
                PopulateDuctTypes(ducts);
            }

            // Defaults run after the type and parameter lists are filled, because they iterate the
            // types and keep only template entries whose parameter is listed. They also run before
            // the selection below, so the handler finds the seeded lists.
            SetPipesDefaults();
            SetDuctDefaults();

            // Assigning the first key fires OnSelectedPipeTypeChanged only if it differs from the
            // current value; ResetSettings sets it to null beforehand so the handler runs again
            // for the new Config.
            SelectedPipeType = AvailablePipeTypes.FirstOrDefault();
            SelectedDuctType = AvailableDuctTypes.FirstOrDefault();
            
            // Подписка на изменения формул для обновления допустимости "Qty"
            Config.PipeSettings.QuantityFormula.CollectionChanged += (s, e) => 
            {
                // Each added quantity entry gets a handler so that editing its fields also
                // refreshes the flags; the call after the loop covers add, remove and move.
                if (e.NewItems != null) foreach (QuantityFormulaEntry i in e.NewItems) i.PropertyChanged += (s2, e2) => UpdateUsageFlags();
                UpdateUsageFlags();
            };

            // Same wiring for the duct quantity formula; these handlers attach to whichever Config
            // is current, so a reset Config gets its own set.
            Config.DuctSettings.QuantityFormula.CollectionChanged += (s, e) => 
            {
                if (e.NewItems != null) foreach (QuantityFormulaEntry i in e.NewItems) i.PropertyChanged += (s2, e2) => UpdateUsageFlags();
                UpdateUsageFlags();
            };
        }

        private void SetPipesDefaults()
        {
            // Гарантируем наличие шаблона в формулах для каждого доступного типа труб
            foreach (var pipeType in AvailablePipeTypes)
            {
                // A type counts as missing when it has no key or an empty list, so a non-empty
                // formula is never overwritten, while an emptied one is reseeded on the next load.
                if (!Config.PipeSettings.NamingFormulas.ContainsKey(pipeType) || Config.PipeSettings.NamingFormulas[pipeType].Count == 0)
                {
                    var list = new ObservableCollection<NamingFormulaEntry>();
                    var srcFormula = Config.PipeSettings.DefaultNamingFormula;
                    // The template is chosen by a case-insensitive substring match on the type
                    // key. For example, "Трубы: Сталь Ду х Стенка" does not contain "Днар х
                    // Стенка" but does match "Ду х Стенка", so it gets DefaultNamingFormula_Du; a
                    // name matching neither uses DefaultNamingFormula.
                    if (pipeType.IndexOf("Днар х Стенка", StringComparison.OrdinalIgnoreCase) >= 0)
                        srcFormula = Config.PipeSettings.DefaultNamingFormula_Dnar;
                    else if (pipeType.IndexOf("Ду х Стенка", StringComparison.OrdinalIgnoreCase) >= 0)
                        srcFormula = Config.PipeSettings.DefaultNamingFormula_Du;
                    
                    foreach (var def in srcFormula)
                    {
                        // Template entries naming a parameter absent from AvailablePipeParams are
                        // dropped; "{Толщина стенки}" always passes because PopulatePipeParameters
                        // adds it whenever pipes exist.
                        if (AvailablePipeParams.Any(x => x.Name == def.ParamName))
                        {
                            // Fresh entries are created so later edits in the window change only
                            // this type's list, never the template entries it was copied from.
                            list.Add(new NamingFormulaEntry { ParamName = def.ParamName, ExampleValue = def.ExampleValue, Prefix = def.Prefix, Suffix = def.Suffix });
                        }
                    }
                    Config.PipeSettings.NamingFormulas[pipeType] = list;
                }
            }
        }

        private void SetDuctDefaults()
        {
            // Гарантируем наличие шаблона в формулах для каждого доступного типа воздуховодов
            foreach (var ductType in AvailableDuctTypes)
            {
                if (!Config.DuctSettings.NamingFormulas.ContainsKey(ductType) || Config.DuctSettings.NamingFormulas[ductType].Count == 0)
                {
                    var list = new ObservableCollection<NamingFormulaEntry>();
                    var srcFormula = Config.DuctSettings.DefaultNamingFormula;
                    // The checks run in order, so a name containing both "Круглы" and "Пластик"
                    // gets the round template, and the plastic template is used only when neither
                    // shape word is found.
                    if (ductType.IndexOf("Круглы", StringComparison.OrdinalIgnoreCase) >= 0)
                        srcFormula = Config.DuctSettings.DefaultNamingFormula_Round;
                    else if (ductType.IndexOf("Прямоугольн", StringComparison.OrdinalIgnoreCase) >= 0)
                        srcFormula = Config.DuctSettings.DefaultNamingFormula_Rect;
                    else if (ductType.IndexOf("Пластик", StringComparison.OrdinalIgnoreCase) >= 0)
                        srcFormula = Config.DuctSettings.DefaultNamingFormula_Plastic;
                    
                    foreach (var def in srcFormula)
                    {
                        // Same filter as for pipes; both duct placeholders are in
                        // AvailableDuctParams, so template entries naming them are kept.
                        if (AvailableDuctParams.Any(x => x.Name == def.ParamName))
                        {
                            list.Add(new NamingFormulaEntry { ParamName = def.ParamName, ExampleValue = def.ExampleValue, Prefix = def.Prefix, Suffix = def.Suffix });
                        }
                    }
                    Config.DuctSettings.NamingFormulas[ductType] = list;
                }
            }
        }

        /// <summary>
        /// Builds both pipe parameter lists from one sample pipe. Names from the instance and its
        /// type are merged, deduplicated and sorted, while the numeric list takes only instance
        /// parameters recognised as length or surface area.
        /// </summary>
        private void PopulatePipeParameters(Document doc, Pipe pipe)
        {
            var instProps = new HashSet<string>();
            var typeProps = new HashSet<string>();
            
            // Запоминаем числовые параметры экземпляра и их принадлежность к площади
            var instIsAreaMap = new Dictionary<string, bool>();
            
            // Параметры экземпляра
            foreach (Parameter p in pipe.Parameters)
            {
                if (p.Definition != null)
                {
                    instProps.Add(p.Definition.Name);
                    // Only built-in definitions are tested, so a shared or project parameter is
                    // listed by name but never becomes a quantity candidate.
                    if (p.Definition is InternalDefinition def)
                    {
                        // The stored value is IsArea: false for curve length and true for surface
                        // area, so quantity entries know whether they measure linear or area
                        // units.
                        if (def.BuiltInParameter == BuiltInParameter.CURVE_ELEM_LENGTH)
                            instIsAreaMap[p.Definition.Name] = false;
                        else if (def.BuiltInParameter == BuiltInParameter.RBS_CURVE_SURFACE_AREA)
                            instIsAreaMap[p.Definition.Name] = true;
                    }
                }
            }
            
            // Параметры типа (из Type Properties)
            var pipeType = doc.GetElement(pipe.GetTypeId()) as ElementType;
            if (pipeType != null)
            {
                foreach (Parameter p in pipeType.Parameters)
                {
                    if (p.Definition != null)
                    {
                        typeProps.Add(p.Definition.Name);
                    }
                }
            }
            
            // Added before the sorted names so this placeholder stays first in the list; it is not
            // read from the element.
            AvailablePipeParams.Add(new ParameterItem { Name = "{Толщина стенки}" });
            
            // Все доступные параметры для альбома (из обоих контекстов)
            var allParams = new HashSet<string>();
            // The HashSet merges a name present on both the instance and the type into a single
            // entry.
            foreach (var name in instProps) allParams.Add(name);
            foreach (var name in typeProps) allParams.Add(name);
            
            // OrderBy on strings uses the current culture's comparison.
            foreach (var name in allParams.OrderBy(n => n))
            {
                AvailablePipeParams.Add(new ParameterItem { Name = name });
            }
            
            // Параметры для пользовательских формул
            var allNumeric = new Dictionary<string, bool>();
            // The map is copied unchanged, so there are at most two numeric entries, one for each
            // recognised built-in parameter.
            foreach (var kv in instIsAreaMap)
                allNumeric[kv.Key] = kv.Value;
            
            // Сортируем и добавляем в список выбора формул
            foreach (var kv in allNumeric.OrderBy(kv => kv.Key))
            {
                AvailablePipeNumericParams.Add(new ParameterItem { Name = kv.Key, IsArea = kv.Value });
            }
        }

        /// <summary>
        /// Produces one key per distinct type name. For example, fifty pipes of two types named A
        /// and B give "Трубы: A" and "Трубы: B", sorted, followed by "Трубы: ".
        /// </summary>
        private void PopulatePipeTypes(List<Pipe> pipes)
        {
            var typesSet = new HashSet<string>();
            foreach (var p in pipes)
            {
                var type = p.Document.GetElement(p.GetTypeId()) as ElementType;
                if (type != null)
                {
                    // A missing type-name parameter or a null value yields "", producing the key
                    // "Трубы: "; that is why the default entry below is checked for before being
                    // added.
                    var name = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)?.AsString() ?? "";
                    typesSet.Add($"Трубы: {name}");
                }
            }
            
            foreach (var t in typesSet.OrderBy(t => t))
                AvailablePipeTypes.Add(t);
            
            // Всегда добавляем вариант по умолчанию
            if (!AvailablePipeTypes.Contains("Трубы: ")) AvailablePipeTypes.Add("Трубы: ");
        }

        /// <summary>
        /// Mirrors PopulatePipeParameters for one sample duct, with two placeholders placed first;
        /// with a null duct only the placeholders are added and the numeric list stays empty.
        /// </summary>
        private void PopulateDuctParameters(Document doc, Duct duct, FamilyInstance fitting)
        {
            AvailableDuctParams.Add(new ParameterItem { Name = "{Толщина стенки}" });
            AvailableDuctParams.Add(new ParameterItem { Name = "{Класс герметичности}" });
            
            var instProps = new HashSet<string>();
            var typeProps = new HashSet<string>();
            var instIsAreaMap = new Dictionary<string, bool>();
            
            // Параметры экземпляра и типа из Duct
            if (duct != null)
            {
                foreach (Parameter p in duct.Parameters)
                {
                    if (p.Definition != null)
                    {
                        instProps.Add(p.Definition.Name);
                        if (p.Definition is InternalDefinition def)
                        {
                            if (def.BuiltInParameter == BuiltInParameter.CURVE_ELEM_LENGTH)
                                instIsAreaMap[p.Definition.Name] = false;
                            else if (def.BuiltInParameter == BuiltInParameter.RBS_CURVE_SURFACE_AREA)
                                instIsAreaMap[p.Definition.Name] = true;
                        }
                    }
                }
                
                var ductType = doc.GetElement(duct.GetTypeId()) as ElementType;
                if (ductType != null)
                {
                    foreach (Parameter p in ductType.Parameters)
                    {
                        if (p.Definition != null)
                        {
                            typeProps.Add(p.Definition.Name);
                        }
                    }
                }
            }
            
            var allParams = new HashSet<string>();
            foreach (var name in instProps) allParams.Add(name);
            foreach (var name in typeProps) allParams.Add(name);
            
            foreach (var name in allParams.OrderBy(n => n))
            {
                AvailableDuctParams.Add(new ParameterItem { Name = name });
            }
            
            // Параметры для пользовательских формул
            var allNumeric = new Dictionary<string, bool>();
            // As for pipes, there are at most two numeric candidates here: length and surface
            // area.
            foreach (var kv in instIsAreaMap) allNumeric[kv.Key] = kv.Value;
            
            foreach (var kv in allNumeric.OrderBy(kv => kv.Key))
            {
                AvailableDuctNumericParams.Add(new ParameterItem { Name = kv.Key, IsArea = kv.Value });
            }
        }

        /// <summary>
        /// Same keying as PopulatePipeTypes with the "Воздуховоды: " prefix; the bare key is
        /// appended even when the list passed in is empty.
        /// </summary>
        private void PopulateDuctTypes(List<Duct> ducts)
        {
            var typesSet = new HashSet<string>();
            foreach (var d in ducts)
            {
                var type = d.Document.GetElement(d.GetTypeId()) as ElementType;
                if (type != null)
                {
                    var name = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)?.AsString() ?? "";
                    typesSet.Add($"Воздуховоды: {name}");
                }
            }
            
            foreach (var t in typesSet.OrderBy(t => t))
                AvailableDuctTypes.Add(t);
            
            if (!AvailableDuctTypes.Contains("Воздуховоды: ")) AvailableDuctTypes.Add("Воздуховоды: ");
        }

        /// <summary>
        /// Recomputes every IsAdded flag from scratch for both categories, so any single change can
        /// call it without tracking what changed. Naming flags follow only the selected type's
        /// formula; quantity flags follow the category-wide quantity formula.
        /// </summary>
        private void UpdateUsageFlags()
        {
            // If the current formula is null, the set is empty and every naming flag is cleared.
            var usedPipeNames = new HashSet<string>(CurrentNamingFormula?.Select(r => r.ParamName) ?? Enumerable.Empty<string>());
            foreach (var item in AvailablePipeParams)
                item.IsAdded = usedPipeNames.Contains(item.Name);
            
            var qtyPipeNames = new HashSet<string>(Config.PipeSettings.QuantityFormula.Select(r => r.ParamName));
            foreach (var item in AvailablePipeNumericParams)
                item.IsAdded = qtyPipeNames.Contains(item.Name);
            
            var usedDuctNames = new HashSet<string>(CurrentDuctNamingFormula?.Select(r => r.ParamName) ?? Enumerable.Empty<string>());
            foreach (var item in AvailableDuctParams)
                item.IsAdded = usedDuctNames.Contains(item.Name);

            var qtyDuctNames = new HashSet<string>(Config.DuctSettings.QuantityFormula.Select(r => r.ParamName));
            foreach (var item in AvailableDuctNumericParams)
                item.IsAdded = qtyDuctNames.Contains(item.Name);
        }

        /// <summary>
        /// Toolkit-generated hook, called after SelectedPipeType changes value; a null or empty
        /// value, as set by ResetSettings, is ignored and leaves the current formula in place.
        /// </summary>
        partial void OnSelectedPipeTypeChanged(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            
            // Обеспечиваем наличие списка форматов в настройках
            if (!Config.PipeSettings.NamingFormulas.ContainsKey(value))
            {
                // A key that was not seeded gets an empty list, so the dictionary lookup below
                // cannot throw.
                Config.PipeSettings.NamingFormulas[value] = new ObservableCollection<NamingFormulaEntry>();
            }
            
            // Подписываемся на изменения списка блоков текущей формулы
            if (CurrentNamingFormula != null)
            {
                // Handlers are detached from the outgoing list and its entries; otherwise
                // switching back to the same type later would attach a second handler to each
                // entry, and every edit would rebuild the preview twice.
                CurrentNamingFormula.CollectionChanged -= OnFormulaCollectionChanged;
                foreach (var rule in CurrentNamingFormula) rule.PropertyChanged -= RuleOnPropertyChanged;
            }
            
            // This is a reference assignment: the property now aliases the list stored inside
            // Config.
            CurrentNamingFormula = Config.PipeSettings.NamingFormulas[value];
            CurrentNamingFormula.CollectionChanged += OnFormulaCollectionChanged;
            foreach (var rule in CurrentNamingFormula) rule.PropertyChanged += RuleOnPropertyChanged;
            
            // Flags and preview are refreshed here directly, because a plain switch of lists
            // raises no collection event.
            UpdateUsageFlags();
            UpdatePreview();
        }

        /// <summary>
        /// Keeps entry subscriptions in step with the list. For Move, ObservableCollection reports
        /// the item in both NewItems and OldItems, so the handler is added and then removed and the
        /// count stays the same.
        /// </summary>
        private void OnFormulaCollectionChanged(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (NamingFormulaEntry item in e.NewItems)
                    item.PropertyChanged += RuleOnPropertyChanged;
            if (e.OldItems != null)
                foreach (NamingFormulaEntry item in e.OldItems)
                    item.PropertyChanged -= RuleOnPropertyChanged;
            UpdateUsageFlags();
            UpdatePreview();
        }

        /// <summary>
        /// Property edits on an entry, such as Prefix or ExampleValue, change only the preview, so
        /// the flags are not recomputed here.
        /// </summary>
        private void RuleOnPropertyChanged(object s, PropertyChangedEventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>
        /// Concatenates Prefix, ExampleValue and Suffix of each entry in list order, treating nulls
        /// as empty. For example, entries ("Труба ", "57", "х") and ("", "3.5", "") give "Труба
        /// 57х3.5".
        /// </summary>
        private void UpdatePreview()
        {
            var sb = new StringBuilder();
            if (CurrentNamingFormula != null)
            {
                foreach (var item in CurrentNamingFormula)
                {
                    sb.Append(item.Prefix ?? "");
                    sb.Append(item.ExampleValue ?? "");
                    sb.Append(item.Suffix ?? "");
                }
            }
            NamingPreview = sb.ToString();
        }

        /// <summary>
        /// Duct twin of OnSelectedPipeTypeChanged, with its own handler pair so duct edits refresh
        /// only NamingPreviewDuct.
        /// </summary>
        partial void OnSelectedDuctTypeChanged(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            
            // Обеспечиваем наличие списка форматов в настройках
            if (!Config.DuctSettings.NamingFormulas.ContainsKey(value))
            {
                Config.DuctSettings.NamingFormulas[value] = new ObservableCollection<NamingFormulaEntry>();
            }
            
            // Подписываемся на изменения списка блоков текущей формулы
            if (CurrentDuctNamingFormula != null)
            {
                CurrentDuctNamingFormula.CollectionChanged -= OnDuctFormulaCollectionChanged;
                foreach (var rule in CurrentDuctNamingFormula) rule.PropertyChanged -= DuctRuleOnPropertyChanged;
            }
            
            CurrentDuctNamingFormula = Config.DuctSettings.NamingFormulas[value];
            CurrentDuctNamingFormula.CollectionChanged += OnDuctFormulaCollectionChanged;
            foreach (var rule in CurrentDuctNamingFormula) rule.PropertyChanged += DuctRuleOnPropertyChanged;
            
            UpdateUsageFlags();
            UpdatePreviewDuct();
        }

        /// <summary>
        /// Same subscription bookkeeping as OnFormulaCollectionChanged, applied to the duct list.
        /// </summary>
        private void OnDuctFormulaCollectionChanged(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (NamingFormulaEntry item in e.NewItems)
                    item.PropertyChanged += DuctRuleOnPropertyChanged;
            if (e.OldItems != null)
                foreach (NamingFormulaEntry item in e.OldItems)
                    item.PropertyChanged -= DuctRuleOnPropertyChanged;
            UpdateUsageFlags();
            UpdatePreviewDuct();
        }

        private void DuctRuleOnPropertyChanged(object s, PropertyChangedEventArgs e)
        {
            UpdatePreviewDuct();
        }

        /// <summary>
        /// Same concatenation as UpdatePreview, over the duct formula.
        /// </summary>
        private void UpdatePreviewDuct()
        {
            var sb = new StringBuilder();
            if (CurrentDuctNamingFormula != null)
            {
                foreach (var item in CurrentDuctNamingFormula)
                {
                    sb.Append(item.Prefix ?? "");
                    sb.Append(item.ExampleValue ?? "");
                    sb.Append(item.Suffix ?? "");
                }
            }
            NamingPreviewDuct = sb.ToString();
        }

        /// <summary>
        /// Does nothing when no parameter is selected or the parameter is already in the current
        /// formula, so each name appears once per type. ExampleValue starts as the parameter name,
        /// so the preview shows the name until it is edited.
        /// </summary>
        [RelayCommand]
        private void AddNamingParam()
        {
            if (SelectedAvailablePipeItem == null || CurrentNamingFormula.Any(r => r.ParamName == SelectedAvailablePipeItem.Name)) return;
            
            CurrentNamingFormula.Add(new NamingFormulaEntry 
            { 
                ParamName = SelectedAvailablePipeItem.Name, 
                ExampleValue = SelectedAvailablePipeItem.Name
            });
        }

        /// <summary>
        /// Removal goes through the collection, so OnFormulaCollectionChanged detaches the entry
        /// and refreshes the flags and preview.
        /// </summary>
        [RelayCommand]
        private void RemoveNamingParam()
        {
            if (SelectedNamingEntry == null) return;
            CurrentNamingFormula.Remove(SelectedNamingEntry);
        }

        /// <summary>
        /// IndexOf returns -1 for an entry not in the list, which index &gt; 0 also rules out; the
        /// first entry cannot move up.
        /// </summary>
        [RelayCommand]
        private void MoveNamingUp()
        {
            if (SelectedNamingEntry == null) return;
            int index = CurrentNamingFormula.IndexOf(SelectedNamingEntry);
            if (index > 0) CurrentNamingFormula.Move(index, index - 1);
        }

        /// <summary>
        /// The bounds check excludes both -1 and the last index; for example, with three entries
        /// only indexes 0 and 1 can move down.
        /// </summary>
        [RelayCommand]
        private void MoveNamingDown()
        {
            if (SelectedNamingEntry == null) return;
            int index = CurrentNamingFormula.IndexOf(SelectedNamingEntry);
            if (index >= 0 && index < CurrentNamingFormula.Count - 1) CurrentNamingFormula.Move(index, index + 1);
        }

        /// <summary>
        /// Adds to the category-wide quantity formula, once per parameter name, copying IsArea from
        /// the numeric candidate; the handler from LoadProjectData then hooks the entry and updates
        /// the flags.
        /// </summary>
        [RelayCommand]
        private void AddQuantityParam()
        {
            if (SelectedAvailablePipeNumericItem == null || Config.PipeSettings.QuantityFormula.Any(r => r.ParamName == SelectedAvailablePipeNumericItem.Name)) return;
            
            Config.PipeSettings.QuantityFormula.Add(new QuantityFormulaEntry
            {
                ParamName = SelectedAvailablePipeNumericItem.Name,
                IsArea = SelectedAvailablePipeNumericItem.IsArea
            });
        }

        [RelayCommand]
        private void RemoveQuantityParam()
        {
            if (SelectedQuantityEntry == null) return;
            Config.PipeSettings.QuantityFormula.Remove(SelectedQuantityEntry);
        }
        
        /// <summary>
        /// Same bounds logic as MoveNamingUp, applied to the quantity list.
        /// </summary>
        [RelayCommand]
        private void MoveQuantityUp()
        {
            if (SelectedQuantityEntry == null) return;
            int index = Config.PipeSettings.QuantityFormula.IndexOf(SelectedQuantityEntry);
            if (index > 0) Config.PipeSettings.QuantityFormula.Move(index, index - 1);
        }

        [RelayCommand]
        private void MoveQuantityDown()
        {
            if (SelectedQuantityEntry == null) return;
            int index = Config.PipeSettings.QuantityFormula.IndexOf(SelectedQuantityEntry);
            if (index >= 0 && index < Config.PipeSettings.QuantityFormula.Count - 1) Config.PipeSettings.QuantityFormula.Move(index, index + 1);
        }
        
        /// <summary>
        /// The duct commands below follow the pipe commands exactly, each working on the duct
        /// collections and selections.
        /// </summary>
        [RelayCommand]
        private void AddDuctNamingParam()
        {
            if (SelectedAvailableDuctItem == null || CurrentDuctNamingFormula.Any(r => r.ParamName == SelectedAvailableDuctItem.Name)) return;
            
            CurrentDuctNamingFormula.Add(new NamingFormulaEntry 
            { 
                ParamName = SelectedAvailableDuctItem.Name, 
                ExampleValue = SelectedAvailableDuctItem.Name
            });
        }

        [RelayCommand]
        private void RemoveDuctNamingParam()
        {
            if (SelectedDuctNamingEntry == null) return;
            CurrentDuctNamingFormula.Remove(SelectedDuctNamingEntry);
        }

        [RelayCommand]
        private void MoveDuctNamingUp()
        {
            if (SelectedDuctNamingEntry == null) return;
            int index = CurrentDuctNamingFormula.IndexOf(SelectedDuctNamingEntry);
            if (index > 0) CurrentDuctNamingFormula.Move(index, index - 1);
        }

        [RelayCommand]
        private void MoveDuctNamingDown()
        {
            if (SelectedDuctNamingEntry == null) return;
            int index = CurrentDuctNamingFormula.IndexOf(SelectedDuctNamingEntry);
            if (index >= 0 && index < CurrentDuctNamingFormula.Count - 1) CurrentDuctNamingFormula.Move(index, index + 1);
        }

        /// <summary>
        /// Duct quantity entries are deduplicated by name and take IsArea from the candidate, as
        /// the pipe entries do.
        /// </summary>
        [RelayCommand]
        private void AddDuctQuantityParam()
        {
            if (SelectedAvailableDuctNumericItem == null || Config.DuctSettings.QuantityFormula.Any(r => r.ParamName == SelectedAvailableDuctNumericItem.Name)) return;
            
            Config.DuctSettings.QuantityFormula.Add(new QuantityFormulaEntry
            {
                ParamName = SelectedAvailableDuctNumericItem.Name,
                IsArea = SelectedAvailableDuctNumericItem.IsArea
            });
        }

        [RelayCommand]
        private void RemoveDuctQuantityParam()
        {
            if (SelectedDuctQuantityEntry == null) return;
            Config.DuctSettings.QuantityFormula.Remove(SelectedDuctQuantityEntry);
        }
        
        [RelayCommand]
        private void MoveDuctQuantityUp()
        {
            if (SelectedDuctQuantityEntry == null) return;
            int index = Config.DuctSettings.QuantityFormula.IndexOf(SelectedDuctQuantityEntry);
            if (index > 0) Config.DuctSettings.QuantityFormula.Move(index, index - 1);
        }

        [RelayCommand]
        private void MoveDuctQuantityDown()
        {
            if (SelectedDuctQuantityEntry == null) return;
            int index = Config.DuctSettings.QuantityFormula.IndexOf(SelectedDuctQuantityEntry);
            if (index >= 0 && index < Config.DuctSettings.QuantityFormula.Count - 1) Config.DuctSettings.QuantityFormula.Move(index, index + 1);
        }

        /// <summary>
        /// The config is saved before processing, so processing and later sessions see the same
        /// settings; the dialog appears after ProcessPipes returns.
        /// </summary>
        [RelayCommand]
        private void RunPipes()
        {
            _specService.SaveConfig(_uiApp.ActiveUIDocument.Document, Config, IsProjectSpecific);
            _specService.ProcessPipes(_uiApp.ActiveUIDocument.Document, Config);
            TaskDialog.Show("LorroFen", "Расчет труб завершен");
        }

        /// <summary>
        /// Uses the same Config as the pipe run; only the service method differs.
        /// </summary>
        [RelayCommand]
        private void RunPipeInsulation()
        {
            _specService.SaveConfig(_uiApp.ActiveUIDocument.Document, Config, IsProjectSpecific);
            _specService.ProcessPipeInsulation(_uiApp.ActiveUIDocument.Document, Config);
            TaskDialog.Show("LorroFen", "Расчет изоляции труб завершен");
        }

        /// <summary>
        /// Same save-then-process order, applied to ducts.
        /// </summary>
        [RelayCommand]
        private void RunDucts()
        {
            _specService.SaveConfig(_uiApp.ActiveUIDocument.Document, Config, IsProjectSpecific);
            _specService.ProcessDucts(_uiApp.ActiveUIDocument.Document, Config);
            TaskDialog.Show("LorroFen", "Расчет воздуховодов завершен");
        }

        /// <summary>
        /// Saves without processing, keeping the project-specific choice held in IsProjectSpecific.
        /// </summary>
        [RelayCommand]
        private void SaveSettings()
        {
            _specService.SaveConfig(_uiApp.ActiveUIDocument.Document, Config, IsProjectSpecific);
            TaskDialog.Show("LorroFen", "Настройки сохранены");
        }

        /// <summary>
        /// Nothing is saved here; the defaults reach storage only on a later save or run.
        /// </summary>
        [RelayCommand]
        private void ResetSettings()
        {
            Config = _specService.GetDefaultConfig();
            IsProjectSpecific = false;
            // Nulling both selections makes the assignments in LoadProjectData count as changes,
            // so the handlers rebind to the lists in the new Config even when the first type key
            // is the same as before.
            SelectedPipeType = null;
            SelectedDuctType = null;
            
            // Перезагружаем параметры, чтобы списки формул обновились
            LoadProjectData();
            
            TaskDialog.Show("LorroFen", "Настройки сброшены");
        }
    }
}
