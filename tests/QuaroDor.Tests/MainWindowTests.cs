/*
 * Checks the main window's view switching, the startup load of expiry dates and option chains, and
 * the message box. The startup test seeds the expiry hints collection, serves NIFTY chain data and
 * counts refresh cycles through App.OptionChainCycleCompleted. Afterwards it unhooks the handler,
 * disposes the private scheduler and holds refreshing again.
 */
using System.Globalization;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task MainWindowHoldsTheTwentyFiveViewsAndShowsOneAtATime()
    {
        var main = await Ui.OpenMainAsync();
        // The views are the UserControls sharing a Grid with the StrategyToast border; if that
        // parent is no Grid, the empty list fails the count.
        var views = main.FindControl<Border>("StrategyToast")!.Parent is Grid grid
            ? grid.Children.OfType<UserControl>().ToList()
            : [];
        Assert.Equal(25, views.Count);
        foreach (var view in views)
        {
            await main.ShowOnly(view);
            // After each ShowOnly, exactly that view must be visible.
            Assert.Equal([view], views.Where(v => v.IsVisible));
        }
        main.Close();
    }

    [AvaloniaFact]
    public async Task OpeningTheMainWindowLoadsTheExpiryDatesThenRefreshesTheChainsOnce()
    {
        var hints = GlobalDatabase.ExpiryDatabase!.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        hints.DeleteMany(new BsonDocument());
        // An expiry 20 days ahead, written as dd-MMM-yy in the invariant culture, is the one the
        // app should load.
        var expiry = DateTime.Today.AddDays(20);
        hints.InsertOne(new BsonDocument { { "name", "NIFTY" }, { "expiry", expiry.ToString("dd-MMM-yy", CultureInfo.InvariantCulture) } });
        OptionChainLoaderTests.ServeNifty();
        Ui.Sql("DELETE FROM Underlying");
        var cycles = 0;
        EventHandler count = (_, _) => Interlocked.Increment(ref cycles);
        App.OptionChainCycleCompleted += count;
        // Lets the option chain refresh run, which tests otherwise hold off.
        TestApp.HoldOptionChainRefresh(false);
        try
        {
            await App.OpenMainWindowAsync();
            await Ui.Until(() => cycles == 1, 20000);
            Assert.Equal(expiry.ToString("dd-MMM-yy", CultureInfo.InvariantCulture), App.GlobalVariables.Niftyexpiry);
            // The served NIFTY data must end up as this value in the Underlying table.
            Assert.Equal(24137.6, Ui.Sql("SELECT Value FROM Underlying WHERE \"Index\" = 'NIFTY 50'"));
        }
        finally
        {
            App.OptionChainCycleCompleted -= count;
            (typeof(App).GetField("_optionChainScheduler", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null) as IDisposable)?.Dispose();
            TestApp.HoldOptionChainRefresh(true);
            hints.DeleteMany(new BsonDocument());
            Ui.CloseAll();
        }
    }

    [AvaloniaFact]
    public async Task MessageBoxShowsItsMessageAndClosesOnOkay()
    {
        MessageBoxHelper.Show("Broker is set");
        await Ui.Until(() => Ui.LastMessage() == "Broker is set");
        var box = Ui.Open<W060000MessageBox>();
        Ui.Click(box.FindControl<Button>("Button01")!);
        Assert.DoesNotContain(box, TestApp.OpenWindows);
    }
}
