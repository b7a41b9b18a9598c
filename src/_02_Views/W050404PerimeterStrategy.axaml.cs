/*
 * Drives one strategy panel in an Avalonia view: it reads the document named "Perimeter" from the
 * hints database and stores its parsed open/high/low/close in App.GlobalVariables. It then
 * compares those values with Border figures already held there to set PerimeterTrade,
 * PerimeterDirection and PerimeterStrike, and shows or hides ranges of labels to match. A
 * notification bell mirrors App.NotificationService, blinking through a dispatcher timer when the
 * unread count rises. Label and image clicks switch views through the host, so SetHost must be
 * called first; until then those clicks do nothing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace QuaroDor._02_Views;

public partial class W050404PerimeterStrategy : UserControl
{
    /// <summary>
    /// Stays null until SetHost runs; both navigation handlers return early while it is null.
    /// </summary>
    private W050000Main? _host;

    public void SetHost(W050000Main host)
    {
        _host = host;
    }

    // ── data fields ───────────────────────────────────────────────────────────
    private readonly IMongoDatabase? _database = GlobalDatabase.HintsDatabase;

    /// <summary>
    /// Kept as the raw text from the document so Label21–Label24 show the values exactly as stored,
    /// while the parsed copies go to the globals.
    /// </summary>
    private string? _perimeterOpen;
    private string? _perimeterHigh;
    private string? _perimeterLow;
    private string? _perimeterClose;
    /// <summary>
    /// Unread count seen on the previous change event; blinking starts only when the new count is
    /// larger than this.
    /// </summary>
    private int _lastUnreadCount;
    private readonly DispatcherTimer _notificationBlinkTimer = new();
    /// <summary>
    /// Current blink phase: true means full opacity, false means dimmed.
    /// </summary>
    private bool _notificationBellVisible = true;

    // ─── constructor ──────────────────────────────────────────────────────────
    public W050404PerimeterStrategy()
    {
        InitializeComponent();

        // Subscribing and then calling the handler once sets the bell text and _lastUnreadCount
        // straight away; with 3 unread at construction, 3 > 0 starts the blink at once.
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
        NotificationService_NotificationsChanged(null, EventArgs.Empty);
        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        NotificationItems.ItemTemplate = CreateNotificationItemTemplate();
        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

        // Label17 leads to ResurrectView and is shown only when the local clock says Friday; this
        // is checked once, at construction.
        Label17.IsVisible = DateTime.Now.DayOfWeek == DayOfWeek.Friday;

        // image zoom effect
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
        // "dd-MMMM-yy" writes the full month name, while Label18 gets the short "dd-MMM" form.
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        Label18.Content = App.GlobalVariables.Yesterdaydate.ToString("dd-MMM");
    }

    /// <summary>
    /// Runs the whole fetch, including the synchronous driver call Find(...).FirstOrDefault(), on
    /// the caller's thread, then returns an already completed task.
    /// </summary>
    public async Task TriggerDataLoadAsync()
    {
        FetchPerimeter();
        await Task.CompletedTask;
    }

    // ─── fetch perimeter from DB ──────────────────────────────────────────────
    private void FetchPerimeter()
    {
        const string strategyName = "Perimeter";
        // When _database is null, col and then document are null, so the "Waiting for update!"
        // branch runs unless the market is closed.
        var col = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        var filter = Builders<BsonDocument>.Filter.Eq("name", strategyName);
        var document = col?.Find(filter).FirstOrDefault();

        // Branch order matters: a closed market wins even when a document exists, then a missing
        // document, then a nonzero Border9158Ema, which is taken as the sign that the Border
        // values are ready.
        if (App.GlobalVariables.Market == "Closed")
        {
            Label18.Content = "Market is closed today. Enjoy!";
            // The closed-market message replaces yesterday's date in Label18 and spans two columns
            // so it fits.
            Grid.SetColumnSpan(Label18, 2);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 33, false);
        }
        else if (document == null)
        {
            Label25.Content = "Waiting for update!";
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 24, false);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 26, 33, false);
        }
        else if (App.GlobalVariables.Border9158Ema != 0)
        {
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 24, true);
            // BsonDocument.GetValue throws when a field is absent, so a document lacking "open",
            // "high", "low" or "close" stops the fetch here instead of giving null.
            _perimeterOpen = document?.GetValue("open")?.ToString();
            _perimeterHigh = document?.GetValue("high")?.ToString();
            _perimeterLow = document?.GetValue("low")?.ToString();
            _perimeterClose = document?.GetValue("close")?.ToString();

            // The parsed values are published to App.GlobalVariables for other code to read.
            App.GlobalVariables.PerimeterYesOpen = NumberUtils.ParseOrZero(_perimeterOpen);
            App.GlobalVariables.PerimeterYesHigh = NumberUtils.ParseOrZero(_perimeterHigh);
            App.GlobalVariables.PerimeterYesLow = NumberUtils.ParseOrZero(_perimeterLow);
            App.GlobalVariables.PerimeterYesClose = NumberUtils.ParseOrZero(_perimeterClose);

            // The trade is active when yesterday's high or low lies strictly between Border915Low
            // and Border915High; with a range of 48,000–48,400, a high of 48,250 gives Yes, and a
            // high of exactly 48,400 fails that test.
            var first_condition = App.GlobalVariables.PerimeterYesHigh < App.GlobalVariables.Border915High && App.GlobalVariables.PerimeterYesHigh > App.GlobalVariables.Border915Low;
            var second_condition = App.GlobalVariables.PerimeterYesLow < App.GlobalVariables.Border915High && App.GlobalVariables.PerimeterYesLow > App.GlobalVariables.Border915Low;
            App.GlobalVariables.PerimeterTrade = (first_condition || second_condition) ? "Yes" : "No";

            // PerimeterTrade was just set to "Yes" or "No", so exactly one of these branches runs.
            if (App.GlobalVariables.PerimeterTrade == "No")
            {
                Label25.Content = "This strategy is not activated today.";
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 26, 33, false);
            }
            else if (App.GlobalVariables.PerimeterTrade == "Yes")
            {
                // PE when Border915Close is below Border9158Ema, CE when it is above, and empty
                // when they are equal; in the equal case neither the strike nor Label27, Label29
                // and Label33 are set below, yet labels 26–33 are still shown.
                App.GlobalVariables.PerimeterDirection =
                    App.GlobalVariables.Border915Close < App.GlobalVariables.Border9158Ema ? "PE" :
                    App.GlobalVariables.Border915Close > App.GlobalVariables.Border9158Ema ? "CE" :
                    string.Empty;

                if (App.GlobalVariables.PerimeterDirection == "PE")
                {
                    // Rounds down to a multiple of 100: a low of 48,037.5 becomes floor(480.375) ×
                    // 100 = 48,000; the CE branch does the same with the high, so 48,462 becomes
                    // 48,400.
                    App.GlobalVariables.PerimeterStrike = Math.Floor(App.GlobalVariables.Border915Low / 100) * 100;
                }
                else if (App.GlobalVariables.PerimeterDirection == "CE")
                {
                    App.GlobalVariables.PerimeterStrike = Math.Floor(App.GlobalVariables.Border915High / 100) * 100;
                }

                VisibilityToggler.ToggleControlsVisibility(this, "Label", 26, 33, true);
                Label25.Content = App.GlobalVariables.Bankniftyexpirytext;
                if (App.GlobalVariables.PerimeterDirection == "PE")
                {
                    // "N0" with the en-IN culture drops decimals and uses Indian digit grouping,
                    // so 148,000 is shown as "1,48,000 PE".
                    Label27.Content = $"{App.GlobalVariables.PerimeterStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))} PE";
                    // For PE, Label29 shows the Border low and Label33 the Border high; the CE
                    // branch swaps the two.
                    Label29.Content = App.GlobalVariables.Border915Low.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
                    Label33.Content = App.GlobalVariables.Border915High.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
                }
                else if (App.GlobalVariables.PerimeterDirection == "CE")
                {
                    Label27.Content = $"{App.GlobalVariables.PerimeterStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))} CE";
                    Label29.Content = App.GlobalVariables.Border915High.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
                    Label33.Content = App.GlobalVariables.Border915Low.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
                }
            }

            // Both the Yes and No outcomes reach this point, so the raw document values are always
            // shown once Border values exist.
            Label21.Content = _perimeterOpen;
            Label22.Content = _perimeterHigh;
            Label23.Content = _perimeterLow;
            Label24.Content = _perimeterClose;
        }
        else
        {
            // Border9158Ema is zero here: the raw values are shown, but the globals are not
            // updated and the trade labels stay hidden.
            _perimeterOpen = document?.GetValue("open")?.ToString();
            _perimeterHigh = document?.GetValue("high")?.ToString();
            _perimeterLow = document?.GetValue("low")?.ToString();
            _perimeterClose = document?.GetValue("close")?.ToString();

            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 24, true);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 26, 33, false);

            Label21.Content = _perimeterOpen;
            Label22.Content = _perimeterHigh;
            Label23.Content = _perimeterLow;
            Label24.Content = _perimeterClose;
            Label25.Content = "Please check after Border strategy updates.";
        }
    }

    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        StopNotificationBlink();
        // Toggles the panel and its overlay together; the blink stops on every bell click, whether
        // it opens the panel or closes it.
        bool bell_on = !NotificationPanel.IsVisible;
        NotificationPanel.IsVisible = bell_on;
        NotificationOverlay.IsVisible = bell_on;
        e.Handled = true;
    }

    private void NotificationOverlay_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The overlay sits behind the open panel, so a press outside the panel closes both.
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
        // Only a Border whose DataContext is an AppNotification is handled; presses on anything
        // else fall through unhandled.
        if (sender is not Border { DataContext: AppNotification notification })
        {
            return;
        }

        e.Handled = true;
        // The returned task is discarded, so the pointer handler returns at once while the
        // notification is processed.
        _ = HandleNotificationAsync(notification);
    }

    private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
    {
        var unreadCount = App.NotificationService.UnreadCount;
        // Zero unread shows the bare bell; 2 unread shows "🔔 2".
        NotificationLabel.Content = unreadCount == 0 ? "🔔" : $"🔔 {unreadCount}";
        // Only a rise starts the blink and only zero stops it: going 2→3 starts it, 3→1 leaves it
        // running, and 1→0 stops it.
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
        // No blinking while the panel is open, since the list is already on screen.
        if (NotificationPanel.IsVisible)
        {
            return;
        }

        _notificationBlinkTimer.Start();
    }

    private void StopNotificationBlink()
    {
        _notificationBlinkTimer.Stop();
        // Resetting the phase makes the next blink start from full opacity, and the label is left
        // fully visible.
        _notificationBellVisible = true;
        NotificationLabel.Opacity = 1;
    }

    private void NotificationBlinkTimer_Tick(object? sender, EventArgs e)
    {
        _notificationBellVisible = !_notificationBellVisible;
        // Alternates between 1 and 0.35 on each 500 ms tick, which gives one full dim-and-restore
        // cycle per second.
        NotificationLabel.Opacity = _notificationBellVisible ? 1 : 0.35;
    }

    // ─── navigation label hover ───────────────────────────────────────────────
    private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
    {
        // If the "Vatika" resource is missing or is not a brush, the background is left as it was;
        // the exit handler does the same with "Vana".
        if (sender is Label label && label.FindResource("Vatika") is IBrush h) 
            label.Background = h;
    }

    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Label label && label.FindResource("Vana") is IBrush n) 
            label.Background = n;
    }

    /// <summary>
    /// The task is discarded so this synchronous event handler can start the asynchronous view
    /// switch.
    /// </summary>
    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e) 
        => _ = HandleLabelPointerPressedAsync(sender, e);

    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs e)
    {
        // Each label name maps to one host view; any name not listed in the switch is ignored, and
        // Label17 can only be clicked on Fridays because it is hidden otherwise.
        if (_host == null || sender is not Label label) return;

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
            case "Label17":
                await _host.ShowOnly(_host.ResurrectView);
                break;
        }
    }

    // ─── image navigation ─────────────────────────────────────────────────────
    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        => _ = HandleImagePointerPressedAsync(sender);

    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        // Works the same way as the label switch, mapping Image01–Image09, the images given the
        // zoom effect in the constructor, to their host views.
        if (_host == null || sender is not Image image) return;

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
