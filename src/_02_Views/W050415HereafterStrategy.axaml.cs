/*
 * Reads the hints-collection document whose name is "Hereafter", works out a direction and a Trade
 * or No Trade decision from its fields, stores both in App.GlobalVariables and shows the values in
 * labels. The host calls TriggerDataLoadAsync to run that load, and must call SetHost before label
 * and image clicks can switch views through its ShowOnly method. A notification bell follows
 * App.NotificationService: it shows the unread count, blinks while new items arrive and opens a
 * panel with an overlay behind it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using QuaroDor;
using QuaroDor._01_Classes;
using Brush = Avalonia.Media.Brush;

namespace QuaroDor._02_Views;

public partial class W050415HereafterStrategy : UserControl
{
    /// <summary>
    /// Stays null until SetHost is called, and click navigation does nothing while it is null.
    /// </summary>
    private W050000Main? _host;
    public void SetHost(W050000Main host) => _host = host;
    
    /// <summary>
    /// Taken once when the control is built, so a later change to GlobalDatabase.HintsDatabase is
    /// not seen here.
    /// </summary>
    private readonly IMongoDatabase? _database = GlobalDatabase.HintsDatabase;
    
    private string? _normal, _heikinashi, _signal, _oiprice, _pcr;
    private readonly DispatcherTimer _notificationBlinkTimer = new();
    private bool _notificationBellVisible = true;
    /// <summary>
    /// Unread count from the previous change event, compared with the new count to decide whether
    /// the bell should start blinking.
    /// </summary>
    private int _lastUnreadCount;
    
    public W050415HereafterStrategy()
    {
        InitializeComponent();
        
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
        // Runs the handler once now so the bell text matches the current count; since
        // _lastUnreadCount starts at 0, any unread items already present start the blink.
        NotificationService_NotificationsChanged(null, EventArgs.Empty);
        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        // Each tick flips the bell's opacity, so one dim-and-bright cycle takes one second.
        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

        // Label17, which opens ResurrectView, is shown only on Fridays by the local clock.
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
    
    private void Control_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Label01 gets a two-digit day, full month name and two-digit year; Label18 gets the day
        // and a short month name.
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        Label18.Content = App.GlobalVariables.Todaydate.ToString("dd-MMM");
    }
    
    /// <summary>
    /// All the work is synchronous inside FetchHereafter, including the database query, so the
    /// returned task is already complete when the caller gets it.
    /// </summary>
    public async Task TriggerDataLoadAsync()
    {
        FetchHereafter();
        await Task.CompletedTask;
    }
    
    private void FetchHereafter()
    {
        const string strategyToShow = "Hereafter";
        
        // If no database is set, the collection and the document both stay null and the code falls
        // through to "Waiting for update!", unless the market is closed.
        var dataCollection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        var filter = Builders<BsonDocument>.Filter.Eq("name", strategyToShow);
        var document = dataCollection?.Find(filter).FirstOrDefault();

        // The market check runs after the query, so on a closed day any fetched document is
        // ignored.
        if (App.GlobalVariables.Market == "Closed")
        {
            Label18.Content = "Market is closed today. Enjoy!";
            Grid.SetColumnSpan(Label18, 2);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 33, false);
            return;
        }
        
        if (document == null)
        {
            Label19.Content = "Waiting for update!";
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 33, false);
            return;
        }
        
        // BsonDocument.GetValue throws KeyNotFoundException when a field is absent, so all five
        // fields must be present.
        _normal = document.GetValue("normal").ToString();
        _heikinashi = document.GetValue("heikinashi").ToString();
        _signal = document.GetValue("signal").ToString();
        _oiprice = document.GetValue("oiprice").ToString();
        _pcr = document.GetValue("pcr").ToString();

        App.GlobalVariables.HereafterNormal = NumberUtils.ParseOrZero(_normal);
        App.GlobalVariables.HereafterHa = NumberUtils.ParseOrZero(_heikinashi);
        App.GlobalVariables.HereafterSignal = _signal;
        App.GlobalVariables.HereafterOi = _oiprice;
        App.GlobalVariables.HereafterPcr = _pcr;
        // A higher normal value gives CE and a lower one gives PE; for example normal 3 and
        // heikinashi 5 give PE, and equal values leave the direction null.
        App.GlobalVariables.HereafterDirection = App.GlobalVariables.HereafterNormal > App.GlobalVariables.HereafterHa ? "CE"
            : App.GlobalVariables.HereafterNormal < App.GlobalVariables.HereafterHa ? "PE" : null;
        
        // Trade needs signal "Yes", oiprice "Yes", and either CE with pcr "Greater" or PE with pcr
        // "Lesser", compared case-insensitively; for example Yes, Yes, PE and Greater give No
        // Trade, and so does a null direction.
        App.GlobalVariables.HereafterTrade =
            string.Equals(App.GlobalVariables.HereafterSignal, "Yes", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(App.GlobalVariables.HereafterOi, "Yes", StringComparison.OrdinalIgnoreCase) &&
            ((string.Equals(App.GlobalVariables.HereafterDirection, "CE", StringComparison.OrdinalIgnoreCase) &&
              string.Equals(App.GlobalVariables.HereafterPcr, "Greater", StringComparison.OrdinalIgnoreCase)) ||
             (string.Equals(App.GlobalVariables.HereafterDirection, "PE", StringComparison.OrdinalIgnoreCase) &&
              string.Equals(App.GlobalVariables.HereafterPcr, "Lesser", StringComparison.OrdinalIgnoreCase)))
                ? "Trade" : "No Trade";

        Label19.Content = null;
        // HereafterTrade was just set to one of these two strings, so one of the branches always
        // runs.
        if (App.GlobalVariables.HereafterTrade == "Trade")
        {
            // Resets the span to 1 because the No Trade branch widens Label29 to 2, and a later
            // reload would otherwise keep that width.
            Grid.SetColumnSpan(Label29, 1);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 33, true);
            Label29.Content = App.GlobalVariables.Niftyexpirytext.Replace("Expiry Week", "Nifty Expiry");
            Label30.Content = App.GlobalVariables.Bankniftyexpirytext.Replace("Expiry Week", "BNF Expiry");
            // Both loads are started without waiting, so FetchHereafter returns before they
            // finish.
            LoadNiftyData();
            LoadBankniftyData();
        }
        else if (App.GlobalVariables.HereafterTrade == "No Trade")
        {
            Label29.Content = "This strategy is not activated today!";
            Grid.SetColumnSpan(Label29, 2);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 29, true);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 30, 33, false);
        }
        
        // The raw field strings are shown in both the Trade and No Trade cases.
        Label21.Content = _normal;
        Label22.Content = _heikinashi;
        Label24.Content = _signal;
        Label26.Content = _oiprice;
        Label28.Content = _pcr;
    }
    
    private void LoadNiftyData()
    {
        _ = HandleLoadNiftyDataAsync();
    }

    private void LoadBankniftyData()
    {
        _ = HandleLoadBankniftyDataAsync();
    }

    /// <summary>
    /// Opening or closing the panel stops the blink; the overlay is shown and hidden together with
    /// the panel so that a click outside it can close it.
    /// </summary>
    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        StopNotificationBlink();
        var showPanel = !NotificationPanel.IsVisible;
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
        // Only a Border whose DataContext is an AppNotification is acted on; the notification is
        // then handled without being awaited.
        if (sender is not Border border || border.DataContext is not AppNotification notification)
            return;

        e.Handled = true;
        _ = HandleNotificationAsync(notification);
    }

    private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
    {
        var unreadCount = App.NotificationService.UnreadCount;
        NotificationLabel.Content = unreadCount == 0 ? "🔔" : $"🔔 {unreadCount}";

        // For example, a rise from 2 to 3 starts the blink and a drop to 0 stops it, while a drop
        // from 3 to 1 leaves the blink as it was.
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
        // The bell does not blink while the notification panel is open.
        if (NotificationPanel.IsVisible)
            return;

        _notificationBlinkTimer.Start();
    }

    private void StopNotificationBlink()
    {
        _notificationBlinkTimer.Stop();
        // Resets the phase and opacity so a stop never leaves the bell dimmed or starts the next
        // blink from the dim state.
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
        // The brush is looked up by resource key; if the lookup does not give an IBrush, the
        // background is left unchanged.
        if(sender is Label labl)
            if(labl.FindResource("Vatika") is IBrush brush)
                labl.Background = brush;
    }
    
    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Label labl)
            if(labl.FindResource("Vana") is IBrush brush)
                labl.Background = brush;
    }
    
    /// <summary>
    /// Navigation is started without being awaited so the pointer event returns at once.
    /// </summary>
    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e) => _ = HandleLabelPointerPressedAsync(sender, e);
    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs e)
    {
        // The label's Name selects the target view; names not listed, such as Label16, do nothing.
        if (_host is not { } host || sender is not Label { Name: var source })
            return;

        switch (source)
        {
            case "Label02": await host.ShowOnly(host.HintsView); break;
            case "Label03": await host.ShowOnly(host.PurviewView); break;
            case "Label04": await host.ShowOnly(host.HighwayView); break;
            case "Label05": await host.ShowOnly(host.PerimeterView); break;
            case "Label06": await host.ShowOnly(host.BoundaryView); break;
            case "Label07": await host.ShowOnly(host.HindsightView); break;
            case "Label08": await host.ShowOnly(host.PortalView); break;
            case "Label09": await host.ShowOnly(host.BoxView); break;
            case "Label10": await host.ShowOnly(host.InsiderView); break;
            case "Label11": await host.ShowOnly(host.SpaceView); break;
            case "Label12": await host.ShowOnly(host.GateView); break;
            case "Label13": await host.ShowOnly(host.BorderView); break;
            case "Label14": await host.ShowOnly(host.LimitView); break;
            case "Label15": await host.ShowOnly(host.SlopeView); break;
            case "Label17": await host.ShowOnly(host.ResurrectView); break;
        }
    }
    
    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e) => _ = HandleImagePointerPressedAsync(sender);
    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        // Works like the label handler but keys off Image names, with one case for each of the
        // nine images that the constructor gives a zoom effect.
        if (_host is not { } host || sender is not Image { Name: var source })
            return;

        switch (source)
        {
            case "Image01": await host.ShowOnly(host.DashboardView); break;
            case "Image02": await host.ShowOnly(host.PerformanceView); break;
            case "Image03": await host.ShowOnly(host.RadarView); break;
            case "Image04": await host.ShowOnly(host.IndianView); break;
            case "Image05": await host.ShowOnly(host.JournalView); break;
            case "Image06": await host.ShowOnly(host.StrategiesView); break;
            case "Image07": await host.ShowOnly(host.OptionPricingView); break;
            case "Image08": await host.ShowOnly(host.GurukulView); break;
            case "Image09": await host.ShowOnly(host.SettingsView); break;
        }
    }
}
