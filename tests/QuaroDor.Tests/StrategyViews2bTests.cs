/*
 * Drives the Slope, Hereafter and Resurrect strategy views headless inside the program's main
 * window and checks what their labels show. Each test seeds inputs the way the program receives
 * them: a named document in the hints collection, replaced through Put, or an option chain served
 * as JSON and pulled in by the program's own loaders in SaveChain. The view is then shown through
 * main.ShowOnly and read through Text and Shown, with Ui.Until polling wherever the view fills
 * labels later. Tests change shared globals such as Market and restore them, and they remove
 * documents and saved chain files before closing the window with Close.
 */
using System.Globalization;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

/// <summary>
/// These tests share the program's static App state and database. The assembly turns off test
/// parallelization, so the tests run one after another.
/// </summary>
public class StrategyViews2bTests
{
    /// <summary>
    /// Set once for the class to twenty days past today. Record writes it as dd-MMM-yyyy, and
    /// SaveChain sets the program's expiry globals to the same day as dd-MMM-yy.
    /// </summary>
    private static readonly DateTime Expiry = DateTime.Today.AddDays(20);

    /// <summary>
    /// Looked up anew on each use, so it follows whatever HintsDatabase and collection name the
    /// program holds at that moment.
    /// </summary>
    private static IMongoCollection<BsonDocument> Hints =>
        GlobalDatabase.HintsDatabase.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);

    /// <summary>
    /// Keeps at most one document per strategy name: every match is deleted, then the name plus the
    /// fields is inserted. Passing null only removes.
    /// </summary>
    private static void Put(string name, BsonDocument? fields)
    {
        // Deleting every match, not just one, means a leftover from an earlier run can't sit
        // beside the new document.
        Hints.DeleteMany(new BsonDocument("name", name));
        if (fields != null) Hints.InsertOne(new BsonDocument("name", name).AddRange(fields));
    }

    /// <summary>Removes the strategy's document and, once the change stream has told of the test's updates, reads them.</summary>
    private static async Task Clean(string name)
    {
        Put(name, null);
        await Task.Delay(1500);
        App.NotificationService.MarkStrategyAsRead(name);
    }

    /// <summary>
    /// The null-forgiving operator only silences the warning. A misspelled label name makes
    /// .Content throw NullReferenceException, which fails the test.
    /// </summary>
    private static object? Text(Control view, string label) => view.FindControl<Label>(label)!.Content;
    private static bool Shown(Control view, string label) => view.FindControl<Label>(label)!.IsVisible;

    /// <summary>
    /// Example: Record(24100, 24137.6, 120, 85) gives {"strikePrice": 24100, "expiryDates": Expiry,
    /// "CE": {"underlyingValue": 24137.6, "lastPrice": 120}, "PE": {"underlyingValue": 24137.6,
    /// "lastPrice": 85}}. The doubled braces are literal ones.
    /// </summary>
    private static string Record(int strike, double spot, double ceLtp, double peLtp) =>
        $"{{\"strikePrice\": {strike}, \"expiryDates\": \"{Expiry.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)}\", " +
        $"\"CE\": {{\"underlyingValue\": {spot}, \"lastPrice\": {ceLtp}}}, \"PE\": {{\"underlyingValue\": {spot}, \"lastPrice\": {peLtp}}}}}";

    /// <summary>Serves the chain at the NSE stand-in and lets the program's loader fetch and save it.</summary>
    private static async Task SaveChain(string symbol, params string[] records)
    {
        // Both globals get the same day, so whichever loader runs sees the expiry the records
        // carry.
        App.GlobalVariables.Niftyexpiry = App.GlobalVariables.Bankniftyexpiry = Expiry.ToString("dd-MMM-yy", CultureInfo.InvariantCulture);
        var served = Path.Combine(TestApp.NseData, "option-chain", symbol + ".json");
        // The records are joined with commas inside records.data, the shape the loaders read.
        File.WriteAllText(served, $"{{\"records\": {{\"data\": [{string.Join(",", records)}]}}}}");
        // Any symbol other than "NIFTY" goes to the BANKNIFTY loader.
        await (symbol == "NIFTY" ? new NiftyOptionChain().LoadDataAsync() : new BankniftyOptionChain().LoadDataAsync());
        // The served file is removed once loaded, so a later load can't pick up this chain again.
        File.Delete(served);
    }

    private static void RemoveChains()
    {
        // Each of the two saved chains may have a main file and a backup. The existence check lets
        // this run even when a test never saved one of them.
        foreach (var file in new[] { "Selmetec Galdeto/QuaroDor/JSON/responsenifty", "QuataVel/QuaroDor/JSON/responsebanknifty" })
        foreach (var suffix in new[] { ".json", "_backup.json" })
            if (File.Exists(Path.Combine(TestApp.Home, "config", file + suffix)))
                File.Delete(Path.Combine(TestApp.Home, "config", file + suffix));
    }

    /// <summary>
    /// Pending dispatcher jobs run before the window closes, so work the views have posted finishes
    /// first.
    /// </summary>
    private static async Task Close(W050000Main main)
    {
        await Task.Delay(100);
        Dispatcher.UIThread.RunJobs();
        main.Close();
    }

    [AvaloniaFact]
    public async Task SlopeShowsEachDocumentFormatItsLevelsTheWaitingTextOrTheClosedMarket()
    {
        // Market is global. Its value is kept here and put back before cleanup, so later tests see
        // it unchanged.
        var market = App.GlobalVariables.Market;
        App.GlobalVariables.Market = "Open";
        App.GlobalVariables.Niftyexpirytext = "Expiry Week: 22-Dec-26";
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050414SlopeStrategy>("SlopeView")!;
        var candle = new BsonDocument { { "iniopen", "24150.5" }, { "inihigh", "24212.35" }, { "inilow", "24101.2" }, { "iniclose", "24180.75" } };

        // With no document, the view shows only the waiting text and hides the candle row.
        Put("Slope", null);
        await main.ShowOnly(view);
        Assert.Equal("Waiting for update!", Text(view, "Label19"));
        Assert.False(Shown(view, "Label22"));

        // Breakdown candle in: Entry 24050 * 1.0013557621 = 24082.61, Target1 24050 * 1.0027103769 = 24115.18,
        // Target2 24050 * 1.0047329089 = 24163.83, strike floor(24082.61 / 100) * 100 + 100 = 24100; 24212.35 - 100 = 24112.35.
        Put("Slope", new BsonDocument(candle) { { "stratopen", "24120" }, { "strathigh", "24125" }, { "stratlow", "24050" }, { "stratclose", "24060.4" } });
        await main.ShowOnly(view);
        Assert.Equal(new object?[] { "NIFTY - CANDLESTICK - 05 MINS", "24150.5", "24212.35", "Expiry Week: 22-Dec-26", "Price closed below 24,112", "24060.4" },
            new[] { "Label19", "Label22", "Label23", "Label26", "Label27", "Label32" }.Select(l => Text(view, l)));
        Assert.Equal(new object?[] { "24,100 CE", "24,083", "24,115", "24,164", "24,050" },
            new[] { "Label34", "Label36", "Label38", "Label40", "Label42" }.Select(l => Text(view, l)));
        Assert.True(new[] { "Label22", "Label27", "Label34", "Label42" }.All(l => Shown(view, l)));
        Assert.Equal((24100.0, 24050.0, 24112.35), (App.GlobalVariables.SlopeStrike, App.GlobalVariables.LowestLow, App.GlobalVariables.Slope100));
        // SlopeEntry keeps more digits than the label's "24,083", so it is compared to three
        // decimals.
        Assert.Equal(24082.606, App.GlobalVariables.SlopeEntry, 3);

        // Only the swing-high candle: its values, the level to watch, the breakdown row waiting, no strike.
        Put("Slope", null);
        await main.ShowOnly(view);
        Put("Slope", candle);
        await main.ShowOnly(view);
        Assert.Equal("Waiting for the price to close below 24,112", Text(view, "Label27"));
        Assert.Equal("24180.75", Text(view, "Label25"));
        // Label29 is filled after ShowOnly returns, so it is polled up to Until's default 8000 ms
        // rather than read at once.
        await Ui.Until(() => Text(view, "Label29") is "Waiting..");
        Assert.True(Shown(view, "Label29") && Shown(view, "Label22"));
        Assert.False(Shown(view, "Label34"));

        // With the market closed, the view shows the closed text and hides the candle rows,
        // whatever the document holds.
        App.GlobalVariables.Market = "Closed";
        await main.ShowOnly(view);
        Assert.Equal("Market is closed today. Enjoy!", Text(view, "Label18"));
        Assert.False(Shown(view, "Label19") || Shown(view, "Label22"));

        App.GlobalVariables.Market = market;
        await Clean("Slope");
        await Close(main);
    }

    [AvaloniaFact]
    public async Task HereafterDecidesTradeFromItsDocumentAndFindsStrikesInTheSavedChains()
    {
        var market = App.GlobalVariables.Market;
        App.GlobalVariables.Market = "Open";
        App.GlobalVariables.Niftyexpirytext = "Expiry Week: 22-Dec-26";
        App.GlobalVariables.Bankniftyexpirytext = "Expiry Week: 23-Dec-26";
        // NIFTY: CE nearest 50 is 24300 (45), PE nearest 50 is 24000 (52); BANKNIFTY: CE nearest 100 is 53000 (130).
        await SaveChain("NIFTY", Record(24000, 24137.6, 180, 52), Record(24100, 24137.6, 120, 85),
            Record(24200, 24137.6, 70, 130), Record(24300, 24137.6, 45, 210));
        await SaveChain("BANKNIFTY", Record(52500, 52345.7, 300, 420), Record(53000, 52345.7, 130, 700), Record(53500, 52345.7, 60, 1100));
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050415HereafterStrategy>("HereafterView")!;

        Put("Hereafter", null);
        await main.ShowOnly(view);
        Assert.Equal("Waiting for update!", Text(view, "Label19"));
        Assert.False(Shown(view, "Label21"));

        // Each call replaces the Hereafter document with these five string fields and shows the
        // view again.
        async Task Load(string normal, string ha, string signal, string oi, string pcr)
        {
            Put("Hereafter", new BsonDocument { { "normal", normal }, { "heikinashi", ha }, { "signal", signal }, { "oiprice", oi }, { "pcr", pcr } });
            await main.ShowOnly(view);
        }

        // Normal above heikinashi, with signal and oiprice "Yes" and pcr "Greater", is the CE
        // case. The strikes come from the saved chains, hence the wait.
        await Load("24150.5", "24120", "Yes", "Yes", "Greater");
        Assert.Equal(("CE", "Trade"), (App.GlobalVariables.HereafterDirection, App.GlobalVariables.HereafterTrade));
        await Ui.Until(() => Text(view, "Label32") is "NIFTY - 24300 CE" && Text(view, "Label33") is "BANKNIFTY - 53000 CE");
        Assert.Equal(new object?[] { null, "24150.5", "24120", "Yes", "Yes", "Greater", "Nifty Expiry: 22-Dec-26", "BNF Expiry: 23-Dec-26" },
            new[] { "Label19", "Label21", "Label22", "Label24", "Label26", "Label28", "Label29", "Label30" }.Select(l => Text(view, l)));
        Assert.True(Shown(view, "Label21") && Shown(view, "Label32") && Shown(view, "Label33"));

        // This is the mirror case: normal 24100 is below heikinashi 24120 and pcr is lesser. The
        // test expects these lower-case values to still reach PE.
        await Load("24100", "24120", "yes", "YES", "lesser");
        await Ui.Until(() => Text(view, "Label32") is "NIFTY - 24000 PE");

        // Each tuple spoils one CE condition: pcr Lesser, signal No, or normal 24120 equal to
        // heikinashi. The test expects No Trade for all three.
        foreach (var (normal, signal, pcr) in new[] { ("24150.5", "Yes", "Lesser"), ("24150.5", "No", "Greater"), ("24120", "Yes", "Greater") })
        {
            await Load(normal, "24120", signal, "Yes", pcr);
            Assert.Equal("No Trade", App.GlobalVariables.HereafterTrade);
            Assert.Equal("This strategy is not activated today!", Text(view, "Label29"));
            Assert.False(Shown(view, "Label32"));
        }

        App.GlobalVariables.Market = "Closed";
        await main.ShowOnly(view);
        Assert.Equal("Market is closed today. Enjoy!", Text(view, "Label18"));
        Assert.False(Shown(view, "Label21"));

        App.GlobalVariables.Market = market;
        await Clean("Hereafter");
        RemoveChains();
        await Close(main);
    }

    [AvaloniaFact]
    public async Task ResurrectWaitsTill1510ThenPicksTheStrikesPricedInTheBandFromTheSavedNiftyChain()
    {
        // CE in 150-170: only 24100 (158; 171 and 149 lie just outside); PE: 170 at 24200 is the band's edge, none else inside.
        await SaveChain("NIFTY", Record(24000, 24137.6, 171, 100), Record(24100, 24137.6, 158, 149.5),
            Record(24200, 24137.6, 149, 170), Record(24300, 24137.6, 95, 240));
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050416ResurrectStrategy>("ResurrectView")!;

        // The view's rule depends on the clock: this covers the branch the time of the run allows.
        await main.ShowOnly(view);
        // Before 15:10 the view shows only the wait text, so the test invokes LoadNiftyData
        // directly. From 15:10 on, the view loads the strikes itself.
        if (DateTime.Now < DateTime.Today.AddHours(15).AddMinutes(10))
        {
            Assert.Equal("Wait till 15:10", Text(view, "Label19"));
            Assert.False(Shown(view, "Label24"));
            // The strike choice itself, reached without the clock.
            await (Task)typeof(W050416ResurrectStrategy).GetMethod("LoadNiftyData", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, null)!;
        }
        else
            Assert.Equal("NIFTY - CANDLESTICK - 05 MINUTES", Text(view, "Label19"));
        await Ui.Until(() => Text(view, "Label24") is "CE: 24100");
        Assert.Equal("PE: 24200", Text(view, "Label25"));

        // A chain with no premium in the band.
        await SaveChain("NIFTY", Record(24000, 24137.6, 171, 100), Record(24300, 24137.6, 95, 240));
        // Invoked directly whatever the time, so the view reads the narrower chain just saved.
        await (Task)typeof(W050416ResurrectStrategy).GetMethod("LoadNiftyData", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, null)!;
        await Ui.Until(() => Text(view, "Label24") is "No strike today");
        Assert.Equal("No strike today", Text(view, "Label25"));

        // Removes the saved chain files, so the next test does not find this chain.
        RemoveChains();
        await Close(main);
    }
}
