/*
 * Builds the rows that list notifications and routes a chosen notification to the strategy view it
 * names. HandleNotificationAsync hides the notification panel and overlay, asks the host to show
 * the matching view, awaits that view's data load, and then marks the strategy read; failures are
 * logged rather than thrown. CreateNotificationItemTemplate builds each row in code, binding a
 * time and a message from an AppNotification.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Input;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using QuaroDor._01_Classes;
using SkiaSharp;

namespace QuaroDor._02_Views;

public partial class W050406HindsightStrategy : UserControl
{
	/// <summary>
	/// Matches StrategyName against ten fixed names; in each case the view is shown before its data
	/// load is awaited.
	/// </summary>
	private async Task HandleNotificationAsync(AppNotification notification)
	{
		try
		{
			string triggerStrategy = notification.StrategyName;

			// Dismiss notification before navigating
			NotificationPanel.IsVisible = false;
			// Both are hidden before navigating, so they stay hidden even if the name is unknown
			// or navigation throws.
			NotificationOverlay.IsVisible = false;

			// Without a host nothing navigates and the strategy is not marked read.
			if (_host != null)
			{
				switch (triggerStrategy)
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
						break;					case "Perimeter":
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
						// An unknown name returns here, skipping MarkStrategyAsRead.
						return;
				}
				// Reached only after a matched view was shown and its load completed without
				// throwing.
				App.NotificationService.MarkStrategyAsRead(triggerStrategy);
			}
		}
		catch (Exception ex)
		{
			AppLogger.LogError("Error opening notification strategy: " + notification.StrategyName, ex);
		}
	}

	/// <summary>
	/// Returns a template that creates a 55-pixel-high clickable row for each notification, with a
	/// bottom divider line.
	/// </summary>
	private FuncDataTemplate<AppNotification> CreateNotificationItemTemplate()
	{
		return new FuncDataTemplate<AppNotification>((item, _) =>
		{
			var row = new Border
			{
				BorderBrush = new ImmutableSolidColorBrush(Color.Parse("#40505A")),
				BorderThickness = new Thickness(0, 0, 0, 1),
				Cursor = new Cursor(StandardCursorType.Hand),
				Height = 55,
				Padding = new Thickness(15, 0, 15, 0)
			};
			// Direct and bubbled presses are both handled, so a press on either text block still
			// reaches the row's handler.
			row.AddHandler(PointerPressedEvent, Notification_OnPointerPressed,
				RoutingStrategies.Direct | RoutingStrategies.Bubble);

			var layout = new Grid();
			// A fixed 65-pixel column holds the time; the star column gives the message the
			// remaining width.
			layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(65, GridUnitType.Pixel)));
			layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
			row.Child = layout;

			var timeText = new TextBlock
			{
				FontFamily = new FontFamily("Verdana"),
				FontSize = 12,
				VerticalAlignment = VerticalAlignment.Center
			};
			// Binding to the resource observable keeps the colour in step if the "Dhumra" resource
			// changes.
			timeText.Bind(TextBlock.ForegroundProperty, timeText.GetResourceObservable("Dhumra"));
			Grid.SetColumn(timeText, 0);
			// HH:mm shows 24-hour time only, e.g. 14:05, dropping the date.
			timeText.Bind(TextBlock.TextProperty, new Binding("Timestamp") { StringFormat = "{0:HH:mm}" });
			layout.Children.Add(timeText);

			var messageText = new TextBlock
			{
				FontFamily = new FontFamily("Verdana"),
				FontSize = 14,
				VerticalAlignment = VerticalAlignment.Center
			};
			messageText.Bind(TextBlock.ForegroundProperty, messageText.GetResourceObservable("Dhumra"));
			Grid.SetColumn(messageText, 1);
			// Both bindings resolve against the notification item the row is shown for.
			messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
			layout.Children.Add(messageText);

			return row;
		});
	}
}
