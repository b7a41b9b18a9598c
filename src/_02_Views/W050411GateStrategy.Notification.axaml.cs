/*
 * Builds the Gate view's notification rows and opens the strategy named by a clicked notification.
 * BuildNotificationItem returns a 55-pixel bordered row whose time and message bind to the row's
 * DataContext, and whose press goes to Notification_OnPointerPressed. HandleNotificationAsync
 * closes the panel and overlay, then walks an if-else chain over ten strategy names. For a match
 * it shows the view on _host, awaits its data load, and only then marks the strategy read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using LiveChartsCore.SkiaSharpView.Avalonia;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;
using SkiaSharp;
using System;

namespace QuaroDor._02_Views
{
    public partial class W050411GateStrategy : UserControl
    {
        // --- NOTIFICATION LOGIC (Gate Specific) ---

        // Opens the strategy tab of a clicked notification and loads its data
        private async Task HandleNotificationAsync(AppNotification notification)
        {
            // The whole flow sits in one try, so a failure in any ShowOnly or data load is logged
            // instead of escaping the async method.
            try
            {
                var strategyName = notification.StrategyName;

                // Hide notification UI
                NotificationPanel.IsVisible = false;
                // Hidden before the host check, so the panel closes even when navigation cannot
                // happen.
                NotificationOverlay.IsVisible = false;

                if (_host != null)
                {
                    // String == is ordinal and case-sensitive, so "gate" would not match "Gate"
                    // and would reach the final else.
                    if (strategyName == "Perimeter")
                    {
                        await _host.ShowOnly(_host.PerimeterView);
                        await _host.PerimeterView.TriggerDataLoadAsync();
                    }
                    else if (strategyName == "Hereafter")
                    {
                        await _host.ShowOnly(_host.HereafterView);
                        await _host.HereafterView.TriggerDataLoadAsync();
                    }
                    else if (strategyName == "Hindsight")
                    {
                        await _host.ShowOnly(_host.HindsightView);
                        await _host.HindsightView.TriggerDataLoadAsync();
                    }
                    else if (strategyName == "Portal")
                    {
                        await _host.ShowOnly(_host.PortalView);
                        await _host.PortalView.TriggerDataLoadAsync();
                    }
                    else if (strategyName == "Box")
                    {
                        await _host.ShowOnly(_host.BoxView);
                        await _host.BoxView.TriggerDataLoadAsync();
                    }
                    else if (strategyName == "Insider")
                    {
                        await _host.ShowOnly(_host.InsiderView);
                        await _host.InsiderView.TriggerDataLoadAsync();
                    }
                    else if (strategyName == "Gate")
                    {
                        await _host.ShowOnly(_host.GateView);
                        await _host.GateView.TriggerDataLoadAsync();
                    }
                    else if (strategyName == "Border")
                    {
                        await _host.ShowOnly(_host.BorderView);
                        await _host.BorderView.TriggerDataLoadAsync();
                    }
                    else if (strategyName == "Limit")
                    {
                        await _host.ShowOnly(_host.LimitView);
                        await _host.LimitView.TriggerDataLoadAsync();
                    }
                    else if (strategyName == "Slope")
                    {
                        await _host.ShowOnly(_host.SlopeView);
                        await _host.SlopeView.TriggerDataLoadAsync();
                    }
                    else
                    {
                        // An unknown name leaves without marking anything read, so its
                        // notifications stay unread.
                        return;
                    }

                    // Mark as read
                    App.NotificationService.MarkStrategyAsRead(strategyName);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged with the strategy name and not rethrown. A strategy whose
                // view failed to open or load is not marked read.
                AppLogger.LogError($"Error opening notification strategy: {notification.StrategyName}", ex);
            }
        }

        // Builds one row of the notification list: time on the left, message on the right
        private Border BuildNotificationItem()
        {
            // Color.Parse reads #FF40505A as ARGB with an opaque alpha. The border draws only a
            // 1-pixel bottom separator.
            var itemBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#FF40505A")),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = new Cursor(StandardCursorType.Hand),
                Height = 55,
                Padding = new Thickness(15, 0, 15, 0)
            };
            itemBorder.PointerPressed += Notification_OnPointerPressed;

            // Equivalent to a "65,*" definition: a fixed 65-pixel time column, and a star column
            // that takes the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(65, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                }
            };
            itemBorder.Child = grid;

            var timeText = new TextBlock
            {
                FontFamily = new FontFamily("Verdana"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Bound to the "Dhumra" resource, so the colour follows later changes to that
            // resource.
            timeText.Bind(TextBlock.ForegroundProperty, timeText.GetResourceObservable("Dhumra"));
            Grid.SetColumn(timeText, 0);
            // HH:mm uses a 24-hour clock, so 2:05 pm shows as 14:05.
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
            // Message fills the star column, so long text gets all of the width left after the
            // time column.
            messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
            grid.Children.Add(messageText);

            // Returned without a DataContext of its own. Its bindings show values once the row has
            // one.
            return itemBorder;
        }
    }
}
