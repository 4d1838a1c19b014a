/*
 * Window that applies the theme, then passes each folder picked in its tree to the view model as
 * SelectedNode.
 */
using System.Windows;
using System.Windows.Controls;
using LorroFen.Themes;
using LorroFen.ViewModels.BIM;

namespace LorroFen.Views.BIM;

public partial class RevitServerBrowseView : Window
{
    public RevitServerBrowseView()
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();
    }

    private void FoldersTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A selection that is not an RsNodeViewModel, or a missing view model, is ignored.
        if (DataContext is RevitServerBrowseViewModel vm && e.NewValue is RsNodeViewModel node)
            vm.SelectedNode = node;
    }
}
