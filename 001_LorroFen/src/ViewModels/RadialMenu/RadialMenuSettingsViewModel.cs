/*
 * Backs a settings window for a radial menu by editing one loaded config object and saving it
 * back. The constructor reads the config, shows the shortcut key under its display name, groups
 * the supplied command groups by tab name, and copies each of three presets into eight fixed slot
 * collections. Assign and ClearSlot swap slot objects inside those collections. SaveAndClose
 * writes the shortcut, the active preset index and the filled slots back into the same config,
 * saves it and closes the window. A separate list shows up to seven commands in the order the
 * usage stats service ranks them, and it is rebuilt after each reset or exclusion.
 */
using LorroFen.Config;
using LorroFen.Services.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace LorroFen.ViewModels.RadialMenu
{
    public partial class RadialMenuSettingsViewModel : ObservableObject
    {
        // Маппинг Virtual-Key в отображаемое имя: WPF выдаёт Key.Space как "Space",
        // но в интерфейсе показываем по-русски.
        private static readonly Dictionary<string, string> _displayToKey = new()
        {
            { "Пробел", "Space" }
        };

        /// <summary>
        /// This is the reverse of _displayToKey. A key missing from either map passes through
        /// unchanged, so only "Space" is renamed.
        /// </summary>
        private static readonly Dictionary<string, string> _keyToDisplay = new()
        {
            { "Space", "Пробел" }
        };

        private readonly IRadialMenuConfigService _configService;
        private readonly ICommandUsageStatsService _usageStatsService;
        private readonly ICommandDiscoveryService _discoveryService;
        /// <summary>
        /// This object is loaded once in the constructor and is changed and saved by SaveAndClose.
        /// Both read Presets at indexes 0, 1 and 2.
        /// </summary>
        private RadialMenuConfig _config;

        public ObservableCollection<FrequentCommandVM> FrequentSlots { get; } = new();
        [ObservableProperty]
        private ObservableCollection<RevitTabGroup> _tabGroups = new();

        [ObservableProperty]
        private RevitCommandGroup _selectedGroup;

        [ObservableProperty]
        private RevitCommandItem _selectedCommand;

        public ObservableCollection<RadialMenuItemConfig> Preset1Slots { get; } = new();
        public ObservableCollection<RadialMenuItemConfig> Preset2Slots { get; } = new();
        public ObservableCollection<RadialMenuItemConfig> Preset3Slots { get; } = new();

        [ObservableProperty]
        private RadialMenuItemConfig _selectedSlot;

        [ObservableProperty]
        private int _activePresetTabIndex;

        [ObservableProperty]
        private string _shortcutKey = string.Empty;

        [ObservableProperty]
        private string _shortcutModifiers = string.Empty;

        /// <summary>
        /// Indexes 0 to 2 map to a slot collection in GetActiveSlots, so a tab index of 3 or more
        /// disables assigning.
        /// </summary>
        public bool IsAssignEnabled => ActivePresetTabIndex < 3;

        public RadialMenuSettingsViewModel(
            IRadialMenuConfigService configService,
            List<RevitCommandGroup> availableGroups,
            ICommandUsageStatsService usageStatsService,
            ICommandDiscoveryService discoveryService)
        {
            _configService = configService;
            _usageStatsService = usageStatsService;
            _discoveryService = discoveryService;
            _config = _configService.GetConfig();

            // For example, a stored "Space" is shown as "Пробел", while any other stored key is
            // shown as it is.
            ShortcutKey = _keyToDisplay.TryGetValue(_config.ShortcutKey, out var keyDisplay)
                ? keyDisplay
                : _config.ShortcutKey;
            ShortcutModifiers = _config.ShortcutModifiers;

            ActivePresetTabIndex = _config.ActivePresetIndex;

            // GroupBy keeps tab names in first-seen order. For example, groups with tab names A,
            // B, A give tab A with two panels, followed by tab B.
            var tabs = availableGroups
                .GroupBy(g => g.TabName)
                .Select(g => new RevitTabGroup
                {
                    TabName = g.Key,
                    Panels = g.ToList()
                })
                .ToList();

            TabGroups = new ObservableCollection<RevitTabGroup>(tabs);

            // The presets are copied rather than bound, so edits stay in the slot collections
            // until SaveAndClose writes them back.
            LoadPresetSlots(_config.Presets[0].Items, Preset1Slots);
            LoadPresetSlots(_config.Presets[1].Items, Preset2Slots);
            LoadPresetSlots(_config.Presets[2].Items, Preset3Slots);

            LoadFrequentSlots();
        }

        private void LoadFrequentSlots()
        {
            FrequentSlots.Clear();
            int count = 0;
            // Commands that the discovery service cannot find are skipped and do not use up one of
            // the seven places. The title falls back to Name when Text is blank.
            foreach (var item in _usageStatsService.GetRanked())
            {
                // Only added entries are counted, so the loop stops after seven commands are
                // found.
                if (count >= 7) break;
                var cmd = _discoveryService.FindCommand(item.CommandId);
                if (cmd != null)
                {
                    FrequentSlots.Add(new FrequentCommandVM
                    {
                        CommandId = item.CommandId,
                        Title = string.IsNullOrWhiteSpace(cmd.Text) ? cmd.Name : cmd.Text,
                        IconBase64 = cmd.IconBase64,
                        Count = item.Count
                    });
                    count++;
                }
            }
        }

        [RelayCommand]
        private void ResetFrequent(FrequentCommandVM item)
        {
            if (item is null) return;
            // The whole list is reloaded because a reset can change the ranking and let another
            // command move in.
            _usageStatsService.ResetCount(item.CommandId);
            LoadFrequentSlots();
        }

        [RelayCommand]
        private void ExcludeFrequent(FrequentCommandVM item)
        {
            if (item is null) return;

            // The default button is No, so pressing Enter declines the exclusion.
            var confirm = MessageBox.Show(
                $"Команда «{item.Title}» больше никогда не будет учитываться в статистике и не сможет появиться в списке «Часто используемые», пока вы не очистите статистику вручную.\n\nИсключить эту команду?",
                "Исключение команды",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (confirm != MessageBoxResult.Yes) return;

            _usageStatsService.Exclude(item.CommandId);
            LoadFrequentSlots();
        }

        /// <summary>
        /// This always produces exactly eight slots, indexed 0 to 7. Stored items with a SlotIndex
        /// outside that range are dropped, and for a duplicate index the first match wins. Empty
        /// indexes get the title "Пусто" with no CommandId.
        /// </summary>
        private static void LoadPresetSlots(List<RadialMenuItemConfig> items, ObservableCollection<RadialMenuItemConfig> slots)
        {
            slots.Clear();
            for (int i = 0; i < 8; i++)
            {
                var existing = items.FirstOrDefault(x => x.SlotIndex == i);
                slots.Add(existing == null
                    ? new RadialMenuItemConfig { SlotIndex = i, Title = "Пусто" }
                    : new RadialMenuItemConfig
                    {
                        SlotIndex = i,
                        CommandId = existing.CommandId,
                        Title = existing.Title,
                        IconBase64 = existing.IconBase64
                    });
            }
        }

        private ObservableCollection<RadialMenuItemConfig> GetActiveSlots()
        {
            return ActivePresetTabIndex switch
            {
                0 => Preset1Slots,
                1 => Preset2Slots,
                2 => Preset3Slots,
                _ => null
            };
        }

        [RelayCommand]
        private void Assign()
        {
            // A negative tab index passes IsAssignEnabled, but GetActiveSlots returns null for it
            // and the method returns.
            if (SelectedSlot is null || SelectedCommand is null) return;
            var slots = GetActiveSlots();
            if (slots is null) return;
            // This gives -1 when the selected slot belongs to a preset other than the active one.
            int index = slots.IndexOf(SelectedSlot);
            if (index < 0) return;

            var replacement = new RadialMenuItemConfig
            {
                SlotIndex = SelectedSlot.SlotIndex,
                CommandId = SelectedCommand.CommandId,
                Title = string.IsNullOrWhiteSpace(SelectedCommand.Text) ? SelectedCommand.Name : SelectedCommand.Text,
                IconBase64 = SelectedCommand.IconBase64
            };

            // The old object is no longer in the collection after this line. SelectedSlot is moved
            // to the replacement so that a second Assign still finds it through IndexOf.
            slots[index] = replacement;
            SelectedSlot = replacement;
        }

        [RelayCommand]
        private void ClearSlot(RadialMenuItemConfig slot)
        {
            if (slot is null) return;
            // A slot found in neither of the first two presets is looked up in Preset3Slots, where
            // IndexOf returns -1 if it is absent there too. This works on any preset, not only the
            // active one.
            var slots = Preset1Slots.Contains(slot) ? Preset1Slots : (Preset2Slots.Contains(slot) ? Preset2Slots : Preset3Slots);
            int index = slots.IndexOf(slot);
            if (index < 0) return;

            var replacement = new RadialMenuItemConfig
            {
                SlotIndex = slot.SlotIndex,
                Title = "Пусто"
            };

            slots[index] = replacement;
            // The selection is kept on the same position by pointing it at the new empty slot.
            if (SelectedSlot == slot) SelectedSlot = replacement;
        }

        [RelayCommand]
        private void SaveAndClose(Window window)
        {
            // The display name is turned back into the key, so "Пробел" is stored as "Space".
            _config.ShortcutKey = _displayToKey.TryGetValue(ShortcutKey, out var storedKey) ? storedKey : ShortcutKey;
            _config.ShortcutModifiers = ShortcutModifiers;
            _config.ActivePresetIndex = ActivePresetTabIndex;

            // Only slots with a CommandId are stored, so cleared slots vanish from the config.
            // LoadPresetSlots recreates them from the missing indexes.
            _config.Presets[0].Items = Preset1Slots.Where(x => !string.IsNullOrEmpty(x.CommandId)).ToList();
            _config.Presets[1].Items = Preset2Slots.Where(x => !string.IsNullOrEmpty(x.CommandId)).ToList();
            _config.Presets[2].Items = Preset3Slots.Where(x => !string.IsNullOrEmpty(x.CommandId)).ToList();

            _configService.SaveConfig(_config);
            // With a null window, the config is still saved.
            window?.Close();
        }

        // Динамический сброс выбранного слота при смене вкладки пресетов
        partial void OnActivePresetTabIndexChanged(int value)
        {
            // The previous preset's slot is dropped so that Assign cannot act on it.
            // IsAssignEnabled is computed, so its change must be raised by hand.
            SelectedSlot = null;
            OnPropertyChanged(nameof(IsAssignEnabled));
        }
    }
}
