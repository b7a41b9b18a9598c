/*
 * Shows the daily "Highway" option-candle hint and acts as a navigation page. On load it reads one
 * document from the hints database and fills the call and put labels with its values. From each
 * side's high it derives entry, target and stop-loss levels, which it stores in the shared global
 * variables. A notification bell shows the unread count from the app's notification service and
 * blinks on a timer when that count rises; the bell, the overlay and the close control open or
 * close a panel. Label and image clicks switch views through the host supplied by SetHost.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Threading;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050403HighwayStrategy : UserControl
{
    /// <summary>
    /// Stays null until SetHost runs; both navigation handlers return early while it is null.
    /// </summary>
    private W050000Main? _host;

    /// <summary>
    /// Read once at construction. If it is null, the collection and result in FetchHighway are null
    /// too, so an open market shows "Waiting for update!".
    /// </summary>
    private readonly IMongoDatabase? _database = GlobalDatabase.HintsDatabase;
    /// <summary>
    /// Assigned only when a document is found, so they keep values from any earlier fetch and are
    /// null before the first one.
    /// </summary>
    private string? _callOption, _callOpen, _callHigh, _callLow, _callClose;
    private string? _putOption, _putOpen, _putHigh, _putLow, _putClose;
    private readonly DispatcherTimer _notificationBlinkTimer = new DispatcherTimer();
    private bool _notificationBellVisible = true;
    /// <summary>
    /// Unread count seen at the previous notification change, used to detect increases.
    /// </summary>
    private int _lastUnreadCount;
    public void SetHost(W050000Main host) => _host = host;
    public W050403HighwayStrategy()
    {
        InitializeComponent();
        // Subscribing and then calling the handler once sets the bell text and seeds
        // _lastUnreadCount before any change event arrives.
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
        NotificationService_NotificationsChanged(null, EventArgs.Empty);
        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        // The template ignores both of its arguments and builds each item with
        // BuildNotificationItem.
        NotificationItems.ItemTemplate = new FuncDataTemplate<AppNotification>((_, _) => BuildNotificationItem());

        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;
        // The label is shown only on Fridays; clicking it opens ResurrectView.
        Label17.IsVisible = DateTime.Now.DayOfWeek == DayOfWeek.Friday;

        // Apply zoom effect to all Image controls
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

    private void Control_OnLoaded(object sender, RoutedEventArgs e)
    {
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        Label18.Content = App.GlobalVariables.Yesterdaydate.ToString("dd-MMM");
        // Runs on every Loaded event, so each time the control is attached the labels are filled
        // again from a fresh query.
        FetchHighway();
    }

    private void FetchHighway()
    {
        var documentName = "Highway";
        // Find with FirstOrDefault runs synchronously on the UI thread and takes the first
        // document whose name field equals "Highway".
        var collection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        var filter = Builders<BsonDocument>.Filter.Eq("name", documentName);
        var result = collection?.Find(filter).FirstOrDefault();

        // The market check comes before the null check, so a closed market wins even when a
        // document exists. Execution then falls through to fill the now-hidden labels from the
        // stored fields and globals.
        if (App.GlobalVariables.Market == "Closed")
        {
            // If market is closed
            Label18.Content = "Market is closed today. Enjoy!";
            // Spans two columns so the longer message fits.
            Grid.SetColumnSpan(Label18, 2);

            // Hide Label19 through Label43
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 43, false);
        }
        else if (result == null)
        {
            // This is the only branch that returns early. Label19 stays visible to carry the
            // message, while labels 20 to 43 are hidden.
            Label19.Content = "Waiting for update!";
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 43, false);
            return;
        }
        else
        {
            Label19.Content = $"BNF STRIKE - CANDLESTICK - DAILY";
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 43, true);
            Label30.Content = App.GlobalVariables.Bankniftyexpirytext;

            // BsonDocument.GetValue throws KeyNotFoundException when a field is missing. That
            // exception leaves FetchHighway and the Loaded handler.
            _callOption = result?.GetValue("callOption").ToString();
            _callOpen = result?.GetValue("callOpen").ToString();
            _callHigh = result?.GetValue("callHigh").ToString();
            _callLow = result?.GetValue("callLow").ToString();
            _callClose = result?.GetValue("callClose").ToString();
            _putOption = result?.GetValue("putOption").ToString();
            _putOpen = result?.GetValue("putOpen").ToString();
            _putHigh = result?.GetValue("putHigh").ToString();
            _putLow = result?.GetValue("putLow").ToString();
            _putClose = result?.GetValue("putClose").ToString();

            // Only the two highs are stored numerically; the entry, target and stop-loss values
            // below are computed from them.
            App.GlobalVariables.HighwayCeHigh = NumberUtils.ParseOrZero(_callHigh);
            App.GlobalVariables.HighwayPeHigh = NumberUtils.ParseOrZero(_putHigh);
        }

        Label20.Content = _callOption;
        Label21.Content = _callOpen;
        Label22.Content = _callHigh;
        Label23.Content = _callLow;
        Label24.Content = _callClose;

        Label25.Content = _putOption;
        Label26.Content = _putOpen;
        Label27.Content = _putHigh;
        Label28.Content = _putLow;
        Label29.Content = _putClose;

        Label33.Content = _callOption;
        Label34.Content = _putOption;

        // Entry is the high plus 10%, target is entry times 1.5, and stop-loss is entry times
        // 0.65. For example, a high of 200 gives 220, 330 and 143.
        App.GlobalVariables.HighwayCeEntry = App.GlobalVariables.HighwayCeHigh * 1.1;
        App.GlobalVariables.HighwayCeTarget = App.GlobalVariables.HighwayCeEntry * 1.5;
        App.GlobalVariables.HighwayCeSl = App.GlobalVariables.HighwayCeEntry * 0.65;
        // Math.Round uses banker's rounding, so 142.5 shows as 142. The en-IN format groups digits
        // in the Indian style, so 123456 shows as "1,23,456".
        Label36.Content = Math.Round(App.GlobalVariables.HighwayCeEntry).ToString("N0", new CultureInfo("en-IN"));
        Label39.Content = Math.Round(App.GlobalVariables.HighwayCeTarget).ToString("N0", new CultureInfo("en-IN"));
        Label42.Content = Math.Round(App.GlobalVariables.HighwayCeSl).ToString("N0", new CultureInfo("en-IN"));

        App.GlobalVariables.HighwayPeEntry = App.GlobalVariables.HighwayPeHigh * 1.1;
        App.GlobalVariables.HighwayPeTarget = App.GlobalVariables.HighwayPeEntry * 1.5;
        App.GlobalVariables.HighwayPeSl = App.GlobalVariables.HighwayPeEntry * 0.65;
        Label37.Content = Math.Round(App.GlobalVariables.HighwayPeEntry).ToString("N0", new CultureInfo("en-IN"));
        Label40.Content = Math.Round(App.GlobalVariables.HighwayPeTarget).ToString("N0", new CultureInfo("en-IN"));
        Label43.Content = Math.Round(App.GlobalVariables.HighwayPeSl).ToString("N0", new CultureInfo("en-IN"));
    }

    /// <summary>
    /// Any click on the bell stops the blinking. The panel and overlay always share one visibility,
    /// flipped together.
    /// </summary>
    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        StopNotificationBlink();
        var isVisible = !NotificationPanel.IsVisible;
        NotificationPanel.IsVisible = isVisible;
        NotificationOverlay.IsVisible = isVisible;
        // Marking the event handled keeps the press from also reaching the overlay or parent
        // controls.
        e.Handled = true;
    }

    /// <summary>
    /// Clicking the overlay outside the panel closes both, the same as the close control.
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
        // The pattern accepts only a Border whose DataContext is an AppNotification, so presses on
        // other elements are ignored.
        if (sender is not Border { DataContext: AppNotification notification })
            return;

        e.Handled = true;
        // The call is not awaited, so this handler returns at once.
        HandleNotificationAsync(notification);
    }

    private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
    {
        var unreadCount = App.NotificationService.UnreadCount;
        // With 3 unread, the label reads "🔔 3"; with none, only the bell shows.
        NotificationLabel.Content = unreadCount == 0 ? "🔔" : $"🔔 {unreadCount}";

        // Blinking starts only when the count rises and stops only when it reaches zero. A drop to
        // a non-zero count leaves the blink state unchanged.
        if (unreadCount > _lastUnreadCount)
            StartNotificationBlink();
        else if (unreadCount == 0)
            StopNotificationBlink();

        _lastUnreadCount = unreadCount;
    }

    private void StartNotificationBlink()
    {
        // No blinking while the panel is open, because the notifications are already in view.
        if (NotificationPanel.IsVisible)
            return;

        _notificationBlinkTimer.Start();
    }

    private void StopNotificationBlink()
    {
        _notificationBlinkTimer.Stop();
        // Resetting the flag and opacity leaves the bell fully visible, and the next blink starts
        // from the visible state.
        _notificationBellVisible = true;
        NotificationLabel.Opacity = 1.0;
    }

    private void NotificationBlinkTimer_Tick(object? sender, EventArgs e)
    {
        // Each tick swaps the opacity between 1.0 and 0.35, so one full blink takes two ticks.
        _notificationBellVisible = !_notificationBellVisible;
        NotificationLabel.Opacity = _notificationBellVisible ? 1.0 : 0.35;
    }

    private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Label label) return;
        // The brush is looked up by resource key; if the lookup finds no brush, the background is
        // left as it is.
        if (label.FindResource("Vatika") is IBrush brush) label.Background = brush;
    }

    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Label label) return;
        if (label.FindResource("Vana") is IBrush brush) label.Background = brush;
    }

    /// <summary>
    /// async void handlers cannot pass exceptions to a caller, so a failed view switch is logged
    /// and reported in a message box here.
    /// </summary>
    private async void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            await HandleLabelPointerPressedAsync(sender, e);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error switching view: ", ex);
            MessageBoxHelper.Show("Could not open the page. Please try again.");
        }
    }

    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs c)
    {
        // Dispatch is by control name; labels whose names are not listed below do nothing when
        // clicked.
        if (_host is null || sender is not Label label) return;

        switch (label.Name)
        {
            case "Label02":
                await _host.ShowOnly(_host.HintsView);
                break;
            case "Label03":
                await _host.ShowOnly(_host.PurviewView);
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
            case "Label17":
                await _host.ShowOnly(_host.ResurrectView);
                break;
        }
    }

    /// <summary>
    /// Uses the same pattern as the label handler: errors from switching views are logged and shown
    /// instead of escaping the event.
    /// </summary>
    private async void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            await HandleImagePointerPressedAsync(sender);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error switching view: ", ex);
            MessageBoxHelper.Show("Could not open the page. Please try again.");
        }
    }

    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        // Only images named Image01 to Image09 navigate; any other image, or a missing host, is
        // ignored.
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
