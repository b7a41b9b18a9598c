/*
 * Opens the strategy view named by a clicked notification: it hides the notification panel and
 * overlay, asks the host to show the matching view, awaits that view's data load, then marks the
 * strategy as read in the app-wide notification service. Failures are logged, not thrown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System;
using System.Threading.Tasks;
using QuaroDor._01_Classes;
using AvaloniaLayout = Avalonia.Layout;

namespace QuaroDor._02_Views
{
    public partial class W050415HereafterStrategy : UserControl
    {
        /// <summary>
        /// Any exception, including one from the awaited view calls, is caught and logged with the
        /// strategy name, so callers never see it.
        /// </summary>
        private async Task HandleNotificationAsync(AppNotification notification)
        {
            try
            {
                string strategy = notification.StrategyName;
                // The panel and overlay are hidden before the host check, so they close even when
                // no host is set or the name is unknown.
                this.NotificationPanel.IsVisible = false;
                this.NotificationOverlay.IsVisible = false;

                // Without a host nothing opens and the strategy stays unread.
                if (_host != null)
                {
                    // Matching is exact and case-sensitive: "Box" opens BoxView, but "box" falls
                    // to default.
                    switch (strategy)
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
                            // Unknown names return here, so MarkStrategyAsRead is skipped.
                            return;
                    }
                    // Reached only after the view is shown and its load finishes; if either
                    // throws, the strategy stays unread.
                    App.NotificationService.MarkStrategyAsRead(strategy);
                }
            }
            catch (Exception ex) { AppLogger.LogError("Error opening notification strategy: " + notification.StrategyName , ex); }

        }
    }
}
