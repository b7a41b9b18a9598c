/*
 * Shows NIFTY option strikes and routes navigation clicks for the main window. After 15:10 local
 * time it reads a saved option chain JSON and shows the first CE and PE strikes, for the chosen
 * expiry, whose last price lies between 150 and 170. Before that time it hides a range of labels
 * and polls once a second until the cutoff passes. Unread notifications from
 * App.NotificationService drive a bell label that blinks when the count rises, and a panel and
 * overlay that open and close together. Sidebar label and image clicks do nothing until SetHost
 * has supplied the window whose ShowOnly swaps views.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using QuaroDor._01_Classes;
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using SkiaSharp;

namespace QuaroDor._02_Views;

public partial class W050416ResurrectStrategy : UserControl
{
    /// <summary>
    /// Stays null until SetHost is called, and both click routers return early while it is null.
    /// </summary>
    private W050000Main? _host;

    public void SetHost(W050000Main host)
    {
        _host = host;
    }

    /// <summary>
    /// Starts at 0, so unread notifications already present when the constructor's first refresh
    /// runs count as a rise and start the blink.
    /// </summary>
    private int _lastUnreadCount;
    private readonly DispatcherTimer _notificationBlinkTimer = new();
    private bool _notificationBellVisible = true;

    public W050416ResurrectStrategy()
    {
        InitializeComponent();
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;

        // Runs the handler once by hand so the bell text and blink state match the current unread
        // count before any change event arrives.
        NotificationService_NotificationsChanged(null, EventArgs.Empty);

        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        NotificationItems.ItemTemplate = CreateNotificationItemTemplate();

        // Each tick flips the opacity, so one full dim-and-bright cycle takes one second.
        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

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

    private void Control_OnLoaded(object? sender, RoutedEventArgs e)
    {
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        Label18.Content = App.GlobalVariables.Todaydate.ToString("dd-MMM");

        // This uses culture-dependent TryParse, unlike the exact dd-MMM-yy parse in LoadNiftyData.
        // If parsing fails, expiryWeek is null and the label reads just "Expiry Week: ".
        DateTime? expiry = DateTime.TryParse(App.GlobalVariables.Niftyexpiry, out var tempNifty)
            ? tempNifty
            : null;

        DateTime? expiryWeek = expiry?.AddDays(7);
        Label22.Content = $"Expiry Week: {expiryWeek:dd-MMM-yy}";
    }

    public async Task TriggerDataLoadAsync()
    {
        // The cutoff is captured once per call from today's local date. The timer below compares
        // against this fixed value.
        var cutoffTime = DateTime.Today.AddHours(15).AddMinutes(10);

        if (DateTime.Now < cutoffTime)
        {
            Label19.Content = "Wait till 15:10";
            // Passes false to hide the Label controls in the 20 to 31 range until data is loaded.
            // The else branch passes true only after LoadNiftyData finishes.
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 31, false);

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // When the cutoff is reached, the timer stops itself and re-enters this method.
            // Because the time is now past the cutoff, that call takes the else branch and loads
            // data.
            timer.Tick += async (_, _) =>
            {
                if (DateTime.Now >= cutoffTime)
                {
                    timer.Stop();
                    await TriggerDataLoadAsync();
                }
            };
            timer.Start();
        }
        else
        {
            Label19.Content = "NIFTY - CANDLESTICK - 05 MINUTES";
            DateTime? expiry = DateTime.TryParse(App.GlobalVariables.Niftyexpiry, out var tempNifty) ? tempNifty : null;
            var expiryWeek = expiry?.AddDays(7);

            Label22.Content = $"Expiry Week: {expiryWeek:dd-MMM-yy}";

            await LoadNiftyData();

            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 31, true);
        }
    }

    private async Task LoadNiftyData()
    {
        try
        {
            // Posted work runs on the UI thread in queue order, so these "Loading..." texts are
            // set before any result or error text posted later in this method.
            Dispatcher.UIThread.Post(() =>
            {
                TopLevel.GetTopLevel(this)!.Cursor =
                    new Cursor(StandardCursorType.Wait);
                Label24.Content = "Loading...";
                Label25.Content = "Loading...";
            });

            var path = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Selmetec Galdeto", "QuaroDor", "JSON"), "responsenifty.json");

            // A missing file shows a message and leaves both strike labels as "Not available". The
            // finally block still resets the cursor.
            if (!File.Exists(path))
            {
                AppLogger.Log("NIFTY JSON file not found.");
                MessageBoxHelper.Show("NIFTY option chain not found. Please try again after it refreshes.");
                Dispatcher.UIThread.Post(() => { Label24.Content = Label25.Content = "Not available"; });
                return;
            }

            var json = await File.ReadAllTextAsync(path);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // GetProperty throws if records or data is absent, and the catch below turns that into
            // the generic error message.
            var data = root.GetProperty("records").GetProperty("data");

            // The expiry must be exactly dd-MMM-yy in the invariant culture. It is then rewritten
            // with a four-digit year so it can be compared as a string with each row's
            // expiryDates.
            if (!DateTime.TryParseExact(App.GlobalVariables.Niftyexpiry,
                    "dd-MMM-yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiryDate))
            {
                AppLogger.Log("Invalid Nifty expiry format.");
                Dispatcher.UIThread.Post(() => { Label24.Content = Label25.Content = "Not available"; });
                return;
            }

            var expiryStr = expiryDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

            int? ceStrike = null, peStrike = null;

            // Rows are scanned in file order, and the first qualifying strike wins, not the one
            // closest to any price. Rows with neither CE nor PE, or with no expiryDates, are
            // skipped.
            foreach (var item in data.EnumerateArray())
            {
                bool hasCE = item.TryGetProperty("CE", out var ce);
                bool hasPE = item.TryGetProperty("PE", out var pe);

                if (!hasCE && !hasPE) continue;

                string? itemExpiry = item.TryGetProperty("expiryDates", out var expiryElement) ? expiryElement.GetString() : null;

                if (itemExpiry != expiryStr) continue;

                int strike = item.GetProperty("strikePrice").GetInt32();

                if (ceStrike == null && hasCE)
                {
                    var lastPrice = ce.GetProperty("lastPrice").GetDouble();
                    // Both bounds are inclusive: a last price of 150 or 170 qualifies, while
                    // 149.95 does not.
                    if (lastPrice is >= 150 and <= 170)
                        ceStrike = strike;
                }

                if (peStrike == null && hasPE)
                {
                    var lastPrice = pe.GetProperty("lastPrice").GetDouble();
                    if (lastPrice is >= 150 and <= 170)
                        peStrike = strike;
                }

                // Stops scanning once both sides are found. Otherwise the loop runs to the end,
                // and a side with no match shows "No strike today".
                if (ceStrike != null && peStrike != null)
                    break;
            }

            Dispatcher.UIThread.Post(() =>
            {
                Label24.Content = ceStrike != null ? $"CE: {ceStrike}" : "No strike today";
                Label25.Content = peStrike != null ? $"PE: {peStrike}" : "No strike today";
            });
        }
        catch (Exception ex)
        {
            AppLogger.LogError("NIFTY Error: ", ex);
            MessageBoxHelper.Show("Could not read the NIFTY option chain.");
            Dispatcher.UIThread.Post(() => { Label24.Content = Label25.Content = "Not available"; });
        }
        finally
        {
            // The cursor reset sits in finally, so it is posted on the normal path, on both early
            // returns and after an exception.
            Dispatcher.UIThread.Post(() =>
            {
                TopLevel.GetTopLevel(this)!.Cursor = null;
            });
        }
    }

    // ── Notification Panel ───────────────────────────────────────────

    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Opening or closing the panel clears any blink and restores full opacity. Panel and
        // overlay are always toggled to the same visibility.
        StopNotificationBlink();
        var isVisible = !NotificationPanel.IsVisible;
        NotificationPanel.IsVisible = isVisible;
        NotificationOverlay.IsVisible = isVisible;
        e.Handled = true;
    }

    /// <summary>
    /// The overlay catches presses outside the panel and closes both. Marking the event handled
    /// keeps it from reaching controls underneath.
    /// </summary>
    private void NotificationOverlay_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        NotificationPanel.IsVisible = false;
        NotificationOverlay.IsVisible = false;
        e.Handled = true;
    }

    private void CloseNotificationPanel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        NotificationPanel.IsVisible = false;
        NotificationOverlay.IsVisible = false;
        e.Handled = true;
    }

    private void Notification_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a Border whose DataContext is an AppNotification is acted on. Its handling task is
        // started and not awaited.
        if (sender is not Border { DataContext: AppNotification notification })
            return;

        e.Handled = true;
        _ = HandleNotificationAsync(notification);
    }

    // ── Notification bell state / blink ──────────────────────────────

    private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
    {
        var unreadCount = App.NotificationService.UnreadCount;

        NotificationLabel.Content = unreadCount == 0 ? "🔔" : $"🔔 {unreadCount}";

        // The blink starts only when the count grows. A drop that stays above zero leaves the
        // blink as it is, and only reaching zero stops it. For example, 2 to 3 starts it, 3 to 1
        // changes nothing, and 1 to 0 stops it.
        if (unreadCount > _lastUnreadCount)
        {
            StartNotificationBlink();
        }
        else if (unreadCount == 0)
        {
            StopNotificationBlink();
        }

        _lastUnreadCount = unreadCount;
    }

    private void StartNotificationBlink()
    {
        // No blink is started while the panel is open, since the notifications are already in
        // view.
        if (NotificationPanel.IsVisible)
            return;

        _notificationBlinkTimer.Start();
    }

    private void StopNotificationBlink()
    {
        _notificationBlinkTimer.Stop();
        // Resetting the phase flag means the next blink run starts by dimming from full opacity.
        _notificationBellVisible = true;
        NotificationLabel.Opacity = 1;
    }

    private void NotificationBlinkTimer_Tick(object? sender, EventArgs e)
    {
        _notificationBellVisible = !_notificationBellVisible;
        NotificationLabel.Opacity = _notificationBellVisible ? 1 : 0.35;
    }

    // ── Sidebar label hover ──────────────────────────────────────────

    private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
    {
        // The brush comes from the resource lookup under the name Vatika. If the name is missing
        // or is not a brush, the background is left unchanged.
        if (sender is Label l && l.FindResource("Vatika") is IBrush brush)
            l.Background = brush;
    }

    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        // Restores the background from the Vana resource, with the same fallback of doing nothing
        // if no brush is found.
        if (sender is Label l && l.FindResource("Vana") is IBrush brush)
            l.Background = brush;
    }

    /// <summary>
    /// The navigation task is discarded rather than awaited, so this handler returns at once and
    /// the view switch completes asynchronously.
    /// </summary>
    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e) =>
        _ = HandleLabelPointerPressedAsync(sender, e);

    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs c)
    {
        if (_host is null || sender is not Label label)
            return;

        // Routing goes by the label's Name. Names not listed here, such as Label01 or Label17,
        // fall through and do nothing.
        switch (label.Name)
        {
            case "Label02":
                await _host.ShowOnly(_host.HintsView);
                break;

            case "Label03":
                await _host.ShowOnly(_host.PurviewView);
                break;

            case "Label04":
                await _host.ShowOnly(_host.HighwayView);
                break;

            case "Label05":
                await _host.ShowOnly(_host.PerimeterView);
                break;

            case "Label06":
                await _host.ShowOnly(_host.BoundaryView);
                break;

            case "Label07":
                await _host.ShowOnly(_host.HindsightView);
                break;

            case "Label08":
                await _host.ShowOnly(_host.PortalView);
                break;

            case "Label09":
                await _host.ShowOnly(_host.BoxView);
                break;

            case "Label10":
                await _host.ShowOnly(_host.InsiderView);
                break;

            case "Label11":
                await _host.ShowOnly(_host.SpaceView);
                break;

            case "Label12":
                await _host.ShowOnly(_host.GateView);
                break;

            case "Label13":
                await _host.ShowOnly(_host.BorderView);
                break;

            case "Label14":
                await _host.ShowOnly(_host.LimitView);
                break;

            case "Label15":
                await _host.ShowOnly(_host.SlopeView);
                break;

            case "Label16":
                await _host.ShowOnly(_host.HereafterView);
                break;
        }
    }

    /// <summary>
    /// Like the label handler, this starts the navigation without awaiting it.
    /// </summary>
    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e) =>
        _ = HandleImagePointerPressedAsync(sender);

    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host is null || sender is not Image img)
            return;

        // Only Image01 to Image09, the same controls given the zoom effect in the constructor, map
        // to views. Any other image name is ignored.
        switch (img.Name)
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

            case "Image06":
                await _host.ShowOnly(_host.StrategiesView);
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
