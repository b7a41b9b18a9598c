using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;

namespace QuaroDor._02_Views;

public partial class W050413LimitStrategy : UserControl
{
    /// <summary>
    /// Maps a clicked section label to its page by the label's Name, so renaming a label in the
    /// XAML silently stops its navigation.
    /// </summary>
    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs e)
    {
        // Returns without navigating when no host is set or the sender is not a Label.
        if (_host is null || sender is not Label label) return;

        // A name not listed here falls through, and nothing opens.
        switch (label.Name)
        {
            case "Label02": await _host.ShowOnly(_host.HintsView); break;
            case "Label03": await _host.ShowOnly(_host.PurviewView); break;
            case "Label04": await _host.ShowOnly(_host.HighwayView); break;
            case "Label05": await _host.ShowOnly(_host.PerimeterView); break;
            case "Label06": await _host.ShowOnly(_host.BoundaryView); break;
            case "Label07": await _host.ShowOnly(_host.HindsightView); break;
            case "Label08": await _host.ShowOnly(_host.PortalView); break;
            case "Label09": await _host.ShowOnly(_host.BoxView); break;
            case "Label10": await _host.ShowOnly(_host.InsiderView); break;
            case "Label11": await _host.ShowOnly(_host.SpaceView); break;
            case "Label12": await _host.ShowOnly(_host.GateView); break;
            case "Label13": await _host.ShowOnly(_host.BorderView); break;
            case "Label15": await _host.ShowOnly(_host.SlopeView); break;
            case "Label16": await _host.ShowOnly(_host.HereafterView); break;
            case "Label17": await _host.ShowOnly(_host.ResurrectView); break;
        }
    }

    // ──────────── Top-bar ladder — Image01..Image09 navigation ────────────

    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e) => _ = HandleImagePointerPressedAsync(sender);

    /// <summary>
    /// Opens a main area for the clicked top-bar icon, keyed on the Image's Name, so these strings
    /// must match the XAML.
    /// </summary>
    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        // Returns when no host is set or the sender is not an Image.
        if (_host is null || sender is not Image img) return;

        switch (img.Name)
        {
            case "Image01": await _host.ShowOnly(_host.DashboardView); break;
            case "Image02": await _host.ShowOnly(_host.PerformanceView); break;
            case "Image03": await _host.ShowOnly(_host.RadarView); break;
            case "Image04": await _host.ShowOnly(_host.IndianView); break;
            case "Image05": await _host.ShowOnly(_host.JournalView); break;
            case "Image06": await _host.ShowOnly(_host.StrategiesView); break;
            case "Image07": await _host.ShowOnly(_host.OptionPricingView); break;
            case "Image08": await _host.ShowOnly(_host.GurukulView); break;
            case "Image09": await _host.ShowOnly(_host.SettingsView); break;
        }
    }
}
