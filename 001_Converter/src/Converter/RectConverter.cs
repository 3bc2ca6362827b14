using ClCHand.wrapper;
using Microsoft.Win32;
using SlideConverter2Interface.wrapper;
using SlideIOModuleInterface.wrapper;
using SlideReaderTDHInterface.wrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.TextFormatting;
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Win32.SafeHandles;

namespace Converter
{
    /// <summary>
    /// Builds a rectangle at the origin from two bound sizes. For example, (200.0, 150.0) gives
    /// Rect(0, 0, 200, 150).
    /// </summary>
    public class RectConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Both values must be boxed doubles, or the cast throws. A binding that is not yet
            // resolved passes something else.
            double x = (double)values[0];
            double y = (double)values[1];
            
            // Rect throws ArgumentException for a negative width or height.
            return new System.Windows.Rect(0, 0, x, y);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
