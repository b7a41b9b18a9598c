/*
 * Pairs a date, which may be missing, with its profit-or-loss text.
 */
namespace QuaroDor._01_Classes;

public class UpdatePnL
{
    public string? Date { get; set; }
    public string PnL { get; set; } = string.Empty;
}
