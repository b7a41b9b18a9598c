/*
 * Shows a boundary strategy panel: on load it reads the one document named Boundary from the hints
 * MongoDB collection, stores its open, high, low and close in App.GlobalVariables, derives entry,
 * target, stop-loss and strike levels from the high-low range, and writes them to labels. A bell
 * label mirrors App.NotificationService, blinking on a DispatcherTimer when the unread count rises
 * and opening a panel plus overlay on click. Clicks on labels and images are routed to the host's
 * ShowOnly with one of its views, so SetHost must be called before any navigation happens.
 */
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050405BoundaryStrategy : UserControl
{
    /// <summary>
    /// Stays null until SetHost runs; both click dispatchers return early while it is null, so
    /// clicks do nothing before then.
    /// </summary>
    private W050000Main? _host;

    public void SetHost(W050000Main host) => _host = host;

    /// <summary>
    /// Read once when the control is constructed; it is nullable, so FetchBoundary reaches the
    /// collection only through null-conditional calls and gets a null document when there is no
    /// database.
    /// </summary>
    private readonly IMongoDatabase? _database = GlobalDatabase.HintsDatabase;
    private string? _boundaryOpen;
    private string? _boundaryHigh;
    private string? _boundaryLow;
    private string? _boundaryClose;

    public W050405BoundaryStrategy()
    {
        InitializeComponent();

        // The subscription keeps this control reachable from App.NotificationService; no
        // unsubscribe is shown here.
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
        // Runs the handler once so the bell text and _lastUnreadCount match the current state. If
        // notifications are already unread, this can start _notificationBlinkTimer, which already
        // exists as a field initializer, before its interval and Tick handler are set below.
        NotificationService_NotificationsChanged(null, EventArgs.Empty);
        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        NotificationItems.ItemTemplate = CreateNotificationTemplate();

        // A 500 ms tick flips the opacity each time, so one full dim-and-restore cycle takes one
        // second.
        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

        // Label17 leads to ResurrectView and is shown only when the local day is Friday; the check
        // runs once, at construction.
        Label17.IsVisible = DateTime.Now.DayOfWeek == DayOfWeek.Friday;

        // Attach zoom effect for better User Experience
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

    private void Control_OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Label18 gets yesterday's date first; FetchBoundary below may overwrite it with the
        // market-closed message, so this order matters.
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        Label18.Content = App.GlobalVariables.Yesterdaydate.ToString("dd-MMM");

        FetchBoundary();
    }

    private readonly DispatcherTimer _notificationBlinkTimer = new();
    private bool _notificationBellVisible = true;
    private int _lastUnreadCount;

    /// <summary>
    /// BsonDocument.GetValue throws when a field is missing, so a Boundary document without open,
    /// high, low or close fails here instead of falling back to zero.
    /// </summary>
    private void FetchBoundary()
    {
        string name = "Boundary";
        var collection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);

        var filter = Builders<BsonDocument>.Filter.Eq("name", name);
        var document = collection?.Find(filter).FirstOrDefault();

        // The closed-market branch is checked before the document. It hides labels 19 to 41 but
        // does not return, so the calculations below still run on whatever BoundaryYes values the
        // globals already hold.
        if (App.GlobalVariables.Market == "Closed")
        {
            Label18.Content = "Market is closed today. Enjoy!";
            Grid.SetColumnSpan(Label18, 2);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 41, false);
        }
        else if (document == null)
        {
            Label19.Content = "Waiting for update!";
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 41, false);
            // This is the only early return. Without a document the BoundaryYes globals are left
            // untouched and no levels are recalculated.
            return;
        }
        else
        {
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 41, true);
            // The raw strings are kept for display in Label21 to Label24, while the parsed numbers
            // feed the level calculations.
            _boundaryOpen = document?.GetValue("open").ToString()!;
            _boundaryHigh = document?.GetValue("high").ToString()!;
            _boundaryLow = document?.GetValue("low").ToString()!;
            _boundaryClose = document?.GetValue("close").ToString()!;
            App.GlobalVariables.BoundaryYesOpen = NumberUtils.ParseOrZero(_boundaryOpen);
            App.GlobalVariables.BoundaryYesHigh = NumberUtils.ParseOrZero(_boundaryHigh);
            App.GlobalVariables.BoundaryYesLow = NumberUtils.ParseOrZero(_boundaryLow);
            App.GlobalVariables.BoundaryYesClose = NumberUtils.ParseOrZero(_boundaryClose);
        }

        // All levels are measured down from yesterday's high by fractions of the range. With high
        // 48000 and low 47000 the range is 1000, giving CE entry 47618, CE target 47750, stop loss
        // 47500, PE entry 47382 and PE target 47250. The CE and PE sections share the same stop
        // loss.
        double range = App.GlobalVariables.BoundaryYesHigh - App.GlobalVariables.BoundaryYesLow;
        App.GlobalVariables.BoundaryCeEntry = App.GlobalVariables.BoundaryYesHigh - (range * 0.382);
        App.GlobalVariables.BoundaryCeTarget1 = App.GlobalVariables.BoundaryYesHigh - (range * 0.25);
        App.GlobalVariables.BoundaryPeEntry = App.GlobalVariables.BoundaryYesHigh - (range * 0.618);
        App.GlobalVariables.BoundaryPeTarget1 = App.GlobalVariables.BoundaryYesHigh - (range * 0.75);
        App.GlobalVariables.BoundaryStopLoss = App.GlobalVariables.BoundaryYesHigh - (range * 0.5);
        // Strikes round down to the nearest hundred, so a high of 48037 gives strike 48000 and a
        // low of 47063 gives 47000. Negative values round further down, because this is a floor.
        App.GlobalVariables.BoundaryCeStrike = Math.Floor(App.GlobalVariables.BoundaryYesHigh / 100) * 100;
        App.GlobalVariables.BoundaryPeStrike = Math.Floor(App.GlobalVariables.BoundaryYesLow / 100) * 100;

        Label21.Content = _boundaryOpen;
        Label22.Content = _boundaryHigh;
        Label23.Content = _boundaryLow;
        Label24.Content = _boundaryClose;
        Label25.Content = App.GlobalVariables.Bankniftyexpirytext;

        // N0 with en-IN rounds to whole numbers and uses Indian digit grouping, so 47617.6 shows
        // as 47,618 and 123456 as 1,23,456.
        Label28.Content = App.GlobalVariables.BoundaryCeStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " CE";
        Label31.Content = App.GlobalVariables.BoundaryCeEntry.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
        Label34.Content = App.GlobalVariables.BoundaryCeTarget1.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
        Label37.Content = App.GlobalVariables.BoundaryYesHigh.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
        Label40.Content = App.GlobalVariables.BoundaryStopLoss.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));

        Label29.Content = App.GlobalVariables.BoundaryPeStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " PE";
        Label32.Content = App.GlobalVariables.BoundaryPeEntry.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
        Label35.Content = App.GlobalVariables.BoundaryPeTarget1.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
        Label38.Content = App.GlobalVariables.BoundaryYesLow.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
        Label41.Content = App.GlobalVariables.BoundaryStopLoss.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
    }

    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Opening or closing the panel stops the blink and restores full opacity, so the bell is
        // never left dimmed.
        StopNotificationBlink();

        bool shouldOpen = !NotificationPanel.IsVisible;

        // The panel and its overlay share one visibility flag. The overlay handler below closes
        // both when something outside the panel is clicked.
        NotificationPanel.IsVisible = shouldOpen;
        NotificationOverlay.IsVisible = shouldOpen;

        // Marking the event handled stops it from bubbling up to parent handlers, such as the
        // overlay's, which would close the panel again right away.
        e.Handled = true;
    }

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
        // Each notification row is a Border whose DataContext is the AppNotification it displays;
        // presses on anything else are ignored.
        if (sender is not Border border || border.DataContext is not AppNotification notification)
            return;

        e.Handled = true;
        // The returned task is discarded, so this handler returns at once and does not observe
        // exceptions thrown by HandleNotificationAsync.
        _ = HandleNotificationAsync(notification);
    }

    private void NotificationService_NotificationsChanged(
        object? sender,
        EventArgs e)
    {
        int unreadCount = App.NotificationService.UnreadCount;

        NotificationLabel.Content = unreadCount == 0 ? "🔔" : $"🔔 {unreadCount}";

        // Blinking starts only when the count rises. A drop to zero stops it, and a drop to a
        // nonzero count leaves the current blink state as it is.
        if (unreadCount > _lastUnreadCount)
            StartNotificationBlink();
        else if (unreadCount == 0)
            StopNotificationBlink();

        _lastUnreadCount = unreadCount;
    }

    private void StartNotificationBlink()
    {
        // No blinking while the panel is open, because the user is already looking at the
        // notifications.
        if (NotificationPanel.IsVisible)
            return;

        _notificationBlinkTimer.Start();
    }

    private void StopNotificationBlink()
    {
        _notificationBlinkTimer.Stop();
        // Resetting the flag ensures the next blink tick starts by dimming the bell, after it has
        // been set back to full opacity.
        _notificationBellVisible = true;
        NotificationLabel.Opacity = 1;
    }

    private void NotificationBlinkTimer_Tick(object? sender, EventArgs e)
    {
        _notificationBellVisible = !_notificationBellVisible;

        NotificationLabel.Opacity = _notificationBellVisible ? 1 : 0.35;
    }

    private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
    {
        // FindResource searches up through the control's resources. If the brush is missing or is
        // not an IBrush, the background is left unchanged.
        if (sender is Label label &&
            label.FindResource("Vatika") is IBrush vatika)
        {
            label.Background = vatika;
        }
    }

    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Label label &&
            label.FindResource("Vana") is IBrush vana)
        {
            label.Background = vana;
        }
    }

    /// <summary>
    /// This is fire-and-forget, so the pointer event returns before the view switch completes.
    /// </summary>
    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e) =>
        _ = HandleLabelPointerPressedAsync(sender, e);

    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs e)
    {
        if (_host is null || sender is not Label label) return;

        // The dispatch is by the label's XAML name; a name with no case, such as Label01, does
        // nothing.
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

    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e) => _ = HandleImagePointerPressedAsync(sender);

    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        // This works the same way as the label dispatcher, but Image01 to Image09 each map to a
        // view, and a name with no case is ignored.
        if (_host is null || sender is not Image image) return;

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
