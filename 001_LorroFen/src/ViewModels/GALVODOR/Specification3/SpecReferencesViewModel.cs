/*
 * Exposes the reference tables of a SpecReferences object as text for binding and writes each edit
 * straight back into that object. Every wrapper and every text property calls the shared changed
 * callback after a write, so the owner learns of each edit. Numeric text goes through
 * Numbers.TryParse, and invalid input leaves the model untouched. The sortament view list is kept
 * in step with the model list by adding to and removing from both.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorroFen.Core.Specification;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Specification3
{
    /// <summary>Вкладка «Справочники»: таблицы толщин, ключевые слова, углы, k на раскрой, сортаменты.</summary>
    public sealed partial class SpecReferencesViewModel : ObservableObject
    {
        private readonly SpecReferences _refs;
        private readonly Action _changed;

        public SpecReferencesViewModel(SpecReferences refs, Action changed)
        {
            _refs = refs;
            _changed = changed;
            foreach (ThicknessStep step in refs.RoundThickness) RoundThickness.Add(new ThicknessStepItem(step, changed));
            foreach (ThicknessStep step in refs.RectangularThickness) RectangularThickness.Add(new ThicknessStepItem(step, changed));
            foreach (InsulationFittingFactor f in refs.InsulationFactors) InsulationFactors.Add(new FittingFactorItem(f, changed));
            foreach (PipeSortament s in refs.Sortaments) Sortaments.Add(new SortamentItem(s, changed));
            // Null when the reference object has no sortaments.
            SelectedSortament = Sortaments.FirstOrDefault();
        }

        public ObservableCollection<ThicknessStepItem> RoundThickness { get; } = new();
        public ObservableCollection<ThicknessStepItem> RectangularThickness { get; } = new();
        public ObservableCollection<FittingFactorItem> InsulationFactors { get; } = new();
        public ObservableCollection<SortamentItem> Sortaments { get; } = new();

        [ObservableProperty] private SortamentItem? _selectedSortament;

        public string SpecialMinThickness
        {
            get => Numbers.Format(_refs.SpecialMinThicknessMm);
            // An unparsable value is ignored without raising any notification, so the model keeps
            // its previous number.
            set { if (Numbers.TryParse(value, out var v)) { _refs.SpecialMinThicknessMm = v; _changed(); } }
        }

        public string SmokeSystemKeywords
        {
            // Shown joined with "; ". The setter rebuilds the list through Numbers.ParseWords and
            // reports a change on every write, even when the words are the same.
            get => string.Join("; ", _refs.SmokeSystemKeywords);
            set { _refs.SmokeSystemKeywords = Numbers.ParseWords(value); _changed(); }
        }

        public string FireInsulationKeywords
        {
            get => string.Join("; ", _refs.FireInsulationKeywords);
            set { _refs.FireInsulationKeywords = Numbers.ParseWords(value); _changed(); }
        }

        public string AirtightnessText
        {
            get => _refs.AirtightnessText;
            // Null is stored as empty text.
            set { _refs.AirtightnessText = value ?? string.Empty; _changed(); }
        }

        public string StandardAngles
        {
            get => Numbers.FormatList(_refs.StandardAngles);
            // Unlike the other setters, this one raises PropertyChanged, so the box re-reads the
            // text that Numbers.FormatList produces from the parsed list.
            set { _refs.StandardAngles = Numbers.ParseList(value); OnPropertyChanged(); _changed(); }
        }

        public string JointCost
        {
            get => Numbers.Format(_refs.JointCostMm);
            // Negative costs are clamped; for example, "-5" is stored as 0.
            set { if (Numbers.TryParse(value, out var v)) { _refs.JointCostMm = Math.Max(0, v); _changed(); } }
        }

        public string DecimalSeparator
        {
            get => _refs.DecimalSeparator;
            // Null or empty input is rejected, which keeps the current separator.
            set { if (!string.IsNullOrEmpty(value)) { _refs.DecimalSeparator = value; _changed(); } }
        }

        [RelayCommand]
        private void AddSortament()
        {
            // The id is a new GUID in the "N" format: 32 hex digits without hyphens.
            var model = new PipeSortament { Id = Guid.NewGuid().ToString("N"), Name = "Новый сортамент" };
            // The model is added first, so the new item wraps an object that is already in the
            // list. The new row is then selected and the change is reported.
            _refs.Sortaments.Add(model);
            var item = new SortamentItem(model, _changed);
            Sortaments.Add(item);
            SelectedSortament = item;
            _changed();
        }

        [RelayCommand]
        private void RemoveSortament(SortamentItem? item)
        {
            // The last sortament stays: the piece method needs one to choose from.
            if (item == null || Sortaments.Count <= 1) return;
            // Removes the sortament from both the model list and the view list, then selects the
            // first remaining one. Since at least two existed beforehand, one always remains.
            _refs.Sortaments.Remove(item.Model);
            Sortaments.Remove(item);
            SelectedSortament = Sortaments.FirstOrDefault();
            _changed();
        }
    }

    /// <summary>Строка таблицы толщин: до размера — толщина.</summary>
    public sealed class ThicknessStepItem : ObservableObject
    {
        private readonly ThicknessStep _step;
        private readonly Action _changed;

        public ThicknessStepItem(ThicknessStep step, Action changed)
        {
            _step = step;
            _changed = changed;
        }

        public string MaxSize
        {
            get => Numbers.Format(_step.MaxSizeMm);
            // Invalid text changes nothing here and sends no notification; a parsed value is
            // stored and reported through the shared callback.
            set { if (Numbers.TryParse(value, out var v)) { _step.MaxSizeMm = v; _changed(); } }
        }

        public string Thickness
        {
            get => Numbers.Format(_step.ThicknessMm);
            set { if (Numbers.TryParse(value, out var v)) { _step.ThicknessMm = v; _changed(); } }
        }
    }

    /// <summary>k на раскрой изоляции фасонной части для труб и воздуховодов.</summary>
    public sealed class FittingFactorItem : ObservableObject
    {
        private readonly InsulationFittingFactor _factor;
        private readonly Action _changed;

        public FittingFactorItem(InsulationFittingFactor factor, Action changed)
        {
            _factor = factor;
            _changed = changed;
        }

        /// <summary>
        /// Kind is read-only; only the two factors can be edited.
        /// </summary>
        public FittingKind Kind => _factor.Kind;

        public string PipeFactor
        {
            get => Numbers.Format(_factor.PipeFactor);
            set { if (Numbers.TryParse(value, out var v)) { _factor.PipeFactor = v; _changed(); } }
        }

        public string DuctFactor
        {
            get => Numbers.Format(_factor.DuctFactor);
            set { if (Numbers.TryParse(value, out var v)) { _factor.DuctFactor = v; _changed(); } }
        }
    }
}
