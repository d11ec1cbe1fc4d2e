/*
 * Picks a brush for a ChannelStatus by looking up keys in the application's resource dictionary,
 * for one-way WPF bindings. Ready, Waiting and Error each get a highlight brush. Disabled, any
 * other enum value and any value that is not a ChannelStatus fall back to the Light38Brush entry.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using FenraNor.Models;

namespace FenraNor.Converters
{
    public class DataChannelStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var resources = Application.Current?.Resources;
            // Without a running Application there is no resource dictionary, so a fixed gray brush
            // is returned instead of a looked-up one.
            if (resources == null)
            {
                return Brushes.Gray;
            }

            SolidColorBrush brush;
            if (value is ChannelStatus status)
            {
                switch (status)
                {
                    case ChannelStatus.Ready:
                        // The as cast yields null when the entry is not a SolidColorBrush, and
                        // that null is returned as the converted value.
                        brush = resources["HighlightGreenBrush"] as SolidColorBrush;
                        break;
                    case ChannelStatus.Waiting:
                        brush = resources["HighlightOrangeBrush"] as SolidColorBrush;
                        break;
                    case ChannelStatus.Error:
                        brush = resources["HighlightRedBrush"] as SolidColorBrush;
                        break;
                    default:
                        brush = resources["Light38Brush"] as SolidColorBrush;
                        break;
                }
            }
            else
            {
                brush = resources["Light38Brush"] as SolidColorBrush;
            }


            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack throws, so bindings using this converter can only run one way.
            throw new NotImplementedException();
        }
    }
}
