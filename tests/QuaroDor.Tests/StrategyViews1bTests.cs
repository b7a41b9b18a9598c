/*
 * Checks the Portal, Box and Insider strategy views in a headless main window against the hints
 * collection in MongoDB. Each test upserts a strategy document keyed by its "name" field, sets the
 * global Market flag, opens the main window and shows one view through ShowOnly. It then asserts
 * label texts, label visibility and the status and condition values that the views write into
 * App.GlobalVariables. Later steps edit the stored document and call ShowOnly again so the view
 * reloads from it. Every test restores Market and removes its documents in a finally block.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

/// <summary>Portal, Box and Insider: their documents in the Hints collection, their levels and their waiting and closed texts.</summary>
public class StrategyViews1bTests
{
    /// <summary>
    /// This is a property, not a cached field, so each use resolves the collection from the name
    /// the global settings hold at that moment.
    /// </summary>
    private static IMongoCollection<BsonDocument> Hints =>
        GlobalDatabase.HintsDatabase.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);

    /// <summary>
    /// Upserts by name. ReplaceOne with IsUpsert inserts when no document of that name exists and
    /// otherwise replaces the whole document, so fields missing from doc are dropped. The Box test
    /// relies on this to lose "preopen". doc must hold a "name" element, because the BsonDocument
    /// indexer throws KeyNotFoundException when it is missing.
    /// </summary>
    private static void Put(BsonDocument doc) =>
        Hints.ReplaceOne(new BsonDocument("name", doc["name"]), doc, new ReplaceOptions { IsUpsert = true });

    private static void Remove(string name)
    {
        // DeleteMany removes every document with this name, including any duplicates, not just the
        // first match.
        Hints.DeleteMany(new BsonDocument("name", name));
        // Also marks the strategy as read in the notification service, so the test's writes leave
        // no unread entry behind.
        App.NotificationService.MarkStrategyAsRead(name);
    }

    /// <summary>Opens the main window with the market open (or as given) and shows the view as its tool strip does.</summary>
    private static async Task<(W050000Main Main, T View)> ShowAsync<T>(string viewName, string market = "Open") where T : UserControl
    {
        // Market is set before the window opens, so the views see it on their first load. Callers
        // keep the old value and restore it themselves.
        App.GlobalVariables.Market = market;
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<T>(viewName)!;
        await main.ShowOnly(view);
        return (main, view);
    }

    /// <summary>
    /// Zero-pads to two digits: n = 7 gives "Label07" and n = 21 gives "Label21". The ! assumes the
    /// label exists.
    /// </summary>
    private static Label L(Control view, int n) => view.FindControl<Label>($"Label{n:00}")!;

    /// <summary>
    /// Checks LabelFrom through LabelTo inclusive, a count of to - from + 1, and skips names the
    /// view lacks. Shown(view, 28, 30) looks at Label28, Label29 and Label30. A range with no
    /// existing control is vacuously true.
    /// </summary>
    private static bool Shown(Control view, int from, int to) => Enumerable.Range(from, to - from + 1)
        .Select(n => view.FindControl<Control>($"Label{n:00}")).Where(c => c != null).All(c => c!.IsVisible);

    /// <summary>
    /// This mirrors Shown with the same inclusive range and the same skipping of absent labels, so
    /// a range the view does not have passes.
    /// </summary>
    private static bool Hidden(Control view, int from, int to) => Enumerable.Range(from, to - from + 1)
        .Select(n => view.FindControl<Control>($"Label{n:00}")).Where(c => c != null).All(c => !c!.IsVisible);

    /// <summary>
    /// Content that is not a string, such as a double, or is null becomes "", so the assertions
    /// compare string arrays only.
    /// </summary>
    private static string[] Texts(Control view, params int[] labels) => labels.Select(n => L(view, n).Content as string ?? "").ToArray();

    [AvaloniaFact]
    public async Task PortalShowsYesterdaysCandleThenItsLevelsFromThePreOpen()
    {
        // The market value is kept here and written back in finally, even when an assertion fails.
        var market = App.GlobalVariables.Market;
        // Stores yesterday's candle without "preopen", so the view can show the candle but has to
        // wait for the pre-open value.
        Put(new BsonDocument { { "name", "Portal" }, { "open", 52000 }, { "high", 52300 }, { "low", 51800 }, { "close", 52100 } });
        try
        {
            var (main, view) = await ShowAsync<W050407PortalStrategy>("PortalView");
            Assert.Equal(["52000", "52300", "51800", "52100"], Texts(view, 21, 22, 23, 24));
            // Waits until Label27 reads as a waiting text, which the view shows while the document
            // has no preopen field.
            await Ui.Until(() => (L(view, 27).Content as string ?? "").StartsWith("Wait"));
            Assert.True(Hidden(view, 28, 35));

            // The $set changes only the preopen field and keeps the candle. Calling ShowOnly again
            // makes the view reload from the document.
            async Task PreOpen(double value)
            {
                Hints.UpdateOne(new BsonDocument("name", "Portal"), new BsonDocument("$set", new BsonDocument("preopen", value)));
                await main.ShowOnly(view);
            }
            // 52180 - close 52100 = 80 > 50: Ascending; floor(52180/100)*100 = 52100, so CE 52200 and PE 52000
            await PreOpen(52180);
            // Label27 shows the pre-open value, Label28 the expiry text from the globals, and
            // Labels 29 and 30 the strikes with thousands separators.
            Assert.Equal(["52180", App.GlobalVariables.Bankniftyexpirytext, "52,200 CE", "52,000 PE"], Texts(view, 27, 28, 29, 30));
            // PortalCond1 = preopen - close = 52180 - 52100 = 80 and PortalCond2 = preopen - open
            // = 52180 - 52000 = 180.
            Assert.Equal((80, 180, "Ascending"), (App.GlobalVariables.PortalCond1, App.GlobalVariables.PortalCond2, App.GlobalVariables.PortalStatus));
            Assert.True(Shown(view, 28, 30));
            // 51900 - 52100 = -200 < 0 and 51900 - open 52000 = -100 < -70: Descending; 51900 -> CE 52000, PE 51800
            await PreOpen(51900);
            Assert.Equal(("Descending", "52,000 CE", "51,800 PE"), (App.GlobalVariables.PortalStatus, L(view, 29).Content, L(view, 30).Content));
            // 52120 - 52100 = 20, not above 50; 52120 - 52000 = 120, not below -70: not activated
            await PreOpen(52120);
            // In the not-activated case the message takes Label28's place and Labels 29 to 35 stay
            // hidden.
            Assert.Equal("This strategy is not activated today!", L(view, 28).Content);
            Assert.True(L(view, 28).IsVisible && Hidden(view, 29, 35));
            main.Close();
        }
        finally
        {
            App.GlobalVariables.Market = market;
            Remove("Portal");
        }
    }

    [AvaloniaFact]
    public async Task BoxShowsTheStockAndSizesTheTradeForTheChosenLossOrSaysItIsNotActivated()
    {
        var market = App.GlobalVariables.Market;
        // Here "preopen" is stored as the string "950", not a number, and Label22 shows it
        // unchanged.
        Put(new BsonDocument { { "name", "Box" }, { "stock", "TATAMOTORS" }, { "preopen", "950" } });
        try
        {
            var (main, view) = await ShowAsync<W050408BoxStrategy>("BoxView");
            var combo = view.FindControl<ComboBox>("ComboBox01")!;
            Assert.Equal(["Stock", "TATAMOTORS", "950"], Texts(view, 18, 19, 22));
            Assert.True(combo.IsVisible && Shown(view, 18, 23) && Hidden(view, 24, 27));
            // The combo box offers ten choices. Until one is picked, Labels 24 to 27 stay hidden.
            Assert.Equal(10, combo.ItemCount);

            combo.SelectedIndex = 2;
            // box 0.2 * 950 / 100 = 1.90; SL 0.006 * 950 = 5.7; quantity floor(1500 / 5.7) = floor(263.2) = 263
            Assert.Equal(["Change Renko Box size to", "1.90", "263"], Texts(view, 24, 25, 27));
            // Choosing a size reveals the whole 24 to 27 range.
            Assert.True(Shown(view, 24, 27));

            // Put replaces the whole document, so "preopen" is gone. The stock value "Not
            // Applicable" switches the view to its not-activated text.
            Put(new BsonDocument { { "name", "Box" }, { "stock", "Not Applicable" } });
            await main.ShowOnly(view);
            Assert.Equal("This strategy is not activated today!", L(view, 18).Content);
            // The combo box hides together with Labels 19 to 41. Any label in that range that the
            // view lacks is skipped by Hidden.
            Assert.True(L(view, 18).IsVisible && Hidden(view, 19, 41) && !combo.IsVisible);
            main.Close();
        }
        finally
        {
            App.GlobalVariables.Market = market;
            Remove("Box");
        }
    }

    [AvaloniaFact]
    public async Task BoxLinksOpenTheirPagesInTheBrowser()
    {
        var browser = Directory.CreateDirectory(Path.Combine(TestApp.Home, "box-browser")).FullName;
        File.WriteAllText(Path.Combine(browser, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {browser}/opened\n");
        // 0b111_101_101 is the permission set rwxr-xr-x, so the script can be executed.
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the directory to PATH means a lookup of xdg-open through PATH finds this
        // script first.
        Environment.SetEnvironmentVariable("PATH", browser + ":" + path);
        try
        {
            // Passing the current Market leaves the flag unchanged, so this test has no market to
            // restore.
            var (main, view) = await ShowAsync<W050408BoxStrategy>("BoxView", App.GlobalVariables.Market);
            foreach (var (button, url) in new[]
                     {
                         ("Button01", "https://www.moneycontrol.com/news/tags/buzzing-stocks.html"),
                         ("Button02", "https://www.nseindia.com/market-data/pre-open-market-cm-and-emerge-market"),
                         ("Button03", "https://chartink.com/screener/box-strategy-32"),
                     })
            {
                // Deletes the previous result before each click, so the wait cannot succeed on the
                // last link. File.Delete does not throw when the file is absent.
                File.Delete(Path.Combine(browser, "opened"));
                Ui.Click(view.FindControl<Button>(button)!);
                // Waits for echo's trailing newline, so the file is read only once it is fully
                // written.
                await Ui.Until(() => File.Exists(Path.Combine(browser, "opened")) && File.ReadAllText(Path.Combine(browser, "opened")).EndsWith('\n'));
                // Trim drops that newline before the URL is compared.
                Assert.Equal(url, File.ReadAllText(Path.Combine(browser, "opened")).Trim());
            }
            main.Close();
        }
        finally
        {
            // Only PATH is restored. The script directory stays under TestApp.Home.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public async Task InsiderShowsTheFirstCandlesAndItsStrikesOnlyWhileTheyStayInsideTheFirst()
    {
        var market = App.GlobalVariables.Market;
        var doc = new BsonDocument { { "name", "Insider" } };
        double[][] candles = [[52000, 52100, 51900, 52050], [52050, 52080, 51950, 52000], [52000, 52090, 51920, 52060], [52060, 52070, 51960, 51990]];
        // Field names join a time and a price field, such as "915open" or "930close", which gives
        // 16 fields for the four candles.
        foreach (var (time, ohlc) in new[] { "915", "920", "925", "930" }.Zip(candles))
            foreach (var (field, value) in new[] { "open", "high", "low", "close" }.Zip(ohlc))
                doc.Add(time + field, value);
        Put(doc);
        try
        {
            var (main, view) = await ShowAsync<W050409InsiderStrategy>("InsiderView");
            // The first four labels are the 09:15 candle. The rest are single values taken from
            // the later candles: 09:20 high and low, 09:25 close and 09:30 close.
            Assert.Equal(["52000", "52100", "51900", "52050", "52080", "51950", "52060", "51990"], Texts(view, 21, 22, 23, 24, 27, 28, 34, 39));
            // 09:20 high 52080 <= 52100, low 51950 >= 51900; closes 52060 and 51990 inside 51900..52100: score 0, trade
            // CE floor(52100/100)*100 + 100 = 52200; PE floor(51900/100)*100 - 100 = 51800
            Assert.Equal(("Yes", 0d), (App.GlobalVariables.InsiderTrade, (double)App.GlobalVariables.InsiderScore));
            // Labels 42 and 43 show the first candle's high and low with thousands separators.
            Assert.Equal([App.GlobalVariables.Bankniftyexpirytext, "52,100", "51,900", "52,200 CE", "51,800 PE"], Texts(view, 40, 42, 43, 45, 46));
            Assert.True(Shown(view, 40, 46));

            // 09:30 close 52150 > 09:15 high 52100: condition 3 holds, score 1, no trade
            Hints.UpdateOne(new BsonDocument("name", "Insider"), new BsonDocument("$set", new BsonDocument("930close", 52150)));
            await main.ShowOnly(view);
            Assert.Equal((0d, 0d, 1d, "No"), ((double)App.GlobalVariables.InsiderCond1, (double)App.GlobalVariables.InsiderCond2, (double)App.GlobalVariables.InsiderCond3, App.GlobalVariables.InsiderTrade));
            Assert.Equal("This strategy is not activated today.", L(view, 40).Content);
            // The not-activated message sits on Label40, and everything from Label41 to Label53
            // hides.
            Assert.True(L(view, 40).IsVisible && Hidden(view, 41, 53));
            main.Close();
        }
        finally
        {
            App.GlobalVariables.Market = market;
            Remove("Insider");
        }
    }

    [AvaloniaFact]
    public async Task WithoutTheirDocumentsTheViewsWaitAndHideTheirLevelsThenShowTheDocumentWhenItComes()
    {
        var market = App.GlobalVariables.Market;
        // All three documents are removed first, so each view starts with nothing to read.
        foreach (var name in new[] { "Portal", "Box", "Insider" }) Remove(name);
        try
        {
            var (main, portal) = await ShowAsync<W050407PortalStrategy>("PortalView");
            await Ui.Until(() => (L(portal, 27).Content as string ?? "").StartsWith("Wait"));
            Assert.True(Hidden(portal, 28, 35));

            // All three views live in the same main window, so each one is found there and brought
            // forward with ShowOnly.
            var box = main.FindControl<W050408BoxStrategy>("BoxView")!;
            await main.ShowOnly(box);
            Assert.Equal("Waiting for Pre Open to close", L(box, 18).Content);
            Assert.True(Hidden(box, 19, 41) && !box.FindControl<ComboBox>("ComboBox01")!.IsVisible);

            var insider = main.FindControl<W050409InsiderStrategy>("InsiderView")!;
            await main.ShowOnly(insider);
            Assert.Equal("Waiting for update!", L(insider, 19).Content);
            Assert.True(Hidden(insider, 20, 53));

            // The documents come later, as the change stream tells the views
            // (with yesterday's candle unread, 51900 - 0 would count as Ascending)
            Put(new BsonDocument { { "name", "Portal" }, { "open", 52000 }, { "high", 52300 }, { "low", 51800 }, { "close", 52100 }, { "preopen", 51900 } });
            await main.ShowOnly(portal);
            // Label24 is yesterday's close, Label27 the pre-open value 51900, and Label29 the CE
            // strike.
            Assert.Equal(["52000", "52100", "51900", "52,000 CE"], Texts(portal, 21, 24, 27, 29));
            Assert.Equal("Descending", App.GlobalVariables.PortalStatus);
            var doc = new BsonDocument { { "name", "Insider" } };
            // Every one of the 16 fields is 52000, so each candle is flat at one price. Only the
            // header and the visibility of Labels 19 to 46 are checked.
            foreach (var time in new[] { "915", "920", "925", "930" })
                foreach (var field in new[] { "open", "high", "low", "close" })
                    doc.Add(time + field, 52000);
            Put(doc);
            await main.ShowOnly(insider);
            Assert.Equal("BANKNIFTY - 5 MINUTES CANDLES", L(insider, 19).Content);
            Assert.True(Shown(insider, 19, 46));
            main.Close();
        }
        finally
        {
            App.GlobalVariables.Market = market;
            // Box was never stored in this test, so only the two documents it added are removed.
            foreach (var name in new[] { "Portal", "Insider" }) Remove(name);
        }
    }

    [AvaloniaFact]
    public async Task WithTheMarketClosedTheViewsSayEnjoyAndHideTheirDocuments()
    {
        var market = App.GlobalVariables.Market;
        Put(new BsonDocument { { "name", "Portal" }, { "open", 52000 }, { "high", 52300 }, { "low", 51800 }, { "close", 52100 }, { "preopen", 52180 } });
        Put(new BsonDocument { { "name", "Box" }, { "stock", "TATAMOTORS" }, { "preopen", "950" } });
        // The Insider document has a single field, which is enough because a closed market hides
        // every level.
        Put(new BsonDocument { { "name", "Insider" }, { "915open", 52000 } });
        try
        {
            var (main, portal) = await ShowAsync<W050407PortalStrategy>("PortalView", "Closed");
            Assert.Equal("Market is closed today. Enjoy!", L(portal, 18).Content);
            Assert.True(Hidden(portal, 19, 35));

            var box = main.FindControl<W050408BoxStrategy>("BoxView")!;
            await main.ShowOnly(box);
            Assert.Equal("Market is closed today. Enjoy!", L(box, 18).Content);
            Assert.True(Hidden(box, 19, 41) && !box.FindControl<ComboBox>("ComboBox01")!.IsVisible);
            // Passes only when none of the three link buttons is visible.
            Assert.DoesNotContain(new[] { "Button01", "Button02", "Button03" }, b => box.FindControl<Button>(b)!.IsVisible);

            var insider = main.FindControl<W050409InsiderStrategy>("InsiderView")!;
            await main.ShowOnly(insider);
            Assert.Equal("Market is closed today. Enjoy!", L(insider, 18).Content);
            Assert.True(Hidden(insider, 19, 53));
            main.Close();
        }
        finally
        {
            App.GlobalVariables.Market = market;
            foreach (var name in new[] { "Portal", "Box", "Insider" }) Remove(name);
        }
    }
}
