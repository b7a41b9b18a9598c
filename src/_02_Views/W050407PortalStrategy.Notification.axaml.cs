/*
 * Opens the strategy view named by a clicked notification, and builds the rows of the Portal
 * view's notification list. BuildNotificationItem creates a bordered row with Timestamp and
 * Message bindings, and wires the row's press to Notification_OnPointerPressed.
 * HandleNotificationAsync closes the panel and overlay, switches _host to the view for the
 * strategy name, awaits that view's data load, and marks the strategy read only when the name
 * matched.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using QuaroDor._01_Classes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using QuaroDor._02_Views;

namespace QuaroDor._02_Views;

public partial class W050407PortalStrategy : UserControl
{

    private async Task HandleNotificationAsync(AppNotification notification)
    {
        try
        {
            var tabName = notification.StrategyName;

            // UI Cleanup
            NotificationPanel.IsVisible = false;
            // The panel and overlay are hidden before the _host check, so they close even when no
            // host is set.
            NotificationOverlay.IsVisible = false;

            if (_host != null)
            {
                // Each case awaits ShowOnly first and then the view's data load. An unknown name
                // returns before MarkStrategyAsRead, so its notification stays unread.
                switch (tabName)
                {
                    case "Hindsight":
                        await _host.ShowOnly(_host.HindsightView);
                        await _host.HindsightView.TriggerDataLoadAsync();
                        break;
                    case "Portal":
                        await _host.ShowOnly(_host.PortalView);
                        await _host.PortalView.TriggerDataLoadAsync();
                        break;
                    case "Box":
                        await _host.ShowOnly(_host.BoxView);
                        await _host.BoxView.TriggerDataLoadAsync();
                        break;
                    case "Perimeter":
                        await _host.ShowOnly(_host.PerimeterView);
                        await _host.PerimeterView.TriggerDataLoadAsync();
                        break;
                    case "Insider":
                        await _host.ShowOnly(_host.InsiderView);
                        await _host.InsiderView.TriggerDataLoadAsync();
                        break;
                    case "Gate":
                        await _host.ShowOnly(_host.GateView);
                        await _host.GateView.TriggerDataLoadAsync();
                        break;
                    case "Border":
                        await _host.ShowOnly(_host.BorderView);
                        await _host.BorderView.TriggerDataLoadAsync();
                        break;
                    case "Limit":
                        await _host.ShowOnly(_host.LimitView);
                        await _host.LimitView.TriggerDataLoadAsync();
                        break;
                    case "Slope":
                        await _host.ShowOnly(_host.SlopeView);
                        await _host.SlopeView.TriggerDataLoadAsync();
                        break;
                    case "Hereafter":
                        await _host.ShowOnly(_host.HereafterView);
                        await _host.HereafterView.TriggerDataLoadAsync();
                        break;
                    default:
                        return;
                }

                // Mark as read (only if we have a valid strategy name)
                App.NotificationService.MarkStrategyAsRead(tabName);
            }
        }
        catch (Exception ex)
        {
            // A failure in ShowOnly or a data load ends here and is logged with the strategy name.
            // The strategy is not marked read, and the panel stays closed.
            AppLogger.LogError($"Error opening notification strategy: {notification.StrategyName}", ex);
        }
    }

    /// <summary>
    /// Builds a single row with no DataContext of its own. Its Timestamp and Message bindings
    /// resolve against the DataContext the row later receives.
    /// </summary>
    private Control BuildNotificationItem()
    {
        // Only the bottom edge is 1 pixel thick, which draws a separator line under each 55-pixel
        // row.
        var itemBorder = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFF40505A),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 55,
            Padding = new Thickness(15, 0, 15, 0)
        };
        itemBorder.PointerPressed += Notification_OnPointerPressed;

        // "65,*" gives a fixed 65-pixel time column, and the message column takes the remaining
        // width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("65,*")
        };
        itemBorder.Child = grid;

        var timeText = new TextBlock
        {
            FontFamily = new FontFamily("Verdana"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binding through GetResourceObservable makes the colour follow the "Dhumra" resource when
        // it changes, instead of reading it once.
        timeText.Bind(TextBlock.ForegroundProperty, timeText.GetResourceObservable("Dhumra"));
        Grid.SetColumn(timeText, 0);
        // HH:mm is a 24-hour clock, so 2:05 pm shows as 14:05.
        timeText.Bind(TextBlock.TextProperty, new Binding("Timestamp") { StringFormat = "{0:HH:mm}" });
        grid.Children.Add(timeText);

        var messageText = new TextBlock
        {
            FontFamily = new FontFamily("Verdana"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        messageText.Bind(TextBlock.ForegroundProperty, messageText.GetResourceObservable("Dhumra"));
        Grid.SetColumn(messageText, 1);
        messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
        grid.Children.Add(messageText);

        return itemBorder;
    }
}
