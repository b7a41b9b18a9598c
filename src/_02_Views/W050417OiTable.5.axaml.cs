using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using MongoDB.Bson;

namespace QuaroDor._02_Views;

public partial class W050417OiTable : Window
{
    // Badge cells of the open-interest grid: the row's ATM state colours the call and put columns,
    // the bias column is coloured by its own bullish/bearish value.
    private IDataTemplate CallOiCellTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildBadgeCell("IsAtm", "AtmBrushConverter", "CallOi"));

    private IDataTemplate CallOiChangeCellTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildBadgeCell("IsAtm", "AtmBrushConverter", "CallOiChange"));

    private IDataTemplate BiasCellTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildBadgeCell("Bias", "BullBearBrushConverter", "Bias"));

    private IDataTemplate PutOiCellTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildBadgeCell("IsAtm", "AtmBrushConverter", "PutOi"));

    private IDataTemplate PutOiChangeCellTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildBadgeCell("IsAtm", "AtmBrushConverter", "PutOiChange"));

    /// <summary>
    /// Builds a new badge for each cell. The bindings have no source, so they resolve against the
    /// cell's DataContext, which is the row item.
    /// </summary>
    private Control BuildBadgeCell(string backgroundPath, string converterKey, string textPath)
    {
        var border = new Border();
        // The converter is looked up from this window each time a cell is built. "as" gives null
        // when the key is missing or holds something other than a converter, and the binding then
        // runs unconverted.
        border.Bind(Border.BackgroundProperty, new Binding(backgroundPath)
        {
            Converter = this.FindResource(converterKey) as IValueConverter
        });
        border.CornerRadius = new CornerRadius(5);
        border.Padding = new Thickness(6, 2, 6, 2);
        // Centring keeps the badge sized to its text instead of stretching across the cell.
        border.HorizontalAlignment = HorizontalAlignment.Center;
        border.VerticalAlignment = VerticalAlignment.Center;

        var text = new TextBlock();
        border.Child = text;
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        text.Foreground = this.FindResource("Rajat") as IBrush;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;

        return border;
    }
}
