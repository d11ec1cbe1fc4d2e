/*
 * Converts a string to a Visibility for one-way bindings. Null or empty text collapses and any
 * other text shows, or the reverse when the parameter reads true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FenraNor.CustomControls
{
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter text must parse as a bool, such as "True", or bool.Parse throws. A
            // value that is not a string counts as empty.
            bool isInverse = (parameter != null) && bool.Parse(parameter.ToString());
            bool isEmpty = string.IsNullOrEmpty(value as string);

            if (isInverse) return (isEmpty ? Visibility.Visible : Visibility.Collapsed);
            else return (isEmpty ? Visibility.Collapsed : Visibility.Visible);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
