using System.Globalization;

namespace QuaroDor._01_Classes;

public static class NumberUtils
{
    /// <summary>
    /// Parses a number written with invariant culture; anything else gives 0.
    /// </summary>
    public static double ParseOrZero(this string? text) =>
        double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
