/*
 * Window code-behind that only applies the theme before loading its markup.
 */
using System.Windows;
using LorroFen.Themes;

namespace LorroFen.Views.BIM;

public partial class MirrorFinderView : Window
{
    public MirrorFinderView()
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();
    }
}
