/*
 * Avalonia user control that shows the day's setup for one strategy, a notification bell and a set
 * of labels and images that switch the host window to other views. The constructor subscribes to
 * notification changes, binds the notification list and prepares the blink timer.
 * TriggerDataLoadAsync reads the shared App.GlobalVariables values, writes SpaceMark, SpaceCe or
 * SpacePe back into them, and fills or hides the detail labels. Navigation clicks do nothing until
 * SetHost has supplied the host.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050410SpaceStrategy : UserControl
{
    private W050000Main? _host;
    /// <summary>
    /// Unread count from the previous change notification. A rise is detected by comparing against
    /// it, and it starts at 0, so any unread items present at construction count as a rise.
    /// </summary>
    private int _lastUnreadCount;
    /// <summary>
    /// Until this is called, both navigation handlers return without acting.
    /// </summary>
    public void SetHost(W050000Main host) => _host = host;
    private readonly DispatcherTimer _notificationBlinkTimer = new();
    /// <summary>
    /// Current blink phase. It is reset to true on stop so the bell never stays dimmed.
    /// </summary>
    private bool _notificationBellVisible = true;

    public W050410SpaceStrategy()
    {
        InitializeComponent();
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
        // Run once by hand to set the initial bell text and blink state, because the event only
        // reports later changes.
        NotificationService_NotificationsChanged(null, EventArgs.Empty);
        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        NotificationItems.ItemTemplate = CreateNotificationItemTemplate();
        // One tick flips the opacity, so a full dim-and-bright cycle takes one second.
        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

        // Evaluated once at construction from the local clock. Label17 opens ResurrectView.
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
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        // Label18 is also written by TriggerDataLoadAsync when the market is closed, so whichever
        // of the two runs later decides its text.
        Label18.Content = App.GlobalVariables.Todaydate.ToString("dd-MMM");
    }

    /// <summary>
    /// Branches are checked in order: market closed, missing inputs, not activated, then a
    /// directional status. Any other PortalStatus value leaves every label as it was.
    /// </summary>
    public async Task TriggerDataLoadAsync()
    {
        if (App.GlobalVariables.Market == "Closed")
        {
            Label18.Content = "Market is closed today. Enjoy!";
            Grid.SetColumnSpan(Label18, 2);
            // This branch uses the range 19 to 30, one wider than the others, because Label19
            // carries no message here.
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 30 ,false);
        }
        else if (!App.GlobalVariables.Insider915Open.HasValue || string.IsNullOrEmpty(App.GlobalVariables.PortalStatus))
        {
            // Reached when Insider915Open is null or PortalStatus is null or empty.
            Label19.Content = "Waiting for Portal and Insider data";
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 30 ,false);
        }
        else if (App.GlobalVariables.PortalStatus == "Not Activated")
        {
            Label19.Content = "This strategy is not activated today!";
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 30 ,false);
        }
        else if (App.GlobalVariables.PortalStatus == "Ascending" || App.GlobalVariables.PortalStatus=="Descending")
        {
            // Open above close uses the high and takes the next hundred above it. For example, a
            // high of 48,237 floors to 48,200 and gives 48,300. A high of exactly 48,200 also
            // gives 48,300.
            if (App.GlobalVariables.Insider915Open > App.GlobalVariables.Insider915Close)
            {
                App.GlobalVariables.SpaceMark = App.GlobalVariables.Insider915High;
                App.GlobalVariables.SpaceCe = Math.Floor(App.GlobalVariables.Insider915High / 100.0) * 100+100;
                Label19.Content = $"BANKNIFTY - CANDLESTICK - 05 MINS";
                // The en-IN culture groups digits in the Indian style, so 100000 shows as
                // 1,00,000.
                Label23.Content = $"{App.GlobalVariables.SpaceCe.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-IN"))} CE";

            }
            else if (App.GlobalVariables.Insider915Open < App.GlobalVariables.Insider915Close)
            {
                App.GlobalVariables.SpaceMark = App.GlobalVariables.Insider915Low;
                // Mirror of the other case: a low of 48,237 floors to 48,200 and gives 48,100.
                App.GlobalVariables.SpacePe = Math.Floor(App.GlobalVariables.Insider915Low / 100.0) * 100-100;
                Label19.Content = $"BANKNIFTY - CANDLESTICK - 05 MINS";
                Label23.Content = $"{App.GlobalVariables.SpacePe.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-IN"))} PE";
            }
            else
            {
                // Equal open and close has no direction. The return skips showing Label20 to
                // Label30.
                Label19.Content = "This strategy is not activated today!";
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 30 ,false);
                return;
            }
            
            // Both directional branches fall through to here to show the mark and make the detail
            // labels visible.
            Label21.Content = App.GlobalVariables.SpaceMark;
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 30 ,true);
            Label24.Content = App.GlobalVariables.Bankniftyexpirytext;
        }

        // Keeps the async signature; the method does all its work synchronously.
        await Task.CompletedTask;
    }

    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Blinking stops whenever the bell is clicked, whether the panel is opening or closing.
        StopNotificationBlink();
        var isVisible = !NotificationPanel.IsVisible;
        // The panel and the overlay always change visibility together.
        NotificationPanel.IsVisible = isVisible;
        NotificationOverlay.IsVisible = isVisible;
        e.Handled = true;
    }

    private void NotificationOverlay_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Closing by the overlay or the close control does not restart blinking; only a later rise
        // in unread count does.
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
        // Only a Border whose DataContext is an AppNotification is handled; other senders leave
        // the event unhandled.
        if (sender is not Border { DataContext: AppNotification notification })
            return;

        e.Handled = true;
        // Fire-and-forget, so exceptions from the handling task are not observed here.
        _ = HandleNotificationAsync(notification);
    }

    private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
    {
        var unreadCount = App.NotificationService.UnreadCount;
        NotificationLabel.Content = unreadCount == 0 ? "🔔" : $"🔔 {unreadCount}";
        // Only an increase starts blinking. For example, 2 to 3 starts it, 3 to 1 leaves it as it
        // was, and 1 to 0 stops it.
        if (unreadCount > _lastUnreadCount)
            StartNotificationBlink();
        else if (unreadCount == 0)
            StopNotificationBlink();

        _lastUnreadCount = unreadCount;
    }

    private void StartNotificationBlink()
    {
        // No blinking while the panel is open, since the list is already in view.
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
        _notificationBellVisible = !_notificationBellVisible;
        // The dim phase uses 0.35 opacity rather than 0, so the bell stays faintly visible.
        NotificationLabel.Opacity = _notificationBellVisible ? 1 : 0.35;
    }

    private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
    {
        // If the resource is not found or is not a brush, the background is left unchanged.
        if (sender is Label label)
            if (label.FindResource("Vatika") is IBrush hoverBrush)
                label.Background = hoverBrush;
    }

    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Label label)
            if (label.FindResource("Vana") is IBrush defaultBrush)
                label.Background = defaultBrush;
    }

    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs c)
    {
        // Fire-and-forget so the pointer handler returns immediately while the view switch is
        // awaited.
        _ = HandleLabelPointerPressedAsync(sender, c);
    }

    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs c)
    {
        if (_host == null || sender is not Label label)
            return;

        // Dispatch is by control name. Names not listed, such as Label01 or Label11, fall through
        // with no action.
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

    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host == null || sender is not Image image)
            return;
        // The names Image01 to Image09 are the same images given the zoom effect in the
        // constructor.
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
