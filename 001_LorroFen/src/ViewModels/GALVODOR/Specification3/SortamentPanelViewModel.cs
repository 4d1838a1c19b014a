/*
 * Turns a pipe stock model into editable text and back: SortamentItem exposes a PipeSortament's
 * name, note and diameters, and each SortamentDiameterItem edits one SortamentDiameter's diameter
 * and list of lengths. Every edit writes straight into the model object and then calls the change
 * callback handed down from the owner. Numbers holds the text rules both share: comma or dot as
 * the decimal mark when reading, up to three decimals in current-culture notation when writing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using LorroFen.Core.Specification;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Specification3
{
    /// <summary>
    /// One diameter of a pipe's stock of lengths. An outer diameter shows as a
    /// plain number, a nominal one as <c>DN32</c>.
    /// </summary>
    public sealed class SortamentDiameterItem : ObservableObject
    {
        private readonly SortamentDiameter _d;
        private readonly Action _changed;

        public SortamentDiameterItem(SortamentDiameter d, Action changed)
        {
            _d = d;
            _changed = changed;
        }

        public SortamentDiameter Model => _d;

        public string Diameter
        {
            // An outer diameter wins when both are set; with neither set the text is empty.
            get => _d.OuterDiameterMm is { } o ? Numbers.Format(o)
                : _d.NominalDiameter is { } n ? "DN" + Numbers.Format(n)
                : string.Empty;
            set
            {
                var text = (value ?? string.Empty).Trim();
                // Text such as DN32 or "dn 32" (the remainder is trimmed by TryParse) sets the
                // nominal diameter and clears the outer one, so only one kind is stored at a time.
                if (text.StartsWith("DN", StringComparison.OrdinalIgnoreCase)
                    && Numbers.TryParse(text.Substring(2), out var nominal))
                {
                    _d.NominalDiameter = nominal;
                    _d.OuterDiameterMm = null;
                }
                else if (Numbers.TryParse(text, out var outer))
                {
                    _d.OuterDiameterMm = outer;
                    _d.NominalDiameter = null;
                }

                // Runs even when the text reads as neither form, in which case the model keeps its
                // previous diameter.
                _changed();
            }
        }

        public string Lengths
        {
            get => Numbers.FormatList(_d.LengthsMm);
            set
            {
                // ParseList normalizes the text: "3000; 1000 abc 1000 -5" becomes 1000 and 3000,
                // with unreadable, repeated and non-positive entries dropped and the rest sorted
                // ascending.
                _d.LengthsMm = Numbers.ParseList(value);
                // Raised so the box redisplays the normalized list instead of what was typed.
                OnPropertyChanged();
                _changed();
            }
        }
    }

    /// <summary>One pipe in a firm's stock — its lengths at each diameter.</summary>
    public sealed partial class SortamentItem : ObservableObject
    {
        private readonly Action _changed;

        public SortamentItem(PipeSortament model, Action changed)
        {
            Model = model;
            _changed = changed;
            // Every wrapper gets the same callback, so an edit at any depth reaches the owner.
            foreach (var d in model.Diameters)
            {
                Diameters.Add(new SortamentDiameterItem(d, changed));
            }
        }

        public PipeSortament Model { get; }

        /// <summary>
        /// Mirrors Model.Diameters in the same order; AddDiameter and RemoveDiameter change both
        /// lists so they stay aligned.
        /// </summary>
        public ObservableCollection<SortamentDiameterItem> Diameters { get; } = new();

        public string Name
        {
            get => Model.Name;
            set
            {
                Model.Name = value ?? string.Empty;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Summary));
                _changed();
            }
        }

        public string Note
        {
            get => Model.Note;
            set
            {
                Model.Note = value ?? string.Empty;
                _changed();
            }
        }

        public string Summary
        {
            get
            {
                var stock = Diameters.Select(d => d.Diameter).Where(d => d.Length > 0).ToList();
                static string Mark(string s) => s.StartsWith("DN", StringComparison.OrdinalIgnoreCase) ? s : "⌀" + s;
                // Example: diameters 110, 160 and 225 give "⌀110…225 · 3 типоразм."; only the
                // first entry gets the ⌀ mark, nominal ones keep their DN prefix, and first and
                // last follow list order, not size.
                return stock.Count == 0
                    ? "нет типоразмеров"
                    : $"{(stock.Count == 1 ? Mark(stock[0]) : Mark(stock.First()) + "…" + stock.Last())} · {stock.Count} типоразм.";
            }
        }

        [RelayCommand]
        private void AddDiameter()
        {
            // A new diameter starts with outer diameter 110 and three lengths, so it shows a value
            // at once.
            var d = new SortamentDiameter
            {
                OuterDiameterMm = 110,
                LengthsMm = new List<double> { 1000, 2000, 3000 },
            };
            Model.Diameters.Add(d);
            Diameters.Add(new SortamentDiameterItem(d, _changed));
            OnPropertyChanged(nameof(Summary));
            _changed();
        }

        [RelayCommand]
        private void RemoveDiameter(SortamentDiameterItem? item)
        {
            if (item == null)
            {
                return;
            }

            // Removes the model entry by reference, then its wrapper, and refreshes the summary.
            Model.Diameters.Remove(item.Model);
            Diameters.Remove(item);
            OnPropertyChanged(nameof(Summary));
            _changed();
        }
    }

    /// <summary>
    /// Shared number reading for the spec lists - one place decides what a typed
    /// number means, so the dialogs cannot disagree.
    /// </summary>
    internal static class Numbers
    {
        public static bool TryParse(string? text, out double value)
        {
            // Comma and dot both act as decimal marks, so "1,5" and "1.5" both read as 1.5;
            // NumberStyles.Float also accepts a sign and an exponent.
            var t = (text ?? string.Empty).Replace(',', '.').Trim();
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped; in a culture whose decimal mark is a
        /// comma or a dot, TryParse reads the result back unchanged.
        /// </summary>
        public static string Format(double value) => value.ToString("0.###", CultureInfo.CurrentCulture);

        /// <summary>A typed list of numbers: <c>1000; 2000; 3000</c>.</summary>
        public static List<double> ParseList(string? text) =>
            (text ?? string.Empty)
                .Split(new[] { ';', ' ', '\t', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(t => TryParse(t, out var v) ? v : double.NaN)
                .Where(v => !double.IsNaN(v) && v > 0)
                .Distinct()
                .OrderBy(v => v)
                .ToList();

        /// <summary>
        /// Joins with "; " so the text splits back through ParseList; the word list below splits
        /// only on semicolons, trims, and drops case-insensitive repeats while keeping first-seen
        /// order.
        /// </summary>
        public static string FormatList(IEnumerable<double> values) =>
            string.Join("; ", values.Select(Format));

        /// <summary>A typed list of words: <c>круглых; овальных</c>.</summary>
        public static List<string> ParseWords(string? text) =>
            (text ?? string.Empty)
                .Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
    }
}
