/*
 * Two WPF value converters that show a list as one comma-separated string and parse edited text
 * back into a list. The string converter keeps entries as trimmed text; the double converter
 * formats and parses numbers with the binding's culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace LorroFen.Views.GALVODOR.Specification
{
    /// <summary>
    /// Конвертер привязки между List&lt;string&gt; и display-строкой через запятую.
    /// </summary>
    public class StringListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a List<string>, null included, is shown as an empty string.
            if (value is List<string> list)
                return string.Join(", ", list);
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Commas and semicolons both separate entries; empty pieces are dropped and the rest
            // trimmed, so "a, b;;c " gives [a, b, c]. A piece of spaces alone survives the split
            // and becomes an empty string.
            if (value is string str)
                return str.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                          .Select(x => x.Trim()).ToList();
            return new List<string>();
        }
    }

    /// <summary>
    /// Конвертер привязки между List&lt;double&gt; и display-строкой через запятую.
    /// </summary>
    public class DoubleListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is List<double> list)
                return string.Join(", ", list.Select(x => x.ToString(culture)));
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Entries that fail to parse become 0, and every 0 is then removed. In an invariant
            // culture, "1.5; x; 0; 2" therefore gives [1.5, 2], losing both the bad entry and the
            // real zero.
            if (value is string str)
                return str.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                          .Select(x => x.Trim())
                          .Select(x => double.TryParse(x, System.Globalization.NumberStyles.Any, culture, out var d) ? d : 0)
                          .Where(d => d != 0)
                          .ToList();
            return new List<double>();
        }
    }
}
