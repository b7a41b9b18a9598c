using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Controls;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views
{
    public partial class W050412BorderStrategy : UserControl
    {
        private void Notification_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border border)
                return;

            if (border.DataContext is not AppNotification notification)
                return;

            e.Handled = true;
            _ = HandleNotificationAsync(notification);
        }

        private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
        {
            int count = App.NotificationService.UnreadCount;

            NotificationLabel.Content =
                count == 0 ? "🔔" : $"🔔 {count}";

            // Blink only when new notification arrives
            if (count > _lastUnreadCount)
            {
                StartNotificationBlink();
            }

            // Stop blinking if all read
            else if (count == 0)
            {
                StopNotificationBlink();
            }

            _lastUnreadCount = count;
        }

        private void StartNotificationBlink()
        {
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
            NotificationLabel.Opacity = _notificationBellVisible ? 1 : 0.35;
        }

        private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
        {
            if (sender is not Label label)
                return;

            // Dynamically fetch the brush from the UserControl's resource tree
            if (label.FindResource("Vatika") is IBrush hoverBrushes)
            {
                label.Background = hoverBrushes;
            }


        }

        private void Label_OnPointerExited(object? sender, PointerEventArgs e)
        {
            if (sender is not Label label)
                return;


            if (label.FindResource("Vana") is IBrush backgroundBrush)
            {
                label.Background = backgroundBrush;
            }
        }

        private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            _ = HandleLabelPointerPressedAsync(sender, e);
        }

        private async Task HandleLabelPointerPressedAsync(
            object? sender,
            PointerPressedEventArgs e)
        {
            if (_host == null || sender is not Label label)
                return;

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

                case "Label11":
                    await _host.ShowOnly(_host.SpaceView);
                    break;

                case "Label12":
                    await _host.ShowOnly(_host.GateView);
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
            if (_host == null || sender is not Image img)
                return;

            switch (img.Name)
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
}
