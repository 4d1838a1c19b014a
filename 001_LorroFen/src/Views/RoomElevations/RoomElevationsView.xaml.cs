using System.Windows;
using LorroFen.Themes;
using LorroFen.ViewModels.RoomElevations;

namespace LorroFen.Views.RoomElevations
{
    /// <summary>Окно «Развертки помещений»: помещения, стены, колонны, настройки и отчет.</summary>
    public partial class RoomElevationsView : Window
    {
        public RoomElevationsView(RoomElevationsViewModel viewModel)
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
