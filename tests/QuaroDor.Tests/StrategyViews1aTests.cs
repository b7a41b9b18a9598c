/*
 * Tests the first group of strategy views in the main window against documents stored in the Hints
 * collection. Each test creates a Day, which sets the market status, zeroes the Border globals and
 * replaces the documents for the names in Names. Disposing it closes the windows, removes those
 * documents, marks those strategies read and restores the saved globals. Doc and Set build and
 * upsert documents, Show brings a view forward, and L and Texts read numbered labels, so most
 * assertions compare label contents with levels worked out in the comments.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

/// <summary>Highway, Perimeter, Boundary and Hindsight: their documents in the Hints collection, levels and labels.</summary>
public class StrategyViews1aTests
{
    /// <summary>
    /// Border is listed so the Border document written by the Perimeter test is removed as well.
    /// </summary>
    private static readonly string[] Names = ["Highway", "Perimeter", "Boundary", "Hindsight", "Border"];

    private static IMongoCollection<BsonDocument> Hints =>
        GlobalDatabase.HintsDatabase!.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);

    /// <summary>Puts the documents (none: removes ours), sets Market and Border's globals; Dispose undoes all.</summary>
    private sealed class Day : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the values from
        /// before the constructor overwrites them.
        /// </summary>
        private readonly string _market = App.GlobalVariables.Market;
        private readonly double[] _border = [App.GlobalVariables.Border915Open, App.GlobalVariables.Border915High,
            App.GlobalVariables.Border915Low, App.GlobalVariables.Border915Close, App.GlobalVariables.Border9158Ema];

        public Day(string market, params BsonDocument[] documents)
        {
            App.GlobalVariables.Market = market;
            App.GlobalVariables.Border915Open = App.GlobalVariables.Border915High = App.GlobalVariables.Border915Low =
                App.GlobalVariables.Border915Close = App.GlobalVariables.Border9158Ema = 0;
            Clear();
            // With no documents nothing is inserted, so a Day created without documents leaves
            // none of these names in the collection.
            if (documents.Length > 0) Hints.InsertMany(documents);
        }

        public void Dispose()
        {
            Ui.CloseAll();
            Clear();
            // Marking these strategies read keeps notifications raised by the test's writes from
            // carrying into later tests.
            foreach (var name in Names) App.NotificationService.MarkStrategyAsRead(name);
            App.GlobalVariables.Market = _market;
            (App.GlobalVariables.Border915Open, App.GlobalVariables.Border915High, App.GlobalVariables.Border915Low,
                App.GlobalVariables.Border915Close, App.GlobalVariables.Border9158Ema) = (_border[0], _border[1], _border[2], _border[3], _border[4]);
        }

        /// <summary>
        /// Only documents whose name is in Names are removed; other documents in the collection
        /// stay.
        /// </summary>
        private static void Clear() => Hints.DeleteMany(Builders<BsonDocument>.Filter.In("name", Names));
    }

    /// <summary>
    /// The indexer assigns, so a repeated field keeps its last value.
    /// </summary>
    private static BsonDocument Doc(string name, params (string Field, BsonValue Value)[] fields)
    {
        var doc = new BsonDocument("name", name);
        foreach (var (field, value) in fields) doc[field] = value;
        return doc;
    }

    private static BsonDocument HighwayDoc => Doc("Highway", ("callOption", "48500 CE"), ("callOpen", 380.0), ("callHigh", 412.5), ("callLow", 350.0),
        ("callClose", 398.25), ("putOption", "48000 PE"), ("putOpen", 300.0), ("putHigh", 320.0), ("putLow", 260.0), ("putClose", 275.5));

    private static BsonDocument BoundaryDoc => Doc("Boundary", ("open", 48120.0), ("high", 48400.0), ("low", 47900.0), ("close", 48310.0));

    /// <summary>The 09:15, 09:30 and 15:15 candles of a Hindsight day.</summary>
    private static (string, BsonValue)[] HindsightCandles() => [("915open", 24100.0), ("915high", 24180.0), ("915low", 24050.0), ("915close", 24150.0),
        ("930open", 24150.0), ("930high", 24220.0), ("930low", 24120.0), ("930close", 24200.0),
        ("1515open", 24190.0), ("1515high", 24260.0), ("1515low", 24170.0), ("1515close", 24240.0)];

    /// <summary>
    /// Upserts by name, and $set writes only the given fields plus the name, so fields written
    /// earlier, such as the first Hindsight candles, remain.
    /// </summary>
    private static void Set(string name, params (string Field, BsonValue Value)[] fields) =>
        Hints.UpdateOne(new BsonDocument("name", name), new BsonDocument("$set", Doc(name, fields)), new UpdateOptions { IsUpsert = true });

    /// <summary>
    /// The tests call Show again after each Set and expect the new values, so bringing a view
    /// forward is what makes it display the latest document.
    /// </summary>
    private static async Task<UserControl> Show(W050000Main main, string name)
    {
        var view = main.FindControl<UserControl>(name + "View")!;
        await main.ShowOnly(view);
        return view;
    }

    /// <summary>
    /// Labels are named LabelN without zero padding, for example Label20.
    /// </summary>
    private static Label L(Control view, int number) => view.FindControl<Label>($"Label{number}")!;

    /// <summary>
    /// Each label's content is returned as a string, or as null when the label has none.
    /// </summary>
    private static string?[] Texts(Control view, params int[] numbers) => numbers.Select(n => L(view, n).Content?.ToString()).ToArray();

    [AvaloniaFact]
    public async Task HighwayShowsYesterdaysOptionCandlesAndTheirEntryTargetAndStopLoss()
    {
        using var day = new Day("Open", HighwayDoc);
        var view = await Show(await Ui.OpenMainAsync(), "Highway");

        Assert.Equal(["48500 CE", "380", "412.5", "350", "398.25", "48000 PE", "300", "320", "260", "275.5"], Texts(view, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29));
        // CE: entry 412.5*1.1 = 453.75 -> 454; target 453.75*1.5 = 680.625 -> 681; SL 453.75*0.65 = 294.94 -> 295
        // PE: entry 320*1.1 = 352; target 352*1.5 = 528; SL 352*0.65 = 228.8 -> 229
        Assert.Equal(["48500 CE", "48000 PE", "454", "352", "681", "528", "295", "229"], Texts(view, 33, 34, 36, 37, 39, 40, 42, 43));
        // The global keeps the unrounded entry 453.75, while the label shows 454.
        Assert.Equal(453.75, App.GlobalVariables.HighwayCeEntry, 6);
        // Label43, the PE stop loss, must be visible once the levels are filled.
        Assert.True(L(view, 43).IsVisible);
    }

    [AvaloniaFact]
    public async Task BoundaryShowsItsRetracementLevelsFromYesterdaysRange()
    {
        using var day = new Day("Open", BoundaryDoc);
        var view = await Show(await Ui.OpenMainAsync(), "Boundary");

        Assert.Equal(["48120", "48400", "48310"], Texts(view, 21, 22, 24));
        // range 48400-47900 = 500. CE entry 48400-0.382*500 = 48209, target1 48400-0.25*500 = 48275, target2 = high;
        // PE entry 48400-0.618*500 = 48091, target1 48400-0.75*500 = 48025, target2 = low; SL both 48400-0.5*500 = 48150
        Assert.Equal(["48,400 CE", "48,209", "48,275", "48,400", "48,150"], Texts(view, 28, 31, 34, 37, 40));
        Assert.Equal(["47,900 PE", "48,091", "48,025", "47,900", "48,150"], Texts(view, 29, 32, 35, 38, 41));
        // Label41, the PE stop loss, must be visible once the levels are filled.
        Assert.True(L(view, 41).IsVisible);
    }

    [AvaloniaFact]
    public async Task PerimeterWaitsForBorderThenTradesTheSideOfBordersCloseAgainstItsEma()
    {
        using var day = new Day("Open", Doc("Perimeter", ("open", 48050.0), ("high", 48400.0), ("low", 47900.0), ("close", 48200.0)));
        var main = await Ui.OpenMainAsync();
        var view = await Show(main, "Perimeter");
        // Until Border's candle is written, Perimeter shows a waiting message and hides its trade
        // label.
        Assert.Equal("Please check after Border strategy updates.", L(view, 25).Content);
        Assert.False(L(view, 27).IsVisible);
        Assert.Equal(["48050", "48400", "47900", "48200"], Texts(view, 21, 22, 23, 24));

        // Writes Border's 09:15 candle and EMA, shows Border's view, then shows Perimeter again;
        // the assertions that follow rely on this order for Perimeter to pick up the new candle.
        async Task Border(double open, double high, double low, double close, double ema)
        {
            Set("Border", ("915open", open), ("915high", high), ("915low", low), ("915close", close), ("915ema", ema));
            await Show(main, "Border");
            view = await Show(main, "Perimeter");
        }

        // yesterday's high 48400 lies inside Border's 09:15 candle 48150..48500: trade; close 48450 > EMA 48200: CE,
        // strike floor(48500/100)*100 = 48500, entry at the candle's high, stop loss at its low
        await Border(48300, 48500, 48150, 48450, 48200);
        // The earlier high of 48400 lies inside the candle, so the trade flag is Yes.
        Assert.Equal("Yes", App.GlobalVariables.PerimeterTrade);
        Assert.Equal(["48,500 CE", "48,500", "48,150"], Texts(view, 27, 29, 33));
        Assert.True(L(view, 27).IsVisible);

        // close 48180 < EMA 48200: PE, strike floor(48150/100)*100 = 48100, entry at the low, stop loss at the high
        await Border(48300, 48500, 48150, 48180, 48200);
        Assert.Equal(["48,100 PE", "48,150", "48,500"], Texts(view, 27, 29, 33));

        // neither 48400 nor 47900 inside 48450..48600: not activated
        await Border(48500, 48600, 48450, 48550, 48200);
        Assert.Equal("This strategy is not activated today.", L(view, 25).Content);
        Assert.False(L(view, 27).IsVisible);
    }

    [AvaloniaFact]
    public async Task HindsightShowsItsHoldOrShapeLayoutBeforeAndAfterTheLaterCandles()
    {
        // band of the 09:15 and 09:30 candles: 24050..24220; the 15:15 candle 24170..24260 crosses its top: Hold
        var candles = HindsightCandles();
        // Each Day disposes at the end of its block, so the second block starts with fresh
        // documents and restored globals.
        using (new Day("Open", Doc("Hindsight", candles)))
        {
            var main = await Ui.OpenMainAsync();
            var view = await Show(main, "Hindsight");
            // The Hold layout sets HindsightTrade to YES.
            Assert.Equal("YES", App.GlobalVariables.HindsightTrade);
            Assert.Equal(["24100", "24220", "24170", "24240"], Texts(view, 21, 27, 33, 34));
            Assert.True(view.FindControl<Grid>("GridHold1")!.IsVisible);
            Assert.False(view.FindControl<Grid>("GridHold2")!.IsVisible || view.FindControl<Grid>("GridShape1")!.IsVisible);
            // Before the 09:45 candle arrives, label 36 shows this waiting text.
            Assert.Equal("Waiting for 09:15 candle values", L(view, 36).Content);

            // 09:45: CE strike floor(24315/100)*100 = 24300 entry at its high, PE floor(24205/100)*100 = 24200 entry at its low
            Set("Hindsight", ("945open", 24230.0), ("945high", 24315.0), ("945low", 24205.0), ("945close", 24290.0));
            view = await Show(main, "Hindsight");
            Assert.True(view.FindControl<Grid>("GridHold2")!.IsVisible);
            Assert.Equal(["Change the time frame to 30 minutes", "24230", "24315", "24205", "24290"], Texts(view, 36, 38, 39, 40, 41));
            Assert.Equal(["24,300 CE ", "24,200 PE", "24,315", "24,205", "24,205", "24,315"], Texts(view, 43, 44, 46, 47, 51, 52));
        }

        // the 15:15 candle 24260..24350 lies wholly above the band: Shape
        candles[9] = ("1515high", 24350.0);
        candles[10] = ("1515low", 24260.0);
        using (new Day("Open", Doc("Hindsight", candles)))
        {
            var main = await Ui.OpenMainAsync();
            var view = await Show(main, "Hindsight");
            Assert.Equal("NO", App.GlobalVariables.HindsightTrade);
            Assert.True(view.FindControl<Grid>("GridShape1")!.IsVisible);
            Assert.False(view.FindControl<Grid>("GridHold1")!.IsVisible || view.FindControl<Grid>("GridShape2")!.IsVisible);

            // shape low 24255: PE strike 24200, entry 24255, target 24255-40 = 24215, stop loss 24255+40 = 24295
            Set("Hindsight", ("shapehigh", "-"), ("shapelow", "24255"));
            view = await Show(main, "Hindsight");
            Assert.True(view.FindControl<Grid>("GridShape2")!.IsVisible);
            Assert.Equal(["-", "24255", "24,200 PE", "24,255", "24,215", "24,295"], Texts(view, 54, 55, 57, 59, 61, 63));

            // shape high 24380: CE strike 24300, entry 24380, target 24380+40 = 24420, stop loss 24380-40 = 24340
            Set("Hindsight", ("shapehigh", "24380"), ("shapelow", "-"));
            view = await Show(main, "Hindsight");
            Assert.Equal(["24,300 CE", "24,380", "24,420", "24,340"], Texts(view, 57, 59, 61, 63));
        }
    }

    [AvaloniaFact]
    public async Task HighwayBoundaryAndHindsightShowTheExpiryWeekLoadedAtLogin()
    {
        // The expiries live in ExpiryDatabase under the same collection name as the hints.
        var expiries = GlobalDatabase.ExpiryDatabase!.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        expiries.DeleteMany(new BsonDocument());
        expiries.InsertMany([new BsonDocument { { "name", "NIFTY" }, { "expiry", "24-Dec-26" } }, new BsonDocument { { "name", "BANKNIFTY" }, { "expiry", "30-Dec-26" } }]);
        // Clearing the texts means the expected values can only come from the expiries loaded
        // during login.
        App.GlobalVariables.Niftyexpirytext = App.GlobalVariables.Bankniftyexpirytext = string.Empty;
        using var day = new Day("Open", HighwayDoc, BoundaryDoc, Doc("Hindsight", HindsightCandles()));
        try
        {
            Ui.StoreUser();
            // A real login is used instead of Ui.OpenMainAsync, so the expiry loading done at
            // login runs.
            LoginTests.LogIn(await LoginTests.OpenLoginAsync(), "asha", "pass1");
            await Ui.Until(() => TestApp.OpenWindows.OfType<W050000Main>().Any(m => m.IsLoaded));
            var main = Ui.Open<W050000Main>();
            // Highway and Boundary show the BANKNIFTY expiry, while Hindsight shows the NIFTY one.
            Assert.Equal(["Expiry Week: 30-Dec-26", "Expiry Week: 30-Dec-26", "Expiry Week: 24-Dec-26"],
                [L(await Show(main, "Highway"), 30).Content, L(await Show(main, "Boundary"), 25).Content, L(await Show(main, "Hindsight"), 35).Content]);
        }
        finally
        {
            // Emptying the expiries in finally happens even when an assertion fails; the Day
            // restores everything else.
            expiries.DeleteMany(new BsonDocument());
        }
    }

    [AvaloniaFact]
    public async Task WithoutItsDocumentEachViewWaitsAndHidesItsLevels()
    {
        using var day = new Day("Open");
        var main = await Ui.OpenMainAsync();
        // Each tuple gives the view, the label holding its waiting message, and one level label
        // that must stay hidden; Perimeter's message sits at Label25.
        foreach (var (name, message, level) in new[] { ("Highway", 19, 36), ("Boundary", 19, 31), ("Hindsight", 19, 21), ("Perimeter", 25, 21) })
        {
            var view = await Show(main, name);
            Assert.Equal("Waiting for update!", L(view, message).Content);
            Assert.False(L(view, level).IsVisible, name);
        }
        // Hindsight's shape layout must stay hidden as well.
        Assert.False(main.FindControl<UserControl>("HindsightView")!.FindControl<Grid>("GridShape1")!.IsVisible);
    }

    [AvaloniaFact]
    public async Task WithTheMarketClosedEachViewSaysSoAndHidesEverything()
    {
        // Each document carries one field so the views have data to show; with the market closed
        // they must still hide it.
        using var day = new Day("Closed", Doc("Highway", ("callHigh", 400.0)), Doc("Boundary", ("high", 48400.0)),
            Doc("Perimeter", ("high", 48400.0)), Doc("Hindsight", ("915high", 24180.0)));
        var main = await Ui.OpenMainAsync();
        foreach (var (name, last) in new[] { ("Highway", 43), ("Boundary", 41), ("Perimeter", 33), ("Hindsight", 35) })
        {
            var view = await Show(main, name);
            Assert.Equal("Market is closed today. Enjoy!", L(view, 18).Content);
            // Range(19, last − 18) covers Label19 through the last label, for example 19 to 43 for
            // Highway. OfType drops numbers that have no such label.
            Assert.All(Enumerable.Range(19, last - 18).Select(n => view.FindControl<Label>($"Label{n}")).OfType<Label>(), l => Assert.False(l.IsVisible, name + l.Name));
        }
    }
}
