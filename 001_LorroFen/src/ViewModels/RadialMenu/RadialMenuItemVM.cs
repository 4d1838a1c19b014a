using LorroFen.Config;

namespace LorroFen.ViewModels.RadialMenu
{
    /// <summary>
    /// A button of the radial menu: its slot and the top-left corner on the menu's canvas.
    /// </summary>
    public class RadialMenuItemVM
    {
        public RadialMenuItemConfig Config { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }
}
