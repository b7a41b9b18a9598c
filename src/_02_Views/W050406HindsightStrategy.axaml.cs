/*
 * Reads one "Hindsight" document from the hints collection, shows its 09:15, 09:30 and 15:15 open,
 * high, low and close values, and decides whether a hindsight trade applies. On load the hold and
 * shape grids are hidden, then FetchHindsight parses the values into App.GlobalVariables, tests
 * the 15:15 candle against the range of the two earlier candles, stores YES or NO, and reveals
 * either the first hold grid or the first shape grid. TriggerDataLoadAsync later re-reads the same
 * document and calls TradeShape or TradeHold once the shapehigh or 945open fields are present. The
 * constructor also wires notifications, a 500 ms blink timer and zoom effects on nine images.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace QuaroDor._02_Views;

public partial class W050406HindsightStrategy : UserControl
{
	//Mongo Declarations
	private readonly IMongoDatabase _database = GlobalDatabase.HintsDatabase;
	
	// hindsight value variables
	private string _hindsight915Open;
	private string _hindsight915High;
	private string _hindsight915Low;
	private string _hindsight915Close;
	
	private string _hindsight930Open;
	private string _hindsight930High;
	private string _hindsight930Low;
	private string _hindsight930Close;

	private string _hindsight1515Open;
	private string _hindsight1515High;
	private string _hindsight1515Low;
	private string _hindsight1515Close;

	// Shape value variables
	private string _shapeHigh;
	private string _shapeLow;

	// Hold value variables
	private string _hold945Open;
	private string _hold945High;
	private string _hold945Low;
	private string _hold945Close;

	public void SetHost(W050000Main host)
	{
		_host = host;
	}

	private readonly DispatcherTimer _notificationBlinkTimer = new();
	private bool _notificationBellVisible = true;

	private W050000Main _host;
	private int _lastUnreadCount = 0;

	public W050406HindsightStrategy()
	{
		InitializeComponent();

		// Subscribe & register notification handling
		App.NotificationService.NotificationsChanged += NotificationService_NotificationsChanged;
		// Runs the handler once by hand, with a null sender, so notifications that existed before
		// the subscription are reflected straight away.
		NotificationService_NotificationsChanged(null, EventArgs.Empty);

		// Attach notifications to UI
		NotificationItems.ItemsSource = App.NotificationService.Notifications;
		NotificationItems.ItemTemplate = CreateNotificationItemTemplate();

		//Notification blink time
		_notificationBlinkTimer.Interval = TimeSpan.FromMilliseconds(500);
		_notificationBlinkTimer.Tick += NotificationBlinkTimer_Tick;

		// Uses the local clock, so Label17 appears only when the machine's date is a Friday.
		Label17.IsVisible = DateTime.Now.DayOfWeek == DayOfWeek.Friday;

		// All nine images get the same zoom arguments, 1.2 and 150.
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
		Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
		Label18.Content = App.GlobalVariables.Yesterdaydate.ToString("dd-MMM");
		// All four grids start hidden so that FetchHindsight reveals at most one of them.
		GridHold1.IsVisible = false;
		GridHold2.IsVisible = false;
		GridShape1.IsVisible = false;
		GridShape2.IsVisible = false;
		
		FetchHindsight();
	}

	public async Task TriggerDataLoadAsync()
	{
		// The database read runs synchronously on the caller's thread, and awaiting a completed
		// task only satisfies the async signature, so the returned task is already finished.
		FetchUpdatedHindsight();
		await Task.CompletedTask;
	}
	
	private void FetchHindsight()
	{
		// Fetch Hindsight
		const string query = "Hindsight";
		
		// The query runs before the market check, and FirstOrDefault blocks; a null _database also
		// leaves fetch null.
		var fetch = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName).Find(Builders<BsonDocument>.Filter.Eq("name", query)).FirstOrDefault();

		if (App.GlobalVariables.Market == "Closed")
		{
			Label18.Content = "Market is closed today. Enjoy!";
			// The label spans two columns to fit the longer closed-market message, and labels 19
			// to 35 are hidden as passed to the toggler.
			Grid.SetColumnSpan(Label18, 2);
			GridHold1.IsVisible = false;
			GridHold2.IsVisible = false;
			GridShape1.IsVisible = false;
			GridShape2.IsVisible = false;
			VisibilityToggler.ToggleControlsVisibility(this, "Label", 19, 35, false);
			return;
		}

		if (fetch == null)
		{
			// With no document yet, only Label19 stays visible to show the waiting message.
			Label19.Content = "Waiting for update!";
			VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 35, false);
			return;
		}

		VisibilityToggler.ToggleControlsVisibility(this, "Label", 20, 35, true);
		
		// Each of these twelve fields must be present, because GetValue without a default throws
		// on a missing key.
		_hindsight915Open = fetch?.GetValue("915open").ToString();
		_hindsight915High = fetch?.GetValue("915high").ToString();
		_hindsight915Low = fetch?.GetValue("915low").ToString();
		_hindsight915Close = fetch?.GetValue("915close").ToString();
		
		_hindsight930Open = fetch?.GetValue("930open").ToString();
		_hindsight930High = fetch?.GetValue("930high").ToString();
		_hindsight930Low = fetch?.GetValue("930low").ToString();
		_hindsight930Close = fetch?.GetValue("930close").ToString();

		_hindsight1515Open = fetch?.GetValue("1515open").ToString();
		_hindsight1515High = fetch?.GetValue("1515high").ToString();
		_hindsight1515Low = fetch?.GetValue("1515low").ToString();
		_hindsight1515Close = fetch?.GetValue("1515close").ToString();

		// The strings are kept for display in the labels, while the numeric copies go into the
		// shared globals for the range test below.
		App.GlobalVariables.Hindsight915Open = NumberUtils.ParseOrZero(_hindsight915Open);
		App.GlobalVariables.Hindsight915High = NumberUtils.ParseOrZero(_hindsight915High);
		App.GlobalVariables.Hindsight915Low = NumberUtils.ParseOrZero(_hindsight915Low);
		App.GlobalVariables.Hindsight915Close = NumberUtils.ParseOrZero(_hindsight915Close);
		
		App.GlobalVariables.Hindsight930Open = NumberUtils.ParseOrZero(_hindsight930Open);
		App.GlobalVariables.Hindsight930High = NumberUtils.ParseOrZero(_hindsight930High);
		App.GlobalVariables.Hindsight930Low = NumberUtils.ParseOrZero(_hindsight930Low);
		App.GlobalVariables.Hindsight930Close = NumberUtils.ParseOrZero(_hindsight930Close);

		App.GlobalVariables.Hindsight1515Open = NumberUtils.ParseOrZero(_hindsight1515Open);
		App.GlobalVariables.Hindsight1515High = NumberUtils.ParseOrZero(_hindsight1515High);
		App.GlobalVariables.Hindsight1515Low = NumberUtils.ParseOrZero(_hindsight1515Low);
		App.GlobalVariables.Hindsight1515Close = NumberUtils.ParseOrZero(_hindsight1515Close);

		// Compute once, reuse
		var lowestLow = Math.Min(App.GlobalVariables.Hindsight915Low, App.GlobalVariables.Hindsight930Low);
		var highestHigh = Math.Max(App.GlobalVariables.Hindsight915High, App.GlobalVariables.Hindsight930High);

		// Conditions
		bool[] conditions =
		[
			App.GlobalVariables.Hindsight1515High > lowestLow && App.GlobalVariables.Hindsight1515Low < lowestLow,
			App.GlobalVariables.Hindsight1515Low < highestHigh && App.GlobalVariables.Hindsight1515High > highestHigh,
			App.GlobalVariables.Hindsight1515High < highestHigh && App.GlobalVariables.Hindsight1515Low > lowestLow,
			App.GlobalVariables.Hindsight1515High > highestHigh && App.GlobalVariables.Hindsight1515Low < lowestLow
		];

		// A count of at least one is the same as any condition being true.
		var met = conditions.Count(c => c) >= 1 ? "YES" : "NO";
		
		App.GlobalVariables.HindsightTrade = met;

		// met is only ever YES or NO, so exactly one grid is revealed here.
		switch (App.GlobalVariables.HindsightTrade)
		{
			case "YES":
				GridHold1.IsVisible = true;
				
				// The YES path fills the hold labels 38 to 41 with typing placeholders.
				Label36.Content = "Waiting for 09:15 candle values";
				TypingAnimator.Animate(Label38, "Waiting..");
				TypingAnimator.Animate(Label39, "Waiting..");  
				TypingAnimator.Animate(Label40, "Waiting..");  
				TypingAnimator.Animate(Label41, "Waiting.."); 
				break;
			case "NO":
				GridShape1.IsVisible = true;
				break;
		}
		
		//Trade Hindsight
		Label21.Content = _hindsight915Open;
		Label22.Content = _hindsight915High;
		Label23.Content = _hindsight915Low;
		Label24.Content = _hindsight915Close;
		Label26.Content = _hindsight930Open;
		Label27.Content = _hindsight930High;
		Label28.Content = _hindsight930Low;
		Label29.Content = _hindsight930Close;
		Label31.Content = _hindsight1515Open;
		Label32.Content = _hindsight1515High;
		Label33.Content = _hindsight1515Low;
		Label34.Content = _hindsight1515Close;
		Label35.Content = App.GlobalVariables.Niftyexpirytext;
		
		//Shape Setup
		TypingAnimator.Animate(Label54, "Waiting..");
		TypingAnimator.Animate(Label55, "Waiting.."); 
	}

	private void FetchUpdatedHindsight()
	{
		// Fetch Hindsight
		const string query = "Hindsight";
		
		// Unlike FetchHindsight, this path has no market-closed check and does nothing when the
		// document is missing.
		var fetch = _database?.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName).Find(Builders<BsonDocument>.Filter.Eq("name", query)).FirstOrDefault();

		if (fetch != null)
		{
			// Presence of a field alone triggers each step, so both TradeShape and TradeHold can
			// run in one call, in that order.
			if (fetch.Contains("shapehigh"))
			{ 
				TradeShape();
			} 
			
			if (fetch.Contains ("945open"))
			{
				TradeHold();
			} 
		}
	}
}
