/*
 * Fills the Hindsight view's trade panels from the "Hindsight" document in the hints collection,
 * and handles the view's pointer and notification events. TradeShape and TradeHold read price
 * strings from that document and round them down to a 100-point strike. They write the prices and
 * strikes into App.GlobalVariables as well as into labels. The bell keeps _lastUnreadCount between
 * change events so it blinks only when new unread items arrive, and a timer toggles its opacity
 * until the panel opens or the count reaches zero. Label and image presses are routed by control
 * name to a view on _host.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;


namespace QuaroDor._02_Views;

public partial class W050406HindsightStrategy : UserControl
{
    /// <summary>
    /// Shows the shape grid and builds a one-sided trade from the shapehigh and shapelow fields.
    /// Whichever side holds "-" counts as absent, and the other side drives the numbers. If neither
    /// field is "-", only the two raw labels change and the globals keep their previous values.
    /// With no database, the ?. chain leaves doc, _shapeHigh and _shapeLow null, so both raw labels
    /// are cleared and neither branch runs.
    /// </summary>
    private void TradeShape()
    {
        GridShape2.IsVisible = true;
        const string name = "Hindsight";

        var collection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        var filter = Builders<BsonDocument>.Filter.Eq("name", name);
        // FirstOrDefault takes the first match when several documents share the name, and yields
        // null when none match.
        var doc = collection?.Find(filter).FirstOrDefault();

        // GetValue with a default value returns BsonNull for a missing field instead of throwing.
        _shapeHigh = doc?.GetValue("shapehigh", BsonNull.Value)?.ToString();

        _shapeLow = doc?.GetValue("shapelow", BsonNull.Value)?.ToString();

        TypingAnimator.Stop(Label54);
        Label54.Content = _shapeHigh;
        TypingAnimator.Stop(Label55);
        Label55.Content = _shapeLow;

        // High absent: the low side is traded with a put strike. Example: a low of 22,437 floors
        // to 22,400 PE, and the range labels read 22,437, 22,397 and 22,477.
        if (_shapeHigh == "-")
        {
            App.GlobalVariables.HindsightTodayLow = NumberUtils.ParseOrZero(_shapeLow);

            // Dividing by 100, flooring and multiplying back rounds down to the hundred below. An
            // exact multiple such as 22,400 stays unchanged.
            App.GlobalVariables.HindsightPeStrike = Math.Floor(App.GlobalVariables.HindsightTodayLow / 100) * 100;

            // en-IN uses Indian digit grouping, so a value of a lakh or more shows as 1,23,456
            // rather than 123,456. N0 drops the decimals.
            Label57.Content = App.GlobalVariables.HindsightPeStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " PE";

            Label59.Content = App.GlobalVariables.HindsightTodayLow.ToString("N0",
                CultureInfo.GetCultureInfo("en-IN"));

            Label61.Content = (App.GlobalVariables.HindsightTodayLow - 40).ToString("N0",
                CultureInfo.GetCultureInfo("en-IN"));

            Label63.Content = (App.GlobalVariables.HindsightTodayLow + 40).ToString("N0",
                CultureInfo.GetCultureInfo("en-IN"));
        }
        else if (_shapeLow == "-")
        {
            // Low absent: this mirrors the branch above with a call strike, and the ±40 offsets
            // swap so Label61 sits above the price and Label63 below it. Example: a high of 22,487
            // gives 22,400 CE, 22,527 and 22,447.
            App.GlobalVariables.HindsightTodayHigh = NumberUtils.ParseOrZero(_shapeHigh);
            App.GlobalVariables.HindsightCeStrike = Math.Floor(App.GlobalVariables.HindsightTodayHigh / 100) * 100;

            Label57.Content = App.GlobalVariables.HindsightCeStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " CE";

            Label59.Content = App.GlobalVariables.HindsightTodayHigh.ToString("N0",
                CultureInfo.GetCultureInfo("en-IN"));

            Label61.Content = (App.GlobalVariables.HindsightTodayHigh + 40).ToString("N0",
                CultureInfo.GetCultureInfo("en-IN"));

            Label63.Content = (App.GlobalVariables.HindsightTodayHigh - 40).ToString("N0",
                CultureInfo.GetCultureInfo("en-IN"));
        }
    }

    /// <summary>
    /// Shows the hold grid, reads the 945open, 945high, 945low and 945close strings, and sets both
    /// sides at once: the CE strike from the high and the PE strike from the low. Unlike
    /// TradeShape, it always overwrites the four globals. A value that cannot be parsed, including
    /// one from a missing document, becomes 0 and so gives a strike of 0.
    /// </summary>
    private void TradeHold()
    {
        GridHold2.IsVisible = true;
        const string name = "Hindsight";

        var collection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        var filter = Builders<BsonDocument>.Filter.Eq("name", name);
        var doc = collection?.Find(filter).FirstOrDefault();

        _hold945Open = doc?.GetValue("945open", BsonNull.Value)?.ToString();
        _hold945High = doc?.GetValue("945high", BsonNull.Value)?.ToString();
        _hold945Low = doc?.GetValue("945low", BsonNull.Value)?.ToString();
        _hold945Close = doc?.GetValue("945close", BsonNull.Value)?.ToString();

        // double.TryParse reads with the current culture, and a null or unparsable string gives 0.
        // Example: 22563.4 parses and later floors to a 22,500 CE strike.
        App.GlobalVariables.HindsightTodayHigh =
            double.TryParse(_hold945High, out var high) ? high : 0;

        App.GlobalVariables.HindsightTodayLow =
            double.TryParse(_hold945Low, out var low) ? low : 0;

        App.GlobalVariables.HindsightCeStrike =
            Math.Floor(App.GlobalVariables.HindsightTodayHigh / 100) * 100;

        // Example: a low of 22,418 gives a PE strike of 22,400.
        App.GlobalVariables.HindsightPeStrike =
            Math.Floor(App.GlobalVariables.HindsightTodayLow / 100) * 100;

        Label36.Content = "Change the time frame to 30 minutes";
        TypingAnimator.Stop(Label38);
        Label38.Content = _hold945Open;
        TypingAnimator.Stop(Label39);
        Label39.Content = _hold945High;
        TypingAnimator.Stop(Label40);
        Label40.Content = _hold945Low;
        TypingAnimator.Stop(Label41);
        Label41.Content = _hold945Close;

        Label43.Content = App.GlobalVariables.HindsightCeStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " CE ";

        Label44.Content = App.GlobalVariables.HindsightPeStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " PE";

        Label46.Content = App.GlobalVariables.HindsightTodayHigh.ToString("N0",
            CultureInfo.GetCultureInfo("en-IN"));

        Label47.Content = App.GlobalVariables.HindsightTodayLow.ToString("N0",
            CultureInfo.GetCultureInfo("en-IN"));

        // Label51 and Label52 repeat the low and the high in the reverse order of Label46 and
        // Label47.
        Label51.Content = App.GlobalVariables.HindsightTodayLow.ToString("N0",
            CultureInfo.GetCultureInfo("en-IN"));

        Label52.Content = App.GlobalVariables.HindsightTodayHigh.ToString("N0",
            CultureInfo.GetCultureInfo("en-IN"));
    }

    /// <summary>
    /// Opening or closing the panel both stop the blink. Panel and overlay always switch together,
    /// so the overlay is present whenever the list is. Handled stops the press from routing
    /// further.
    /// </summary>
    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        StopNotificationBlink();

        var show = !NotificationPanel.IsVisible;
        NotificationPanel.IsVisible = show;
        NotificationOverlay.IsVisible = show;
        e.Handled = true;
    }

    /// <summary>
    /// A press on the overlay closes both the panel and the overlay.
    /// </summary>
    private void NotificationOverlay_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        NotificationPanel.IsVisible = false;
        NotificationOverlay.IsVisible = false;
        e.Handled = true;
    }

    /// <summary>
    /// Same effect as a press on the overlay, for the panel's close control.
    /// </summary>
    private void CloseNotificationPanel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        NotificationPanel.IsVisible = false;
        NotificationOverlay.IsVisible = false;
        e.Handled = true;
    }

    /// <summary>
    /// Only an item border whose DataContext is an AppNotification is acted on. The task is not
    /// awaited, so the handler returns at once.
    /// </summary>
    private void Notification_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { DataContext: AppNotification notification }) return;
        e.Handled = true;

        _ = HandleNotificationAsync(notification);
    }

    /// <summary>
    /// Blinking starts only when the unread count rises above the last seen value, and stops when
    /// the count reaches zero. A drop to a non-zero count leaves the blink as it is. Example: 2 to
    /// 3 starts it, 3 to 1 keeps it, and 1 to 0 stops it and shows the plain bell.
    /// </summary>
    private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
    {
        var unread = App.NotificationService.UnreadCount;
        NotificationLabel.Content = unread == 0 ? "🔔" : $"🔔 {unread}";

        if (unread > _lastUnreadCount)
            StartNotificationBlink();
        else if (unread == 0)
            StopNotificationBlink();

        // Saved after the comparison so the next change event compares against this count.
        _lastUnreadCount = unread;
    }

    private void StartNotificationBlink()
    {
        // While the panel is open, the bell does not start blinking.
        if (NotificationPanel.IsVisible) return;

        _notificationBlinkTimer.Start();
    }

    private void StopNotificationBlink()
    {
        // Resets to the visible state at full opacity, so a bell stopped mid-blink does not stay
        // dimmed. The next tick then starts by dimming.
        _notificationBlinkTimer.Stop();
        _notificationBellVisible = true;
        NotificationLabel.Opacity = 1;
    }

    private void NotificationBlinkTimer_Tick(object? sender, EventArgs e)
    {
        // Each tick flips between full opacity and 0.35, so one full blink cycle spans two ticks.
        _notificationBellVisible = !_notificationBellVisible;
        NotificationLabel.Opacity = _notificationBellVisible ? 1 : 0.35;
    }

    /// <summary>
    /// The hover brush comes from the resource key "Vatika". If that resource is missing or is not
    /// a brush, the background is left as it is.
    /// </summary>
    private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Label label) return;
        if (label.FindResource("Vatika") is not IBrush hoverBrush) return;
        label.Background = hoverBrush;
    }

    /// <summary>
    /// Restores the brush from the resource key "Vana", with the same fallback of leaving the
    /// background unchanged.
    /// </summary>
    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Label label) return;
        if (label.FindResource("Vana") is not IBrush normalBrush) return;
        label.Background = normalBrush;
    }

    /// <summary>
    /// Runs the navigation without awaiting, so the handler returns immediately. The press is not
    /// marked handled here.
    /// </summary>
    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _ = HandleLabelPointerPressedAsync(sender, e);
    }

    /// <summary>
    /// Routing is by the label's Name, so a label renamed in the markup no longer navigates. Names
    /// not listed, and any press while _host is null, do nothing.
    /// </summary>
    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs e)
    {
        if (_host is null) return;
        if (sender is not Label label) return;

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

    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _ = HandleImagePointerPressedAsync(sender);
    }

    /// <summary>
    /// Uses the same name-based routing as the labels, for the image controls. An unlisted name or
    /// a null _host does nothing.
    /// </summary>
    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host is null) return;
        if (sender is not Image image) return;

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
