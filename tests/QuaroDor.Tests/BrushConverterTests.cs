/*
 * Checks two brush converters taken from the application resources. Interpretation text maps to
 * named resource brushes, and a boolean picks either Vatika or a transparent brush.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using QuaroDor._01_Classes;
using Xunit;

namespace QuaroDor.Tests;

public class BrushConverterTests
{
    [AvaloniaFact]
    public void BuildUpsAndUnwindingsTakeTheBullAndBearColours()
    {
        var converter = (BullBearBrushConvertor)Application.Current!.FindResource("BullBearBrushConverter")!;
        object Convert(string interpretation, string? parameter = null) =>
            converter.Convert(interpretation, typeof(IBrush), parameter!, CultureInfo.InvariantCulture);

        // Assert.Same compares references, so each result must be the resource object itself, not
        // an equal brush.
        Assert.Same(Application.Current.Resources["Harita"], Convert("Short Covering"));
        Assert.Same(Application.Current.Resources["Rakta"], Convert("Short Build-Up"));
        Assert.Same(Application.Current.Resources["Vana"], Convert("Neutral"));
        // Long Build-Up is checked only with the "Foreground" parameter, where it is expected to
        // yield Rajat.
        Assert.Same(Application.Current.Resources["Rajat"], Convert("Long Build-Up", "Foreground"));
    }

    [AvaloniaFact]
    public void OnlyTheAtmRowIsHighlighted()
    {
        var converter = (AtmBrushConverter)Application.Current!.FindResource("AtmBrushConverter")!;
        Assert.Same(Application.Current.Resources["Vatika"], converter.Convert(true, typeof(IBrush), null!, CultureInfo.InvariantCulture));
        Assert.Same(Brushes.Transparent, converter.Convert(false, typeof(IBrush), null!, CultureInfo.InvariantCulture));
    }
}
