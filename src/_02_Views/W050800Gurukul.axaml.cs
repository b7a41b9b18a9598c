/*
 * A tile page of nine images that act as navigation buttons for the host window. Each image gets a
 * zoom effect when the page is built. A press on an image asks the host set by SetHost to show the
 * matching view; until SetHost is called, presses do nothing.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050800Gurukul : UserControl
{
    private W050000Main? _host;

    public W050800Gurukul()
    {
        InitializeComponent();

        ZoomHelper.AttachZoomEffect(Image01, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image02, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image03, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image04, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image05, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image06, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image07, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image08, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image09, 1.2, 150);
    }

    public void SetHost(W050000Main host) => _host = host;

    /// <summary>
    /// This returns an already completed task, because the page has no data to load.
    /// </summary>
    public Task TriggerDataLoadAsync() => Task.CompletedTask;

    /// <summary>
    /// The navigation starts without being awaited, so the pointer event returns at once.
    /// </summary>
    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e) => _ = HandleImagePointerPressedAsync(sender);

    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host is null || sender is not Image img) return;

        // The view is chosen by the image's Name. An image with any other name does nothing, and
        // Image08 shows this page itself.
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
