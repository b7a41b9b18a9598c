/*
 * Shows a daily strategy panel for the "Portal" record, with these parts: yesterday's open, high,
 * low and close, the pre-open value, a derived status, and strike levels written to
 * App.GlobalVariables. The constructor wires the notification bell and image zoom,
 * Control_OnLoaded writes the date captions and calls FetchPortal, and TriggerDataLoadAsync runs
 * FetchPortal then FetchUpdatedPortal. That order matters because the status maths reads the
 * yesterday values FetchPortal stores. Label and image clicks switch the host to other views, but
 * only after SetHost has supplied the host. A blink timer on the bell reflects unread notification
 * counts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050407PortalStrategy : UserControl
{
    /// <summary>
    /// Stays null until SetHost is called, and both click handlers return early while it is null,
    /// so navigation does nothing before that.
    /// </summary>
    private W050000Main? _host;                                                       // Main host reference
    /// <summary>
    /// Raw text of the stored OHLC and pre-open values; the parsed numbers go to
    /// App.GlobalVariables and these strings go to the labels.
    /// </summary>
    private string? _portalYesOpen;
    private string? _portalYesHigh;
    private string? _portalYesLow;
    private string? _portalYesClose;
    private string? _preOpen;
    /// <summary>
    /// Unread count from the previous NotificationsChanged call, compared against the new count so
    /// the bell blinks only when the count rises.
    /// </summary>
    private int _lastUnreadCount;

    public void SetHost(W050000Main host)
    {
        _host = host;                                                                 // Assign the main host reference
    }

    /// <summary>
    /// Captured once when the control is built; if it is null, every query below yields a null
    /// document.
    /// </summary>
    private readonly IMongoDatabase? _database = GlobalDatabase.HintsDatabase;          // Database reference
    private readonly DispatcherTimer _notificationBlinkTimer = new DispatcherTimer();
    /// <summary>
    /// Flipped on each timer tick to alternate the bell between full and reduced opacity.
    /// </summary>
    private bool _notificationBellVisible = true;
    
    public W050407PortalStrategy()
    {
        InitializeComponent(true);                                                      // Initialize the XAML UI
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
        // Called once by hand so the bell text and _lastUnreadCount match the service before any
        // change event fires; a nonzero count here starts the blink.
        NotificationService_NotificationsChanged(null, EventArgs.Empty);
        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        NotificationItems.ItemTemplate = new FuncDataTemplate<AppNotification>((_, _) => BuildNotificationItem());
        // Each tick flips the opacity, so one full dim-and-back cycle takes one second.
        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;
        // Checked only at construction against the local clock, so the Label17 link appears only
        // if the control is created on a Friday.
        Label17.IsVisible = (DateTime.Now.DayOfWeek == DayOfWeek.Friday);

        ZoomHelper.AttachZoomEffect(Image01, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image02, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image03, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image04, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image05, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image06, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image07, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image08, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image09, 1.20, 150);
    }

    private void Control_OnLoaded(object? sender, RoutedEventArgs e)
    {
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");      // Set todayslabel
        Label18.Content = App.GlobalVariables.Yesterdaydate.ToString("dd-MMM");  // Set previousdaylabel
        Label25.Content = App.GlobalVariables.Todaydate.ToString("dd-MMM");    // Set todayscloselabel

        // Labels 28 to 35 hold the strike output and stay hidden until FetchUpdatedPortal has
        // decided the status.
        VisibilityToggler.ToggleControlsVisibility(this, "Label", 28, 35, false);   // Hide last 8 blocks by default

        // Only yesterday's values load here; the pre-open value and status come from
        // TriggerDataLoadAsync.
        FetchPortal(); 
    }

    public async Task TriggerDataLoadAsync()
    {
        FetchPortal();                                                                  // Yesterday's candle may have come after Loaded
        FetchUpdatedPortal();
        // Both fetches run synchronously on the calling thread, and awaiting an already completed
        // task returns at once.
        await Task.CompletedTask;
    }

    private void FetchPortal()
    {
        string name = "Portal"; 
        var collection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);  // Get collection
        var filter = Builders<BsonDocument>.Filter.Eq("name", name);                        // Filter by strategy name
        // Takes the first document whose name field equals "Portal"; the query runs even on a
        // closed-market day, before the check below.
        var yesDayDoc = collection?.Find(filter).FirstOrDefault();                          // Find yesterday’s OHLC doc

        // On a closed day the yesterday caption becomes a message spanning two columns and labels
        // 19 to 27 are hidden. Returning here leaves the PortalYes globals holding whatever values
        // they had before.
        if (App.GlobalVariables.Market == "Closed")                           // If market is closed today
        {
            Label18.Content = "Market is closed today. Enjoy!";              // Show caption text
            Grid.SetColumnSpan(Label18, 2);                                 // Span caption across two columns
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 27, false); // Hide labels 19 to 27
            return;
        }

        VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 27, true);     // Show labels 20 to 27

        // If the document is null these strings stay null; a document that lacks one of these
        // fields makes BsonDocument.GetValue throw.
        _portalYesOpen  = yesDayDoc?.GetValue("open").ToString(); // Get Yesterday’s Open
        _portalYesHigh  = yesDayDoc?.GetValue("high").ToString(); // Get Yesterday’s High
        _portalYesLow   = yesDayDoc?.GetValue("low").ToString();  // Get Yesterday’s Low
        _portalYesClose = yesDayDoc?.GetValue("close").ToString();// Get Yesterday’s Close
        
        App.GlobalVariables.PortalYesOpen = NumberUtils.ParseOrZero(_portalYesOpen);
        App.GlobalVariables.PortalYesHigh = NumberUtils.ParseOrZero(_portalYesHigh);
        App.GlobalVariables.PortalYesLow = NumberUtils.ParseOrZero(_portalYesLow);
        App.GlobalVariables.PortalYesClose = NumberUtils.ParseOrZero(_portalYesClose);
        
        Label21.Content = _portalYesOpen;  // Show them
        Label22.Content = _portalYesHigh;
        Label23.Content = _portalYesLow;
        Label24.Content = _portalYesClose;
        
        // Label27 animates a waiting text until FetchUpdatedPortal stops the animation and writes
        // the pre-open value over it.
        TypingAnimator.Animate(Label27, "Waiting..", 150, true);
    }

    private void FetchUpdatedPortal()
    {
        string name = "Portal"; 
        var collection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);  // Get collection
        var filter = Builders<BsonDocument>.Filter.Eq("name", name);                        // Filter by strategy name
        var doc = collection?.Find(filter).FirstOrDefault();                              // Find strategy document
        // Without a preopen field, or on a closed day, nothing changes, so the waiting animation
        // keeps running and labels 28 to 35 stay as they were.
        if (doc != null && doc.Contains("preopen") && App.GlobalVariables.Market != "Closed")  // If exists, update the portal
        {
            _preOpen  = doc.GetValue("preopen").ToString();
            TypingAnimator.Stop(Label27);
            Label27.Content = _preOpen;
            
            App.GlobalVariables.PortalPreOpen = NumberUtils.ParseOrZero(_preOpen);
            
            // Cond1 is the pre-open gap from yesterday's close and Cond2 the gap from yesterday's
            // open. Both use the PortalYes globals, so FetchPortal must have run first.
            App.GlobalVariables.PortalCond1 = App.GlobalVariables.PortalPreOpen - App.GlobalVariables.PortalYesClose;
            App.GlobalVariables.PortalCond2 = App.GlobalVariables.PortalPreOpen - App.GlobalVariables.PortalYesOpen;
            
            // The rise test comes first, so a gap above 50 wins. Example: pre-open 48250 against
            // close 48180 gives Cond1 = 70, which is Ascending.
            if (App.GlobalVariables.PortalCond1 > 50)
            {
                App.GlobalVariables.PortalStatus = "Ascending";
            }
            else if (App.GlobalVariables.PortalCond2 < -70 && App.GlobalVariables.PortalCond1 < 0)
            {
                // Needs both gaps negative and the open gap below -70. Example: pre-open 48250,
                // close 48280, open 48350 gives Cond1 = -30 and Cond2 = -100, which is Descending.
                App.GlobalVariables.PortalStatus = "Descending";
            }
            else
            {
                App.GlobalVariables.PortalStatus = "Not Activated";
            }
            
            // Rounds the pre-open down to a whole hundred. Example: 48250 becomes 48200, giving CE
            // 48300 and PE 48100; an exact 48200 gives the same pair.
            double hundreds = Math.Floor(App.GlobalVariables.PortalPreOpen / 100) * 100;
            App.GlobalVariables.PortalCe = hundreds + 100;
            App.GlobalVariables.PortalPe = hundreds - 100;

            switch (App.GlobalVariables.PortalStatus)
            {
                case "Ascending" or "Descending":
                    VisibilityToggler.ToggleControlsVisibility(this, "Label", 28, 35, true);
                    Label28.Content = App.GlobalVariables.Bankniftyexpirytext;
                    // "N0" drops decimals, and en-IN grouping writes 48300 as "48,300" and 100000
                    // as "1,00,000".
                    Label29.Content = App.GlobalVariables.PortalCe.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " CE";
                    Label30.Content = App.GlobalVariables.PortalPe.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) + " PE";
                    break;
                default:
                    // Label28 is set visible on its own because Control_OnLoaded hid all of 28 to
                    // 35. Labels 29 to 35 are hidden again so that strikes from an earlier
                    // activated run do not linger.
                    Label28.IsVisible = true;
                    Label28.Content = "This strategy is not activated today!";
                    VisibilityToggler.ToggleControlsVisibility(this, "Label", 29, 35, false);
                    break;
            }
        }
    }

    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        StopNotificationBlink();
        // Panel and overlay always open and close together, and opening the panel also stops the
        // blink.
        bool show = !NotificationPanel.IsVisible;
        NotificationPanel.IsVisible = show;
        NotificationOverlay.IsVisible = show;
        e.Handled = true;
    }

    private void NotificationOverlay_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A click on the overlay outside the panel closes both, the same as the close button
        // below.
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
        // Reacts only to a Border whose DataContext is an AppNotification, which is the case for
        // the generated notification rows.
        if (sender is not Border
            { DataContext: AppNotification notification }) return;
        e.Handled = true;
        // The task is discarded, so the click handler returns at once and no exception from it is
        // observed here.
        _ = HandleNotificationAsync(notification);
    }

    private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
    {
        int unreadCount = App.NotificationService.UnreadCount;
        NotificationLabel.Content = unreadCount == 0 ? "🔔" : $"🔔 {unreadCount}";

        // A drop to a nonzero count leaves the blink as it was; only a rise starts it and only
        // zero stops it.
        if (unreadCount > _lastUnreadCount)
            StartNotificationBlink();
        else if (unreadCount == 0)
            StopNotificationBlink();

        _lastUnreadCount = unreadCount;
    }

    private void StartNotificationBlink()
    {
        // No blinking while the panel is open, because the user is already looking at the
        // notifications.
        if (NotificationPanel.IsVisible)
            return;

        _notificationBlinkTimer.Start();
    }

    private void StopNotificationBlink()
    {
        _notificationBlinkTimer.Stop();
        // Resets the phase so the next start begins from a fully visible bell rather than a dimmed
        // one.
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
        // Looks up the "Vatika" resource for hover; if it is missing or is not a brush, the
        // background is left unchanged.
        if (sender is Label label) if (label.FindResource("Vatika") is IBrush hoverBrush) label.Background = hoverBrush;
    }
    
    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Label label) if (label.FindResource("Vana") is IBrush normalBrush) label.Background = normalBrush;
    }
    
    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs c)
    {
        // Fire-and-forget so the pointer event returns at once while the host switches views.
        _ = HandleLabelPointerPressedAsync(sender, c);
    }

    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs c)
    {
        if (_host is null || sender is not Label label) return;

        // A null Name becomes empty and matches no case; labels not listed below, such as Label08,
        // do nothing when clicked.
        string labelName = label.Name ?? string.Empty;

        switch (labelName)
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

    /// <summary>
    /// Maps each named image to a host view in the same way the labels do; images not listed are
    /// ignored.
    /// </summary>
    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host is null || sender is not Image image) return;

        string imageName = image.Name ?? string.Empty;

        switch (imageName)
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
