/*
 * Hosts a set of child views inside one window, keeps exactly one of them visible at a time, and
 * shows a timed toast when a strategy notification arrives. The constructor gives every child view
 * this window as its host, starts a hints change listener bound to _cts, and subscribes to the App
 * notification service; OnClosed undoes the listener and the subscription. Navigation from the
 * Loaded handler, the toast's View button and the Ctrl+Shift shortcuts all funnel into ShowOnly.
 * The toast fields _toastCts and _activeToastStrategy are shared between the toast timer, the
 * close and View handlers, and the notification handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MongoDB.Driver;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050000Main : Window
{
    /// <summary>
    /// Cancelled in OnClosed to stop the hints listener; it is never recreated, so listening cannot
    /// restart on this window instance.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Timer of the toast currently on screen; each new toast replaces it, and the close and View
    /// handlers cancel it.
    /// </summary>
    private CancellationTokenSource? _toastCts;
    /// <summary>
    /// Strategy named by the latest notification, read by the View button; HandleToastStrategyAsync
    /// clears it only if no newer notification has replaced it.
    /// </summary>
    private string? _activeToastStrategy;

    public W050000Main()
    {
        // Must run first, because it creates the named child views that the rest of the
        // constructor uses.
        InitializeComponent();

        // Subscribe to notification events for toast
        App.NotificationService.NotificationAdded += NotificationService_NotificationAdded;

        // Start the signal change listener for Hints fast updates
        var listener = new TradingChangeListener(this);
        // Not awaited, so the constructor carries on while the listener runs until _cts is
        // cancelled.
        listener.StartListeningAsync(App.GlobalVariables.HintsCollectionName, _cts.Token);

        AttachHosts();
    }

    // Stops the hints listener and the toast subscription that the constructor started.
    protected override void OnClosed(EventArgs e)
    {
        // Cancelling before the base close lets the listener see the token stop while the window
        // is going away.
        _cts.Cancel();
        // Without this the application-wide service would keep a reference to the closed window
        // and keep raising toasts on it.
        App.NotificationService.NotificationAdded -= NotificationService_NotificationAdded;
        base.OnClosed(e);
    }

    /// <summary>
    /// An async void handler has no caller to observe its failures, so every exception is caught
    /// and logged here.
    /// </summary>
    private async void Control_OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The dashboard is shown and its data loaded before the option chain refresh starts;
            // if this throws, the refresh is skipped.
            await ShowOnly(DashboardView);
            await App.StartOptionChainRefreshAsync();
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error loading main view: ", ex);
        }
    }

    /// <summary>
    /// Each of the 25 child views gets this window as host; a new view has to be added here and in
    /// ShowOnly's hide list, or it keeps stale visibility.
    /// </summary>
    private void AttachHosts()
    {
        DashboardView.SetHost(this);
        PerformanceView.SetHost(this);
        RadarView.SetHost(this);
        IndianView.SetHost(this);
        HintsView.SetHost(this);
        PurviewView.SetHost(this);
        HighwayView.SetHost(this);
        PerimeterView.SetHost(this);
        BoundaryView.SetHost(this);
        HindsightView.SetHost(this);
        PortalView.SetHost(this);
        BoxView.SetHost(this);
        InsiderView.SetHost(this);
        SpaceView.SetHost(this);
        GateView.SetHost(this);
        BorderView.SetHost(this);
        LimitView.SetHost(this);
        SlopeView.SetHost(this);
        HereafterView.SetHost(this);
        ResurrectView.SetHost(this);
        OptionPricingView.SetHost(this);
        JournalView.SetHost(this);
        StrategiesView.SetHost(this);
        GurukulView.SetHost(this);
        SettingsView.SetHost(this);
    }

    // My custom function to show only one view at a time and do lazy load
    public async Task ShowOnly(Control toShow)
    {
        // Every view is hidden first so only toShow ends up visible, whatever was shown before.
        DashboardView.IsVisible = false;
        PerformanceView.IsVisible = false;
        RadarView.IsVisible = false;
        IndianView.IsVisible = false;
        HintsView.IsVisible = false;
        PurviewView.IsVisible = false;
        HighwayView.IsVisible = false;
        PerimeterView.IsVisible = false;
        BoundaryView.IsVisible = false;
        HindsightView.IsVisible = false;
        PortalView.IsVisible = false;
        BoxView.IsVisible = false;
        InsiderView.IsVisible = false;
        SpaceView.IsVisible = false;
        GateView.IsVisible = false;
        BorderView.IsVisible = false;
        LimitView.IsVisible = false;
        SlopeView.IsVisible = false;
        HereafterView.IsVisible = false;
        ResurrectView.IsVisible = false;
        OptionPricingView.IsVisible = false;
        JournalView.IsVisible = false;
        StrategiesView.IsVisible = false;
        GurukulView.IsVisible = false;
        SettingsView.IsVisible = false;

        // Made visible before its data load is awaited, so the view appears at once and fills in
        // when loading finishes.
        toShow.IsVisible = true;

        // Only some views reload on each display; Hints, Purview, Highway, Boundary, Journal and
        // Strategies are shown without a load call here, and every other matched view reloads on
        // every ShowOnly call.
        if (ReferenceEquals(toShow, DashboardView))
        {
            await DashboardView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, PerformanceView))
        {
            await PerformanceView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, RadarView))
        {
            await RadarView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, IndianView))
        {
            await IndianView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, PerimeterView))
        {
            await PerimeterView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, HindsightView))
        {
            await HindsightView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, PortalView))
        {
            await PortalView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, BoxView))
        {
            await BoxView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, InsiderView))
        {
            await InsiderView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, SpaceView))
        {
            await SpaceView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, GateView))
        {
            await GateView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, BorderView))
        {
            await BorderView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, LimitView))
        {
            await LimitView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, SlopeView))
        {
            await SlopeView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, HereafterView))
        {
            await HereafterView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, ResurrectView))
        {
            await ResurrectView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, OptionPricingView))
        {
            await OptionPricingView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, GurukulView))
        {
            await GurukulView.TriggerDataLoadAsync();
        }

        if (ReferenceEquals(toShow, SettingsView))
        {
            await SettingsView.TriggerDataLoadAsync();
        }
    }

    /// <summary>
    /// Show toast notification for strategy update (hides itself after 8 seconds)
    /// </summary>
    private async Task ShowStrategyToastAsync(string strategyName)
    {
        // Cancel and dispose old CTS from previous toast
        var oldCts = _toastCts;
        // The new source is stored before awaiting the old one's cancel, so a toast or click
        // arriving during that await already sees this toast as the current one.
        var cts = new CancellationTokenSource();
        _toastCts = cts;

        if (oldCts != null)
        {
            // Cancelling makes the older toast's Task.Delay throw, so that older call ends without
            // hiding the toast being shown now.
            await oldCts.CancelAsync();
            oldCts.Dispose();
        }

        ToastMessage.Text = $"{strategyName} has been updated.";
        StrategyToast.IsVisible = true;

        try
        {
            // If nothing cancels, the toast hides itself; for example a toast at 0 s and another
            // at 3 s cancels the first timer, and the second hides at 11 s.
            await Task.Delay(TimeSpan.FromSeconds(8), cts.Token);
            StrategyToast.IsVisible = false;
        }
        catch (OperationCanceledException)
        {
            // Toast was closed or replaced
        }
    }

    // Close toast when X is clicked
    private void ToastClose_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Ends the pending eight-second wait so that call returns through its cancellation catch.
        _toastCts?.Cancel();
        StrategyToast.IsVisible = false;
        // Marks the press handled so it does not bubble to parent controls.
        e.Handled = true;
    }

    // Navigate to strategy and close toast
    private void ToastViewButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Cancels the timer before navigating, so the toast cannot reappear or hide later out of
        // step with the click.
        _toastCts?.Cancel();
        StrategyToast.IsVisible = false;
        e.Handled = true;

        // Nothing to open when no notification has set a strategy or the last one was already
        // handled.
        if (string.IsNullOrEmpty(_activeToastStrategy)) return;

        // Navigate to the corresponding strategy view
        _ = HandleToastStrategyAsync(_activeToastStrategy);
    }

    private async Task HandleToastStrategyAsync(string strategyName)
    {
        try
        {
            // Only the listed names navigate; any other name falls through and is still marked as
            // read, while a failure in navigation skips the mark and is logged instead.
            switch (strategyName)
            {
                case "Hints":
                    await ShowOnly(HintsView);
                    break;
                case "Purview":
                    await ShowOnly(PurviewView);
                    break;
                case "Perimeter":
                    await ShowOnly(PerimeterView);
                    await PerimeterView.TriggerDataLoadAsync();
                    break;
                case "Hindsight":
                    await ShowOnly(HindsightView);
                    await HindsightView.TriggerDataLoadAsync();
                    break;
                case "Portal":
                    await ShowOnly(PortalView);
                    await PortalView.TriggerDataLoadAsync();
                    break;
                case "Box":
                    await ShowOnly(BoxView);
                    await BoxView.TriggerDataLoadAsync();
                    break;
                case "Insider":
                    await ShowOnly(InsiderView);
                    await InsiderView.TriggerDataLoadAsync();
                    break;
                case "Gate":
                    await ShowOnly(GateView);
                    await GateView.TriggerDataLoadAsync();
                    break;
                case "Border":
                    await ShowOnly(BorderView);
                    await BorderView.TriggerDataLoadAsync();
                    break;
                case "Limit":
                    await ShowOnly(LimitView);
                    await LimitView.TriggerDataLoadAsync();
                    break;
                case "Slope":
                    await ShowOnly(SlopeView);
                    await SlopeView.TriggerDataLoadAsync();
                    break;
                case "Hereafter":
                    await ShowOnly(HereafterView);
                    await HereafterView.TriggerDataLoadAsync();
                    break;
            }

            // Mark notification as read
            App.NotificationService.MarkStrategyAsRead(strategyName);
        }
        catch (Exception ex)
        {
            // Logged with the strategy name so the failing toast can be identified.
            AppLogger.LogError($"Error opening toast strategy: {strategyName}", ex);
        }
        finally
        {
            // A newer toast that came while this one loaded keeps its strategy for its own View.
            if (_activeToastStrategy == strategyName) _activeToastStrategy = null;
        }
    }

    /// <summary>
    /// Handle strategy notification events and show toast
    /// </summary>
    private async void NotificationService_NotificationAdded(object? sender, AppNotification notification)
    {
        try
        {
            // Set before the toast is awaited, because the View button can be clicked during the
            // eight-second wait; a later notification overwrites it.
            _activeToastStrategy = notification.StrategyName;
            await ShowStrategyToastAsync(notification.StrategyName);
        }
        catch (Exception ex)
        {
            // Async void handler, so errors from the toast are logged here rather than lost.
            AppLogger.LogError($"Error showing toast for strategy: {notification.StrategyName}", ex);
        }
    }

    /// <summary>
    /// Handle global keyboard shortcuts for menu navigation
    /// </summary>
    private async void InputElement_OnKeyDown(object? sender, KeyEventArgs e)
    {
        try
        {
            // Check if Ctrl + Shift is pressed
            if (e.KeyModifiers != (KeyModifiers.Control | KeyModifiers.Shift)) return;

            // The modifiers must be exactly Ctrl and Shift, so adding Alt cancels the shortcut; D1
            // to D9 are the top-row digit keys, not the numeric keypad, and unmapped keys do
            // nothing.
            switch (e.Key)
            {
                // Ctrl + Shift + 1 - Dashboard
                case Key.D1:
                    // Digits open the general views in order, Dashboard through Settings.
                    await ShowOnly(DashboardView);
                    break;

                // Ctrl + Shift + 2 - Performance
                case Key.D2:
                    await ShowOnly(PerformanceView);
                    break;

                // Ctrl + Shift + 3 - Radar
                case Key.D3:
                    await ShowOnly(RadarView);
                    break;

                // Ctrl + Shift + 4 - Indian
                case Key.D4:
                    await ShowOnly(IndianView);
                    break;

                // Ctrl + Shift + 5 - Option Pricing
                case Key.D5:
                    await ShowOnly(OptionPricingView);
                    break;

                // Ctrl + Shift + 6 - Journal
                case Key.D6:
                    await ShowOnly(JournalView);
                    break;

                // Ctrl + Shift + 7 - Strategies
                case Key.D7:
                    await ShowOnly(StrategiesView);
                    break;

                // Ctrl + Shift + 8 - Gurukul
                case Key.D8:
                    await ShowOnly(GurukulView);
                    break;

                // Ctrl + Shift + 9 - Settings
                case Key.D9:
                    await ShowOnly(SettingsView);
                    break;

                // Ctrl + Shift + Q - Hints
                case Key.Q:
                    await ShowOnly(HintsView);
                    break;

                // Ctrl + Shift + W - Purview
                case Key.W:
                    await ShowOnly(PurviewView);
                    break;

                // Ctrl + Shift + E - Highway
                case Key.E:
                    await ShowOnly(HighwayView);
                    break;

                // Ctrl + Shift + R - Perimeter
                case Key.R:
                    await ShowOnly(PerimeterView);
                    break;

                // Ctrl + Shift + T - Boundary
                case Key.T:
                    await ShowOnly(BoundaryView);
                    break;

                // Ctrl + Shift + Y - Hindsight
                case Key.Y:
                    await ShowOnly(HindsightView);
                    break;

                // Ctrl + Shift + U - Portal
                case Key.U:
                    await ShowOnly(PortalView);
                    break;

                // Ctrl + Shift + I - Box
                case Key.I:
                    await ShowOnly(BoxView);
                    break;

                // Ctrl + Shift + A - Insider
                case Key.A:
                    await ShowOnly(InsiderView);
                    break;

                // Ctrl + Shift + S - Space
                case Key.S:
                    await ShowOnly(SpaceView);
                    break;

                // Ctrl + Shift + D - Gate
                case Key.D:
                    await ShowOnly(GateView);
                    break;

                // Ctrl + Shift + F - Border
                case Key.F:
                    await ShowOnly(BorderView);
                    break;

                // Ctrl + Shift + G - Limit
                case Key.G:
                    await ShowOnly(LimitView);
                    break;

                // Ctrl + Shift + H - Slope
                case Key.H:
                    await ShowOnly(SlopeView);
                    break;

                // Ctrl + Shift + J - Hereafter
                case Key.J:
                    await ShowOnly(HereafterView);
                    break;

                // Ctrl + Shift + K - Resurrect
                case Key.K:
                    await ShowOnly(ResurrectView);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure while switching views from a shortcut is logged and the key press is
            // otherwise ignored.
            AppLogger.LogError("Keyboard shortcuts error: ", ex);
        }
    }
}
