/*
 * Exercises strategy notifications end to end. A write to the Hints collection in MongoDB should
 * reach the main window as a toast, a lost connection should be logged, and each strategy view's
 * bell should count, blink and open the notified strategy. ReadAll empties the collection and
 * marks every notified strategy as read. The tests that need a clean start call it before opening
 * the window and again afterwards, so unread notifications from one test do not show up in the
 * next.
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

public class NotificationTests
{
    /// <summary>
    /// Hints and Purview are not in this list, so their views are not checked for a bell.
    /// </summary>
    private static readonly string[] WithBell =
        ["Highway", "Perimeter", "Boundary", "Hindsight", "Portal", "Box", "Insider", "Space", "Gate", "Border", "Limit", "Slope", "Hereafter", "Resurrect"];

    private static IMongoCollection<BsonDocument> Hints =>
        GlobalDatabase.HintsDatabase.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);

    private static void ReadAll()
    {
        Hints.DeleteMany(new BsonDocument());
        // ToList takes a snapshot of the distinct names before any of them is marked read.
        foreach (var name in App.NotificationService.Notifications.Select(n => n.StrategyName).Distinct().ToList())
            App.NotificationService.MarkStrategyAsRead(name);
    }

    [AvaloniaFact]
    public async Task AStrategyUpdateInMongoRaisesAToastThatClosesOrOpensTheStrategy()
    {
        ReadAll();
        var main = await Ui.OpenMainAsync();
        var toast = main.FindControl<Border>("StrategyToast")!;
        var version = 0;
        // The listener may not be watching yet when the window opens. The same strategy is
        // therefore upserted every 500 ms with a rising value until the toast appears or 15
        // seconds pass. The shared counter makes each write a real change, continuing 1, 2, 3…
        // across both calls.
        async Task UpdateUntilToast(string name)
        {
            // Hiding the toast first stops a toast left over from the previous strategy from
            // ending the loop at once.
            toast.IsVisible = false;
            var end = DateTime.UtcNow.AddSeconds(15);
            while (!toast.IsVisible && DateTime.UtcNow < end)
            {
                Hints.UpdateOne(new BsonDocument("name", name), new BsonDocument("$set", new BsonDocument("high", ++version)), new UpdateOptions { IsUpsert = true });
                await Task.Delay(500);
            }
            Assert.True(toast.IsVisible);
        }

        await UpdateUntilToast("Perimeter");
        Assert.Equal("Perimeter has been updated.", main.FindControl<TextBlock>("ToastMessage")!.Text);
        Ui.Press(main.FindControl<Label>("ToastCloseLabel")!);
        Assert.False(toast.IsVisible);

        await UpdateUntilToast("Limit");
        Ui.Click(main.FindControl<Button>("ToastViewButton")!);
        await Ui.Until(() => main.FindControl<UserControl>("LimitView")!.IsVisible);
        // Waits until no Limit notification is left unread, since the view button also marks it
        // read.
        await Ui.Until(() => App.NotificationService.Notifications.All(n => n.StrategyName != "Limit" || n.IsRead));
        main.Close();
        ReadAll();
    }

    [AvaloniaFact]
    public async Task ALostMongoConnectionIsLoggedByTheHintsListener()
    {
        var log = Path.Combine(TestApp.Home, "config", "Vendor Apps", "QuaroDor", "Logs", $"{DateTime.Today:dd-MMM-yy}.log");
        // Only text appended after this length is searched, so a message logged by an earlier test
        // cannot satisfy this one.
        var seen = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        var main = await Ui.OpenMainAsync();
        // The connection is down only inside the using scope; disposing it brings MongoDB back
        // before the window closes.
        using (TestApp.MongoDown())
            await Ui.Until(() => File.Exists(log) && File.ReadAllText(log)[seen..].Contains("TradingChangeListener: watch failed"), 15000);
        main.Close();
    }

    [AvaloniaFact]
    public async Task EachStrategyViewsBellCountsBlinksAndItsPanelOpensTheNotifiedStrategy()
    {
        ReadAll();
        var main = await Ui.OpenMainAsync();
        foreach (var viewName in WithBell)
        {
            var view = main.FindControl<UserControl>(viewName + "View")!;
            await main.ShowOnly(view);
            App.NotificationService.AddNotification("Box");
            App.NotificationService.AddNotification("Slope");
            var bell = view.FindControl<Label>("NotificationLabel")!;
            // Two notifications for two different strategies should give a count of 2 on every
            // view.
            Assert.Equal("🔔 2", bell.Content);
            // An opacity below 1 is taken as the bell's blink.
            await Ui.Until(() => bell.Opacity < 1, 2000);

            Ui.Press(bell);
            // The panel may be declared as a Border or as another control type, so both lookups
            // are tried.
            var panel = view.FindControl<Border>("NotificationPanel") ?? (Control)view.FindControl<Control>("NotificationPanel")!;
            await Ui.Until(() => panel.IsVisible);
            var items = view.FindControl<ItemsControl>("NotificationItems")!;
            var slope = App.NotificationService.Notifications.First(n => n.StrategyName == "Slope");
            Control? row = null;
            // The row is the Border whose DataContext is the Slope notification. It is polled
            // because the item visuals are generated only after the panel opens.
            await Ui.Until(() => (row = items.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.DataContext == slope && c is Border)) != null, 3000);
            Assert.Contains(row!.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Slope has been updated.");
            // The row's time is the notification timestamp formatted as HH:mm.
            Assert.Contains(row!.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == slope.Timestamp.ToString("HH:mm"));

            Ui.Press(row!);
            await Ui.Until(() => main.FindControl<UserControl>("SlopeView")!.IsVisible, 3000);
            Assert.True(slope.IsRead, viewName);
            // Resetting between views makes the next view's bell again count exactly two.
            ReadAll();
        }
        main.Close();
    }
}
