/*
 * Radial menu configuration: the shortcut key and modifiers stored as strings, an active preset
 * index, three named presets of menu items by default, and a separate top-level Items list that
 * has no default value.
 */
namespace LorroFen.Config;

public class RadialMenuPreset
{
    public string Name { get; set; } = string.Empty;

    public List<RadialMenuItemConfig> Items { get; set; } = [];
}

public class RadialMenuConfig
{
    /// <summary>Горячая клавиша вызова меню.</summary>
    public string ShortcutKey { get; set; } = "Space";

    public string ShortcutModifiers { get; set; } = "Ctrl";

    public int ActivePresetIndex { get; set; }

    public List<RadialMenuPreset> Presets { get; set; } =
    [
        new() { Name = "Пресет 1" },
        new() { Name = "Пресет 2" },
        new() { Name = "Пресет 3" }
    ];

    public List<RadialMenuItemConfig> Items { get; set; }
}
