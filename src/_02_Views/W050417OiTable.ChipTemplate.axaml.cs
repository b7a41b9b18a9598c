/*
 * Produces a data template that draws each item as a rounded, centered chip: text bound to one
 * path, inside a border whose background binds to another path through a converter found by
 * resource key.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace QuaroDor._02_Views;

public partial class W050417OiTable : Window
{

    private IDataTemplate CreateChipTemplate(string backgroundPath, string converterKey, string textPath)
    {
        // The lambda runs once per item, giving each its own controls, and the bindings resolve
        // against that item's data context.
        return new FuncDataTemplate<object>((item, _) =>
        {
            var text = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            // A missing resource, or one that is neither a brush nor a color, leaves the inherited
            // foreground.
            if (this.TryFindResource("Rajat", out var foreground))
            {
                if (foreground is IBrush brush)
                    text.Foreground = brush;
                else if (foreground is Color color)
                    text.Foreground = new SolidColorBrush(color);
            }

            var chip = new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = text
            };
            // Without a matching IValueConverter resource, the raw value at backgroundPath is used
            // unconverted.
            chip.Bind(Border.BackgroundProperty, new Binding(backgroundPath)
            {
                Converter = this.TryFindResource(converterKey, out var converter) ? converter as IValueConverter : null
            });
            return chip;
        });
    }
}
