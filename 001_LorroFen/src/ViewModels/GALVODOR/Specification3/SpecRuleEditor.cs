/*
 * Backs the rule editor panel for one node of a specification tree, which is either a whole
 * category or one type inside it. The constructor takes the node's shared CategoryRules, overview
 * and optional type, and Load resolves which rule object is shown and rebuilds every bound list
 * (name rows, quantity options, parameter palette, examples) from it. Each edit first checks
 * Editable, then writes into that rule object in place, recomputes the preview examples and calls
 * the owner's callback. Switching a type between its own and the inherited rule, or enabling a
 * disabled category, changes the shared CategoryRules and reloads the whole editor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using LorroFen.Core.Specification;
using LorroFen.Services.GALVODOR.Specification3;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Specification3
{
    /// <summary>
    /// Редактор правила выбранного узла: тип или категория.
    /// Правило типа переключается между своим и наследуемым через
    /// <see cref="CategoryRules.DetachType"/> / <see cref="CategoryRules.InheritType"/>.
    /// </summary>
    public sealed partial class SpecRuleEditor : ObservableObject
    {
        /// <summary>
        /// Serves two purposes: it is the rounding forced onto the Volume method, and the display
        /// precision of the volume base value in examples. SetMethod compares against it exactly to
        /// tell whether the step was set by the Volume switch.
        /// </summary>
        private const double VolumeRounding = 0.0001;   // объём в кубометрах: 0,01 даёт ноль на мелких деталях
        /// <summary>Шаги округления в порядке списка.</summary>
        private static readonly double[] RoundSteps = { 1, 0.1, 0.01, 0.001, 0.0001 };

        private readonly SpecSettings _settings;
        /// <summary>
        /// Shared rules of the category. Enabling the category and attaching or detaching type
        /// rules change this object, not a copy held by the editor.
        /// </summary>
        private readonly CategoryRules _rules;
        private readonly CategoryOverview _overview;
        /// <summary>
        /// Null when the node is a category. Every branch between type and category behaviour in
        /// this class tests this field.
        /// </summary>
        private readonly TypeOverview _type;
        /// <summary>
        /// Owner's notification, called after each change to the rules and always after the
        /// examples have been refreshed.
        /// </summary>
        private readonly Action _changed;

        /// <summary>
        /// Rule shown in the panel. For a type it is what CategoryRules.Resolve returns for the
        /// type's key; for a category it is the category's own rule. Every edit writes directly
        /// into this object.
        /// </summary>
        private SpecRule _rule;
        /// <summary>
        /// Row that receives palette picks; null means a pick appends a new row. BuildRows replaces
        /// it with the fresh item at the same index after each rebuild.
        /// </summary>
        private NameRowItem _selectedRow;

        /// <summary>Строки наименования.</summary>
        public ObservableCollection<NameRowItem> Rows { get; } = new ObservableCollection<NameRowItem>();

        /// <summary>Группы набора для вставки в наименование.</summary>
        public ObservableCollection<PaletteGroup> Palette { get; } = new ObservableCollection<PaletteGroup>();

        /// <summary>
        /// Palette filter text. The generated change hook rebuilds the palette on every keystroke.
        /// </summary>
        [ObservableProperty] private string _paletteFilter = string.Empty;

        partial void OnPaletteFilterChanged(string value) => BuildPalette();

        /// <summary>Способы вычисления количества.</summary>
        public ObservableCollection<SpecOption<QuantityMethod>> Methods { get; } = new ObservableCollection<SpecOption<QuantityMethod>>();

        /// <summary>Шаги округления.</summary>
        public ObservableCollection<SpecOption<double>> Rounds { get; } = new ObservableCollection<SpecOption<double>>();

        /// <summary>Сортаменты труб.</summary>
        public ObservableCollection<SpecOption<string>> Sortaments { get; } = new ObservableCollection<SpecOption<string>>();

        /// <summary>Режимы раскроя.</summary>
        public ObservableCollection<SpecOption<PieceMode>> PieceModes { get; } = new ObservableCollection<SpecOption<PieceMode>>();

        /// <summary>Числовые параметры элементов категории — исходные значения способа «Параметр».</summary>
        public ObservableCollection<string> NumericParameters { get; } = new ObservableCollection<string>();

        /// <summary>Примеры применения правила.</summary>
        public ObservableCollection<ExampleItem> Examples { get; } = new ObservableCollection<ExampleItem>();

        /// <summary>Переключатель источника правила выбранного типа.</summary>
        public ObservableCollection<SpecOption<bool>> InheritOptions { get; }

        /// <summary>
        /// InheritOptions must exist before Load runs, because SetOwn marks it. The toggle takes
        /// IsOwn as its initial selection and calls SetOwn when the user picks the other option.
        /// </summary>
        public SpecRuleEditor(SpecSettings settings, SpecTreeItem node, Action changed)
        {
            _settings = settings;
            _rules = node.Rules;
            _overview = node.Overview;
            _type = node.Type;
            _changed = changed;
            InheritOptions = SpecOptions.Create(
                new[]
                {
                    ("Как у категории", false, (string)null),
                    ("Своё правило", true, (string)null),
                },
                IsOwn,
                SetOwn);
            Load();
        }

        /// <summary>Категория открытого правила.</summary>
        public SpecCategory Category => _rules.Category;

        /// <summary>Хлебная крошка: для типа — «Категория › тип», для категории — «Категория».</summary>
        public string Crumb => _type == null
            ? "Категория"
            : SpecCategories.DisplayName(_rules.Category) + "  ›  тип";

        /// <summary>Заголовок в верхней карточке.</summary>
        public string Title => _type?.Name ?? SpecCategories.DisplayName(_rules.Category);

        /// <summary>Подпись под заголовком.</summary>
        public string Subtitle
        {
            get
            {
                // N0 formats the element count with the current culture's group separators and no
                // decimals.
                if (_type != null) return $"{_type.Count:N0} элем. в модели";
                // Counts the category's types that have no rule of their own. For example, 5 types
                // of which 2 have their own rule give "наследуют: 3 · со своим правилом: 2". The
                // second part is dropped when no type has its own rule.
                int inherit = _overview.Types.Count(t => !_rules.HasOwnRule(t.Key));
                int own = _overview.Types.Count - inherit;
                string text = "Правило по умолчанию для типов категории · наследуют: " + inherit;
                return own > 0 ? text + " · со своим правилом: " + own : text;
            }
        }

        /// <summary>Показывать переключатель источника: правило выбранного типа.</summary>
        public bool IsTypeNode => _type != null;

        /// <summary>Свои величины у типа. Для категории — всегда.</summary>
        public bool IsOwn => _type == null || _rules.HasOwnRule(_type.Key);

        /// <summary>Свои величины — можно менять.</summary>
        public bool Editable => IsOwn && _rules.Enabled;

        /// <summary>Только просмотр — наследуемое правило.</summary>
        public bool ReadOnly => !Editable;

        /// <summary>У типа нет своего правила — панель с кнопкой «Создать своё».</summary>
        public bool ShowInheritBanner => _type != null && !IsOwn && _rules.Enabled;

        /// <summary>Категория выключена — панель включения.</summary>
        public bool ShowDisabledBanner => !_rules.Enabled;

        /// <summary>Имя категории для панели выключенной категории.</summary>
        public string CategoryName => SpecCategories.DisplayName(_rules.Category);

        private void SetOwn(bool own)
        {
            // A category node always edits its own rule, so the toggle does nothing there.
            if (_type == null) return;
            // DetachType gives the type its own rule and InheritType returns it to the category.
            // The resolved rule object changes as a result, so Load must re-resolve _rule before
            // anything reads it again.
            if (own) _rules.DetachType(_type.Key);
            else _rules.InheritType(_type.Key);

            // The toggle is marked before the reload, so it shows the new source even though
            // SpecOptions.Create is not called again for it.
            SpecOptions.Mark(InheritOptions, own);
            Load();
            _changed();
        }

        /// <summary>
        /// Used by the inherit banner's button; it takes the same path as picking "Своё правило" in
        /// the toggle.
        /// </summary>
        [RelayCommand]
        private void MakeOwn() => SetOwn(true);

        [RelayCommand]
        private void EnableCategory()
        {
            // Enabling changes Editable and both banners. Load picks up these changes by raising
            // every property.
            _rules.Enabled = true;
            Load();
            _changed();
        }

        /// <summary>Загружает данные и перестраивает списки под выбранный узел.</summary>
        private void Load()
        {
            // The second output of Resolve is discarded; only the resolved rule is kept.
            _rule = _type != null
                ? _rules.Resolve(_type.Key, out _)
                : _rules.Rule;
            // Clearing the selection here makes BuildRows start with nothing selected, because
            // BuildRows restores the selection by index from this field.
            _selectedRow = null;

            BuildRows();
            BuildQuantity();
            BuildPalette();
            RefreshExamples();
            // An empty property name tells bindings that every property may have changed. This
            // covers Editable, the banners, the hints and the fill flags in one notification.
            OnPropertyChanged(string.Empty);
        }

        // --- Наименование --------------------------------------------------

        /// <summary>Включает запись наименования.</summary>
        public bool NameFill
        {
            get => _rule.Name.Fill;
            set
            {
                // In read-only mode, or when the value is unchanged, the setter returns before
                // touching the rule, so neither the notification nor the owner callback fires.
                if (!Editable || _rule.Name.Fill == value) return;
                _rule.Name.Fill = value;
                OnPropertyChanged(nameof(NameFill));
                RuleChanged();
            }
        }

        /// <summary>Куда пишется наименование.</summary>
        public string TargetName => _settings.TargetNameParameter;

        /// <summary>Куда пишется количество.</summary>
        public string TargetQuantity => _settings.TargetQuantityParameter;

        /// <summary>Подсказка над строками наименования.</summary>
        public string RowHint
        {
            get
            {
                if (!Editable) return "Только просмотр: правило наследуется от категории.";
                if (_selectedRow == null)
                    return "Щелчок по параметру справа добавляет строку. Пустое значение — строка пропускается вместе с префиксом и суффиксом.";
                return "Строка " + _selectedRow.Number + " выбрана — щелчок по параметру справа заменит её значение.";
            }
        }

        private void BuildRows()
        {
            Rows.Clear();
            // Items are rebuilt from scratch on every change. Each item carries its index, which
            // MoveRow and RemoveRow use as the position in the rule's list.
            for (int i = 0; i < _rule.Name.Rows.Count; i++)
            {
                var item = new NameRowItem(this, _rule.Name.Rows[i], i) { IsSelected = _selectedRow?.Index == i };
                // Выбор должен указывать на свежую строку с тем же индексом.
                if (item.IsSelected) _selectedRow = item;
                Rows.Add(item);
            }

            // The hint text depends on whether a row is selected, so it is raised after every
            // rebuild.
            OnPropertyChanged(nameof(RowHint));
        }

        /// <summary>Выбирает строку как место вставки параметра.</summary>
        internal void SelectRow(NameRowItem row)
        {
            if (!Editable) return;
            // Clicking the selected row again clears the selection; otherwise the clicked row
            // becomes the only selected one. Items are compared by reference because each rebuild
            // creates new ones.
            _selectedRow = ReferenceEquals(_selectedRow, row) ? null : row;
            foreach (NameRowItem item in Rows) item.IsSelected = ReferenceEquals(item, _selectedRow);
            OnPropertyChanged(nameof(RowHint));
            OnPropertyChanged(nameof(PaletteHint));
        }

        /// <summary>Сдвигает строку по порядку сборки.</summary>
        internal void MoveRow(NameRowItem row, int delta)
        {
            if (!Editable) return;
            List<NameRow> rows = _rule.Name.Rows;
            // Example: the row at index 1 with delta −1 moves to index 0, and a move past either
            // end is ignored. Removing first and then inserting at the target gives the right
            // position in both directions; index 0 with delta +1 ends up after the former second
            // row.
            int to = row.Index + delta;
            if (to < 0 || to >= rows.Count) return;
            rows.RemoveAt(row.Index);
            rows.Insert(to, row.Row);
            // The selection is dropped because the indices have shifted.
            _selectedRow = null;
            BuildRows();
            RuleChanged();
        }

        internal void RemoveRow(NameRowItem row)
        {
            if (!Editable) return;
            // Removes by the item's stored index, which matches the rule's list only until the
            // rows change, hence the immediate rebuild.
            _rule.Name.Rows.RemoveAt(row.Index);
            _selectedRow = null;
            BuildRows();
            RuleChanged();
        }

        /// <summary>
        /// Common tail of every edit: the examples are recomputed from the changed rule first, then
        /// the owner is notified.
        /// </summary>
        internal void RuleChanged()
        {
            RefreshExamples();
            _changed();
        }

        // --- Набор параметров ----------------------------------------------

        /// <summary>Подсказка над набором параметров.</summary>
        public string PaletteHint
        {
            get
            {
                if (!Editable) return "Недоступно: правило наследуется";
                return _selectedRow == null ? "Щелчок — добавить строку в наименование" : "Щелчок — заменить значение строки " + _selectedRow.Number;
            }
        }

        private void BuildPalette()
        {
            Palette.Clear();
            // Only the first sample supplies preview values; when there are no samples, every
            // value is empty.
            ElementSnapshot sample = Samples().FirstOrDefault();
            string filter = PaletteFilter.Trim();
            // The trimmed filter is matched as a case-insensitive substring under the current
            // culture; an empty filter keeps every item.
            bool Match(string name) => filter.Length == 0 || name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0;

            // Three groups in fixed order: type parameters, instance parameters, then the
            // category's computed values. The first two groups use the parameter name as the
            // description; computed values take theirs from ComputedDescriptions.
            var groups = new[]
            {
                ("ПАРАМЕТРЫ ТИПА", _overview.Parameters.Where(p => p.IsType)
                    .Select(p => Item(p.Name, false, p.Name))),
                ("ПАРАМЕТРЫ ЭКЗЕМПЛЯРА", _overview.Parameters.Where(p => !p.IsType)
                    .Select(p => Item(p.Name, false, p.Name))),
                ("ВЫЧИСЛЯЕМЫЕ LORROFEN", ComputedValues.For(_rules.Category)
                    .Select(n => Item(n, true, ComputedDescriptions.Of(n)))),
            };
            // The item lists are lazy queries, so Item runs here during filtering. A group with no
            // matching items is not added at all.
            foreach ((string title, IEnumerable<PaletteItem> items) in groups)
            {
                List<PaletteItem> filtered = items.Where(i => Match(i.Name)).ToList();
                if (filtered.Count > 0) Palette.Add(new PaletteGroup(title, filtered));
            }
            OnPropertyChanged(nameof(PaletteHint));

            PaletteItem Item(string name, bool computed, string description)
            {
                // Preview value: empty without a sample. Plain parameters are looked up by name in
                // the sample; computed ones are evaluated against the sample and the reference
                // data, with null turned into an empty string.
                string value = sample == null ? string.Empty
                    : !computed ? sample.Values.TryGetValue(name, out string v) ? v : string.Empty
                    : ComputedValues.Get(name, sample, _settings.References) ?? string.Empty;
                // Each item captures the Editable flag at build time and Pick as its click
                // handler, so the palette must be rebuilt whenever editability changes, which Load
                // does.
                return new PaletteItem(name, computed, value, description, Editable, Pick);
            }
        }

        /// <summary>Вставляет параметр: в выбранную строку либо новой строкой в конец.</summary>
        private void Pick(PaletteItem item)
        {
            if (!Editable) return;
            if (_selectedRow != null)
            {
                // With a row selected, only its parameter and computed flag are replaced; its
                // prefix and suffix stay.
                _selectedRow.Row.Parameter = item.Name;
                _selectedRow.Row.Computed = item.IsComputed;
            }
            else
            {
                // A new row gets an empty prefix if it is the first row and a single space
                // otherwise, so appended values come out separated by spaces. Its suffix is empty.
                _rule.Name.Rows.Add(new NameRow(_rule.Name.Rows.Count == 0 ? string.Empty : " ", item.Name, string.Empty, item.IsComputed));
            }
            // The rebuild keeps the selected row selected, because the selection is restored by
            // index.
            BuildRows();
            RuleChanged();
        }

        // --- Параметр количества -------------------------------------------

        /// <summary>Включает запись количества.</summary>
        public bool QuantityFill
        {
            get => _rule.Quantity.Fill;
            set
            {
                if (!Editable || _rule.Quantity.Fill == value) return;
                _rule.Quantity.Fill = value;
                OnPropertyChanged(nameof(QuantityFill));
                RuleChanged();
            }
        }

        /// <summary>Способ «Параметр».</summary>
        public bool IsParameterMethod => _rule.Quantity.Method == QuantityMethod.Parameter;

        /// <summary>Способ «По мерным длинам».</summary>
        public bool IsPiecesMethod => _rule.Quantity.Method == QuantityMethod.Pieces;

        /// <summary>Поле запаса имеет смысл для аддитивных способов.</summary>
        public bool ShowReserve => _rule.Quantity.Method == QuantityMethod.Length
            || _rule.Quantity.Method == QuantityMethod.Area
            || _rule.Quantity.Method == QuantityMethod.Volume
            || _rule.Quantity.Method == QuantityMethod.Parameter;

        /// <summary>Запас, %.</summary>
        public string Reserve
        {
            // Shown with up to two decimals in the current culture, so 12.5 appears as "12.5" with
            // that culture's decimal separator.
            get => _rule.Quantity.ReservePercent.ToString("0.##", CultureInfo.CurrentCulture);
            set
            {
                // Text that cannot be parsed is ignored without feedback, and the stored value
                // stays. Negative input is clamped to 0.
                if (!Editable || !TryParse(value, out double d)) return;
                _rule.Quantity.ReservePercent = Math.Max(0, d);
                RuleChanged();
            }
        }

        /// <summary>Множитель исходного значения.</summary>
        public string Factor
        {
            get => _rule.Quantity.Factor.ToString("0.####", CultureInfo.CurrentCulture);
            set
            {
                if (!Editable || !TryParse(value, out double d)) return;
                // Unlike the reserve, the factor is not clamped, so zero and negative values are
                // stored as entered.
                _rule.Quantity.Factor = d;
                RuleChanged();
            }
        }

        /// <summary>Числовой параметр способа «Параметр».</summary>
        public string SelectedNumericParameter
        {
            // An empty parameter is reported as null, so the selector shows no selection.
            get => string.IsNullOrEmpty(_rule.Quantity.Parameter) ? null : _rule.Quantity.Parameter;
            set
            {
                // Null coming from the selector is ignored, so the parameter cannot be cleared
                // from here.
                if (!Editable || value == null || value == _rule.Quantity.Parameter) return;
                _rule.Quantity.Parameter = value;
                OnPropertyChanged(nameof(SelectedNumericParameter));
                OnPropertyChanged(nameof(ParameterUnit));
                RuleChanged();
            }
        }

        /// <summary>Единица выбранного параметра.</summary>
        public string ParameterUnit
        {
            get
            {
                // Matches the name case-insensitively. The result is "—" when no parameter of the
                // category has that name, and "без единиц" when the matching parameter has no
                // unit.
                SpecParameterInfo p = _overview.Parameters.FirstOrDefault(x =>
                    string.Equals(x.Name, _rule.Quantity.Parameter, StringComparison.OrdinalIgnoreCase));
                return p == null ? "—" : p.Unit.Length > 0 ? p.Unit : "без единиц";
            }
        }

        /// <summary>Пояснение формулы под способом.</summary>
        public string MethodHint
        {
            get
            {
                QuantityRule q = _rule.Quantity;
                // True when the name contains the computed "Длина изделия" row. It only affects
                // the hint for the Pieces method in modes other than SingleLength.
                bool multi = _rule.Name.Rows.Any(r => r.Computed && r.Parameter == "Длина изделия");
                switch (q.Method)
                {
                    case QuantityMethod.Count: return "Каждый элемент — 1 шт.";
                    case QuantityMethod.Parameter: return "Количество = значение параметра × множитель × (1 + запас), в единицах параметра.";
                    case QuantityMethod.Pieces:
                        if (q.PieceMode == PieceMode.SingleLength) return "Участок набирается изделиями одной длины — одна позиция на элемент.";
                        return multi
                            ? "В наименовании есть «ƒ Длина изделия»: самая длинная позиция пишется в элемент, остальные длины — дополнительными позициями (служебные элементы по принципу «немоделируемых», в том инструменте не видны)."
                            : "Количество = число изделий на участок. Добавьте «ƒ Длина изделия» в наименование, чтобы разделить позиции по длинам.";
                    case QuantityMethod.Area: return AreaHint();
                    case QuantityMethod.Volume: return "Объём = π × (D + t) × t × длина способа «Длина»: на трубе — длина трубы, на фитинге — по геометрии детали. Округление ставится 0,0001: при 0,01 мелкая деталь обращается в ноль.";
                    default: return LengthHint();
                }
            }
        }

        private string LengthHint()
        {
            switch (_rules.Category)
            {
                case SpecCategory.PipeFitting: return "Длина детали по оси — чтобы учитывать фитинги в метрах трубы.";
                case SpecCategory.PipeInsulation: return "На трубе — длина трубы; на фитинге — по геометрии детали (отвод — сумма катетов внешнего угла).";
                default: return "Длина по оси.";
            }
        }

        private string AreaHint()
        {
            switch (_rules.Category)
            {
                case SpecCategory.DuctFitting: return "Площадь детали по граням за вычетом сечений присоединений.";
                case SpecCategory.DuctInsulation: return "По наружной поверхности изоляции; на фасонине — то же × k на раскрой («Справочники»).";
                case SpecCategory.PipeInsulation: return "π × (D + 2t) × длина; на фитинге — длина по геометрии детали.";
                default: return "Площадь поверхности.";
            }
        }

        private void BuildQuantity()
        {
            QuantityRule q = _rule.Quantity;

            Methods.Clear();
            // Base options shared by all categories. The third tuple item is a note, left null for
            // these options.
            var methodOptions = new List<(string, QuantityMethod, string)>
            {
                ("Длина, м", QuantityMethod.Length, null),
                ("Площадь, м²", QuantityMethod.Area, null),
                ("Штуки", QuantityMethod.Count, null),
            };
            // Volume is inserted before "Штуки" and only for pipe insulation. "По мерным длинам"
            // exists only for pipes, and "Значение параметра" is always last.
            if (_rules.Category == SpecCategory.PipeInsulation) methodOptions.Insert(2, ("Объём, м³", QuantityMethod.Volume, null));
            // The Pieces option is appended after "Штуки" and before the parameter option.
            if (_rules.Category == SpecCategory.Pipe) methodOptions.Add(("По мерным длинам", QuantityMethod.Pieces, null));
            methodOptions.Add(("Значение параметра", QuantityMethod.Parameter, null));
            foreach (SpecOption<QuantityMethod> m in SpecOptions.Create(methodOptions, q.Method, SetMethod))
                Methods.Add(m);

            Rounds.Clear();
            foreach (SpecOption<double> r in SpecOptions.Create(
                RoundSteps.Select(r => (r.ToString("0.####", CultureInfo.CurrentCulture), r, (string)null)),
                RoundSteps.OrderBy(r => Math.Abs(r - q.Rounding)).First(),
                SetRounding))
                Rounds.Add(r);

            Sortaments.Clear();
            SpecReferences refs = _settings.References;
            // If the stored sortament id is missing from the references and at least one sortament
            // exists, the rule is pointed at the first one. This writes into the rule during
            // loading without calling RuleChanged or the owner callback.
            if (refs.FindSortament(q.SortamentId) == null && refs.Sortaments.Count > 0) q.SortamentId = refs.Sortaments[0].Id;
            foreach (SpecOption<string> s in SpecOptions.Create(
                refs.Sortaments.Select(s => (s.Name, s.Id, s.Note)),
                q.SortamentId,
                SetSortament))
                Sortaments.Add(s);

            PieceModes.Clear();
            foreach (SpecOption<PieceMode> m in SpecOptions.Create(
                new[]
                {
                    ("Меньше обрезков", PieceMode.LeastWaste, "Сначала наименьший обрезок, затем меньше изделий: 9,5 м → 3000 ×3 + 500 ×1"),
                    ("Меньше стыков", PieceMode.LeastJoints, "Сначала меньше изделий, затем наименьший обрезок: 2,35 м → 3000 ×1"),
                    ("Одна длина", PieceMode.SingleLength, "Одна длина на участок, без дополнительных позиций: 9,5 м → 2000 ×5"),
                },
                q.PieceMode,
                SetPieceMode))
                PieceModes.Add(m);

            NumericParameters.Clear();
            // Only numeric parameters are offered as sources for the Parameter method.
            foreach (SpecParameterInfo p in _overview.Parameters.Where(p => p.IsNumeric))
                NumericParameters.Add(p.Name);
        }

        private void SetMethod(QuantityMethod method)
        {
            if (!Editable) return;
            // The previous method is kept so that leaving Volume can be detected below.
            QuantityMethod old = _rule.Quantity.Method;
            _rule.Quantity.Method = method;

            // On switching to Parameter with no source set, the code picks "Длина" if the category
            // has it, otherwise the first numeric parameter, otherwise an empty string.
            if (method == QuantityMethod.Parameter && string.IsNullOrEmpty(_rule.Quantity.Parameter))
                _rule.Quantity.Parameter = NumericParameters.FirstOrDefault(n => n == "Длина") ?? NumericParameters.FirstOrDefault() ?? string.Empty;

            // Объём округляется мельче, иначе мелкая деталь обращается в ноль.
            // При уходе со способа «Объём» шаг 0,0001 возвращается к 0,01.
            if (method == QuantityMethod.Volume && _rule.Quantity.Rounding > VolumeRounding)
            {
                _rule.Quantity.Rounding = VolumeRounding;
                SpecOptions.Mark(Rounds, VolumeRounding);
            }
            else if (old == QuantityMethod.Volume && _rule.Quantity.Rounding == VolumeRounding)
            {
                _rule.Quantity.Rounding = 0.01;
                SpecOptions.Mark(Rounds, 0.01);
            }

            // Every property that depends on the method is raised, because the method decides
            // which controls are visible and what the parameter selector shows.
            SpecOptions.Mark(Methods, method);
            OnPropertyChanged(nameof(IsParameterMethod));
            OnPropertyChanged(nameof(IsPiecesMethod));
            OnPropertyChanged(nameof(ShowReserve));
            OnPropertyChanged(nameof(SelectedNumericParameter));
            OnPropertyChanged(nameof(ParameterUnit));
            RuleChanged();
        }

        private void SetRounding(double step)
        {
            if (!Editable) return;
            _rule.Quantity.Rounding = step;
            // Marks the chosen step in the list so that the selection matches the stored value.
            SpecOptions.Mark(Rounds, step);
            RuleChanged();
        }

        private void SetSortament(string id)
        {
            if (!Editable) return;
            _rule.Quantity.SortamentId = id;
            SpecOptions.Mark(Sortaments, id);
            RuleChanged();
        }

        private void SetPieceMode(PieceMode mode)
        {
            if (!Editable) return;
            _rule.Quantity.PieceMode = mode;
            SpecOptions.Mark(PieceModes, mode);
            RuleChanged();
        }

        // --- Примеры -------------------------------------------------------

        /// <summary>Есть построчные примеры.</summary>
        public bool HasExamples => Examples.Count > 0;

        /// <summary>Примеров нет.</summary>
        public bool HasNoExamples => Examples.Count == 0;

        /// <summary>Снимки для примеров: элементы типа либо по одному от типов, наследующих правило категории.</summary>
        private IEnumerable<ElementSnapshot> Samples()
        {
            // A type node uses all of its own samples.
            if (_type != null) return _type.Samples;
            // For a category, takes the first sample of each type without its own rule, up to
            // three in total; types that have their own rule are skipped.
            List<ElementSnapshot> own = _overview.Types
                .Where(t => !_rules.HasOwnRule(t.Key))
                .Select(t => t.Samples.FirstOrDefault())
                .Where(s => s != null)
                .Take(3)
                .ToList();
            // If no inheriting type has a sample, falls back to the first three samples across all
            // types.
            return own.Count > 0 ? own : _overview.Types.SelectMany(t => t.Samples).Take(3);
        }

        /// <summary>Пересчитывает примеры по текущему правилу выбранного узла.</summary>
        public void RefreshExamples()
        {
            Examples.Clear();
            SpecReferences refs = _settings.References;
            foreach (ElementSnapshot e in Samples())
            {
                // План строим по правилу даже для выключенной категории.
                ElementPlan plan;
                bool wasEnabled = _rules.Enabled;
                // The enabled flag is forced on only around the planner call and restored in
                // finally, so an exception from Plan cannot leave the category enabled.
                _rules.Enabled = true;
                try
                {
                    plan = SpecPlanner.Plan(_settings, e);
                }
                finally
                {
                    _rules.Enabled = wasEnabled;
                }

                var reason = new List<string>();
                // In the category view, each example is labelled with its type name, because the
                // samples come from different types.
                if (_type == null) reason.Add("тип «" + e.TypeName + "»");
                if (plan.SkippedRows.Count > 0) reason.Add("пусто, строка пропущена: " + string.Join(", ", plan.SkippedRows));

                // Наименование: текст при одной строке или список строк с длинами при нескольких.
                string name;
                // Three cases: name writing is switched off; the plan has extra positions, which
                // are listed one per line with quantity and unit, the first marked as going into
                // the element and the rest as additional positions; or a single name.
                if (!_rule.Name.Fill)
                {
                    name = "наименование не заполняется";
                }
                else if (plan.Extras.Count > 0)
                {
                    name = string.Join("\n", plan.Lines.Select((l, i) =>
                        l.Name + "   — " + Fmt(l.Quantity ?? 0, 1) + " " + l.Unit + "  · " + (i == 0 ? "в элемент" : "доп. позиция")));
                }
                else
                {
                    // When the plan has a pieces result, exactly one line and a "Длина изделия"
                    // row, the count in pieces is appended to the name. Otherwise the plan's new
                    // name is shown, or a placeholder when that name is null.
                    name = plan.Pieces != null && plan.Lines.Count == 1 && _rule.Name.Rows.Any(r => r.Parameter == "Длина изделия")
                        ? plan.Lines[0].Name + "   — " + Fmt(plan.Lines[0].Quantity ?? 0, 1) + " шт"
                        : plan.NewName ?? "— пусто —";
                }

                Examples.Add(new ExampleItem(e.Id.ToString(CultureInfo.InvariantCulture), name, string.Join(" · ", reason), QuantityText(e, plan, refs)));
            }

            OnPropertyChanged(nameof(HasExamples));
            OnPropertyChanged(nameof(HasNoExamples));
            // MethodHint depends on the name rows, which may have just changed, so it is raised
            // together with the example flags.
            OnPropertyChanged(nameof(MethodHint));
        }

        /// <summary>Текст количества в примере — с исходным значением и коэффициентами.</summary>
        private string QuantityText(ElementSnapshot e, ElementPlan plan, SpecReferences refs)
        {
            QuantityRule q = _rule.Quantity;
            if (!q.Fill) return "количество не заполняется";
            // Keeps the first plan problem that does not start with one of three prefixes. It is
            // shown as fallback text when no quantity can be displayed.
            string warning = plan.Problems.FirstOrDefault(p => !p.StartsWith("«") && !p.StartsWith("Нет параметра «") && !p.StartsWith("Занят"));

            // Counting needs no base value or planned quantity, so a fixed text is returned.
            if (q.Method == QuantityMethod.Count) return "1 шт";

            if (q.Method == QuantityMethod.Pieces)
            {
                if (plan.Pieces == null) return warning ?? "нет данных для расчёта";
                string parts = string.Join(" + ", plan.Pieces.Parts.Select(p => $"{p.LengthMm:0} ×{p.Count}"));
                // The length is shown in metres with two decimals and the waste is converted from
                // millimetres, so a WasteMm of 500 shows as 0.50 m.
                return $"{Fmt(e.LengthM ?? 0, 0.01)} м → {parts} = {plan.Pieces.Count} шт · обрезок {Fmt(plan.Pieces.WasteMm / 1000d, 0.01)} м";
            }

            // Reserve and factor are folded into one weight. A 10 % reserve gives 1.1; with a
            // factor of 2 under the Parameter method it becomes 2.2, shown as " × 2.20".
            double weight = 1 + q.ReservePercent / 100;
            double? baseValue;
            string unit;
            if (q.Method == QuantityMethod.Parameter)
            {
                // The unit comes from the element's own value, not from the parameter list that
                // ParameterUnit reads.
                e.Numbers.TryGetValue(q.Parameter, out NumericValue n);
                baseValue = n?.Value;
                unit = n?.Unit ?? string.Empty;
                weight *= q.Factor;
            }
            else
            {
                // Base quantities come from QuantityCalculator using the reference data. Any
                // method other than Area or Volume falls through to length.
                baseValue = q.Method == QuantityMethod.Area ? QuantityCalculator.BaseArea(e, refs)
                    : q.Method == QuantityMethod.Volume ? QuantityCalculator.BaseVolume(e, refs)
                    : QuantityCalculator.BaseLength(e, refs);
                unit = q.Method == QuantityMethod.Area ? "м²" : q.Method == QuantityMethod.Volume ? "м³" : "м";
            }
            // Without a base value or a planned quantity, the text shows the kept warning or a
            // generic message instead.
            if (baseValue == null || plan.NewQuantity == null) return warning ?? "нет данных для расчёта";

            string prefix = q.Method == QuantityMethod.Parameter ? q.Parameter + " = " : string.Empty;
            // The weight is shown only when it differs from 1 by more than 1e-9, so a rule with no
            // reserve and factor 1 shows no multiplier.
            string factor = Math.Abs(weight - 1) > 1e-9 ? " × " + weight.ToString("0.00##", CultureInfo.CurrentCulture) : string.Empty;
            // The base value is shown with four decimals for volume and two otherwise, while the
            // result uses the rule's own rounding step.
            double shown = q.Method == QuantityMethod.Volume ? VolumeRounding : 0.01;
            // Replacing double spaces collapses the gaps left by empty parts and by the arrow's
            // padding. For example, "Длина = 12.50 м × 1.10 → 13.75 м" comes out with single
            // spaces.
            return (prefix + Fmt(baseValue.Value, shown) + " " + unit + factor + "  →  " + Fmt(plan.NewQuantity.Value, q.Rounding) + " " + unit).Replace("  ", " ").Trim();
        }

        /// <summary>Число с количеством знаков после запятой по шагу округления.</summary>
        private static string Fmt(double value, double step)
        {
            // A step between list entries falls to the next finer count: 0.005 gives 3 decimals,
            // and anything below 0.001 gives 4. The N format also adds group separators.
            int digits = step >= 1 ? 0 : step >= 0.1 ? 1 : step >= 0.01 ? 2 : step >= 0.001 ? 3 : 4;
            return value.ToString("N" + digits, CultureInfo.CurrentCulture);
        }

        private static bool TryParse(string text, out double value)
        {
            // Commas become dots and the text is parsed with the invariant culture, so "1,5" and
            // "1.5" both give 1.5. Null is treated as empty text and fails to parse.
            string normalized = (text ?? string.Empty).Replace(',', '.').Trim();
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
