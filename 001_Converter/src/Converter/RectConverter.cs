/*
 * Builds a Rect at the origin from two bound doubles, width first, e.g. 200 and 100 give
 * (0,0,200,100); converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Converter
{
    public class RectConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Each value must be a boxed double, or the cast throws.
            double x = (double)values[0];
            double y = (double)values[1];
            
            return new System.Windows.Rect(0, 0, x, y);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
