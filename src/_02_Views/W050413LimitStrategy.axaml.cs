/*
 * A page view that shows date labels, navigation labels and sidebar icons, and a notification bell
 * with a drop-down panel. The constructor subscribes to the app-wide notification service, binds
 * its list to the panel and prepares a 500 ms blink timer. Label, image and notification clicks
 * all navigate through the host's ShowOnly, so nothing navigates until SetHost has supplied a
 * host. The bell blinks when the unread count rises and stops when the count reaches zero or the
 * bell is clicked.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050413LimitStrategy : UserControl
{
    private W050000Main? _host;
    /// <summary>
    /// Unread count from the previous change event, compared with the new count to tell a rise from
    /// a fall.
    /// </summary>
    private int _lastUnreadCount;
    private readonly DispatcherTimer _notificationBlinkTimer = new();
    /// <summary>
    /// Current blink phase; StopNotificationBlink resets it to true so the bell always ends fully
    /// opaque.
    /// </summary>
    private bool _notificationBellVisible = true;

    /// <summary>
    /// Navigation handlers check this field for null and do nothing until it is set.
    /// </summary>
    public void SetHost(W050000Main host) => _host = host;

    public W050413LimitStrategy()
    {
        InitializeComponent();
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
        // Running the handler directly sets the bell text and _lastUnreadCount from the current
        // count before any change event arrives.
        NotificationService_NotificationsChanged(null, EventArgs.Empty);
        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

        // Evaluated once at construction against the local clock, so the label's visibility does
        // not change if the control outlives the day.
        Label17.IsVisible = DateTime.Now.DayOfWeek == DayOfWeek.Friday;

        ZoomHelper.AttachZoomEffect(Image01);
        ZoomHelper.AttachZoomEffect(Image02);
        ZoomHelper.AttachZoomEffect(Image03);
        ZoomHelper.AttachZoomEffect(Image04);
        ZoomHelper.AttachZoomEffect(Image05);
        ZoomHelper.AttachZoomEffect(Image06);
        ZoomHelper.AttachZoomEffect(Image07);
        ZoomHelper.AttachZoomEffect(Image08);
        ZoomHelper.AttachZoomEffect(Image09);
    }

    private void Control_OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Formats as two-digit day, full month name and two-digit year; the second label uses the
        // abbreviated month with no year.
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        Label18.Content = App.GlobalVariables.Todaydate.ToString("dd-MMM");
    }

    /// <summary>
    /// Completes immediately because this view has nothing to load.
    /// </summary>
    public Task TriggerDataLoadAsync() => Task.CompletedTask;

    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Any click on the bell stops the blink, whether it opens or closes the panel.
        StopNotificationBlink();
        var isVisible = !NotificationPanel.IsVisible;
        NotificationPanel.IsVisible = isVisible;
        NotificationOverlay.IsVisible = isVisible;
        // Marking the press handled keeps it from also reaching parent elements.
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
        // Only a Border whose DataContext is an AppNotification is acted on; presses from any
        // other sender are ignored.
        if (sender is not Border { DataContext: AppNotification notification })
            return;

        e.Handled = true;
        // The task is discarded; HandleNotificationAsync catches and logs its own exceptions.
        _ = HandleNotificationAsync(notification);
    }

    private async Task HandleNotificationAsync(AppNotification notification)
    {
        try
        {
            var strategyName = notification.StrategyName;
            // The panel closes before the host check, so it closes even when no host is set.
            NotificationPanel.IsVisible = false;
            NotificationOverlay.IsVisible = false;

            if (_host == null)
                return;

            switch (strategyName)
            {
                case "Perimeter": await _host.ShowOnly(_host.PerimeterView); await _host.PerimeterView.TriggerDataLoadAsync(); break;
                case "Portal": await _host.ShowOnly(_host.PortalView); await _host.PortalView.TriggerDataLoadAsync(); break;
                case "Box": await _host.ShowOnly(_host.BoxView); await _host.BoxView.TriggerDataLoadAsync(); break;
                case "Insider": await _host.ShowOnly(_host.InsiderView); await _host.InsiderView.TriggerDataLoadAsync(); break;
                case "Gate": await _host.ShowOnly(_host.GateView); await _host.GateView.TriggerDataLoadAsync(); break;
                case "Border": await _host.ShowOnly(_host.BorderView); await _host.BorderView.TriggerDataLoadAsync(); break;
                case "Limit": await _host.ShowOnly(_host.LimitView); await _host.LimitView.TriggerDataLoadAsync(); break;
                case "Slope": await _host.ShowOnly(_host.SlopeView); await _host.SlopeView.TriggerDataLoadAsync(); break;
                case "Hereafter": await _host.ShowOnly(_host.HereafterView); await _host.HereafterView.TriggerDataLoadAsync(); break;
                case "Hindsight": await _host.ShowOnly(_host.HindsightView); await _host.HindsightView.TriggerDataLoadAsync(); break;
                // An unrecognised strategy name returns here, so that notification is not marked
                // read.
                default: return;
            }

            // Reached only after the view is shown and its data load has been awaited; if either
            // throws, the catch logs the error and the strategy stays unread.
            App.NotificationService.MarkStrategyAsRead(strategyName);
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"Error opening notification strategy: {notification.StrategyName}", ex);
        }
    }

    private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
    {
        var unreadCount = App.NotificationService.UnreadCount;
        // For example, 3 unread gives "🔔 3", and 0 gives the bare bell.
        NotificationLabel.Content = unreadCount == 0 ? "🔔" : $"🔔 {unreadCount}";
        // Blinking starts only on a rise: 2→3 starts it, 3→2 leaves the timer as it is, and 3→0
        // stops it.
        if (unreadCount > _lastUnreadCount)
            StartNotificationBlink();
        else if (unreadCount == 0)
            StopNotificationBlink();

        _lastUnreadCount = unreadCount;
    }

    private void StartNotificationBlink()
    {
        // Blinking is not started while the panel is open, because the user is already looking at
        // the list.
        if (NotificationPanel.IsVisible)
            return;

        _notificationBlinkTimer.Start();
    }

    private void StopNotificationBlink()
    {
        _notificationBlinkTimer.Stop();
        _notificationBellVisible = true;
        NotificationLabel.Opacity = 1;
    }

    private void NotificationBlinkTimer_Tick(object? sender, EventArgs e)
    {
        // The opacity alternates between 1 and 0.35 on each 500 ms tick, giving one full blink per
        // second.
        _notificationBellVisible = !_notificationBellVisible;
        NotificationLabel.Opacity = _notificationBellVisible ? 1 : 0.35;
    }

    private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
    {
        // If the resource is missing or is not a brush, the background is left unchanged.
        if (sender is Label label && label.FindResource("Vatika") is IBrush hoverBrush)
            label.Background = hoverBrush;
    }

    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Label label && label.FindResource("Vana") is IBrush defaultBrush)
            label.Background = defaultBrush;
    }

    /// <summary>
    /// The returned task is discarded, so the event handler itself returns at once.
    /// </summary>
    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e) => _ = HandleLabelPointerPressedAsync(sender, e);

    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs e)
    {
        if (_host is null || sender is not Label label) return;

        // Matching is on the XAML Name, so these strings must match the markup, and any label
        // without a case here does nothing when clicked.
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

    // ──────────── Sidebar — Image01..Image09 navigation ────────────

    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e) => _ = HandleImagePointerPressedAsync(sender);

    /// <summary>
    /// Opens a main area for the clicked sidebar icon, keyed on the Image's Name, so these strings
    /// must match the XAML.
    /// </summary>
    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        // This uses the same guard as the label handler: it does nothing without a host or when
        // the sender is not an Image.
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
