namespace LorroFen.Config;

/// <summary>
/// One slot of a radial menu preset, stored in RadialMenuConfig.json. An empty slot has no CommandId
/// and the title "Пусто".
/// </summary>
public class RadialMenuItemConfig
{
    /// <summary>Position 0–7 on the circle, clockwise from the top.</summary>
    public int SlotIndex { get; set; }

    /// <summary>The ribbon item's id, as the usage tracker records it and the host posts it.</summary>
    public string CommandId { get; set; }

    public string Title { get; set; }

    /// <summary>PNG of the ribbon item's image, Base64.</summary>
    public string IconBase64 { get; set; }
}
