/*
 * Window whose constructor applies the theme, loads its markup and binds the given view model as
 * DataContext.
 */
using System.Windows;
using LorroFen.Themes;
using LorroFen.ViewModels.BIM;

namespace LorroFen.Views.BIM
{
    public partial class ClashResolverView : Window
    {
        public ClashResolverView(ClashResolverViewModel viewModel)
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
