/*
 * A one-way binding converter that turns true into the application's "Vatika" brush and anything
 * else into a transparent brush.
 */
using System;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace QuaroDor._01_Classes
{
    public class AtmBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool atm && atm)
                return Application.Current?.Resources["Vatika"] as IBrush;
            return Brushes.Transparent;
        }
        /// <summary>
        /// Throws, so the converter suits only one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
    }
}
