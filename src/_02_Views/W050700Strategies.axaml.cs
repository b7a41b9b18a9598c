/*
 * Shows a panel of image tiles and strategy text entries, and turns clicks on them into navigation
 * or video playback. The constructor adds a zoom effect to eight images, and loading puts today's
 * date into a label. Clicking a text block uses its Tag as a key into VideoRepository.Videos and
 * opens a new player window for the URL it finds. Clicking an image asks the host window to show
 * the view that matches the image's name, so SetHost must be called before image clicks do
 * anything.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using QuaroDor._01_Classes;
using System.Threading.Tasks;



namespace QuaroDor._02_Views;

public partial class W050700Strategies : UserControl
{
    /// <summary>
    /// Stays null until SetHost is called, and image clicks are ignored while it is null.
    /// </summary>
    private W050000Main? _host;

    public void SetHost(W050000Main host) => _host = host;


    public W050700Strategies()
    {
        InitializeComponent();

        ZoomHelper.AttachZoomEffect(Image01);
        ZoomHelper.AttachZoomEffect(Image02);
        ZoomHelper.AttachZoomEffect(Image03);
        ZoomHelper.AttachZoomEffect(Image04);
        ZoomHelper.AttachZoomEffect(Image05);
        ZoomHelper.AttachZoomEffect(Image07);
        ZoomHelper.AttachZoomEffect(Image08);
        ZoomHelper.AttachZoomEffect(Image09);
    }



    private void Control_OnLoaded(object? sender, RoutedEventArgs e)
    {


        // The "MMMM" part writes the full month name in the current culture.
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");


    }




    private void StrategyButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Only TextBlock senders are handled; the key comes from their Tag, and a missing or blank
        // Tag ends the click.
        if (sender is not TextBlock tb) return;
        string? key = tb.Tag?.ToString();
        if (string.IsNullOrWhiteSpace(key)) return;

        // A key not found in the repository ends the click silently, while a key mapped to a blank
        // URL shows the message below.
        if (!VideoRepository.Videos.TryGetValue(key, out var url)) return;

        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBoxHelper.Show(
                "This video is currently being prepared and will be uploaded soon. Please check back later!",
                false);
            return;
        }

        // Every click opens a separate player window, which is shown before the URL is loaded into
        // it.
        var player = new W050701VideoPlayer();
        player.Show();
        player.LoadVideo(url);
    }
    private void Image_OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // The task is discarded so this handler can return at once, and exceptions from it are not
        // observed here.
        _ = HandleImagePointerPressedAsync(sender);
    }

    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host is null || sender is not Avalonia.Controls.Image image)

            return;

        // Navigation is chosen by the control's Name, so the names in the markup must match these
        // cases, and an unmatched name does nothing.
        switch (image.Name)
        {
            case "Image01":
                await _host.ShowOnly(_host.DashboardView);
                break;

            case "Image02":
                await _host.ShowOnly(_host.PerformanceView);
                break;

            case "Image03":
                await _host.ShowOnly(_host.RadarView);
                break;


            case "Image04":
                await _host.ShowOnly(_host.IndianView);
                break;

            case "Image05":
                await _host.ShowOnly(_host.JournalView);
                break;




            case "Image07":
                await _host.ShowOnly(_host.OptionPricingView);
                break;

            case "Image08":
                await _host.ShowOnly(_host.GurukulView);
                break;

            case "Image09":
                await _host.ShowOnly(_host.SettingsView);
                break;
        }
    }


}
