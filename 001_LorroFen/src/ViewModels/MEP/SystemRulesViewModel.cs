/*
 * Holds the item types for a list of system rules. SystemRuleItem is observable and derives its
 * pair flag and kind label from Pair, while KeywordItem and ProbeStep hold fixed strings.
 */
using LorroFen.Models.MEP;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.MEP
{
    /// <summary>
    /// Одно правило в списке: слово фильтра и, если это пара, слово выбираемой
    /// системы.
    /// </summary>
    public sealed partial class SystemRuleItem : ObservableObject
    {
        [ObservableProperty] private string _prefix = "";
        [ObservableProperty] private string _pair = "";
        [ObservableProperty] private int _number;
        [ObservableProperty] private bool _isUsed;
        [ObservableProperty] private bool _canMoveUp;
        [ObservableProperty] private bool _canMoveDown;

        /// <summary>
        /// A rule is a pair only when Pair has some non-whitespace text; "  " counts as a single
        /// rule.
        /// </summary>
        public bool IsPair => Pair.Trim().Length > 0;
        public string KindText => IsPair ? "пара" : "одна";

        /// <summary>
        /// IsPair and KindText are computed, so they get no notifications of their own; they are
        /// raised here so bindings follow edits to Pair.
        /// </summary>
        partial void OnPairChanged(string value)
        {
            OnPropertyChanged(nameof(IsPair));
            OnPropertyChanged(nameof(KindText));
        }
    }

    public sealed class KeywordItem
    {
        public KeywordItem(string value) { Value = value; }
        public string Value { get; }
    }

    public sealed class ProbeStep
    {
        public ProbeStep(string kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public string Kind { get; }
        public string Text { get; }
    }
}
