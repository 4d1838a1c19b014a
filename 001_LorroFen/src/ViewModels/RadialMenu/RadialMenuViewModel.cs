/*
 * Shows up to four presets of commands as buttons arranged in a circle. Presets 0 to 2 come from
 * the config, and preset 3 is the frequent preset passed in. LoadPreset sorts the items by
 * SlotIndex and computes each button's top-left position on a ring. The commands switch presets,
 * store the chosen command id in SelectedCommandId and close the window through the supplied
 * action.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Config;

namespace LorroFen.ViewModels.RadialMenu
{
    public partial class RadialMenuViewModel : ObservableObject
    {
        /// <summary>
        /// Index 3 selects _frequentPreset, and indexes 0 to 2 select entries in _config.Presets.
        /// </summary>
        private const int FrequentPresetIndex = 3;

        private readonly RadialMenuConfig _config;
        private readonly RadialMenuPreset _frequentPreset;
        private readonly Action _closeWindowAction;

        [ObservableProperty]
        private ObservableCollection<RadialMenuItemVM> _items = new ObservableCollection<RadialMenuItemVM>();

        [ObservableProperty]
        private int _activePresetIndex;

        public bool IsPreset1Active => ActivePresetIndex == 0;
        public bool IsPreset2Active => ActivePresetIndex == 1;
        public bool IsPreset3Active => ActivePresetIndex == 2;
        public bool IsFrequentPresetActive => ActivePresetIndex == FrequentPresetIndex;

        public string SelectedCommandId { get; private set; }

        public RadialMenuViewModel(RadialMenuConfig config, RadialMenuPreset frequentPreset, Action closeWindowAction)
        {
            _config = config;
            // A null frequent preset is replaced by an empty named one, so index 3 always has a
            // preset to load.
            _frequentPreset = frequentPreset ?? new RadialMenuPreset { Name = "Часто используемые" };
            _closeWindowAction = closeWindowAction;
            // If the stored index is outside 0 to 3, LoadPreset returns at once and Items stays
            // empty.
            ActivePresetIndex = config.ActivePresetIndex;
            LoadPreset(ActivePresetIndex); 
        }

        partial void OnActivePresetIndexChanged(int value)
        {
            OnPropertyChanged(nameof(IsPreset1Active));
            OnPropertyChanged(nameof(IsPreset2Active));
            OnPropertyChanged(nameof(IsPreset3Active));
            OnPropertyChanged(nameof(IsFrequentPresetActive));
        }

        private void LoadPreset(int index)
        {
            if (index < 0 || index > FrequentPresetIndex) return;

            // The generated setter raises no change when the index is unchanged, so the four flags
            // are raised explicitly as well.
            ActivePresetIndex = index;
            OnPropertyChanged(nameof(IsPreset1Active));
            OnPropertyChanged(nameof(IsPreset2Active));
            OnPropertyChanged(nameof(IsPreset3Active));
            OnPropertyChanged(nameof(IsFrequentPresetActive));

            // For indexes 0 to 2, _config.Presets must hold at least index + 1 entries.
            var preset = (index == FrequentPresetIndex) ? _frequentPreset : _config.Presets[index];
            
            var items = preset.Items;
            var newItems = new ObservableCollection<RadialMenuItemVM>();

            if (items == null || items.Count == 0)
            {
                Items = newItems;
                return;
            }

            // The sort changes preset.Items itself, so the stored order becomes slot order too.
            items.Sort((a, b) => a.SlotIndex.CompareTo(b.SlotIndex));

            double radius = 102; 
            const double centerCoord = 175;
            double btnSize = 60;

            for (var i = 0; i < items.Count; i++)
            {
                // Buttons start at -90°, the top of the circle, and step 360/n degrees. For four
                // items, the first centre is at (175, 73), giving X=145 and Y=43 after subtracting
                // half the 60 button size; the second centre is at (277, 175), giving X=247 and
                // Y=145.
                var angle = (-90 + (360.0 / items.Count) * i) * Math.PI / 180.0;
                newItems.Add(new RadialMenuItemVM
                {
                    Config = items[i],
                    X = centerCoord + radius * Math.Cos(angle) - (btnSize / 2),
                    Y = centerCoord + radius * Math.Sin(angle) - (btnSize / 2)
                });
            }

            Items = newItems;
        }

        [RelayCommand]
        private void SwitchPreset(string indexStr)
        {
            // Non-numeric or out-of-range strings are ignored, and the current preset stays.
            if (int.TryParse(indexStr, out int index) && index >= 0 && index <= FrequentPresetIndex)
            {
                LoadPreset(index);
            }
        }

        [RelayCommand]
        private void ExecuteItem(RadialMenuItemConfig config)
        {
            // The window closes even when no command id is given, and SelectedCommandId then keeps
            // its earlier value, which is null if no command was chosen.
            if (config != null && !string.IsNullOrEmpty(config.CommandId))
            {
                SelectedCommandId = config.CommandId;
            }
            _closeWindowAction?.Invoke();
        }

        [RelayCommand]
        private void Close()
        {
            _closeWindowAction?.Invoke();
        }
    }
}
