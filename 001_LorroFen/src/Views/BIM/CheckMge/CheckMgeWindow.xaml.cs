/*
 * Supplies the check window, which applies the app theme before loading its XAML, and two one-way
 * value converters that turn a check flag or a parameter status into a row background brush. Both
 * converters hand out shared static brushes and fall back to the same opaque default colour for
 * anything they do not recognise.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using LorroFen.Models.BIM.CheckMge;
using LorroFen.Themes;

namespace LorroFen.Views.BIM.CheckMge
{
    public partial class CheckMgeWindow : Window
    {
        public CheckMgeWindow()
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
        }
    }

    public class BoolToErrorBrushConverter : IValueConverter
    {
        /// <summary>
        /// Alpha 35 of 255 makes this a faint translucent tint over the row rather than a solid
        /// fill.
        /// </summary>
        private static readonly SolidColorBrush ErrorBrush = new SolidColorBrush(Color.FromArgb(35, 255, 107, 107));
        private static readonly SolidColorBrush NormalBrush = new SolidColorBrush(Color.FromRgb(37, 37, 38));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed true picks the error tint; false, null or any non-bool value gets the
            // normal brush.
            if (value is bool b && b) return ErrorBrush;
            return NormalBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class ParamStatusToBrushConverter : IValueConverter
    {
        private static readonly SolidColorBrush FilledBrush = new SolidColorBrush(Color.FromArgb(30, 78, 201, 176));
        private static readonly SolidColorBrush EmptyBrush = new SolidColorBrush(Color.FromArgb(35, 255, 107, 107));
        private static readonly SolidColorBrush MissingBrush = new SolidColorBrush(Color.FromArgb(30, 120, 120, 120));
        private static readonly SolidColorBrush DefaultBrush = new SolidColorBrush(Color.FromRgb(37, 37, 38));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Exists is tested first, so a missing parameter shows the missing tint even when
            // IsEmpty is also true; an empty parameter that exists gets the same tint as
            // ErrorBrush above.
            if (value is ParamStatus ps)
            {
                if (!ps.Exists) return MissingBrush;
                return ps.IsEmpty ? EmptyBrush : FilledBrush;
            }
            return DefaultBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
