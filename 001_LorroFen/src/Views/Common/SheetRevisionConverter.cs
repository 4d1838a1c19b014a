using System;
using System.Globalization;
using System.Windows.Data;
using LorroFen.Models.Common.ExportSheets;

namespace LorroFen.Views.Common
{
    /// <summary>
    /// Превращает ревизию листа в хвост его названия: " (A)"
    /// или пустую строку, если ревизии нет.
    /// </summary>
    public class SheetRevisionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, an empty revision or any other value type gives an empty string, e.g. revision
            // "B" gives " (B)".
            return value is SheetExportItem { Revision: { Length: > 0 } revision }
                ? $" ({revision})"
                : string.Empty;
        }

        /// <summary>
        /// One-way only: used for display.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
