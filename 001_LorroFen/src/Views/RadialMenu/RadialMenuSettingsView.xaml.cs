using LorroFen.Themes;

namespace LorroFen.Views.RadialMenu;

/// <summary>
/// Settings of the radial menu: presets and their slots, the hot key, the frequent list. The view
/// model saves and closes the window through SaveAndCloseCommand.
/// </summary>
public partial class RadialMenuSettingsView
{
    public RadialMenuSettingsView()
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();
    }
}
