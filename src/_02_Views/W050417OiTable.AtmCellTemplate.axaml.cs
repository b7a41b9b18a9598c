/*
 * Builds a reusable table-cell template: each cell is a centered, padded rounded border whose
 * background comes from one property path through a window resource converter, wrapping a text
 * block bound to a second path. Because both bindings resolve against the row's data context, the
 * same method can serve several columns with different path pairs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using QuaroDor;

namespace QuaroDor._02_Views
{
    public partial class W050417OiTable : Window
    {
        // Cell template: a rounded badge whose background follows the ATM state of the row.
        private IDataTemplate CreateAtmCellTemplate(string atmPath, string valuePath)
        {
            // The factory runs for each realized cell; item and scope go unused, so the bindings
            // rely on the inherited DataContext.
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var border = new Border
                {
                    CornerRadius = new CornerRadius(5, 5, 5, 5),
                    Padding = new Thickness(6, 2, 6, 2),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // If the resource is missing or isn't an IValueConverter, the cast yields null and
                // the bound value goes to Background unconverted.
                border.Bind(Border.BackgroundProperty, new Binding(atmPath)
                {
                    Converter = this.FindResource("AtmBrushConverter") as IValueConverter
                });

                var textBlock = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                textBlock.Bind(TextBlock.TextProperty, new Binding(valuePath));
                // Foreground is looked up once per cell rather than bound, and a missing or
                // non-brush resource sets it to null.
                textBlock.Foreground = this.FindResource("Rajat") as IBrush;

                border.Child = textBlock;
                return border;
            });
        }
    }
}
