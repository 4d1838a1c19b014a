/*
 * Chip options whose selection is driven by their owner, not by the chip. Selecting a chip only
 * passes its value to the select callback; the owner stores the choice and calls SpecOptions.Mark,
 * which flags through SetSelected each option whose value equals the new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.GALVODOR.Specification3
{
    /// <summary>
    /// One choice rendered as a selectable chip.
    /// </summary>
    public sealed class SpecOption<T> : ObservableObject
    {
        private readonly Action<T> _select;
        private bool _isSelected;

        public SpecOption(string label, T value, Action<T> select, string? hint = null)
        {
            Label = label;
            Value = value;
            Hint = hint;
            _select = select;
        }

        public string Label { get; }
        public T Value { get; }
        public string? Hint { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The flag is not set here; it changes only when SetSelected runs, as Mark does.
                if (value && !_isSelected)
                {
                    _select(Value);
                    return;
                }

                // Clearing a selected chip is refused: re-raising the event makes the view read
                // true again, so a choice is left only by picking another.
                if (!value && _isSelected)
                {
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        internal void SetSelected(bool selected)
        {
            if (_isSelected == selected)
            {
                return;
            }

            _isSelected = selected;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public static class SpecOptions
    {
        public static ObservableCollection<SpecOption<T>> Create<T>(
            IEnumerable<(string Label, T Value, string? Hint)> items,
            T current,
            Action<T> select)
        {
            var result = new ObservableCollection<SpecOption<T>>();
            foreach (var (label, value, hint) in items)
            {
                var option = new SpecOption<T>(label, value, select, hint);
                // Default equality decides the match; several options equal to current would all
                // be marked.
                option.SetSelected(EqualityComparer<T>.Default.Equals(value, current));
                result.Add(option);
            }

            return result;
        }

        public static void Mark<T>(IEnumerable<SpecOption<T>> options, T current)
        {
            foreach (var option in options)
            {
                option.SetSelected(EqualityComparer<T>.Default.Equals(option.Value, current));
            }
        }
    }
}
