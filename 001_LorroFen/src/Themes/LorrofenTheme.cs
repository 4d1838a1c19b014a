using System;
using System.Windows;

namespace LorroFen.Themes
{
    /// <summary>
    /// The add-in's look. An add-in has no App.xaml, so each window merges the theme dictionary into
    /// its own resources before InitializeComponent, and its XAML then resolves against it.
    /// </summary>
    public static class LorrofenTheme
    {
        private static readonly Uri Source =
            new Uri("pack://application:,,,/LorroFen;component/Themes/LorrofenTheme.xaml", UriKind.Absolute);

        public static void Apply(Window window)
        {
            window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = Source });
        }
    }
}
