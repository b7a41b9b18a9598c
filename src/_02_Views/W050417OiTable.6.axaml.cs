using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace QuaroDor._02_Views
{
    public partial class W050417OiTable : Window
    {

        private static class AtmCellTemplates
        {
            public static object BuildCallOiCell(W050417OiTable owner)
            {
                return BuildAtmCell(owner, "CallOi");
            }

            public static object BuildCallOiChangeCell(W050417OiTable owner)
            {
                return BuildAtmCell(owner, "CallOiChange");
            }

            public static object BuildPutOiCell(W050417OiTable owner)
            {
                return BuildAtmCell(owner, "PutOi");
            }

            public static object BuildPutOiChangeCell(W050417OiTable owner)
            {
                return BuildAtmCell(owner, "PutOiChange");
            }

            // ATM row ka badge: background converter se, text shared brush se
            private static Border BuildAtmCell(W050417OiTable owner, string textPath)
            {
                var border = new Border();
                border.Bind(Border.BackgroundProperty, new Binding("IsAtm")
                {
                    Converter = owner.FindResource("AtmBrushConverter") as IValueConverter
                });
                border.CornerRadius = new CornerRadius(5, 5, 5, 5);
                // Padding of 6 and 2 makes the badge 12 wider and 4 taller than its text.
                border.Padding = new Thickness(6, 2, 6, 2);
                border.HorizontalAlignment = HorizontalAlignment.Center;
                border.VerticalAlignment = VerticalAlignment.Center;

                var text = new TextBlock();
                border.Child = text;
                text.Bind(TextBlock.TextProperty, new Binding(textPath));
                // This brush is read once when the cell is built, not bound, so replacing the
                // Rajat resource later does not reach existing cells.
                text.Foreground = owner.FindResource("Rajat") as IBrush;
                text.HorizontalAlignment = HorizontalAlignment.Center;
                text.VerticalAlignment = VerticalAlignment.Center;

                return border;
            }
        }
    }
}
