/*
 * Loads one hints document named "Insider" from MongoDB and shows its 915, 920, 925 and 930 candle
 * open/high/low/close values. It also copies those values as numbers into App.GlobalVariables,
 * scores three breakout tests against the 915 candle's range, and then shows either a
 * not-activated message or two strike levels. The same view hosts a notification bell:
 * App.NotificationService supplies the unread count and list, and a 500 ms timer dims the bell
 * while new notifications are unseen. Visibility of result labels is managed in numbered ranges
 * through VisibilityToggler, so each fetch path re-shows or hides the block it needs.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views
{
    public partial class W050409InsiderStrategy : UserControl
    {
        private W050000Main _host;
        /// <summary>
        /// Captured once at construction and may be null; the null-conditional calls in the fetch
        /// then leave the document null, which shows "Waiting for update!" unless the market is
        /// closed.
        /// </summary>
        private readonly IMongoDatabase? _database = GlobalDatabase.HintsDatabase;
        
        /// <summary>
        /// Raw strings exactly as read from the document; they are shown in labels unformatted,
        /// while parsed copies go to App.GlobalVariables.
        /// </summary>
        private string? _insider915Open,  _insider915High, _insider915Low, _insider915Close;
        private string? _insider920Open,  _insider920High, _insider920Low, _insider920Close;
        private string? _insider925Open,  _insider925High, _insider925Low, _insider925Close;
        private string? _insider930Open,  _insider930High, _insider930Low, _insider930Close;

        /// <summary>
        /// Drives the bell blink; _notificationBellVisible is the current phase and
        /// _lastUnreadCount the count seen on the previous change, so only a rise in unread count
        /// starts blinking.
        /// </summary>
        private readonly DispatcherTimer _notificationBlinkTimer = new();
        private bool _notificationBellVisible = true;
        private int _lastUnreadCount;
        
        public void SetHost(W050000Main host)
        {
            // The only place the host reference is assigned.
            _host = host;
        }
        public W050409InsiderStrategy()
        {
            InitializeComponent();

            App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;

            // Runs the handler once so the bell shows the current count immediately; because
            // _lastUnreadCount starts at 0, any unread notification at startup starts the blink.
            NotificationService_NotificationsChanged(null, EventArgs.Empty);

            // Binds straight to the service's collection, so the list follows the service without
            // being copied here.
            NotificationItems.ItemsSource = App.NotificationService.Notifications;
            NotificationItems.ItemTemplate = CreateNotificationItemTemplate();

            // Half-second ticks flip the opacity, giving one dim/bright cycle per second.
            _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
            _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

            // Evaluated once from the local clock at construction, so the label does not change if
            // the view stays open past midnight.
            Label17.IsVisible = (DateTime.Now.DayOfWeek == DayOfWeek.Friday);
            
            // The same zoom effect with identical arguments is attached to each of the nine
            // images.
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

        void Control_OnLoaded(object? sender, RoutedEventArgs e)
        {
            Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
            // Label18 is overwritten with the closed-market message if the fetch finds the market
            // closed.
            Label18.Content = App.GlobalVariables.Todaydate.ToString("dd-MMM");
        }

        /// <summary>
        /// Runs the whole query and UI update synchronously on the caller's thread; the returned
        /// task is already complete when it is awaited.
        /// </summary>
        public async Task TriggerDataLoadAsync()
        {
            FetchUpdatedInsider();
            await Task.CompletedTask;
        }

        private void FetchUpdatedInsider()
        {
            string strategyName = "Insider";
            // Fetch updated data from MongoDB
            var collection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
            var filter = Builders<BsonDocument>.Filter.Eq("name", strategyName);
            // Null either when no document has this name or when the database or collection is
            // null.
            var data = collection?.Find(filter).FirstOrDefault();

            // Checked after the query but before the data check, so a closed market wins even when
            // a document exists; Label18 spans two columns to fit the longer message and labels 19
            // to 53 are hidden.
            if (App.GlobalVariables.Market == "Closed")
            {
                Label18.Content = "Market is closed today. Enjoy!";
                Grid.SetColumnSpan(Label18, 2);
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 53, false);
                return;
            }
            
            if (data == null)
            {
                // Label19 stays visible to carry this message while 20 to 53 are hidden.
                Label19.Content = "Waiting for update!";
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 53, false);
                return;
            }
            // Re-shows the range because an earlier call may have hidden it on the waiting path.
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 53, true);
            Label19.Content = "BANKNIFTY - 5 MINUTES CANDLES";    // Caption back in place of "Waiting for update!"
            
            

            // BsonDocument.GetValue throws when a field is absent, which would stop the update
            // partway with only some labels and globals refreshed.
            _insider915Open = data.GetValue("915open").ToString();
            _insider915High = data.GetValue("915high").ToString();
            _insider915Low = data.GetValue("915low").ToString();
            _insider915Close = data.GetValue("915close").ToString();
            _insider920Open = data.GetValue("920open").ToString();
            _insider920High = data.GetValue("920high").ToString();
            _insider920Low = data.GetValue("920low").ToString();
            _insider920Close = data.GetValue("920close").ToString();
            _insider925Open = data.GetValue("925open").ToString();
            _insider925High = data.GetValue("925high").ToString();
            _insider925Low = data.GetValue("925low").ToString();
            _insider925Close = data.GetValue("925close").ToString();
            _insider930Open = data.GetValue("930open").ToString();
            _insider930High = data.GetValue("930high").ToString();
            _insider930Low = data.GetValue("930low").ToString();
            _insider930Close = data.GetValue("930close").ToString();

            // The formula below reads these parsed copies, not the strings.
            App.GlobalVariables.Insider915Open = _insider915Open.ParseOrZero();
            App.GlobalVariables.Insider915High = _insider915High.ParseOrZero();
            App.GlobalVariables.Insider915Low = _insider915Low.ParseOrZero();
            App.GlobalVariables.Insider915Close = _insider915Close.ParseOrZero();
            App.GlobalVariables.Insider920Open = _insider920Open.ParseOrZero();
            App.GlobalVariables.Insider920High = _insider920High.ParseOrZero();
            App.GlobalVariables.Insider920Low = _insider920Low.ParseOrZero();
            App.GlobalVariables.Insider920Close = _insider920Close.ParseOrZero();
            App.GlobalVariables.Insider925Open = _insider925Open.ParseOrZero();
            App.GlobalVariables.Insider925High = _insider925High.ParseOrZero();
            App.GlobalVariables.Insider925Low = _insider925Low.ParseOrZero();
            App.GlobalVariables.Insider925Close = _insider925Close.ParseOrZero();
            App.GlobalVariables.Insider930Open = _insider930Open.ParseOrZero();
            App.GlobalVariables.Insider930High = _insider930High.ParseOrZero();
            App.GlobalVariables.Insider930Low = _insider930Low.ParseOrZero();
            App.GlobalVariables.Insider930Close = _insider930Close.ParseOrZero();
            
            Label21.Content = _insider915Open;
            Label22.Content = _insider915High;
            Label23.Content = _insider915Low;
            Label24.Content = _insider915Close;
            Label26.Content = _insider920Open;
            Label27.Content = _insider920High;
            Label28.Content = _insider920Low;
            Label29.Content = _insider920Close;
            Label31.Content = _insider925Open;
            Label32.Content = _insider925High;
            Label33.Content = _insider925Low;
            Label34.Content = _insider925Close;
            Label36.Content = _insider930Open;
            Label37.Content = _insider930High;
            Label38.Content = _insider930Low;
            Label39.Content = _insider930Close;

            
            // Formula
            if (App.GlobalVariables.Insider920High > App.GlobalVariables.Insider915High 
                || App.GlobalVariables.Insider920Low < App.GlobalVariables.Insider915Low)
            {
                // Cond1 tests whether the 920 candle reached beyond either end of the 915 range;
                // for example, a 915 high of 48,200 and a 920 high of 48,210 gives 1.
                App.GlobalVariables.InsiderCond1 = 1;
            }
            else
            {
                App.GlobalVariables.InsiderCond1 = 0;
            }
            if (App.GlobalVariables.Insider925Close > App.GlobalVariables.Insider915High 
                || App.GlobalVariables.Insider925Close < App.GlobalVariables.Insider915Low)
            {
                // Cond2 uses only the 925 close: 1 when it settles above the 915 high or below the
                // 915 low.
                App.GlobalVariables.InsiderCond2 = 1;
            }
            else
            {
                App.GlobalVariables.InsiderCond2 = 0;
            }
            if (App.GlobalVariables.Insider930Close > App.GlobalVariables.Insider915High 
                || App.GlobalVariables.Insider930Close < App.GlobalVariables.Insider915Low)
            {
                // Cond3 applies the same close-outside-range test to the 930 candle.
                App.GlobalVariables.InsiderCond3 = 1;
            }
            else
            {
                App.GlobalVariables.InsiderCond3 = 0;
            }

            // Ranges from 0 to 3; a score of 0 means the 920 range and both later closes stayed
            // inside the 915 range.
            App.GlobalVariables.InsiderScore = App.GlobalVariables.InsiderCond1 
                + App.GlobalVariables.InsiderCond2 
                + App.GlobalVariables.InsiderCond3;

            // Rounds the 915 high down to a hundred and adds one step: 48,237.5 becomes 48,200 and
            // then 48,300, while an exact 48,200 also becomes 48,300. The PE level mirrors this
            // below the low: 48,051 becomes 48,000 and then 47,900.
            App.GlobalVariables.InsiderCe = Math.Floor(App.GlobalVariables.Insider915High / 100) * 100 + 100;
            App.GlobalVariables.InsiderPe = Math.Floor(App.GlobalVariables.Insider915Low / 100) * 100 - 100;
            // Any single condition blocks the trade, so "Yes" only follows a score of 0.
            App.GlobalVariables.InsiderTrade = (App.GlobalVariables.InsiderScore >= 1) ? "No" : "Yes";

            
            // Output
            if (App.GlobalVariables.InsiderTrade == "No")
            {
                // Only label 40 remains for the message; labels 41 to 53 are hidden.
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 40, 40, true);
                Label40.Content = "This strategy is not activated today.";
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 41, 53, false);
            }
            else if (App.GlobalVariables.InsiderTrade == "Yes")
            {
                // Labels 40 to 53 are shown, but only 40, 42, 43, 45 and 46 get content here. The
                // en-IN N0 format drops decimals and uses Indian grouping, so 48300 displays as
                // "48,300 CE".
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 40, 53, true);
                Label40.Content = App.GlobalVariables.Bankniftyexpirytext;
                Label42.Content = App.GlobalVariables.Insider915High.ToString("N0",
                    System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
                Label43.Content = App.GlobalVariables.Insider915Low.ToString("N0",
                    System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
                Label45.Content = $"{App.GlobalVariables.InsiderCe.ToString("N0", 
                    System.Globalization.CultureInfo.GetCultureInfo("en-IN"))} CE";
                Label46.Content = $"{App.GlobalVariables.InsiderPe.ToString("N0", 
                    System.Globalization.CultureInfo.GetCultureInfo("en-IN"))} PE";
            }
        }
        
        private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Opening or closing the panel ends any blink, since the user has now looked at the
            // bell.
            StopNotificationBlink();

            var show = !NotificationPanel.IsVisible;

            NotificationPanel.IsVisible = show;
            // The overlay is shown with the panel so that a press outside the panel reaches
            // NotificationOverlay_OnPointerPressed and closes both.
            NotificationOverlay.IsVisible = show;

            // Marks the press handled so it does not bubble to parent handlers.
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
            // Only presses on a Border whose DataContext is an AppNotification are handled;
            // anything else is ignored and left unhandled.
            if (sender is not Border { DataContext: AppNotification notification })
                return;

            e.Handled = true;

            // The task is discarded, so this handler returns before HandleNotificationAsync
            // finishes.
            _ = HandleNotificationAsync(notification);
        }
        
        private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
        {
            var unreadCount = App.NotificationService.UnreadCount;

            NotificationLabel.Content = unreadCount == 0 ? "🔔" : $"🔔 {unreadCount}";

            // Blink starts only on a rise and stops only at zero; for example, 2 to 3 starts it, 3
            // to 1 leaves it as it was, and 1 to 0 stops it.
            if (unreadCount > _lastUnreadCount)
            {
                StartNotificationBlink();
            }
            else if (unreadCount == 0)
            {
                StopNotificationBlink();
            }

            _lastUnreadCount = unreadCount;
        }

        private void StartNotificationBlink()
        {
            // No blink while the panel is open, since the new items are already on screen.
            if (NotificationPanel.IsVisible)
                return;

            _notificationBlinkTimer.Start();
        }

        private void StopNotificationBlink()
        {
            _notificationBlinkTimer.Stop();
            // Resets phase and opacity so stopping never leaves the bell dimmed.
            _notificationBellVisible = true;
            NotificationLabel.Opacity = 1;
        }

        private void NotificationBlinkTimer_Tick(object? sender, EventArgs e)
        {
            _notificationBellVisible = !_notificationBellVisible;
            // Alternates between full opacity and 0.35 on each tick.
            NotificationLabel.Opacity = _notificationBellVisible ? 1 : 0.35;
        }
        
        private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
        {
            // Set hover background
            if (sender is Label label && label.FindResource("Vatika") is IBrush hoverBrush)
            {
                label.Background = hoverBrush;
            }
        }

        private void Label_OnPointerExited(object? sender, PointerEventArgs e)
        {
            // Reset background
            if (sender is Label label && label.FindResource("Vana") is IBrush bgBrush)
            {
                label.Background = bgBrush;
            }
        }
        
        private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Discards the task so the pointer event returns immediately while
            // HandleLabelPointerPressedAsync runs on.
            _ = HandleLabelPointerPressedAsync(sender, e);
        }
    }
}
