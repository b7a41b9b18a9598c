/*
 * Tests membership checks around login: an expired membership opens the expiry window instead of
 * the main window, and an unreachable database refuses the login until the next try. Other tests
 * cover the near-expiry warning, biometric login through a helper program, and expiry dates read
 * from hint documents. StoreMembership replaces the contents of a collection named after the user
 * ID with one document holding a name and an active date. The renewal test puts an xdg-open script
 * that records the link first on PATH and restores PATH afterwards.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MongoDB.Bson;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

public class MembershipTests
{
    /// <summary>
    /// Unlike LoginTests.OpenLoginAsync, this also types the credentials and leaves the click to
    /// each test.
    /// </summary>
    private static async Task<W040000Login> OpenLoginAsync()
    {
        var login = Assert.IsType<W040000Login>(App.OpenFirstWindow());
        await Ui.Until(() => login.FindControl<Label>("Label01")!.Content?.ToString()?.StartsWith("Hello") == true);
        login.FindControl<TextBox>("TextBox01")!.Text = "asha";
        login.FindControl<TextBox>("TextBox02")!.Text = "pass1";
        return login;
    }

    /// <summary>
    /// The collection is emptied first, so the inserted document is its only one; the active date
    /// is written as dd-MMM-yyyy.
    /// </summary>
    private static void StoreMembership(string collection, string active)
    {
        var members = GlobalDatabase.MongoDatabase1!.GetCollection<BsonDocument>(collection);
        members.DeleteMany(new BsonDocument());
        members.InsertOne(new BsonDocument { { "name", "Asha Rao" }, { "active", active } });
    }

    [AvaloniaFact]
    public async Task ExpiredMembershipOpensTheExpiryWindowWhoseRenewOpensTheRenewalPage()
    {
        Ui.StoreUser(id: "MX2001");
        // Yesterday's date makes the membership expired.
        StoreMembership("MX2001", DateTime.Today.AddDays(-1).ToString("dd-MMM-yyyy"));
        var login = await OpenLoginAsync();
        Ui.Click(login.FindControl<Button>("Button01")!);
        await Ui.Until(() => TestApp.OpenWindows.OfType<W060200Expire>().Any() && !login.IsVisible);
        // The main window must not open for an expired membership.
        Assert.Empty(TestApp.OpenWindows.OfType<W050000Main>());

        var browser = Directory.CreateTempSubdirectory().FullName;
        // The script overwrites the file with each link, using > rather than >>.
        File.WriteAllText(Path.Combine(browser, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {browser}/opened\n");
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", browser + ":" + path);
        try
        {
            var expire = Ui.Open<W060200Expire>();
            Ui.Click(expire.FindControl<Button>("Button01")!);
            // Waiting for the trailing newline makes sure echo has finished writing before the
            // file is read.
            await Ui.Until(() => File.Exists(Path.Combine(browser, "opened")) && File.ReadAllText(Path.Combine(browser, "opened")).EndsWith('\n'));
            Assert.Equal("https://renewals.example/product/mimenex/", File.ReadAllText(Path.Combine(browser, "opened")).Trim());
            // Renew must also close the expiry window.
            Assert.DoesNotContain(expire, TestApp.OpenWindows);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        Ui.CloseAll();
    }

    [AvaloniaFact]
    public async Task WarningWindowShowsTheDaysLeftAndOkayStoresTheDisclaimer()
    {
        // A date three days ahead must give the three-day count shown in Label02.
        App.GlobalVariables.MembershipDate = DateTime.Today.AddDays(3);
        var warning = new W060100Warning();
        warning.Show();
        await Ui.Until(() => warning.FindControl<Label>("Label02")!.Content as string == "You have 3 days left. Please renew now!");
        Assert.Equal($"Your membership expires on {DateTime.Today.AddDays(3):dd-MMMM-yyyy}.", warning.FindControl<Label>("Label01")!.Content);

        // Okay must add one row for this page to Disclaimer; counting before and after leaves
        // earlier rows out of the check.
        var before = (long)Ui.Sql("SELECT COUNT(*) FROM Disclaimer WHERE Page = 'Subscription Expiry Warning'")!;
        Ui.Click(warning.FindControl<Button>("Button01")!);
        Assert.Equal(before + 1, Ui.Sql("SELECT COUNT(*) FROM Disclaimer WHERE Page = 'Subscription Expiry Warning'"));
        Assert.DoesNotContain(warning, TestApp.OpenWindows);
    }

    [AvaloniaFact]
    public async Task UnreachableMongoRefusesTheLoginAndTheNextAttemptChecksAgain()
    {
        Ui.StoreUser(id: "MX2002");
        StoreMembership("MX2002", DateTime.Today.AddDays(-2).ToString("dd-MMM-yyyy"));
        var login = await OpenLoginAsync();
        // Inside this block, login must fail with an error message and leave the login window
        // enabled and shown.
        using (TestApp.MongoDown())
        {
            Ui.Click(login.FindControl<Button>("Button01")!);
            await Ui.Until(() => Ui.LastMessage() == "An error occured. Please contact Admin.");
            await Ui.Until(() => login.IsEnabled);
            Assert.True(login.IsVisible);
        }

        // After the block, the same window checks again and now finds the expired membership.
        Ui.Click(login.FindControl<Button>("Button01")!);
        await Ui.Until(() => TestApp.OpenWindows.OfType<W060200Expire>().Any());
        Assert.Empty(TestApp.OpenWindows.OfType<W050000Main>());
        Ui.CloseAll();
    }

    [AvaloniaFact]
    public async Task BiometricLoginGoesInThroughTheDeviceHelperAndStaysWithoutIt()
    {
        Ui.StoreUser(id: "MX2003");
        // With remembered login and biometrics both set to Yes, the first window must try
        // biometric login without a click.
        Ui.Sql("INSERT INTO RememberLogin (Status) VALUES ('Yes')");
        Ui.Sql("INSERT INTO RememberBiometrics (ID, Status) VALUES (1, 'Yes')");
        var helper = Path.Combine(AppContext.BaseDirectory, "00_Assets", "Helper", "Mimenex");
        Directory.CreateDirectory(Path.GetDirectoryName(helper)!);
        // Copies the stub helper from the repository's stubs folder to 00_Assets/Helper/Mimenex
        // under the output folder.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "TouchId", "Mimenex"), helper, true);
        try
        {
            var login = App.OpenFirstWindow();
            await Ui.Until(() => TestApp.OpenWindows.OfType<W050000Main>().Any() && !login.IsVisible);
            Ui.CloseAll();
        }
        finally
        {
            // Deletes the helper, so the second half runs without it.
            File.Delete(helper);
        }

        // Without the helper, the biometric attempt fails and the login window stays shown.
        var refused = App.OpenFirstWindow();
        await Ui.Until(() => Ui.LastMessage() == "Authentication failed or cancelled.");
        Assert.True(refused.IsVisible);
        Assert.Empty(TestApp.OpenWindows.OfType<W050000Main>());
        Ui.CloseAll();
    }

    [AvaloniaFact]
    public async Task ExpiryDatesComeFromTheHintsDocumentsAndAMissingOneClosesTheMarket()
    {
        var hints = GlobalDatabase.ExpiryDatabase!.GetCollection<BsonDocument>(App.GlobalVariables.HintsCollectionName);
        hints.DeleteMany(new BsonDocument());
        // Only NIFTY and BANKNIFTY hints exist, so FINNIFTY must get the market closed text.
        hints.InsertOne(new BsonDocument { { "name", "NIFTY" }, { "expiry", "29-Dec-26" } });
        hints.InsertOne(new BsonDocument { { "name", "BANKNIFTY" }, { "expiry", "30-Dec-26" } });

        await ExpiryFetch.InitializeExpiryDatesAsync();

        Assert.Equal("29-Dec-26", App.GlobalVariables.Niftyexpiry);
        Assert.Equal("Expiry Week: 29-Dec-26", App.GlobalVariables.Niftyexpirytext);
        Assert.Equal("30-Dec-26", App.GlobalVariables.Bankniftyexpiry);
        Assert.Equal("Expiry Week: 30-Dec-26", App.GlobalVariables.Bankniftyexpirytext);
        Assert.Equal("Market is closed. Enjoy!", App.GlobalVariables.Finniftyexpirytext);
    }
}
