/*
 * Shows a daily "Gate" setup read from a MongoDB hints collection, alongside a notification bell
 * and labels and images that switch the host window's view. TriggerDataLoadAsync runs FetchGate,
 * which loads the document named "Gate", copies parsed values into App.GlobalVariables and shows
 * or hides numbered Label controls by range through VisibilityToggler. SetHost must be called
 * before any navigation click does anything, because both navigation handlers return early while
 * the host is null. The bell mirrors App.NotificationService: its text carries the unread count,
 * and a half-second timer blinks it when that count rises.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace QuaroDor._02_Views
{
    public partial class W050411GateStrategy : UserControl
    {
        /// <summary>
        /// Stays null until SetHost is called, and both navigation handlers do nothing while it is
        /// null.
        /// </summary>
        private W050000Main _host;
        public void SetHost(W050000Main host) { _host = host; }

        /// <summary>
        /// Read once when the control is built; if it is null, the ?. chain in FetchGate yields no
        /// document and the "Waiting for update!" branch runs.
        /// </summary>
        private readonly IMongoDatabase _database = GlobalDatabase.HintsDatabase;
        private readonly DispatcherTimer _notificationBlinkTimer = new DispatcherTimer();
        /// <summary>
        /// Blink phase: true means full opacity. StopNotificationBlink resets it, so a stopped bell
        /// is never left dimmed.
        /// </summary>
        private bool _notificationBellVisible = true;
        /// <summary>
        /// Raw text exactly as stored in the document; these strings go straight onto the labels,
        /// while the parsed numbers go to App.GlobalVariables.
        /// </summary>
        private string _gateOpen, _gateHigh, _gateLow, _gateClose,
               _irDirection, _irOpen, _irHigh, _irLow, _irClose;
        /// <summary>
        /// Unread count seen on the previous change event, so blinking starts only when the count
        /// rises and not when notifications are read.
        /// </summary>
        private int _lastUnreadCount = 0;

        public W050411GateStrategy()
        {
            InitializeComponent();
            App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
            // Called once directly so the bell shows the current count at start; any existing
            // unread notifications count as a rise from zero and start the blink.
            NotificationService_NotificationsChanged(null, EventArgs.Empty);
            NotificationItems.ItemsSource = App.NotificationService.Notifications;
            // The factory ignores its item argument; the AppNotification reaches each built item
            // through the inherited DataContext, which Notification_OnPointerPressed reads back.
            NotificationItems.ItemTemplate = new FuncDataTemplate<AppNotification>((_, _) => BuildNotificationItem());
            _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
            _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;
            // Checked once at construction against the local clock, so the Friday-only Label17
            // link keeps this visibility even if the control outlives the day.
            Label17.IsVisible = DateTime.Now.DayOfWeek == DayOfWeek.Friday;

            // Each of the nine navigation images gets the same zoom settings.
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
            // Label01 gets the full month name with a two-digit year, while Label18 gets a short
            // month without a year; FetchGate overwrites Label18 when the market is closed.
            Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
            Label18.Content = App.GlobalVariables.Todaydate.ToString("dd-MMM");
        }

        /// <summary>
        /// No real asynchronous work happens here: the database query in FetchGate runs on the
        /// calling thread before the already-completed task is awaited.
        /// </summary>
        public async Task TriggerDataLoadAsync() { FetchGate(); await Task.CompletedTask; }

        /// <summary>
        /// The query runs before the market check, but the closed-market branch comes first, so its
        /// message wins even when a document exists or no database is available.
        /// </summary>
        private void FetchGate()
        {
            const string documentName = "Gate";
            // FirstOrDefault gives null when no document matches, and the ?. chain gives null when
            // the database is missing.
            var doc = _database?
                .GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName)
                .Find(Builders<BsonDocument>.Filter.Eq("name", documentName))
                .FirstOrDefault();

            if (App.GlobalVariables.Market == "Closed")
            {
                Label18.Content = "Market is closed today. Enjoy!";
                // The longer closed-market message spans two columns, and every gate label from 19
                // to 39 is hidden.
                Grid.SetColumnSpan(Label18, 2);
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 39, false);
                return;
            }

            if (doc == null)
            {
                Label19.Content = "Waiting for update!";
                // Label19 stays visible to carry the message, while labels 20 to 39 are hidden.
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 39, false);
                return;
            }

            // ── New format document ───────────────────────────────────────────
            if (doc.Contains("direction"))
            {
                // A document is treated as the new format only when it has a "direction" key.
                // GetValue throws if any of the other eight keys is absent.
                _gateOpen = doc.GetValue("open").ToString();
                _gateHigh = doc.GetValue("high").ToString();
                _gateLow = doc.GetValue("low").ToString();
                _gateClose = doc.GetValue("close").ToString();
                _irDirection = doc.GetValue("direction").ToString();
                _irOpen = doc.GetValue("iropen").ToString();
                _irHigh = doc.GetValue("irhigh").ToString();
                _irLow = doc.GetValue("irlow").ToString();
                _irClose = doc.GetValue("irclose").ToString();

                App.GlobalVariables.GateOpen = NumberUtils.ParseOrZero(_gateOpen);
                App.GlobalVariables.GateHigh = NumberUtils.ParseOrZero(_gateHigh);
                App.GlobalVariables.GateLow = NumberUtils.ParseOrZero(_gateLow);
                App.GlobalVariables.GateClose = NumberUtils.ParseOrZero(_gateClose);
                App.GlobalVariables.GateDirection = _irDirection;
                App.GlobalVariables.GateIrOpen = NumberUtils.ParseOrZero(_irOpen);
                App.GlobalVariables.GateIrHigh = NumberUtils.ParseOrZero(_irHigh);
                App.GlobalVariables.GateIrLow = NumberUtils.ParseOrZero(_irLow);
                App.GlobalVariables.GateIrClose = NumberUtils.ParseOrZero(_irClose);

                // The new format fills every label from 20 to 39, so the whole range is shown.
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 39, true);

                if (App.GlobalVariables.GateDirection == "Above")
                {
                    // Rounds the IR close down to a multiple of 100: 48,257.6 / 100 = 482.576,
                    // which floors to 482, times 100 gives 48,200. Both directions use the same
                    // strike. If the direction is neither "Above" nor "Below", the strike and
                    // labels 33, 35 and 39 keep their earlier values.
                    App.GlobalVariables.GateStrikePrice = (int)Math.Floor(App.GlobalVariables.GateIrClose / 100.0) * 100;
                    // "N0" with the en-IN culture uses Indian digit grouping and no decimals, so
                    // 48200 shows as "48,200" and 1234567 as "12,34,567".
                    Label33.Content = App.GlobalVariables.GateStrikePrice.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " CE";
                    Label35.Content = App.GlobalVariables.GateIrHigh.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
                    Label39.Content = App.GlobalVariables.GateIrLow.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
                }
                else if (App.GlobalVariables.GateDirection == "Below")
                {
                    App.GlobalVariables.GateStrikePrice = (int)Math.Floor(App.GlobalVariables.GateIrClose / 100.0) * 100;
                    Label33.Content = App.GlobalVariables.GateStrikePrice.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " PE";
                    // Against the "Above" case, the IR low and high swap places between Label35
                    // and Label39, and the suffix becomes PE.
                    Label35.Content = App.GlobalVariables.GateIrLow.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
                    Label39.Content = App.GlobalVariables.GateIrHigh.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
                }

                Label19.Content = "BANKNIFTY - CANDLESTICK - 15 MINUTES";
                // These labels show the stored strings unchanged, not the parsed numbers.
                Label21.Content = _gateOpen;
                Label22.Content = _gateHigh;
                Label23.Content = _gateLow;
                Label24.Content = _gateClose;
                Label25.Content = App.GlobalVariables.Bankniftyexpirytext;
                Label26.Content = $"Waiting for any candle to close ABOVE {_gateHigh}\nor BELOW {_gateLow}";
                Label27.Content = _irDirection;
                Label28.Content = _irOpen;
                Label29.Content = _irHigh;
                Label30.Content = _irLow;
                Label31.Content = _irClose;
            }
            else // ── Legacy document ───────────────────────────────────────────
            {
                // Legacy documents have only open, high, low and close, so the IR values are
                // neither read nor shown, and activation is computed locally instead.
                _gateOpen = doc.GetValue("open").ToString();
                _gateHigh = doc.GetValue("high").ToString();
                _gateLow = doc.GetValue("low").ToString();
                _gateClose = doc.GetValue("close").ToString();

                App.GlobalVariables.GateOpen = NumberUtils.ParseOrZero(_gateOpen);
                App.GlobalVariables.GateHigh = NumberUtils.ParseOrZero(_gateHigh);
                App.GlobalVariables.GateLow = NumberUtils.ParseOrZero(_gateLow);
                App.GlobalVariables.GateClose = NumberUtils.ParseOrZero(_gateClose);
                // The candle range as a fraction of the open: high 48,500, low 48,200 and open
                // 48,300 give 300 / 48,300 ≈ 0.00621.
                App.GlobalVariables.GateIr = (App.GlobalVariables.GateHigh - App.GlobalVariables.GateLow) / App.GlobalVariables.GateOpen;
                // The comparison is strict, so a range of exactly 0.5% of the open leaves the
                // strategy inactive.
                App.GlobalVariables.GateCondition = App.GlobalVariables.GateIr > 0.005;

                if (!App.GlobalVariables.GateCondition)
                {
                    // When inactive, labels 20 to 25 are shown and Label25 carries the "not
                    // activated" message in place of the expiry text, while 26 to 39 are hidden.
                    VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 25, true);
                    VisibilityToggler.ToggleControlsVisibility(this, "Label", 26, 39, false);
                    Label25.Content = "This strategy is not activated today";
                    Label19.Content = "BANKNIFTY - CANDLESTICK - 15 MINS";
                    Label21.Content = _gateOpen;
                    Label22.Content = _gateHigh;
                    Label23.Content = _gateLow;
                    Label24.Content = _gateClose;
                    return;
                }

                // When active, labels 27 to 39 stay hidden because a legacy document has no IR
                // data to fill them.
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 26, true);
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 27, 39, false);
                Label19.Content = "BANKNIFTY - CANDLESTICK - 15 MINS";
                Label21.Content = _gateOpen;
                Label22.Content = _gateHigh;
                Label23.Content = _gateLow;
                Label24.Content = _gateClose;
                Label25.Content = App.GlobalVariables.Bankniftyexpirytext;
                Label26.Content = $"Waiting for any candle to close ABOVE {_gateHigh}\nor BELOW {_gateLow}";
            }
        }

        private void NotificationLabel_OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // The blink stops on every click, whether the panel is opening or closing. The overlay
            // follows the panel's visibility so that a click outside the panel can close it.
            StopNotificationBlink();
            bool shouldOpen = !NotificationPanel.IsVisible;
            NotificationPanel.IsVisible = shouldOpen;
            NotificationOverlay.IsVisible = shouldOpen;
            e.Handled = true;
        }
        private void NotificationOverlay_OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // A click on the overlay closes the panel, and marking the event handled stops it from
            // reaching controls underneath.
            NotificationPanel.IsVisible = false;
            NotificationOverlay.IsVisible = false;
            e.Handled = true;
        }
        private void CloseNotificationPanel_OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Closes the panel the same way an overlay click does.
            NotificationPanel.IsVisible = false;
            NotificationOverlay.IsVisible = false;
            e.Handled = true;
        }
        private void Notification_OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only a Border whose DataContext is an AppNotification reacts; the returned task is
            // discarded, so this handler returns before the notification is handled.
            if (sender is Border border && border.DataContext is AppNotification notification)
            {
                e.Handled = true;
                _ = HandleNotificationAsync(notification);
            }
        }

        private void NotificationService_NotificationsChanged(object sender, EventArgs e)
        {
            int unreadCount = App.NotificationService.UnreadCount;
            // Three unread notifications give "🔔 3", and zero gives the bare bell.
            NotificationLabel.Content = unreadCount == 0 ? "🔔" : $"🔔 {unreadCount}";
            // A rise starts blinking and a drop to zero stops it; a drop that leaves some unread
            // notifications keeps the current blink state.
            if (unreadCount > _lastUnreadCount) StartNotificationBlink();
            else if (unreadCount == 0) StopNotificationBlink();
            _lastUnreadCount = unreadCount;
        }
        private void StartNotificationBlink()
        {
            // No blinking while the panel is open, since the user is already looking at the
            // notifications.
            if (NotificationPanel.IsVisible) return;
            _notificationBlinkTimer.Start();
        }
        private void StopNotificationBlink()
        {
            _notificationBlinkTimer.Stop();
            _notificationBellVisible = true;
            NotificationLabel.Opacity = 1;
        }
        private void NotificationBlinkTimer_Tick(object sender, EventArgs e)
        {
            _notificationBellVisible = !_notificationBellVisible;
            // Each 500 ms tick flips between full opacity and 0.35. Because the phase starts at
            // true, the first tick dims the bell.
            NotificationLabel.Opacity = _notificationBellVisible ? 1.0 : 0.35;
        }

        private void Label_OnPointerEntered(object sender, PointerEventArgs e)
        {
            // Hover uses the "Vatika" brush and leaving restores "Vana". Nothing changes if the
            // resource is missing or is not a brush.
            if (sender is Label label && label.FindResource("Vatika") is IBrush brush)
                label.Background = brush;
        }
        private void Label_OnPointerExited(object sender, PointerEventArgs e)
        {
            if (sender is Label label && label.FindResource("Vana") is IBrush brush)
                label.Background = brush;
        }
        private void Label_OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // The returned task is discarded, so the view switch finishes after this handler has
            // returned.
            _ = HandleLabelPointerPressedAsync(sender, e);
        }

        private async Task HandleLabelPointerPressedAsync(object sender, PointerPressedEventArgs c)
        {
            // Label names without a case, such as Label12, do nothing. The event argument is not
            // used.
            if (_host == null || !(sender is Label label)) return;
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
                case "Label13": await _host.ShowOnly(_host.BorderView); break;
                case "Label14": await _host.ShowOnly(_host.LimitView); break;
                case "Label15": await _host.ShowOnly(_host.SlopeView); break;
                case "Label16": await _host.ShowOnly(_host.HereafterView); break;
                case "Label17": await _host.ShowOnly(_host.ResurrectView); break;
            }
        }

        private void Image_OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // As with the labels, the task is discarded and the switch completes asynchronously.
            _ = HandleImagePointerPressedAsync(sender);
        }

        private async Task HandleImagePointerPressedAsync(object sender)
        {
            // Only images named Image01 to Image09 navigate; any other name falls through the
            // switch without effect.
            if (_host == null || !(sender is Image i)) return;
            switch (i.Name)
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
}
