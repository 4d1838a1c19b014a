/*
 * Keeps an editable copy of the network tool settings for a settings form. The constructor copies
 * values from a NetworkToolsSettings, turns the rotation angle into text, and builds two order
 * options whose callback writes PickTargetFirst. Changing PickTargetFirst refreshes OrderHint and
 * re-marks the options, and editing the angle text refreshes AngleValid. ToSettings returns a new
 * settings object and keeps the current angle when the text is not a usable number.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LorroFen.Models.MEP;
using LorroFen.ViewModels.GALVODOR.Specification3;

namespace LorroFen.ViewModels.MEP
{
    public sealed partial class NetworkToolsSettingsViewModel : ObservableObject
    {
        public NetworkToolsSettingsViewModel(NetworkToolsSettings settings)
        {
            _pickTargetFirst = settings.PickTargetFirst;
            _repeat = settings.Repeat;
            _mergeSameSize = settings.MergeSameSize;
            // The angle is formatted in the current culture, so it may show a comma, such as
            // "22,5"; TryAngle accepts that form.
            _angleText = settings.RotateAngleDeg.ToString(System.Globalization.CultureInfo.CurrentCulture);
            OrderOptions = SpecOptions.Create(
                new[]
                {
                    ("Сначала — к чему присоединить", true, "Первым щелчком — элемент, который останется на месте"),
                    ("Сначала — что присоединить", false, "Первым щелчком — элемент, который сдвинется")
                },
                _pickTargetFirst,
                v => PickTargetFirst = v);
        }

        public ObservableCollection<SpecOption<bool>> OrderOptions { get; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(OrderHint))]
        private bool _pickTargetFirst;
        [ObservableProperty]
        private bool _repeat;
        [ObservableProperty]
        private bool _mergeSameSize;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(AngleValid))]
        private string _angleText;

        public string OrderHint => PickTargetFirst
            ? "1-й щелчок — труба или фитинг, который остаётся на месте; 2-й — элемент, который к нему подвинется."
            : "1-й щелчок — элемент, который подвинется; 2-й — тот, к которому его присоединить.";

        public bool AngleValid => TryAngle(out _);

        /// <summary>
        /// The option list is marked again whenever the flag changes, including when the options'
        /// own callback sets it, so the marking follows the current value.
        /// </summary>
        partial void OnPickTargetFirstChanged(bool value) => SpecOptions.Mark(OrderOptions, value);

        private bool TryAngle(out double value)
        {
            // A comma becomes a dot before an invariant-culture parse, so "22,5" and "22.5" both
            // give 22.5; null text is read as empty and fails, and a parsed 0 counts as invalid.
            return double.TryParse((AngleText ?? "").Replace(',', '.'),
                       System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out value)
                   && value != 0;
        }

        public NetworkToolsSettings ToSettings(NetworkToolsSettings current)
        {
            // Invalid or zero text does not throw: it falls back to current.RotateAngleDeg, so
            // "abc" keeps the existing angle.
            var angle = TryAngle(out var value) ? value : current.RotateAngleDeg;
            return new NetworkToolsSettings
            {
                PickTargetFirst = PickTargetFirst,
                Repeat = Repeat,
                MergeSameSize = MergeSameSize,
                RotateAngleDeg = angle
            };
        }
    }
}
