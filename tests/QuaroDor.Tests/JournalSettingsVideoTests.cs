/*
 * Drives the journal, settings, strategy-video and delete-broker screens through their named
 * controls, then checks the effect in database tables read with Ui.Sql, in files, in child windows
 * or in the last message shown. Most tests store a user with Ui.StoreUser, open the main window
 * and make one view the only visible one with ShowOnly. They then fill fields, click or press a
 * control and poll with Ui.Until, because saves, messages and windows appear asynchronously. Rows,
 * environment variables, the current culture and PATH changed by a test are undone in finally
 * blocks or at its end, so later tests start from the same state. Two tests put a shell script
 * named xdg-open first on PATH that writes each argument to a file, so links the app opens can be
 * read back instead of launching a browser.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.FFmpegVideoPlayer;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

public class JournalSettingsVideoTests
{
    /// <summary>
    /// Looks the name up in the view's name scope; the null-forgiving operator means a wrong name
    /// shows up as a NullReferenceException where the result is used, not here.
    /// </summary>
    private static T Find<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;

    /// <summary>
    /// Raises LostFocus directly on the box, so handlers that run on leaving it, such as the time
    /// reformatting tested below, fire without moving real keyboard focus.
    /// </summary>
    private static void LoseFocus(TextBox box) => box.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));

    /// <summary>
    /// The user is stored before the main window opens, and the main window is returned with the
    /// view so each test can close it.
    /// </summary>
    private static async Task<(W050000Main, W050600Journal)> OpenJournalAsync()
    {
        Ui.StoreUser();
        var main = await Ui.OpenMainAsync();
        var journal = main.FindControl<W050600Journal>("JournalView")!;
        await main.ShowOnly(journal);
        return (main, journal);
    }

    /// <summary>
    /// Fills every field the save button needs, with fixed values for all but the dates, trade
    /// direction, quantity, prices and brokerage. The strategy box gets JST- plus the trade text,
    /// which is what Row and the cleanup DELETE match on. ComboBox04 is set by index, so its second
    /// item is used whatever its text.
    /// </summary>
    private static void FillTrade(W050600Journal j, DateTime entry, DateTime exit, string trade, string qty, string entryPrice, string exitPrice, string brokerage)
    {
        Find<ComboBox>(j, "ComboBox01").SelectedItem = "Zerodha";
        Find<CalendarDatePicker>(j, "CalendarDatePicker01").SelectedDate = entry;
        Find<CalendarDatePicker>(j, "CalendarDatePicker02").SelectedDate = exit;
        Find<TextBox>(j, "TextBox01").Text = "JST-" + trade;
        Find<TextBox>(j, "TextBox02").Text = "09:30:00";
        Find<TextBox>(j, "TextBox03").Text = "15:10:00";
        Find<TextBox>(j, "TextBox04").Text = "NIFTY";
        Find<TextBox>(j, "TextBox05").Text = "24000";
        Find<ComboBox>(j, "ComboBox02").SelectedItem = "Call Option (CE)";
        Find<ComboBox>(j, "ComboBox03").SelectedItem = trade;
        Find<TextBox>(j, "TextBox06").Text = qty;
        Find<ComboBox>(j, "ComboBox04").SelectedIndex = 1;
        Find<TextBox>(j, "TextBox07").Text = entryPrice;
        Find<TextBox>(j, "TextBox08").Text = exitPrice;
        Find<TextBox>(j, "TextBox09").Text = brokerage;
    }

    /// <summary>
    /// Joins PnL, gross, week-commencing date, month, style and account with pipes, so one
    /// assertion checks all six.
    /// </summary>
    private static string Row(string strategy) =>
        (string)Ui.Sql("SELECT PnL || '|' || Gross || '|' || WCDate || '|' || MonthYear || '|' || Style || '|' || Account FROM Journal WHERE Strategy = @s", ("@s", strategy))!;

    [AvaloniaFact]
    public async Task SavingALongAndAShortTradeStoresPnLGrossWeekMonthStyleAndAccountAndTheDashboardCountsThem()
    {
        var (main, j) = await OpenJournalAsync();
        try
        {
            // Long: 50 × (120 − 100) = 1000, less brokerage 40 = 960; gross (6000 − 5000) / 5000 = 0.2.
            // Entry Mon 14-Dec-26, exit Wed 16-Dec-26: Swing, week commencing Monday 14-Dec-26.
            FillTrade(j, new DateTime(2026, 12, 14), new DateTime(2026, 12, 16), "Long (Buy)", "50", "100", "120", "40");
            Ui.Click(Find<Button>(j, "Button01"));
            // Saving is asynchronous, so the test waits for the row to exist before reading it.
            await Ui.Until(() => Ui.Sql("SELECT COUNT(*) FROM Journal WHERE Strategy = 'JST-Long (Buy)'") is 1L);
            Assert.Equal("960.0|0.2|14-Dec-26|Dec-26|Swing|Zerodha", Row("JST-Long (Buy)"));
            // A successful save clears the form, seen here in the emptied strategy box.
            Assert.Equal("", Find<TextBox>(j, "TextBox01").Text);

            // Short: 25 × (200 − 180) = 500, less 20 = 480; gross (5000 − 4500) / 5000 = 0.1.
            // Same-day trade on Sunday 13-Dec-26: Intraday, week commencing the Monday before, 07-Dec-26.
            FillTrade(j, new DateTime(2026, 12, 13), new DateTime(2026, 12, 13), "Short (Sell)", "25", "200", "180", "20");
            Ui.Click(Find<Button>(j, "Button01"));
            await Ui.Until(() => Ui.Sql("SELECT COUNT(*) FROM Journal WHERE Strategy = 'JST-Short (Sell)'") is 1L);
            Assert.Equal("480.0|0.1|07-Dec-26|Dec-26|Intraday|Zerodha", Row("JST-Short (Sell)"));

            // Pressing Image01 switches the main window to the dashboard view.
            Ui.Press(Find<Image>(j, "Image01"));
            var dashboard = main.FindControl<W050100Dashboard>("DashboardView")!;
            await Ui.Until(() => dashboard.IsVisible);
            // Label50 must hold the count of all journal rows, compared as an int, so rows already
            // in the table before this test do not break the check.
            Assert.Equal(Convert.ToInt32(Ui.Sql("SELECT COUNT(*) FROM Journal")), Find<Label>(dashboard, "Label50").Content);
            Assert.Equal("JST-Long (Buy)", Find<Label>(dashboard, "Label53").Content);
        }
        finally
        {
            // Removes only rows with the JST- prefix, and runs even when an assertion failed.
            Ui.Sql("DELETE FROM Journal WHERE Strategy LIKE 'JST-%'");
            main.Close();
        }
    }

    [AvaloniaFact]
    public async Task AMissingDateOrChoiceIsRefusedWithTheRedFlash()
    {
        var (main, j) = await OpenJournalAsync();
        // Compared at the end to show that neither refused save added a row.
        var before = Ui.Sql("SELECT COUNT(*) FROM Journal");
        FillTrade(j, new DateTime(2026, 12, 14), new DateTime(2026, 12, 14), "Long (Buy)", "1", "1", "2", "0");
        var exit = Find<CalendarDatePicker>(j, "CalendarDatePicker02");
        // Only the exit date is cleared, so it alone can cause the refusal.
        exit.SelectedDate = null;
        Ui.Click(Find<Button>(j, "Button01"));
        // Refusal paints the offending control's background with the application resource Rakta;
        // the colour is compared, not the brush object.
        await Ui.Until(() => exit.Background is Avalonia.Media.ISolidColorBrush b && b.Color == ((Avalonia.Media.ISolidColorBrush)Application.Current!.Resources["Rakta"]!).Color);
        // Gives the first red flash time to pass before the second attempt is checked.
        await Task.Delay(700);

        exit.SelectedDate = new DateTime(2026, 12, 14);
        var trade = Find<ComboBox>(j, "ComboBox03");
        // An index of -1 leaves the trade direction unchosen.
        trade.SelectedIndex = -1;
        Ui.Click(Find<Button>(j, "Button01"));
        await Ui.Until(() => trade.Background is Avalonia.Media.ISolidColorBrush b && b.Color == ((Avalonia.Media.ISolidColorBrush)Application.Current!.Resources["Rakta"]!).Color);
        await Task.Delay(700);
        Assert.Equal(before, Ui.Sql("SELECT COUNT(*) FROM Journal"));
        main.Close();
    }

    [AvaloniaFact]
    public async Task ReconcileStoresTheNewCapitalAndTheProfitSinceTheLastRow()
    {
        var (main, j) = await OpenJournalAsync();
        var account = Find<ComboBox>(j, "ComboBox05");
        account.SelectedItem = "Zerodha";
        Find<CalendarDatePicker>(j, "CalendarDatePicker03").SelectedDate = new DateTime(2026, 12, 18);
        Find<TextBox>(j, "TextBox16").Text = "125000";
        // No AccountIND row exists yet for the account, so reconciling is refused with a message
        // and stores nothing.
        Ui.Click(Find<Button>(j, "Button02"));
        await Ui.Until(() => Ui.LastMessage() == "No previous entry found for the selected account.");
        // CloseAll also closes the message box, so the main window is opened again for the second
        // half.
        Ui.CloseAll();

        (main, j) = await OpenJournalAsync();
        // Seeds an earlier capital row of 100000 for the same account, which the new capital is
        // measured against.
        Ui.Sql("INSERT INTO AccountIND (Date, Name, Capital, NetProfit) VALUES ('01-Dec-26', 'Zerodha', 100000, 0)");
        Find<ComboBox>(j, "ComboBox05").SelectedItem = "Zerodha";
        Find<CalendarDatePicker>(j, "CalendarDatePicker03").SelectedDate = new DateTime(2026, 12, 18);
        Find<TextBox>(j, "TextBox16").Text = "125000";
        Ui.Click(Find<Button>(j, "Button02"));
        // 1,25,000 − 1,00,000 = 25,000 profit since the last row.
        await Ui.Until(() => Ui.Sql("SELECT COUNT(*) FROM AccountIND WHERE Name = 'Zerodha'") is 2L);
        // The newest row by ROWID is the one just saved, with its date written as dd-MMM-yy.
        Assert.Equal("18-Dec-26|125000.0|25000.0", Ui.Sql("SELECT Date || '|' || Capital || '|' || NetProfit FROM AccountIND ORDER BY ROWID DESC LIMIT 1"));
        // Empties AccountIND entirely, the seeded row included.
        Ui.Sql("DELETE FROM AccountIND");
        main.Close();
    }

    [AvaloniaFact]
    public async Task ATimeOfSixDigitsBecomesHhMmSsAndAnythingElseIsRefused()
    {
        var (main, j) = await OpenJournalAsync();
        var time = Find<TextBox>(j, "TextBox02");
        // Six digits are split into hours, minutes and seconds when the box is left: 093015
        // becomes 09:30:15.
        time.Text = "093015";
        LoseFocus(time);
        Assert.Equal("09:30:15", time.Text);

        // Four digits are refused: the box is emptied and a message asks for six digits.
        time.Text = "0930";
        LoseFocus(time);
        Assert.Equal("", time.Text);
        await Ui.Until(() => Ui.LastMessage() == "Please enter 6 digits of time.");
        Ui.CloseAll();

        (main, j) = await OpenJournalAsync();
        time = Find<TextBox>(j, "TextBox03");
        // 256000 has six digits but reads as 25:60:00, which is no valid time, so the exit-time
        // box is emptied as well.
        time.Text = "256000";
        LoseFocus(time);
        Assert.Equal("", time.Text);
        main.Close();
    }

    [AvaloniaFact]
    public async Task AmountsShowAsRupeesWithIndianGrouping()
    {
        var (main, j) = await OpenJournalAsync();
        var price = Find<TextBox>(j, "TextBox07");
        // Prices are reformatted as they are set, with a rupee sign, two decimals and Indian
        // grouping, where groups of two follow the last three digits: 1234567.5 becomes ₹
        // 12,34,567.50.
        price.Text = "1234567.5";
        await Ui.Until(() => price.Text == "₹ 12,34,567.50");
        var quantity = Find<TextBox>(j, "TextBox06");
        // Quantities get the same grouping without a sign or decimals: 100000 becomes 1,00,000.
        quantity.Text = "100000";
        await Ui.Until(() => quantity.Text == "1,00,000");

        // A machine whose culture groups thousands with a point still reads the typed point as the decimal point.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // CurrentCulture is per thread, and the old culture is restored in finally so later tests
        // format as before.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var amount = Find<TextBox>(main.FindControl<W050500OptionPricing>("OptionPricingView")!, "TextBox05");
            // The same input is checked on the journal price box and on the option pricing amount
            // box.
            foreach (var box in new[] { price, amount })
            {
                box.Text = "1234.5";
                // Runs the queued dispatcher jobs at once so the reformatted text can be read
                // without polling.
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                // 1234.5 keeps its point as the decimal point; below one lakh, Indian and western
                // grouping both give 1,234.
                Assert.Equal("₹ 1,234.50", box.Text);
            }
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
        main.Close();
    }

    /// <summary>
    /// Same steps as OpenJournalAsync, but the settings view is made the only visible one.
    /// </summary>
    private static async Task<(W050000Main, W050900Settings)> OpenSettingsAsync()
    {
        Ui.StoreUser();
        var main = await Ui.OpenMainAsync();
        var settings = main.FindControl<W050900Settings>("SettingsView")!;
        await main.ShowOnly(settings);
        return (main, settings);
    }

    [AvaloniaFact]
    public async Task TheProfilePictureShowsAndCanBeChangedAndTheDateIsShown()
    {
        // The user's Documents folder, here one in the test home.
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateDirectory(Path.Combine(TestApp.Home, "Documents")).FullName);
        // On Linux, GetFolderPath for MyDocuments follows XDG_DOCUMENTS_DIR, so the picture path
        // lands in the test home.
        var picture = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuaroDor", "_Log", "01_Img", "ProfilePic.png");
        Directory.CreateDirectory(Path.GetDirectoryName(picture)!);
        // A 3×2 bitmap is saved so the image the view loads can be recognised by its size.
        new RenderTargetBitmap(new PixelSize(3, 2)).Save(picture);
        try
        {
            var (main, settings) = await OpenSettingsAsync();
            // Label01 must show the application's today date as day, full month name and two-digit
            // year.
            Assert.Equal(App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy"), Find<Label>(settings, "Label01").Content);
            var image = Find<Image>(settings, "Image10");
            Assert.Equal(new PixelSize(3, 2), ((Bitmap)image.Source!).PixelSize);

            // Pressing the profile picture opens a profile picture dialog in its own window.
            Ui.Press(image);
            await Ui.Until(() => TestApp.OpenWindows.Any(w => w.Content is W0101ProfilePic));
            var dialog = (W0101ProfilePic)TestApp.OpenWindows.Last(w => w.Content is W0101ProfilePic).Content!;
            // Choosing the image tagged Female must change the displayed picture to one of another
            // size and close the dialog.
            Ui.Press(dialog.GetLogicalDescendants().OfType<Image>().Single(i => (string?)i.Tag == "Female"));
            await Ui.Until(() => ((Bitmap)image.Source!).PixelSize != new PixelSize(3, 2));
            Assert.DoesNotContain(TestApp.OpenWindows, w => w.Content is W0101ProfilePic);
            main.Close();
        }
        finally
        {
            // Deletes the picture and unsets the variable for later tests.
            File.Delete(picture);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", null);
        }
    }

    [AvaloniaFact]
    public async Task TheCapitalJournalAndOptionPriceBoxesRefuseATypedLetterAndTakeTypedDecimals()
    {
        var (main, journal) = await OpenJournalAsync();
        var pricing = main.FindControl<W050500OptionPricing>("OptionPricingView")!;
        // The broker box lives in a separate setup window, so one is created and shown next to the
        // main window.
        var setup = new W030000Setup();
        setup.Show();
        var broker = setup.FindControl<W030400Broker>("BrokerView")!;
        // Each entry names the window that receives the typed keys, the view holding the box and
        // the box name.
        foreach (var (window, view, box) in new (Window, Control, string)[]
                 { (main, journal, "TextBox08"), (main, pricing, "TextBox05"), (setup, broker, "TextBox02") })
        {
            // The broker view is shown in the setup window; the other two views belong to the main
            // window.
            if (view is W030400Broker) setup.ShowOnly(broker);
            else await main.ShowOnly((UserControl)view);
            var textBox = Find<TextBox>(view, box);
            textBox.Text = "";
            window.UpdateLayout();
            textBox.Focus();
            // Message boxes opened earlier are closed first, so only this box's reaction to the
            // next key is tested.
            foreach (var shown in TestApp.OpenWindows.OfType<W060000MessageBox>().ToList()) shown.Close();
            // A letter is refused with a message, and the empty box stays empty.
            window.KeyTextInput("a");
            await Ui.Until(() => Ui.LastMessage() == "Only numbers and a decimal point are allowed.");
            Assert.Equal("", textBox.Text);

            // After "25" the box shows "₹ 25.00"; the typed point moves to the decimals.
            foreach (var shown in TestApp.OpenWindows.OfType<W060000MessageBox>().ToList()) shown.Close();
            textBox.Focus();
            // Keys are typed one at a time so reformatting runs between them; the final 5 lands as
            // the first decimal, giving 25.50.
            foreach (var key in new[] { "2", "5", ".", "5" }) window.KeyTextInput(key);
            Assert.Equal("₹ 25.50", textBox.Text);
        }
        Ui.CloseAll();
    }

    [AvaloniaFact]
    public async Task SettingsShowsTheStoredProfileTheMembershipDateAndTheVersion()
    {
        // Sets a membership date for the view to show; it is cleared at the end so later tests
        // start without one.
        App.GlobalVariables.MembershipDate = new DateTime(2027, 3, 31);
        var (main, settings) = await OpenSettingsAsync();
        // Waits until Label08, the version label, is filled before reading all four labels.
        await Ui.Until(() => Find<Label>(settings, "Label08").Content != null);
        // Expected are the stored user's name and ID, the membership date as dd-MMMM-yyyy and the
        // version text.
        Assert.Equal(["Asha Rao", "MX1001", "31-March-2027", "Version: 1.0.0"],
            new[] { "Label02", "Label03", "Label04", "Label08" }.Select(name => Find<Label>(settings, name).Content?.ToString()));
        App.GlobalVariables.MembershipDate = null;
        main.Close();
    }

    [AvaloniaFact]
    public async Task RenewShowsTheLoginCodeAndRedeemMasksByTheSwitch()
    {
        // Stores a trader code in the licence table; the renew button must write it at the end of
        // the login code text.
        Ui.Sql("INSERT INTO Tbl_16_License (TraderCode) VALUES ('TC-4471')");
        var (main, settings) = await OpenSettingsAsync();
        Ui.Click(Find<Button>(settings, "Button01"));
        var code = Find<TextBox>(settings, "TextBox_LoginCode");
        await Ui.Until(() => code.Text?.EndsWith("My Login Code is\n\nTC-4471") == true);
        Ui.Sql("DELETE FROM Tbl_16_License");

        var redeem = Find<TextBox>(settings, "TextBox_RedeemDhanpatra");
        // With Switch01 on, Button02 shows the redeem text unmasked, PasswordChar '\0' meaning no
        // mask; with it off, the same button masks it with a dot.
        Find<ToggleSwitch>(settings, "Switch01").IsChecked = true;
        Ui.Click(Find<Button>(settings, "Button02"));
        Assert.Equal('\0', redeem.PasswordChar);
        Find<ToggleSwitch>(settings, "Switch01").IsChecked = false;
        Ui.Click(Find<Button>(settings, "Button02"));
        Assert.Equal('●', redeem.PasswordChar);
        main.Close();
    }

    [AvaloniaFact]
    public async Task ListAddAndDeleteWorkOnTheBrokerListAndDeleteOpensTheDeleteBrokerWindow()
    {
        // The path is relative, so the file sits under the working directory's _Log folder, which
        // is deleted before and after the test.
        var file = Path.Combine("_Log", "02_Misc", "List_Brokers.txt");
        if (Directory.Exists("_Log")) Directory.Delete("_Log", true);
        try
        {
            var (main, settings) = await OpenSettingsAsync();
            var list = Find<ListBox>(settings, "ListBox_Brokers");
            // List before any Add: no file yet, an empty list.
            Ui.Click(Find<Button>(settings, "Button03"));
            Assert.Empty(list.Items);
            // ComboBox01 picks what Button04 does: index 0 adds the typed name, index 1 deletes
            // the selected one.
            Find<ComboBox>(settings, "ComboBox01").SelectedIndex = 0;
            foreach (var broker in new[] { "Zerodha", "Upstox", "Angel One" })
            {
                Find<TextBox>(settings, "TxtB_MongoBrokers").Text = broker;
                Ui.Click(Find<Button>(settings, "Button04"));
            }
            Ui.Click(Find<Button>(settings, "Button03"));
            // Names are listed in the order they were added.
            Assert.Equal(["Zerodha", "Upstox", "Angel One"], list.Items.Cast<string>());
            // After listing, the text box holds the first name in the list.
            Assert.Equal("Zerodha", Find<TextBox>(settings, "TxtB_MongoBrokers").Text);

            // The second broker is selected and deleted; the file and the list must both lose it,
            // and the delete broker window must open.
            list.SelectedIndex = 1;
            Find<ComboBox>(settings, "ComboBox01").SelectedIndex = 1;
            Ui.Click(Find<Button>(settings, "Button04"));
            Assert.Equal(["Zerodha", "Angel One"], File.ReadAllLines(file));
            Assert.Equal(["Zerodha", "Angel One"], list.Items.Cast<string>());
            Assert.Contains(TestApp.OpenWindows, w => w is W050903DelBroker);
            Ui.CloseAll();
        }
        finally
        {
            Directory.Delete("_Log", true);
        }
    }

    [AvaloniaFact]
    public async Task TheHelpListPlaysTheChosenVideoAndTheSocialLinksOpenTheirPages()
    {
        var (main, settings) = await OpenSettingsAsync();
        var player = Find<VideoPlayerControl>(settings, "FaqVideoView");
        // Index 2 sets the player to Faq_1.mp4 under the Documents folder and turns on autoplay.
        Find<ListBox>(settings, "ListBox01").SelectedIndex = 2;
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuaroDor", "_Data", "Faq", "Faq_1.mp4"), player.OpenFile);
        Assert.True(player.AutoPlay);
        // Index 5 must leave the player with no file.
        Find<ListBox>(settings, "ListBox01").SelectedIndex = 5;
        Assert.Null(player.OpenFile);

        var browser = Directory.CreateTempSubdirectory().FullName;
        // The script appends each link it receives to a file named opened in the same folder.
        File.WriteAllText(Path.Combine(browser, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> {browser}/opened\n");
        // 0b111_101_101 is mode 755: owner read, write and execute, everyone else read and
        // execute.
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the script's folder first on PATH makes it the xdg-open that runs; PATH is
        // restored in finally.
        Environment.SetEnvironmentVariable("PATH", browser + ":" + path);
        try
        {
            foreach (var tag in new[] { "11", "12", "17" })
            {
                // Lines already written are counted, so each wait ends only on the line added by
                // this press.
                var before = File.Exists(Path.Combine(browser, "opened")) ? File.ReadAllLines(Path.Combine(browser, "opened")).Length : 0;
                Ui.Press(Find<Image>(settings, "Image" + tag));
                await Ui.Until(() => File.Exists(Path.Combine(browser, "opened")) && File.ReadAllLines(Path.Combine(browser, "opened")).Length > before);
            }
            var opened = File.ReadAllLines(Path.Combine(browser, "opened"));
            // Links are recorded in press order: Image11, then Image12, then Image17.
            Assert.StartsWith("arattai://sendMessage?receiver=example_user", opened[0]);
            Assert.StartsWith("whatsapp://send?phone=915550100100", opened[1]);
            Assert.StartsWith("https://youtube.com/@example_channel", opened[2]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        main.Close();
    }

    [AvaloniaFact]
    public async Task DeleteBrokerListsTheBrokersDeletesTheChosenOneAndKeepsTheLast()
    {
        Ui.StoreUser();
        // Adds a second broker row; the list must show the existing broker first and this one
        // second.
        Ui.Sql("INSERT INTO BrokerIND (Name, Capital) VALUES ('Upstox', 50000)");
        var window = new W050903DelBroker();
        window.Show();
        var brokers = Find<ComboBox>(window, "ComboBox01");
        await Ui.Until(() => brokers.Items.Count == 2);
        Assert.Equal(["Zerodha", "Upstox"], brokers.Items.Cast<string>());

        brokers.SelectedItem = "Upstox";
        Ui.Click(Find<Button>(window, "Button01"));
        // Deleting a broker that is not the master removes its row and confirms in Label01.
        await Ui.Until(() => Find<Label>(window, "Label01").Content as string == "Upstox has been deleted successfully.");
        Assert.Equal("Zerodha", Ui.Sql("SELECT group_concat(Name) FROM BrokerIND"));

        brokers.SelectedItem = "Zerodha";
        Ui.Click(Find<Button>(window, "Button01"));
        // Deleting the remaining broker is refused as the master account, and its row is kept.
        await Ui.Until(() => Find<Label>(window, "Label01").Content as string == "You cannot delete master account");
        Assert.Equal(1L, Ui.Sql("SELECT COUNT(*) FROM BrokerIND"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AVideoKeyOpensThePlayerOnItsAddressAndAKeyWithoutOneSaysItIsBeingPrepared()
    {
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050700Strategies>("StrategiesView")!;
        await main.ShowOnly(view);
        // Every TextBlock with a string Tag is a play link, and the tags must equal the
        // repository's keys in the same order.
        var plays = view.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.Tag is string).ToList();
        Assert.Equal(VideoRepository.Videos.Keys, plays.Select(t => (string)t.Tag!));

        // The links react to taps, so a Tapped event is raised from a left-button press built on
        // the TextBlock.
        void Tap(string key)
        {
            var tb = plays.Single(t => (string)t.Tag! == key);
            var press = new PointerPressedEventArgs(tb, new Pointer(0, PointerType.Mouse, true), tb, default, 0,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None);
            tb.RaiseEvent(new TappedEventArgs(Gestures.TappedEvent, press));
        }

        // Key 47 opens a player window whose file is the address stored for that key.
        Tap("47");
        var player = Ui.Open<W050701VideoPlayer>();
        Assert.Equal("https://cdn-three.example/video-47/play_1080p.mp4", player.FindControl<VideoPlayerControl>("VideoPlayer")!.OpenFile);

        // Key 21 leads to the being-prepared message instead of a player.
        Tap("21");
        await Ui.Until(() => Ui.LastMessage() == "This video is currently being prepared and will be uploaded soon. Please check back later!");
        Ui.CloseAll();
    }
}
