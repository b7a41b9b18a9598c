/*
 * Provides the notification list for this view: a data template that builds one row per
 * notification, and the handler that opens the strategy a notification names. Each row is a
 * fixed-height bordered grid with the time in a 65-pixel column and the message filling the rest,
 * and a press on the row goes to Notification_OnPointerPressed. HandleNotificationAsync closes the
 * panel, switches the host to the chosen strategy view and awaits that view's data load before the
 * strategy is marked read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using Microsoft.Data.Sqlite;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using SkiaSharp;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuaroDor._02_Views;

public partial class W050414SlopeStrategy : UserControl
{
    /// <summary>
    /// Expression-bodied, so each read creates a new template; the factory ignores the item and
    /// scope and relies on the bindings inside the row to pick up the notification from the
    /// DataContext.
    /// </summary>
    private FuncDataTemplate<AppNotification> NotificationItemTemplate =>
        new((_, _) => BuildNotificationItem());

    private Control BuildNotificationItem()
    {
        var border = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFF40505A),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 55,
            Padding = new Thickness(15, 0, 15, 0)
        };
        // Registered for Direct and Bubble so that a press on either text block bubbles up to this
        // border.
        border.AddHandler(InputElement.PointerPressedEvent, Notification_OnPointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The string gives 65 pixels followed by one star: with 270 pixels inside the padding of a
        // 300-pixel row, the message column gets 205.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("65,*") };
        border.Child = grid;

        var timeText = new TextBlock
        {
            FontFamily = new FontFamily("Verdana"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        // GetResourceObservable keeps the colour in step with the Dhumra resource if it changes
        // after the row is built.
        timeText.Bind(TextBlock.ForegroundProperty, timeText.GetResourceObservable("Dhumra"));
        Grid.SetColumn(timeText, 0);
        // StringFormat applies to the bound Timestamp, giving a 24-hour time such as 09:45.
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

        return border;
    }

    private async Task HandleNotificationAsync(AppNotification notification)
    {
        try
        {
            // ✅ Nom de la stratégie pour déterminer la vue cible
            var strategyName = notification.StrategyName;

            // ✅ Masquer le panel de notification et l'overlay
            NotificationPanel.IsVisible = false;
            // The hiding happens before the host check, so the panel closes even if no host is set
            // or the name is unknown.
            NotificationOverlay.IsVisible = false;

            // 📺 **Afficher la bonne vue en fonction de la stratégie**
            if (_host == null)
                return;

            // Matching is exact and case-sensitive, so a name such as "slope" or " Slope" falls
            // through to default.
            switch (strategyName)
            {
                // ✅ Perimeter
                case "Perimeter":
                    await _host.ShowOnly(_host.PerimeterView);
                    await _host.PerimeterView.TriggerDataLoadAsync();
                    break;

                // ✅ Portal
                case "Portal":
                    await _host.ShowOnly(_host.PortalView);
                    await _host.PortalView.TriggerDataLoadAsync();
                    break;

                // ✅ Box
                case "Box":
                    await _host.ShowOnly(_host.BoxView);
                    await _host.BoxView.TriggerDataLoadAsync();
                    break;

                // ✅ Hindsight
                case "Hindsight":
                    await _host.ShowOnly(_host.HindsightView);
                    await _host.HindsightView.TriggerDataLoadAsync();
                    break;

                // ✅ Insider
                case "Insider":
                    await _host.ShowOnly(_host.InsiderView);
                    await _host.InsiderView.TriggerDataLoadAsync();
                    break;

                // ✅ Gate
                case "Gate":
                    await _host.ShowOnly(_host.GateView);
                    await _host.GateView.TriggerDataLoadAsync();
                    break;

                // ✅ Border
                case "Border":
                    await _host.ShowOnly(_host.BorderView);
                    await _host.BorderView.TriggerDataLoadAsync();
                    break;

                // ✅ Limit
                case "Limit":
                    await _host.ShowOnly(_host.LimitView);
                    await _host.LimitView.TriggerDataLoadAsync();
                    break;

                // ✅ Slope
                case "Slope":
                    await _host.ShowOnly(_host.SlopeView);
                    await _host.SlopeView.TriggerDataLoadAsync();
                    break;

                // ✅ Hereafter
                case "Hereafter":
                    await _host.ShowOnly(_host.HereafterView);
                    await _host.HereafterView.TriggerDataLoadAsync();
                    break;

                default:
                    // Returning here skips MarkStrategyAsRead, so an unrecognised name stays
                    // unread.
                    return;
            }

            // ✅ Marquer comme lu après navigation
            App.NotificationService.MarkStrategyAsRead(strategyName);
        }
        catch (Exception ex)
        {
            // A failure in navigation or loading lands here after MarkStrategyAsRead was skipped,
            // so the strategy is not marked read.
            AppLogger.LogError($"Error opening notification strategy: {notification.StrategyName}",
                ex, "HandleNotificationAsync");
        }
    }
}
