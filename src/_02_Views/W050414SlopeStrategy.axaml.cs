/*
 * Shows the "Slope" strategy card: on data load it reads one hints document from MongoDB, derives
 * entry, strike, target and stop levels from its prices into App.GlobalVariables, and fills or
 * hides the numbered labels by stage. The page shows one of four states: market closed, no
 * document yet, initial candle only (strategy labels animate "Waiting.."), or the full plan. It
 * also drives a notification bell that blinks on new unread items, and routes label and image
 * clicks to views on the host window. SetHost must be called before any navigation click has an
 * effect.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050414SlopeStrategy : UserControl
{
    /// <summary>
    /// Host window used for navigation; while null, every label and image click is ignored.
    /// </summary>
    private W050000Main? _host;

    /// <summary>
    /// When this is null the collection and document below are also null, so FetchSlope shows
    /// "Waiting for update!" unless the market is closed.
    /// </summary>
    private readonly IMongoDatabase? _database = GlobalDatabase.HintsDatabase;
    /// <summary>
    /// Raw string prices of the initial candle, read from the "ini..." keys and shown in
    /// Label22–Label25.
    /// </summary>
    private string? _iniOpen, _iniHigh, _iniLow, _iniClose;
    /// <summary>
    /// Raw string prices of the strategy candle, read from the "strat..." keys and shown in
    /// Label29–Label32.
    /// </summary>
    private string? _stratOpen, _stratHigh, _stratLow, _stratClose;
    /// <summary>
    /// Ticks every 500 ms while running and flips the bell's opacity; started only by
    /// StartNotificationBlink.
    /// </summary>
    private readonly DispatcherTimer _notificationBlinkTimer = new();
    private bool _notificationBellVisible = true;
    /// <summary>
    /// Unread count seen at the previous change event; a blink starts only when the new count is
    /// higher than this.
    /// </summary>
    private int _lastUnreadCount;

    public void SetHost(W050000Main host)
    {
        _host = host;
    }


    public W050414SlopeStrategy()
    {
        InitializeComponent();

        // The handler runs once right away so the bell text and blink state match the current
        // unread count before any change event arrives.
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
        NotificationService_NotificationsChanged(null, EventArgs.Empty);
        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        NotificationItems.ItemTemplate = NotificationItemTemplate;

        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

        // Label17 navigates to ResurrectView; it is only visible, and so only clickable, on
        // Fridays by the local clock.
        Label17.IsVisible = DateTime.Now.DayOfWeek == DayOfWeek.Friday;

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

    private void Control_OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        
        // Label01 gets the long form ("dd-MMMM-yy", full month name) and Label18 the short form
        // ("dd-MMM"); FetchSlope overwrites Label18 when the market is closed.
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        Label18.Content = App.GlobalVariables.Todaydate.ToString("dd-MMM");
        Label20.Content = $"Enter prices of SWING HIGH candle for the day. This \ncandle's high should not be broken.";
    }

    /// <summary>
    /// The work is synchronous: FetchSlope, including its database query, runs on the calling
    /// thread before the completed task is awaited.
    /// </summary>
    public async Task TriggerDataLoadAsync()
    {
        FetchSlope();

        await Task.CompletedTask;
    }

    /// <summary>
    /// Decides which of four states to show. The closed-market check runs before the document
    /// check, so "closed" wins even when a document exists.
    /// </summary>
    private void FetchSlope()
    {

        var strategyName = "Slope";
        var hintsCollection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        var hintFilter = Builders<BsonDocument>.Filter.Eq("name", strategyName);
        // FirstOrDefault returns null when no document is named "Slope"; the query is blocking.
        var doc = hintsCollection?.Find(hintFilter).FirstOrDefault();

        if (App.GlobalVariables.Market == "Closed")
        {
            Label18.Content = $"Market is closed today. Enjoy!";
            Grid.SetColumnSpan(Label18, 2);
            // Passes false for the label range 19–44, leaving only the closed message, which spans
            // both columns.
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 44, false);
            return ;
        }

        if (doc == null)
        {
            Label19.Content = $"Waiting for update!";
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 44, false);
            return ;
        }


        // The "stratclose" key marks that the strategy candle is present. BsonDocument.GetValue
        // throws for an absent key, so this branch needs all eight price keys.
        if (doc.Contains("stratclose"))
        {
            _iniOpen   = doc.GetValue("iniopen").ToString();
            _iniHigh   = doc.GetValue("inihigh").ToString();
            _iniLow    = doc.GetValue("inilow").ToString();
            _iniClose  = doc.GetValue("iniclose").ToString();

            _stratOpen = doc.GetValue("stratopen").ToString();
            _stratHigh = doc.GetValue("strathigh").ToString();
            _stratLow  = doc.GetValue("stratlow").ToString();
            _stratClose = doc.GetValue("stratclose").ToString();

            App.GlobalVariables.SlopeHigh = NumberUtils.ParseOrZero(_iniHigh);
            App.GlobalVariables.LowestLow = NumberUtils.ParseOrZero(_stratLow);
            // Level derived from the initial candle's high, e.g. SlopeHigh 22,500 gives Slope100
            // 22,400.
            App.GlobalVariables.Slope100 = App.GlobalVariables.SlopeHigh - 100;
            // Entry and both targets are LowestLow plus a fixed fraction of itself. The fractions
            // rise, so for a positive LowestLow Entry < Target1 < Target2.
            App.GlobalVariables.SlopeEntry = App.GlobalVariables.LowestLow + (App.GlobalVariables.LowestLow * 0.0013557621156984300);   
            App.GlobalVariables.SlopeTarget1 = App.GlobalVariables.LowestLow + (App.GlobalVariables.LowestLow * 0.0027103768714508100);
            App.GlobalVariables.SlopeTarget2 = App.GlobalVariables.LowestLow + (App.GlobalVariables.LowestLow * 0.0047329088700369700);
            // Rounds the entry down to a multiple of 100, then adds 100, e.g. entry 22,345.6 →
            // floor(223.456)=223 → 22,300 + 100 = 22,400 CE. An exact multiple such as 22,400
            // still moves up to 22,500.
            App.GlobalVariables.SlopeStrike = (Math.Floor(App.GlobalVariables.SlopeEntry / 100) * 100) + 100; 

            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 42, true);

            Label19.Content = $"NIFTY - CANDLESTICK - 05 MINS";
            Label22.Content = _iniOpen;
            Label23.Content = _iniHigh;
            Label24.Content = _iniLow;
            Label25.Content = _iniClose;
            Label26.Content = App.GlobalVariables.Niftyexpirytext;
            Label27.Content = $"Price closed below " + App.GlobalVariables.Slope100.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));

            // Each waiting animation started in the other branch is stopped before its label gets
            // the real price, so the animation does not overwrite it.
            TypingAnimator.Stop(Label29);
            Label29.Content = _stratOpen;
            TypingAnimator.Stop(Label30);
            Label30.Content = _stratHigh;
            TypingAnimator.Stop(Label31);
            Label31.Content = _stratLow;
            TypingAnimator.Stop(Label32);
            Label32.Content = _stratClose;

            // All levels are shown with Indian digit grouping and no decimals ("N0", en-IN).
            Label34.Content = App.GlobalVariables.SlopeStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " CE";
            Label36.Content = App.GlobalVariables.SlopeEntry.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
            Label38.Content = App.GlobalVariables.SlopeTarget1.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
            Label40.Content = App.GlobalVariables.SlopeTarget2.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
            Label42.Content = App.GlobalVariables.LowestLow.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));
            return;
        }

        // Only the initial candle is known here, so only its four keys are read, and only
        // SlopeHigh and Slope100 are updated.
        _iniOpen   = doc.GetValue("iniopen").ToString();
        _iniHigh   = doc.GetValue("inihigh").ToString();
        _iniLow    = doc.GetValue("inilow").ToString();
        _iniClose  = doc.GetValue("iniclose").ToString();

        App.GlobalVariables.SlopeHigh = NumberUtils.ParseOrZero(_iniHigh);
        App.GlobalVariables.Slope100 = App.GlobalVariables.SlopeHigh - 100;

        VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 32, true);
        // Hides the strike, entry, target and low labels (33–42), which need the strategy candle's
        // low.
        VisibilityToggler.ToggleControlsVisibility(this, "Label", 33, 42, false);

        Label19.Content = $"NIFTY - CANDLESTICK - 05 MINS";
        Label22.Content = _iniOpen;
        Label23.Content = _iniHigh;
        Label24.Content = _iniLow;
        Label25.Content = _iniClose;
        Label26.Content = App.GlobalVariables.Niftyexpirytext;
        Label27.Content = $"Waiting for the price to close below " + App.GlobalVariables.Slope100.ToString("N0", CultureInfo.GetCultureInfo("en-IN"));

        // Looping "Waiting.." placeholders; the full-data branch stops these on a later load.
        TypingAnimator.Animate(Label29, "Waiting..", 150, true, 700, 0);
        TypingAnimator.Animate(Label30, "Waiting..", 150, true, 700, 0);
        TypingAnimator.Animate(Label31, "Waiting..", 150, true, 700, 0);
        TypingAnimator.Animate(Label32, "Waiting..", 150, true, 700, 0);
    }

    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Opening or closing the panel by hand counts as seeing the notifications, so the blink
        // stops either way.
        StopNotificationBlink();
        var showPanel = !NotificationPanel.IsVisible;
        // Panel and overlay are always toggled together, so clicking the overlay outside the panel
        // closes both.
        NotificationPanel.IsVisible = showPanel;
        NotificationOverlay.IsVisible = showPanel;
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
        // Acts only on a Border whose DataContext is an AppNotification, as produced by
        // NotificationItemTemplate; any other sender is ignored.
        if (sender is not Border border || border.DataContext is not AppNotification notification)
            return;

        e.Handled = true;
        // The returned task is discarded, so the pointer handler returns without waiting for the
        // notification to be handled.
        _ = HandleNotificationAsync(notification);
    }

    private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
    {
        var unreadCount = App.NotificationService.UnreadCount;
        NotificationLabel.Content = unreadCount == 0
            ? "🔔"
            : $"🔔 {unreadCount}";

        // Example: counts 2→3 start the blink, 3→1 leaves it as is, 1→0 stops it.
        if (unreadCount > _lastUnreadCount)
        {
            StartNotificationBlink();
        }
        else if (unreadCount == 0)
        {
            StopNotificationBlink();
        }

        // Stored after the checks, so the next event compares against this count.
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
        // Resets the phase so the next blink starts from full opacity, and the first tick dims it
        // to 0.35.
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
        if (sender is Label lbl)
        {
            // Hover swaps the label background to the "Vatika" resource and exit swaps it to
            // "Vana"; if either lookup is not a brush, the background stays unchanged.
            var vatikaBrush = lbl.FindResource("Vatika") as IBrush;
            if (vatikaBrush != null)
            {
                lbl.Background = vatikaBrush;
            }
        }
    }

    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Label lbl)
        {
            var vanaBrush = lbl.FindResource("Vana") as IBrush;
            if (vanaBrush != null)
            {
                lbl.Background = vanaBrush;
            }
        }
    }

    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The task is discarded so the pointer event returns at once while the view switch runs.
        _ = HandleLabelPointerPressedAsync(sender, e);
    }

    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs c)
    {
        if (_host == null)
            return;

        if (sender is not Label lbl)
            return;

        // Maps label names to host views; names not listed here, such as Label01 or Label15, do
        // nothing.
        switch (lbl.Name)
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

            case "Label13":
                await _host.ShowOnly(_host.BorderView);
                break;

            case "Label14":
                await _host.ShowOnly(_host.LimitView);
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
        if (_host == null)
            return;

        if (sender is not Image img)
            return;

        // Same pattern as the label routing, for the nine image icons given zoom effects in the
        // constructor.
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
