/*
 * Shows the "Box" strategy page: it reads one hint record named "Box" from the hints database,
 * shows the stock and its pre-open price, and turns a chosen loss amount into a Renko box size and
 * a share quantity. FetchBox sets _boxStock and _preOpen, and ComboBox01_OnSelectionChanged reads
 * _preOpen, so data must be loaded before a selection gives results. The page also keeps a
 * notification bell whose count and blinking follow App.NotificationService. Label and image
 * clicks ask the host set through SetHost to switch views. Several outside links open in the
 * default browser.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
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

[SuppressMessage("ReSharper", "AsyncVoidLambda")]
[SuppressMessage("ReSharper", "InconsistentNaming")]
public partial class W050408BoxStrategy : UserControl
{
    /// <summary>
    /// Stays null until SetHost is called, and the label and image navigation handlers do nothing
    /// while it is null.
    /// </summary>
    private W050000Main? _host;

    /// <summary>
    /// Comes from GlobalDatabase.HintsDatabase, so it may be null; FetchBox then gets no collection
    /// and goes down the "no record" path.
    /// </summary>
    private readonly IMongoDatabase _database = GlobalDatabase.HintsDatabase;

    /// <summary>
    /// Set only by FetchBox when the record names a stock.
    /// </summary>
    private string? _boxStock;

    /// <summary>
    /// Pre-open price text from the record, which may carry "₹" and commas;
    /// ComboBox01_OnSelectionChanged removes them before parsing.
    /// </summary>
    private string? _preOpen;

    /// <summary>
    /// Loss per trade parsed from the combo text, for example "₹ 1,500" becomes 1500; it keeps its
    /// previous value when parsing fails.
    /// </summary>
    private double _boxloss;

    public void SetHost(W050000Main host)
    {
        _host = host;
    }

    public W050408BoxStrategy()
    {
        InitializeComponent();

        // Calling the handler once right after subscribing sets the bell text and _lastUnreadCount
        // from the current unread count, without waiting for the first change event.
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
        NotificationService_NotificationsChanged(null, EventArgs.Empty);
        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        // Each list item gets a fresh visual from BuildNotificationItem, and Avalonia binds the
        // AppNotification to it as DataContext, which Notification_OnPointerPressed relies on.
        NotificationItems.ItemTemplate = new FuncDataTemplate<AppNotification>((_, _) => BuildNotificationItem());

        // At 500 ms per tick the bell fades and returns once a second.
        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

        // The Label17 link, which leads to ResurrectView, is shown only on Fridays by local time.
        Label17.IsVisible = DateTime.Now.DayOfWeek == DayOfWeek.Friday;

        // ZOOM
        ZoomHelper.AttachZoomEffect(Image01);
        ZoomHelper.AttachZoomEffect(Image02);
        ZoomHelper.AttachZoomEffect(Image03);
        ZoomHelper.AttachZoomEffect(Image04);
        ZoomHelper.AttachZoomEffect(Image05);
        ZoomHelper.AttachZoomEffect(Image06);
        ZoomHelper.AttachZoomEffect(Image07);
        ZoomHelper.AttachZoomEffect(Image08);
        ZoomHelper.AttachZoomEffect(Image09);

        // Uses the resource keys "Dhumra" and "Rajat" as they stand.
        ForegroundHandler.AttachDynamicForeground(ComboBox01, "Dhumra", "Rajat");
    }

    private readonly DispatcherTimer _notificationBlinkTimer = new();
    private bool _notificationBellVisible = true;
    /// <summary>
    /// Unread count from the previous change event, used to tell whether new notifications arrived.
    /// </summary>
    private int _lastUnreadCount = 0;

    private void Control_OnLoaded(object sender, RoutedEventArgs e)
    {
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        Label20.Content = App.GlobalVariables.Todaydate.ToString("dd-MMM");
        // Ten loss choices from 500 to 5000 in steps of 500; the N0 format puts in group
        // separators, which the selection handler strips again.
        int[] boxLoss = [500, 1000, 1500, 2000, 2500, 3000, 3500, 4000, 4500, 5000];
        foreach (var item in boxLoss)
        {
            ComboBox01.Items.Add($"₹ {item:N0}");
        }
        // Result labels 24 to 41 stay hidden until a loss amount is chosen.
        VisibilityToggler.ToggleControlsVisibility(this, "Label", 24, 41, false);
    }

    public async Task TriggerDataLoadAsync()
    {
        FetchBox();
        // All work is synchronous, so the returned task is already complete when FetchBox
        // finishes.
        await Task.CompletedTask;
    }

    private void FetchBox()
    {
        var strategyName = "Box";

        // Only the first document whose "name" equals "Box" is used.
        var collection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        var filter = Builders<BsonDocument>.Filter.Eq("name", strategyName);
        var doc = collection?.Find(filter).FirstOrDefault();

        // A closed market takes precedence over whatever the record holds, hides all three link
        // buttons and shows the message in row 0.
        if (App.GlobalVariables.Market == "Closed")
        {
            Label18.Content = "Market is closed today. Enjoy!";
            Grid.SetColumnSpan(Label18, 3);
            Grid.SetRow(Label18, 0);
            VisibilityToggler.ToggleControlsVisibility(this, "Button", 1, 3, false);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 41, false);
            VisibilityToggler.ToggleControlsVisibility(this, "ComboBox", 1, 1, false);
        }
        else
        {
            // No record yet means the strategy has not been published for the day, so only the
            // waiting message is shown in row 1.
            if (doc == null)
            {
                Label18.Content = "Waiting for Pre Open to close";
                Grid.SetColumnSpan(Label18, 3);
                Grid.SetRow(Label18, 1);
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 41, false);
                VisibilityToggler.ToggleControlsVisibility(this, "ComboBox", 1, 1, false);
            }
            else if (doc.Contains("stock"))
            {
                // "Not Applicable" in "stock" marks the strategy as off for the day. A record
                // without a "stock" field matches neither branch, so the labels keep their
                // previous state.
                if (doc["stock"].AsString == "Not Applicable")
                {
                    Label18.Content = "This strategy is not activated today!";
                    Grid.SetColumnSpan(Label18, 3);
                    Grid.SetRow(Label18, 1);
                    VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 41, false);
                    VisibilityToggler.ToggleControlsVisibility(this, "ComboBox", 1, 1, false);
                }
                else
                {
                    VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 23, true);
                    VisibilityToggler.ToggleControlsVisibility(this, "ComboBox", 1, 1, true);

                    Label18.Content = "Stock";

                    // Reset Grid.ColumnSpan (default is 1)
                    Grid.SetColumnSpan(Label18, 1);

                    // Move Label18 to row 1
                    Grid.SetRow(Label18, 1);

                    // GetValue throws when a field is missing, so a record that has "stock" but no
                    // "preopen" ends the method here.
                    _boxStock = doc.GetValue("stock").ToString();
                    _preOpen = doc.GetValue("preopen").ToString();

                    // Set the stock value
                    Label19.Content = _boxStock;
                    Label22.Content = _preOpen;
                    // Caption only; the box and quantity figures appear after a loss amount is
                    // chosen.
                    Label24.Content = "Loss Per Trade";
                }
            }
        }
    }

    private void NotificationLabel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Opening or closing the panel from the bell also stops the blinking and returns the bell
        // to full opacity.
        StopNotificationBlink();
        var isVisible = !NotificationPanel.IsVisible;
        NotificationPanel.IsVisible = isVisible;
        NotificationOverlay.IsVisible = isVisible;
        // Marking the event handled keeps the press from reaching the overlay or parent controls
        // behind the bell.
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
        // Only presses on a Border whose DataContext is an AppNotification count; any other sender
        // is ignored.
        if (sender is not Border { DataContext: AppNotification notification }) return;
        e.Handled = true;
        // The task is discarded, so this handler returns before HandleNotificationAsync completes.
        _ = HandleNotificationAsync(notification);
    }

    private void NotificationService_NotificationsChanged(object? sender, EventArgs e)
    {
        var unread = App.NotificationService.UnreadCount;
        NotificationLabel.Content = unread == 0 ? "🔔" : $"🔔 {unread}";

        // Blinking starts only when the count rises and stops only at zero. For example, 2 to 3
        // starts it, 3 to 1 leaves it as it is, and 1 to 0 stops it.
        if (unread > _lastUnreadCount)
            StartNotificationBlink();
        else if (unread == 0)
            StopNotificationBlink();

        _lastUnreadCount = unread;
    }

    private void StartNotificationBlink()
    {
        // No blinking while the panel is already open, since the user is looking at the list.
        if (NotificationPanel.IsVisible)
        {
            return;
        }

        _notificationBlinkTimer.Start();
    }

    private void StopNotificationBlink()
    {
        _notificationBlinkTimer.Stop();
        // Resetting the flag means the next blink cycle starts from the dim state.
        _notificationBellVisible = true;
        NotificationLabel.Opacity = 1;
    }

    private void NotificationBlinkTimer_Tick(object? sender, EventArgs e)
    {
        _notificationBellVisible = !_notificationBellVisible;
        // Dims to 35% rather than hiding the bell, so it stays clickable.
        NotificationLabel.Opacity = _notificationBellVisible ? 1 : 0.35;
    }

    private void Button01_Click(object? sender, RoutedEventArgs e)
    {
        var url = "https://www.moneycontrol.com/news/tags/buzzing-stocks.html";
        try
        {
            // UseShellExecute = true hands the URL to the operating system, which opens it in the
            // default browser; failures are only logged.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error opening URL: ", ex);
        }
    }

    private void Button02_Click(object? sender, RoutedEventArgs e)
    {
        var url = "https://www.nseindia.com/market-data/pre-open-market-cm-and-emerge-market";
        try
        {
            // Same shell launch as Button01; only the URL differs.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error opening URL: ", ex);
        }
    }

    private void Button03_Click(object? sender, RoutedEventArgs e)
    {
        var url = "https://chartink.com/screener/box-strategy-32";
        try
        {
            // Same shell launch as Button01; only the URL differs.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error opening URL: ", ex);
        }
    }

    private void ComboBox01_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // A cleared selection gives a null SelectedItem, which takes the else branch. That
            // branch hides the results and returns early, so labels 18 to 23 are not shown again.
            if (ComboBox01.SelectedItem is string selectedStr)
            {
                if (!string.IsNullOrWhiteSpace(selectedStr))
                {
                    // Remove the ₹ and commas, then parse
                    string numberStr = selectedStr.Replace("₹", "").Replace(",", "").Trim();
                    if (double.TryParse(numberStr, out double parsedValue))
                    {
                        _boxloss = parsedValue;
                    }
                }
            }
            else
            {
                MessageBoxHelper.Show("Please select a valid Box Loss value.");
                VisibilityToggler.ToggleControlsVisibility(this, "Label", 24, 41, false);
                return;
            }

            // ===== Handle pre-open value =====
            double price = 0;
            // _preOpen is empty until FetchBox has found a stock, so price stays 0 and no figures
            // are computed.
            if (!string.IsNullOrWhiteSpace(_preOpen))
            {
                string preOpenStr = _preOpen.Replace("₹", "").Replace(",", "").Trim();
                if (double.TryParse(preOpenStr, out double parsedPrice))
                {
                    price = parsedPrice;
                }
            }

            // With price 0 or an unparseable pre-open value, labels 24 to 41 keep whatever they
            // showed before.
            if (price > 0)
            {
                Label24.Content = "Change Renko Box size to";
                // Example: a pre-open price of 1000 gives a box of 2.00.
                double box = (0.2 * price) / 100; // 0.002
                Label25.Content = box.ToString("F2");

                double originalSL = 0.006 * price;

                // Shares you can take for box loss
                double quantity = _boxloss > 0 ? _boxloss / (price - (price - originalSL)) : 0;
                Label27.Content = ((int)Math.Floor(quantity)).ToString();

                VisibilityToggler.ToggleControlsVisibility(this, "Label", 24, 41, true);
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error: ", ex);
        }

        // Runs after the try block, so the stock labels are shown again even when an exception was
        // logged.
        VisibilityToggler.ToggleControlsVisibility(this, "Label", 18, 23, true);
    }

    private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Label label)
        {
            // The background changes only when the "Vatika" resource resolves to a brush;
            // otherwise it stays as it is.
            if (label.FindResource("Vatika") is IBrush destinationBrush)
            {
                label.Background = destinationBrush;
            }
        }
    }

    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Label label)
        {
            // Restores the "Vana" brush on exit, under the same rule as on entry.
            if (label.FindResource("Vana") is IBrush destinationBrush)
            {
                label.Background = destinationBrush;
            }
        }
    }

    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The task is discarded, so navigation runs without the pointer event waiting for it.
        _ = HandleLabelPointerPressedAsync(sender, e);
    }

    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs e)
    {
        if (_host == null) return;
        if (sender is not Label lbl) return;

        // Each navigation label maps to one host view by control name; names not listed do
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

    // ReSharper disable once InconsistentNaming
    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The task is discarded, as in the label handler.
        _ = HandleImagePointerPressedAsync(sender);
    }

    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host == null) return;
        if (sender is not Image img) return;

        // Image01 to Image09 also get the zoom effect in the constructor; each one maps to one
        // host view.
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
