/*
 * Shows the Border strategy panel. FetchBorder reads the document named Border from the hints
 * collection and copies its 9:15 candle values, plus its 9:30 values when present, into
 * App.GlobalVariables. It derives strikes rounded down to the hundred and switches ranges of
 * numbered labels on or off through VisibilityToggler. Callers load data through
 * TriggerDataLoadAsync, which runs the fetch synchronously, and results reach the rest of the app
 * only through App.GlobalVariables. The constructor also binds the shared notification list and
 * sets up a 500 ms blink timer, and pointer handlers open and close the notification panel
 * together with its overlay.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050412BorderStrategy : UserControl
{
    private W050000Main _host;
    /// <summary>
    /// Raw text of each candle value as read from the document. These strings go into the labels
    /// unchanged, while parsed numeric copies are written to App.GlobalVariables.
    /// </summary>
    private string _border915Open;
    private string _border915High;
    private string _border915Low;
    private string _border915Close;
    private string _border915Ema;
    private string _border930Open;
    private string _border930High;
    private string _border930Low;
    private string _border930Close;
    private string _border930Ema;
    /// <summary>
    /// Set once the Perimeter reminder has been shown, so later fetches in this same control
    /// instance don't show it again.
    /// </summary>
    private bool _perimeterNotificationShown;
    private int _lastUnreadCount;

    public void SetHost(W050000Main host)
    {
        _host = host;
    }

    /// <summary>
    /// Read once when the control is created. If it is null, FetchBorder gets no collection and no
    /// document, and shows the waiting message unless the market is closed.
    /// </summary>
    private readonly IMongoDatabase _database = GlobalDatabase.HintsDatabase;
    private readonly DispatcherTimer _notificationBlinkTimer = new DispatcherTimer();
    private bool _notificationBellVisible = true;

    public W050412BorderStrategy()
    {
        InitializeComponent();

        // Wire up notification service
        App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
        // Called once straight away so the control matches notifications that already existed
        // before the subscription.
        NotificationService_NotificationsChanged(null, EventArgs.Empty);

        NotificationItems.ItemsSource = App.NotificationService.Notifications;
        // Each item comes from BuildNotificationItem. The template ignores both the data item and
        // the other argument it receives.
        NotificationItems.ItemTemplate = new FuncDataTemplate<AppNotification>((_, _) => BuildNotificationItem());

        // Only the interval and handler are set here. The timer is not started in the constructor.
        _notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
        _notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

        // Show the hint label only on Friday
        Label17.IsVisible = DateTime.Now.DayOfWeek == DayOfWeek.Friday;
        // The same zoom settings are applied to all nine images.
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
        // Label18 is also overwritten by the closed-market message in FetchBorder. Which text
        // stays depends on whether loading or the fetch runs last.
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        Label18.Content = App.GlobalVariables.Todaydate.ToString("dd-MMM");
    }

    /// <summary>
    /// FetchBorder runs synchronously on the caller's thread, blocking MongoDB Find included, and a
    /// completed task is awaited only afterwards. Any exception from the fetch therefore surfaces
    /// before this method yields.
    /// </summary>
    public async Task TriggerDataLoadAsync()
    {
        FetchBorder();
        await Task.CompletedTask;
    }


    private void FetchBorder()
    {
        var strategyName = "Border";
        var collection = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        var filter = Builders<BsonDocument>.Filter.Eq("name", strategyName);
        // FirstOrDefault gives null when no document matches, and that null leads to the waiting
        // message below.
        var document = collection != null ? collection.Find(filter).FirstOrDefault() : null;

        // on public holidays, the market is not open, so we don't need to fetch BorderStrategy values. Let's show a message that "Market is closed today. Enjoy!".
        if (App.GlobalVariables.Market == "Closed")
        {
            Label18.Content = "Market is closed today. Enjoy!";
            Grid.SetColumnSpan(Label18, 5);
            // The market check comes before the null check, so on a closed day labels 19 to 51 are
            // hidden whether or not a document exists.
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 51, false);
            return;
        }

        // if the data is not available, let's show a message that "Waiting for update!".
        if (document == null)
        {
            Label19.Content = "Waiting for update!";
            // Labels 20 to 51 are hidden while Label19 stays visible to carry the message.
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 51, false);
            return;
        }

        // if the data is available, extract the values and update the corresponding controls.

        if (document.Contains("930open"))
        {
            // Only 930open is tested. GetValue throws when a key is absent, so a document with
            // 930open must also contain every other 915 and 930 key read here.
            _border915Open = document.GetValue("915open").ToString();
            _border915High = document.GetValue("915high").ToString();
            _border915Low = document.GetValue("915low").ToString();
            _border915Close = document.GetValue("915close").ToString();
            _border915Ema = document.GetValue("915ema").ToString();

            _border930Open = document.GetValue("930open").ToString();
            _border930High = document.GetValue("930high").ToString();
            _border930Low = document.GetValue("930low").ToString();
            _border930Close = document.GetValue("930close").ToString();
            _border930Ema = document.GetValue("930ema").ToString();

            // Parsed copies let the strike maths below, and other code reading
            // App.GlobalVariables, work on numbers instead of text.
            App.GlobalVariables.Border915Open = NumberUtils.ParseOrZero(_border915Open);
            App.GlobalVariables.Border915High = NumberUtils.ParseOrZero(_border915High);
            App.GlobalVariables.Border915Low = NumberUtils.ParseOrZero(_border915Low);
            App.GlobalVariables.Border915Close = NumberUtils.ParseOrZero(_border915Close);
            App.GlobalVariables.Border9158Ema = NumberUtils.ParseOrZero(_border915Ema);

            App.GlobalVariables.Border930Open = NumberUtils.ParseOrZero(_border930Open);
            App.GlobalVariables.Border930High = NumberUtils.ParseOrZero(_border930High);
            App.GlobalVariables.Border930Low = NumberUtils.ParseOrZero(_border930Low);
            App.GlobalVariables.Border930Close = NumberUtils.ParseOrZero(_border930Close);
            App.GlobalVariables.Border9308Ema = NumberUtils.ParseOrZero(_border930Ema);

            // Both strikes round down to the hundred. A 930 high of 48275 gives 482.75, floored to
            // 482 and multiplied back to 48200, and a 930 low of 47960 gives 47900.
            App.GlobalVariables.Border3CeStrike = Math.Floor(App.GlobalVariables.Border930High / 100.0) * 100.0;
            App.GlobalVariables.Border3PeStrike = Math.Floor(App.GlobalVariables.Border930Low / 100.0) * 100.0;

            // Layout for the 9:30 case: labels 33 to 40 are hidden, and labels 20 to 32 and 41 to
            // 51 are shown.
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 33, 40, false);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 32, true);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 41, 51, true);

            // This margin is changed only here. The other branches don't set it back.
            GridCond3.Margin = new Avalonia.Thickness(10, 50, 10, 0);
            Label19.Content = "BNF FUT - CANDLESTICK - 15 MINS";

            Label21.Content = $"{_border915Open}";
            Label22.Content = $"{_border915High}";
            Label23.Content = $"{_border915Low}";
            Label24.Content = $"{_border915Close}";
            Label25.Content = $"{_border915Ema}";

            Label27.Content = $"{_border930Open}";
            Label28.Content = $"{_border930High}";
            Label29.Content = $"{_border930Low}";
            Label30.Content = $"{_border930Close}";
            Label31.Content = $"{_border930Ema}";

            Label32.Content = $"{App.GlobalVariables.Bankniftyexpirytext}";
            // N0 with en-IN rounds to a whole number and uses Indian digit grouping, so 48200
            // shows as 48,200 and 4820000 as 48,20,000.
            Label42.Content = $"{App.GlobalVariables.Border3CeStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))} CE";
            Label43.Content = $"{App.GlobalVariables.Border3PeStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))} PE";

            // Labels 45 and 51 both show the 9:30 high, and labels 46 and 50 both show the 9:30
            // low.
            Label45.Content = $"{App.GlobalVariables.Border930High.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))}";
            Label46.Content = $"{App.GlobalVariables.Border930Low.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))}";
            Label50.Content = $"{App.GlobalVariables.Border930Low.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))}";
            Label51.Content = $"{App.GlobalVariables.Border930High.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))}";
            // This return skips the classification, BorderTrade, BorderStrike and the Perimeter
            // reminder below. BorderCondition keeps whatever value it held before.
            return;
        }
        else
        {
            // Only 9:15 data exists here. The five 915 keys are still read with GetValue, so each
            // of them must be present.
            _border915Open = document.GetValue("915open").ToString();
            _border915High = document.GetValue("915high").ToString();
            _border915Low = document.GetValue("915low").ToString();
            _border915Close = document.GetValue("915close").ToString();
            _border915Ema = document.GetValue("915ema").ToString();

            App.GlobalVariables.Border915Open = NumberUtils.ParseOrZero(_border915Open);
            App.GlobalVariables.Border915High = NumberUtils.ParseOrZero(_border915High);
            App.GlobalVariables.Border915Low = NumberUtils.ParseOrZero(_border915Low);
            App.GlobalVariables.Border915Close = NumberUtils.ParseOrZero(_border915Close);
            App.GlobalVariables.Border9158Ema = NumberUtils.ParseOrZero(_border915Ema);

            Label21.Content = $"{_border915Open}";
            Label22.Content = $"{_border915High}";
            Label23.Content = $"{_border915Low}";
            Label24.Content = $"{_border915Close}";
            Label25.Content = $"{_border915Ema}";
        }
        // Condition 1 means the whole 9:15 candle sits above the EMA, Condition 2 that it sits
        // below, and Condition 3 that it straddles it. Low 48100 with EMA 48000 gives Condition 1,
        // high 47950 with EMA 48000 gives Condition 2, and low 47900 with high 48100 gives
        // Condition 3.
        if (App.GlobalVariables.Border915Low >
            App.GlobalVariables.Border9158Ema)
            App.GlobalVariables.BorderCondition = "Condition 1";
        else if (App.GlobalVariables.Border915High <
                 App.GlobalVariables.Border9158Ema)
            App.GlobalVariables.BorderCondition = "Condition 2";
        else
            App.GlobalVariables.BorderCondition = "Condition 3";

        // Plain mean of the five 9:15 values. Values of 48000, 48200, 47900, 48100 and 48050 sum
        // to 240250, giving 48050, which floors to a BorderStrike of 48000.
        App.GlobalVariables.BorderTrade = (App.GlobalVariables.Border915Open +
                           App.GlobalVariables.Border915High +
                           App.GlobalVariables.Border915Low +
                           App.GlobalVariables.Border915Close +
                           App.GlobalVariables.Border9158Ema) / 5;
        App.GlobalVariables.BorderStrike = Math.Floor(App.GlobalVariables.BorderTrade / 100.0) * 100.0;

        // Notify once to check the perimeter strategy
        if (App.GlobalVariables.BorderCondition == "Condition 1" ||
            App.GlobalVariables.BorderCondition == "Condition 2" ||
            App.GlobalVariables.BorderCondition == "Condition 3")
        {
            // BorderCondition was just set to one of these three values, so the first fetch that
            // reaches this point shows the reminder, and the flag stops any repeat.
            if (!_perimeterNotificationShown)
            {
                MessageBoxHelper.Show("Please check Perimeter strategy", false);
                _perimeterNotificationShown = true;
            }
        }

        if (App.GlobalVariables.BorderCondition == "Condition 1")
        {
            Label19.Content = "BANKNIFTY FUT - CANDLESTICK - 15 MINS";

            // Conditions 1 and 2 show the 9:15 rows (labels 20 to 25) and the trade rows (labels
            // 32 to 40). They hide the 9:30 rows (labels 26 to 31) and the 9:30 trade rows (labels
            // 41 to 51).
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 25, true);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 26, 31, false);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 22, 22, true);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 32, 40, true);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 41, 51, false);

            Label32.Content = $"{App.GlobalVariables.Bankniftyexpirytext}";
            // Condition 1 labels the strike CE, with Label36 showing the 9:15 high and Label40 the
            // 9:15 low. Condition 2 below uses PE and swaps these two values.
            Label34.Content = $"{App.GlobalVariables.BorderStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))} CE";
            Label36.Content = $"{App.GlobalVariables.Border915High.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))}";
            Label40.Content = $"{App.GlobalVariables.Border915Low.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))}";
        }
        else if (App.GlobalVariables.BorderCondition == "Condition 2")
        {
            Label19.Content = "BANKNIFTY FUT - CANDLESTICK - 15 MINS";

            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 25, true);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 26, 31, false);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 22, 22, true);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 32, 40, true);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 41, 51, false);

            Label32.Content = $"{App.GlobalVariables.Bankniftyexpirytext}";
            Label34.Content = $"{App.GlobalVariables.BorderStrike.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))} PE";
            Label36.Content = $"{App.GlobalVariables.Border915Low.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))}";
            Label40.Content = $"{App.GlobalVariables.Border915High.ToString("N0", CultureInfo.GetCultureInfo("en-IN"))}";
        }
        else if (App.GlobalVariables.BorderCondition == "Condition 3")
        {
            // Condition 3 shows only the 9:15 rows and hides everything from label 26 to label 51
            // until a 9:30 candle arrives.
            Label19.Content = "Waiting for 9:30 candle values";

            VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 25, true);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 26, 51, false);
        }
    }

    private void NotificationLabel_OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // The blink stops on any press, whether the panel opens or closes. Panel and overlay
        // always change together, so the overlay is only shown while the panel is open.
        StopNotificationBlink();
        bool isOpen = !NotificationPanel.IsVisible;
        NotificationPanel.IsVisible = isOpen;
        NotificationOverlay.IsVisible = isOpen;
        // Marking the press handled stops it from bubbling on to parent controls.
        e.Handled = true;
    }

    private void NotificationOverlay_OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // A press anywhere on the overlay closes the panel the same way the close control does.
        NotificationPanel.IsVisible = false;
        NotificationOverlay.IsVisible = false;
        e.Handled = true;
    }

    private void CloseNotificationPanel_OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Has the same effect as pressing the overlay: both the panel and the overlay are hidden.
        NotificationPanel.IsVisible = false;
        NotificationOverlay.IsVisible = false;
        e.Handled = true;
    }

}
