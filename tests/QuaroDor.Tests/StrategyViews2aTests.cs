/*
 * Checks the Gate, Border, Space and Limit strategy views in the headless main window. The Gate
 * and Border tests replace the strategy's hints document through Put, which deletes, inserts and
 * then awaits the view's TriggerDataLoadAsync, so every assertion follows a finished reload. The
 * Space view reads no document here. It is driven by the Portal status and the Insider 9:15 candle
 * values on App.GlobalVariables, which the test saves and restores as one tuple. The Gate and
 * Border tests end with a Closed market. The Limit test reaches its view from a menu label and
 * from a notification row.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

public class StrategyViews2aTests
{
    /// <summary>
    /// This is re-resolved on each use from the current collection name in the global settings.
    /// </summary>
    private static IMongoCollection<BsonDocument> Hints =>
        GlobalDatabase.HintsDatabase.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);

    /// <summary>Replaces the strategy's hints document (null: removes it) and reloads the view as the program does.</summary>
    private static async Task Put(string name, Func<Task> load, BsonDocument? fields)
    {
        // Delete then insert, rather than upsert, leaves exactly one document with "name" first
        // followed by the given fields. Passing null fields leaves no document at all.
        Hints.DeleteMany(new BsonDocument("name", name));
        if (fields != null) Hints.InsertOne(new BsonDocument("name", name).AddRange(fields));
        // load is typically the view's TriggerDataLoadAsync. Awaiting it means the view's labels
        // are final when Put returns.
        await load();
    }

    /// <summary>Removes the strategy's document and, once the change stream has told of the test's updates, reads them.</summary>
    private static async Task Clean(string name)
    {
        Hints.DeleteMany(new BsonDocument("name", name));
        // Marking the strategy read before the change stream reports the deletes and inserts could
        // leave later notifications unread. Waiting 1500 ms lets them arrive first.
        await Task.Delay(1500);
        App.NotificationService.MarkStrategyAsRead(name);
    }

    private static Label L(Control view, int n) => view.FindControl<Label>($"Label{n:00}")!;

    [AvaloniaFact]
    public async Task GateShowsBothDocumentFormatsWaitsWithoutOneAndRestsWhenTheMarketIsClosed()
    {
        var market = App.GlobalVariables.Market;
        App.GlobalVariables.Market = "Open";
        // Deleting before the window opens means the first load finds no Gate document and shows
        // the waiting text.
        Hints.DeleteMany(new BsonDocument("name", "Gate"));
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050411GateStrategy>("GateView")!;
        await main.ShowOnly(view);
        Assert.Equal("Waiting for update!", L(view, 19).Content);
        Assert.False(L(view, 21).IsVisible);

        // Every value is a string, including decimals such as "48420.6", and each label shows its
        // value unchanged.
        var doc = new BsonDocument { { "open", "48010" }, { "high", "48250" }, { "low", "47900" }, { "close", "48200" }, { "direction", "Above" },
            { "iropen", "48200" }, { "irhigh", "48420.6" }, { "irlow", "48150" }, { "irclose", "48377.25" } };
        await Put("Gate", view.TriggerDataLoadAsync, doc);
        Assert.True(L(view, 21).IsVisible);
        // Range(21, 11) covers Labels 21 to 31. Skipping 25 and 26 leaves nine labels, matching
        // the nine fields in document order.
        Assert.Equal(["48010", "48250", "47900", "48200", "Above", "48200", "48420.6", "48150", "48377.25"], Enumerable.Range(21, 11).Where(n => n != 25 && n != 26).Select(n => L(view, n).Content));
        Assert.Equal("Waiting for any candle to close ABOVE 48250\nor BELOW 47900", L(view, 26).Content);
        // strike = floor(48377.25 / 100) * 100 = 48300; entry = IR high 48420.6 → 48,421; stop loss = IR low
        Assert.Equal(("48,300 CE", "48,421", "48,150"), (L(view, 33).Content, L(view, 35).Content, L(view, 39).Content));
        // The same doc is reused. Changing the direction to "Below" turns CE into PE and swaps
        // entry and stop loss.
        doc["direction"] = "Below";
        await Put("Gate", view.TriggerDataLoadAsync, doc);
        Assert.Equal(("48,300 PE", "48,150", "48,421"), (L(view, 33).Content, L(view, 35).Content, L(view, 39).Content));

        // Legacy document: IR = (48300 - 48000) / 48000 = 0.00625 > 0.005 → activated; (48200 - 48000) / 48000 = 0.0042 → not
        await Put("Gate", view.TriggerDataLoadAsync, new BsonDocument { { "open", "48000" }, { "high", "48300" }, { "low", "48000" }, { "close", "48100" } });
        // For the legacy document, Label25 holds the expiry text, Label26 is shown and Label27 is
        // hidden.
        Assert.Equal((App.GlobalVariables.Bankniftyexpirytext, true, false), (L(view, 25).Content, L(view, 26).IsVisible, L(view, 27).IsVisible));
        Assert.Equal("48300", L(view, 22).Content);
        await Put("Gate", view.TriggerDataLoadAsync, new BsonDocument { { "open", "48000" }, { "high", "48200" }, { "low", "48000" }, { "close", "48100" } });
        Assert.Equal(("This strategy is not activated today", false), (L(view, 25).Content, L(view, 26).IsVisible));

        App.GlobalVariables.Market = "Closed";
        // No document changes here; only the market flag does, and a direct reload applies it.
        await view.TriggerDataLoadAsync();
        Assert.Equal(("Market is closed today. Enjoy!", false), (L(view, 18).Content, L(view, 19).IsVisible));
        App.GlobalVariables.Market = market;
        main.Close();
        await Clean("Gate");
    }

    [AvaloniaFact]
    public async Task BorderShowsThe930DocumentAndEachConditionOfThe915OneWaitsWithoutOneAndRestsWhenClosed()
    {
        var market = App.GlobalVariables.Market;
        App.GlobalVariables.Market = "Open";
        Hints.DeleteMany(new BsonDocument("name", "Border"));
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050412BorderStrategy>("BorderView")!;
        await main.ShowOnly(view);
        Assert.Equal(("Waiting for update!", false), (L(view, 19).Content, L(view, 21).IsVisible));

        // Builds the 9:15 fields only. The "both" document adds the 9:30 fields to them.
        BsonDocument Candle915(string o, string h, string l, string c, string ema) =>
            new() { { "915open", o }, { "915high", h }, { "915low", l }, { "915close", c }, { "915ema", ema } };
        var both = Candle915("48100", "48300", "48050", "48250", "48000")
            .AddRange(new BsonDocument { { "930open", "48250" }, { "930high", "48460" }, { "930low", "48180" }, { "930close", "48400" }, { "930ema", "48120" } });
        await Put("Border", view.TriggerDataLoadAsync, both);
        // The 9:15 values show again after a waiting pass (mended: only 25-32 were shown).
        Assert.True(L(view, 21).IsVisible);
        // Labels 21 to 31 without 26 are ten labels: the five 9:15 values followed by the five
        // 9:30 values.
        Assert.Equal(["48100", "48300", "48050", "48250", "48000", "48250", "48460", "48180", "48400", "48120"],
            Enumerable.Range(21, 11).Where(n => n != 26).Select(n => L(view, n).Content));
        // CE strike = floor(48460 / 100) * 100 = 48400, PE strike = floor(48180 / 100) * 100 = 48100
        Assert.Equal(["48,400 CE", "48,100 PE", "48,460", "48,180", "48,180", "48,460"], new[] { 42, 43, 45, 46, 50, 51 }.Select(n => L(view, n).Content));
        // When the 9:30 candle is present, Label34, which holds the 9:15-only trade strike, stays
        // hidden.
        Assert.False(L(view, 34).IsVisible);

        // Condition 1 (low 48050 > EMA 48000): trade = (48100 + 48300 + 48050 + 48250 + 48000) / 5 = 48140 → strike 48,100 CE
        await Put("Border", view.TriggerDataLoadAsync, Candle915("48100", "48300", "48050", "48250", "48000"));
        // This case raises a message box. The test waits for its text and closes it before going
        // on.
        await Ui.Until(() => Ui.LastMessage() == "Please check Perimeter strategy");
        Ui.Open<W060000MessageBox>().Close();
        Assert.Equal(["48,100 CE", "48,300", "48,050"], new[] { 34, 36, 40 }.Select(n => L(view, n).Content));
        // With only the 9:15 candle, the 9:30 strike label stays hidden.
        Assert.False(L(view, 42).IsVisible);
        // Condition 2 (high 48150 < EMA 48200): trade = (48100 + 48150 + 47900 + 47950 + 48200) / 5 = 48060 → 48,000 PE
        await Put("Border", view.TriggerDataLoadAsync, Candle915("48100", "48150", "47900", "47950", "48200"));
        Assert.Equal(["48,000 PE", "47,900", "48,150"], new[] { 34, 36, 40 }.Select(n => L(view, n).Content));
        // Condition 3 (EMA inside the candle): waits for the 9:30 candle
        await Put("Border", view.TriggerDataLoadAsync, Candle915("48100", "48300", "47900", "48250", "48000"));
        Assert.Equal(("Waiting for 9:30 candle values", true, false), (L(view, 19).Content, L(view, 25).IsVisible, L(view, 34).IsVisible));

        App.GlobalVariables.Market = "Closed";
        await view.TriggerDataLoadAsync();
        Assert.Equal(("Market is closed today. Enjoy!", false), (L(view, 18).Content, L(view, 19).IsVisible));
        App.GlobalVariables.Market = market;
        main.Close();
        await Clean("Border");
    }

    [AvaloniaFact]
    public async Task SpaceWaitsForPortalAndInsiderThenMarksThe915CandleOrIsNotActivated()
    {
        var saved = (App.GlobalVariables.Market, App.GlobalVariables.PortalStatus, App.GlobalVariables.Insider915Open,
            App.GlobalVariables.Insider915High, App.GlobalVariables.Insider915Low, App.GlobalVariables.Insider915Close);
        App.GlobalVariables.Market = "Open";
        App.GlobalVariables.PortalStatus = "Ascending";
        // A null Insider915Open makes the view wait even though a Portal status is set.
        App.GlobalVariables.Insider915Open = null;
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050410SpaceStrategy>("SpaceView")!;
        await main.ShowOnly(view);
        Assert.Equal(("Waiting for Portal and Insider data", false), (L(view, 19).Content, L(view, 21).IsVisible));

        // Red 9:15 candle: mark = high 48377, CE = floor(48377 / 100) * 100 + 100 = 48,400
        (App.GlobalVariables.Insider915Open, App.GlobalVariables.Insider915High, App.GlobalVariables.Insider915Low, App.GlobalVariables.Insider915Close) =
            (48300, 48377, 48050, 48100);
        await main.ShowOnly(view);
        // Label21 holds the mark as a double, not a string, so the expected value is 48377d.
        Assert.Equal(("BANKNIFTY - CANDLESTICK - 05 MINS", 48377d, "48,400 CE", true), (L(view, 19).Content, L(view, 21).Content, L(view, 23).Content, L(view, 21).IsVisible));
        // Green one under Descending: mark = low 48050, PE = floor(48050 / 100) * 100 - 100 = 47,900
        (App.GlobalVariables.PortalStatus, App.GlobalVariables.Insider915Open, App.GlobalVariables.Insider915Close) = ("Descending", 48100, 48300);
        await main.ShowOnly(view);
        Assert.Equal((48050d, "47,900 PE"), (L(view, 21).Content, L(view, 23).Content));

        // The Not Activated status overrides the candle values that are present.
        App.GlobalVariables.PortalStatus = "Not Activated";
        await main.ShowOnly(view);
        Assert.Equal(("This strategy is not activated today!", false), (L(view, 19).Content, L(view, 21).IsVisible));
        (App.GlobalVariables.Market, App.GlobalVariables.PortalStatus, App.GlobalVariables.Insider915Open,
            App.GlobalVariables.Insider915High, App.GlobalVariables.Insider915Low, App.GlobalVariables.Insider915Close) = saved;
        main.Close();
    }

    [AvaloniaFact]
    public async Task LimitOpensFromTheMenuAndTheNotificationList()
    {
        var main = await Ui.OpenMainAsync();
        var limit = main.FindControl<W050413LimitStrategy>("LimitView")!;
        var gate = main.FindControl<W050411GateStrategy>("GateView")!;
        await main.ShowOnly(gate);
        // Pressing Label14 in the Gate view switches to the Limit view, which hides Gate.
        Ui.Press(L(gate, 14));
        await Ui.Until(() => limit.IsVisible && !gate.IsVisible);
        // Label18 shows today's date as a two-digit day and an abbreviated month.
        Assert.Equal(App.GlobalVariables.Todaydate.ToString("dd-MMM"), L(limit, 18).Content);

        await main.ShowOnly(gate);
        App.NotificationService.AddNotification("Limit");
        Ui.Press(gate.FindControl<Label>("NotificationLabel")!);
        // First throws if AddNotification added no Limit entry.
        var entry = App.NotificationService.Notifications.First(n => n.StrategyName == "Limit");
        Control? row = null;
        // Searches the visual tree for the Border whose DataContext is the entry, which is that
        // entry's row. The lambda assigns row as it polls, so the row is kept once it appears.
        await Ui.Until(() => (row = gate.FindControl<ItemsControl>("NotificationItems")!.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.DataContext == entry)) != null);
        Ui.Press(row!);
        // One press of the row both opens the Limit view and marks the entry read.
        await Ui.Until(() => limit.IsVisible && entry.IsRead);
        main.Close();
    }
}
