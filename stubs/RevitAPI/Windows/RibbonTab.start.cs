// Stand-in for the ribbon library of the host (AdWindows.dll): a ribbon tab's id and its shown,
// active and enabled states, which the add-in switches for its Plus tab.
namespace Autodesk.Windows
{
    public partial class RibbonTab
    {
        public string Id { get; set; }

        public bool IsVisible { get; set; } = true;

        public bool IsActive { get; set; }

        public bool IsEnabled { get; set; } = true;
    }
}
