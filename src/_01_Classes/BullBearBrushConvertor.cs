/*
 * Maps an interpretation string to a brush for a binding: "Long Build-Up" or "Short Covering" give
 * the "Harita" background, "Long Unwinding" or "Short Build-Up" give "Rakta", and any other text,
 * or a non-string value, keeps the "Vana" default. Each lookup falls back to a fixed brush when
 * the resource is not an IBrush.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace QuaroDor._01_Classes
{
    public class BullBearBrushConvertor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var interpretation = value as string;
            var returnType = parameter as string;
            var colorbg = Avalonia.Application.Current.Resources["Vana"] as IBrush ?? Brushes.Transparent;
            var colorfg = Avalonia.Application.Current.Resources["Rajat"] as IBrush ?? Brushes.Black;
            // Bull logic
            if (interpretation == "Long Build-Up" || interpretation == "Short Covering")
            {
                // It becomes long
                colorbg = Avalonia.Application.Current.Resources["Harita"] as IBrush ?? Brushes.DarkGreen;
            }
            // Bear logic
            else if (interpretation == "Long Unwinding" || interpretation == "Short Build-Up")
            {
                // It becomes short
                colorbg = Avalonia.Application.Current.Resources["Rakta"] as IBrush ?? Brushes.DarkRed;
            }

            // Only the exact parameter "Foreground" returns the "Rajat" brush, which never varies
            // with the interpretation.
            if (returnType == "Foreground")
                return colorfg;
            else
                return colorbg; // Default returns background color
        }

        /// <summary>
        /// One-way only: converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
