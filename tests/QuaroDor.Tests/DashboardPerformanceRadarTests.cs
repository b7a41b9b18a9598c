/*
 * Drives the dashboard, performance and radar views of the main window in a headless Avalonia app.
 * Each test seeds the data source, then reads labels, brushes, chart series and grid rows back.
 * Dashboard tests clear the Journal, AccountIND and BrokerIND tables before and after each run and
 * insert rows through small helpers. Performance tests write the equity JSON file the view reads
 * and delete it afterwards. Refreshes are triggered by invoking the private static
 * OptionChainCycleCompleted event through reflection, and Ui.Until is awaited wherever text or
 * series change after the view opens.
 */
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

public class DashboardPerformanceRadarTests
{
    /// <summary>
    /// The equity JSON lives under the test home directory. WriteEquity creates its folder, and the
    /// performance tests delete the file when done.
    /// </summary>
    private static readonly string EquityFile = Path.Combine(TestApp.Home, "config", "QuataVel", "Mimenex", "JSON", "equityperformance.json");

    private static IBrush Brush(string key) => (IBrush)Application.Current!.Resources[key]!;

    private static T Find<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;

    private static string? Text(Control view, string name) => Find<Label>(view, name).Content?.ToString();

    /// <summary>
    /// Runs at the start and end of each dashboard test so that rows left by one test do not feed
    /// another's figures.
    /// </summary>
    private static void ClearTables()
    {
        foreach (var table in new[] { "Journal", "AccountIND", "BrokerIND" }) Ui.Sql($"DELETE FROM {table}");
    }

    /// <summary>
    /// Every journal row gets Symbol NIFTY. ExitDate is yyyy-MM-dd text, and Gross is a fraction
    /// that the dashboard shows as a percentage, so 0.03 reads 3.00%.
    /// </summary>
    private static void Trade(string exitDate, double pnl, double gross, string strategy) =>
        Ui.Sql("INSERT INTO Journal (ExitDate, PnL, Gross, Strategy, Symbol) VALUES (@d, @p, @g, @s, 'NIFTY')",
            ("@d", exitDate), ("@p", pnl), ("@g", gross), ("@s", strategy));

    /// <summary>
    /// Date is dd-MMM-yy text such as 05-Dec-26, which is why the capital test checks ordering by
    /// date rather than by text.
    /// </summary>
    private static void Account(string date, string name, double capital, double netProfit) =>
        Ui.Sql("INSERT INTO AccountIND (Date, Name, Capital, NetProfit) VALUES (@d, @n, @c, @p)",
            ("@d", date), ("@n", name), ("@c", capital), ("@p", netProfit));

    /// <summary>The label of a day in a calendar whose day cells start at <paramref name="start"/>, 35 cells, wrapping.</summary>
    private static string DayCell(DateTime date, int start)
    {
        // Counts from the 1st's weekday with Sunday as 0. If the 1st is a Wednesday (3), the 5th
        // is index 7, which is Label17 for start 10. The modulo folds overflow back to the first
        // row: a 31st after a Saturday 1st gives 36 % 35 = 1.
        var index = (int)new DateTime(date.Year, date.Month, 1).DayOfWeek + date.Day - 1;
        return $"Label{start + index % 35}";
    }

    private static async Task<(W050000Main Main, W050100Dashboard View)> OpenDashboardAsync()
    {
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050100Dashboard>("DashboardView")!;
        await main.ShowOnly(view);
        return (main, view);
    }

    [AvaloniaFact]
    public async Task DashboardCalendarsColourEachDayByJournalPnLAndHolidays()
    {
        ClearTables();
        var now = DateTime.Now;
        // These are the first three days of the current month, the month the large calendar heads
        // with Label02.
        var days = Enumerable.Range(1, 3).Select(d => new DateTime(now.Year, now.Month, d)).ToList();
        // Each expected colour gives way to Sutti when the date is a holiday, whatever weekday it
        // lands on.
        var holidays = HolidayList.ForMonth(now.Year, now.Month);
        var (win, loss, quiet) = (days[0], days[1], days[2]);
        Trade(win.ToString("yyyy-MM-dd"), 300, 0.02, "Hints");
        Trade(loss.ToString("yyyy-MM-dd"), 100, 0.01, "Hints");
        Trade(loss.ToString("yyyy-MM-dd"), -250, -0.02, "Box");   // 100 - 250 = -150: a loss day
        // This is the 5th of the month two months back, so it falls in the second small calendar
        // and not among the current month's cells.
        var earlier = new DateTime(now.Year, now.Month, 1).AddMonths(-2).AddDays(4);
        Trade(earlier.ToString("yyyy-MM-dd"), 500, 0.03, "Box");

        var (main, view) = await OpenDashboardAsync();

        // The large calendar's day cells start at Label10, eight labels after its heading. The
        // small calendar headed Label118 has its days from Label126 with the same offset.
        Assert.Equal($"{now:MMMM yyyy}", Text(view, "Label02"));
        foreach (var (day, key) in new[] { (win, "Harita"), (loss, "RaktaGhana"), (quiet, "Vatika") })
            Assert.Same(holidays.Contains(day) ? Brush("Sutti") : Brush(key), Find<Label>(view, DayCell(day, 10)).Background);
        foreach (var holiday in holidays)
            Assert.Same(Brush("Sutti"), Find<Label>(view, DayCell(holiday, 10)).Background);

        // The three small calendars are 1, 2 and 3 months back; the trade two months back is green there.
        Assert.Equal([$"{now.AddMonths(-1):MMMM yyyy}", $"{now.AddMonths(-2):MMMM yyyy}", $"{now.AddMonths(-3):MMMM yyyy}"],
            new[] { "Label75", "Label118", "Label161" }.Select(n => Text(view, n)));
        // Each small calendar spans 43 labels (one heading, seven day names, 35 day cells), hence
        // headings at 75, 118 and 161. SUN at Label119 is the first day name of the second
        // calendar.
        Assert.Equal("SUN", Text(view, "Label119"));
        var earlierCell = Find<Label>(view, DayCell(earlier, 126));
        Assert.Equal(earlier.Day.ToString(), earlierCell.Content);
        Assert.Same(HolidayList.ForMonth(earlier.Year, earlier.Month).Contains(earlier) ? Brush("Sutti") : Brush("Harita"), earlierCell.Background);

        main.Close();
        ClearTables();
    }

    [AvaloniaFact]
    public async Task DashboardPieAndFigureLabelsComeFromTheJournal()
    {
        ClearTables();
        Trade("2026-03-02", 400, 0.04, "Hints");
        Trade("2026-03-02", 200, 0.02, "Box");
        Trade("2026-03-03", 300, 0.03, "Hints");
        Trade("2026-03-04", -150, -0.01, "Box");
        Trade("2026-03-05", -450, -0.03, "Gate");

        var (main, view) = await OpenDashboardAsync();
        // The figures fill in after the view opens, so the win-rate label is awaited before any
        // figure is read.
        await Ui.Until(() => Text(view, "Label45") != null && Text(view, "Label45") != "");

        // 3 wins of 5 non-zero trades: 60%; the two slices grow to 3 and 2.
        Assert.Equal("60%", Text(view, "Label45"));
        // Each pie series holds a single value, read in series order. This gives wins then losses,
        // [3, 2] here.
        List<double> Slices() => Find<PieChart>(view, "PieChartView").Series.Cast<PieSeries<double>>().Select(s => s.Values!.Single()).ToList();
        // The slice values are awaited on their own rather than assumed ready once Label45 is set.
        await Ui.Until(() => Slices().SequenceEqual([3.0, 2.0]));
        // Profit factor (0.04 + 0.02 + 0.03) / (0.01 + 0.03) = 2.25 -> "2.3"; ratio avg loss 300 / avg win 300 = 1.0.
        Assert.Equal("2.3", Text(view, "Label46"));
        Assert.Equal("1.0", Text(view, "Label47"));
        Assert.Equal("Mon, 02 Mar 2026", Text(view, "Label48"));   // 400 + 200 = 600
        Assert.Equal("Thu, 05 Mar 2026", Text(view, "Label49"));   // -450
        Assert.Equal("5", Text(view, "Label50"));
        Assert.Equal("₹ 300.00", Text(view, "Label51"));            // (400 + 200 + 300) / 3
        Assert.Equal("-₹ 300.00", Text(view, "Label52"));           // (-150 - 450) / 2
        Assert.Equal("Hints", Text(view, "Label53"));               // Hints 700, Box 50, Gate -450
        Assert.Equal("Gate", Text(view, "Label54"));
        Assert.Equal("3.00%", Text(view, "Label55"));               // (0.04 + 0.02 + 0.03) / 3
        Assert.Equal("-2.00%", Text(view, "Label56"));              // (-0.01 - 0.03) / 2

        main.Close();
        ClearTables();
    }

    [AvaloniaFact]
    public async Task DashboardBarsAreShadedByTheirShareOfTheLargestProfitOrLoss()
    {
        ClearTables();
        // A single broker with capital 100000; the five account rows that follow each give one
        // bar.
        Ui.Sql("INSERT INTO BrokerIND (Name, Capital) VALUES ('Zerodha', 100000)");
        foreach (var (day, profit) in new[] { (1, 900.0), (2, 400.0), (3, 100.0), (4, -300.0), (5, -150.0) })
            Account($"{day:00}-Jan-26", "Zerodha", 100000, profit);

        var (main, view) = await OpenDashboardAsync();
        var chart = Find<CartesianChart>(view, "BarChartView");
        (byte, byte, byte)?[] Shades() => chart.Series.Single().Fetch(chart.CoreChart).Take(5)
            .Select(point => (point.Context.Visual as RoundedRectangleGeometry)?.Fill is SolidColorPaint paint
                ? (paint.Color.Red, paint.Color.Green, paint.Color.Blue) : ((byte, byte, byte)?)null).ToArray();
        // Shades() reads the fill of each of the first five drawn bars. A bar gives null while its
        // visual is not a rounded rectangle with a solid paint, so the test waits until all five
        // are painted.
        await Ui.Until(() => Shades().All(shade => shade != null));
        // 900 is the largest profit and takes HaritaGhana; 400 is 44% of it and 100 is 11%. -300
        // is the largest loss and takes RaktaGhana, and -150 is half of it. Colours are compared
        // as RGB triples because the chart paint and the Avalonia brush are different types.
        Assert.Equal(new[] { "HaritaGhana", "Harita", "HaritaManda", "RaktaGhana", "Rakta" }
            .Select(key => ((ISolidColorBrush)Brush(key)).Color).Select(c => ((byte, byte, byte)?)(c.R, c.G, c.B)), Shades());

        main.Close();
        ClearTables();
    }

    [AvaloniaFact]
    public async Task DashboardBarChartAndCapitalTilesComeFromTheAccounts()
    {
        ClearTables();
        Ui.Sql("INSERT INTO BrokerIND (Name, Capital) VALUES ('Zerodha', 100000), ('Upstox', 50000)");
        // 31 days, 1 Jan to 31 Jan; the chart keeps the latest 30. Two accounts trade on 31 Jan.
        for (var day = 1; day <= 31; day++) Account($"{day:00}-Jan-26", "Zerodha", 100000, day == 5 ? -800 : day * 10);
        // Upstox's only row shares 31 Jan with Zerodha, so that day's bar sums two accounts.
        Account("31-Jan-26", "Upstox", 50000, 90);

        var (main, view) = await OpenDashboardAsync();
        var chart = Find<CartesianChart>(view, "BarChartView");
        await Ui.Until(() => chart.IsVisible);

        var bars = ((ColumnSeries<double>)chart.Series.Single()).Values!.ToList();
        Assert.Equal(30, bars.Count);
        Assert.Equal(20, bars[0]);       // 1 Jan dropped, 2 Jan first
        Assert.Equal(-800, bars[3]);     // 5 Jan
        Assert.Equal(400, bars[29]);     // 31 Jan: 310 + 90
        // Axis labels are dd-MM, so the last of the 30 bars reads 31-01.
        Assert.Equal("31-01", chart.XAxes.Single().Labels![29]);

        // Profit: 10 * (1 + ... + 31) - 50 - 800 + 90 = 4960 - 850 + 90 = 4200.
        Assert.Equal("₹ 150,000.00", Text(view, "Label57"));
        Assert.Equal("₹ 4,200.00", Text(view, "Label58"));
        Assert.Equal("₹ 154,200.00", Text(view, "Label59"));
        // The growth tile carries an explicit plus sign. These tiles group thousands in threes,
        // unlike the lakh grouping the account summary labels use below.
        Assert.Equal("+2.80%", Text(view, "Label60"));           // 4200 / 150000
        // Label61 expects 310, Zerodha's own 31 Jan row rather than the 400 bar. Label62 expects
        // the -800 of 5 Jan.
        Assert.Equal("₹ 310.00", Text(view, "Label61"));
        Assert.Equal("₹ -800.00", Text(view, "Label62"));

        main.Close();
        ClearTables();
    }

    [AvaloniaFact]
    public async Task DashboardAccountAndMonthFiltersFillTheGrid()
    {
        ClearTables();
        Account("01-Nov-26", "Zerodha", 100000, 0);
        Account("02-Nov-26", "Zerodha", 101500, 1500);
        Account("05-Dec-26", "Zerodha", 103500, 2000);
        Account("01-Dec-26", "Upstox", 50000, 0);
        Account("03-Dec-26", "Upstox", 49000, -1000);

        var (main, view) = await OpenDashboardAsync();
        // ComboBox01 filters by account and ComboBox02 by month; both begin with a placeholder
        // item.
        var accounts = Find<ComboBox>(view, "ComboBox01");
        var months = Find<ComboBox>(view, "ComboBox02");
        var grid = Find<DataGrid>(view, "DataGrid01");
        // Joins each grid row's Date in display order. The result is an empty string while the
        // grid holds no UpdatePnL rows.
        string Rows() => string.Join(";", (grid.ItemsSource as IEnumerable<UpdatePnL> ?? []).Select(r => r.Date));

        Assert.Equal(["Select Account", "All Accounts", "Zerodha", "Upstox"], accounts.Items.Cast<string>());
        // Each month appears once; Upstox's December rows add no new month.
        Assert.Equal(["Month-Year", "Nov-26", "Dec-26"], months.Items.Cast<string>());

        accounts.SelectedItem = "Zerodha";
        // Picking an account fills the grid with all its rows, oldest first, and sets Label204 to
        // the account name.
        await Ui.Until(() => Rows() == "01-Nov-26;02-Nov-26;05-Dec-26" && Text(view, "Label204") == "Zerodha");
        // Carry forward 100000 (the zero-profit row), profit 1500 + 2000, latest capital 103500,
        // growth (103500 - 100000) / 100000 = 3.50%.
        Assert.Equal(["Zerodha", "₹ 1,00,000.00", "₹ 3,500.00", "₹ 1,03,500.00", "3.50%"],
            new[] { "Label204", "Label205", "Label206", "Label207", "Label208" }.Select(n => Text(view, n)));
        months.SelectedItem = "Dec-26";
        await Ui.Until(() => Rows() == "05-Dec-26");

        accounts.SelectedItem = "All Accounts";
        await Ui.Until(() => Text(view, "Label204") == "All Accounts");
        // Carry forward 100000 + 50000; capital 103500 + 49000 = 152500; growth 2500 / 150000 = 1.67%.
        Assert.Equal(["₹ 1,50,000.00", "₹ 2,500.00", "₹ 1,52,500.00", "1.67%"],
            new[] { "Label205", "Label206", "Label207", "Label208" }.Select(n => Text(view, n)));
        // Dec-26 is already selected, so the box passes through Nov-26 first. Setting the same
        // item again would not change the selection.
        months.SelectedItem = "Nov-26";
        months.SelectedItem = "Dec-26";
        // December for all accounts comes in insertion order, Zerodha's 05-Dec-26 before Upstox's
        // two rows, not sorted by date.
        await Ui.Until(() => Rows() == "05-Dec-26;01-Dec-26;03-Dec-26");

        accounts.SelectedItem = "Select Account";
        // Returning to the placeholder sets the grid source to null and blanks the summary labels.
        await Ui.Until(() => grid.ItemsSource == null && Text(view, "Label205") == "");

        main.Close();
        ClearTables();
    }

    [AvaloniaFact]
    public async Task DashboardCapitalIsTheLatestRecordByDateNotByItsText()
    {
        ClearTables();
        // As text "28-Jan-26" sorts after "15-Mar-26", which is the later day.
        Account("28-Jan-26", "Zerodha", 100000, 0);
        Account("15-Mar-26", "Zerodha", 120000, 20000);

        var (main, view) = await OpenDashboardAsync();
        var accounts = Find<ComboBox>(view, "ComboBox01");
        foreach (var account in new[] { "Zerodha", "All Accounts" })
        {
            accounts.SelectedItem = account;
            await Ui.Until(() => Text(view, "Label204") == account);
            // 20.00% is (120000 - 100000) / 100000, with the 28 Jan record's 100000 as the base,
            // in both the single-account and all-accounts views.
            Assert.Equal(["₹ 1,20,000.00", "20.00%"], new[] { "Label207", "Label208" }.Select(n => Text(view, n)));
        }

        main.Close();
        ClearTables();
    }

    [AvaloniaFact]
    public async Task DashboardAllTradesIsRefusedWithoutTradesElseListsTheJournal()
    {
        ClearTables();
        var (main, view) = await OpenDashboardAsync();

        // With an empty journal the button only shows a message, and no All Trades window opens.
        Ui.Click(Find<Button>(view, "Button01"));
        await Ui.Until(() => Ui.LastMessage() == "Please update at least 1 trade in Journal");
        Assert.Empty(TestApp.OpenWindows.OfType<W050101AllTrades>());

        Trade("2026-03-02", 400, 0.04, "Hints");
        Trade("2026-03-03", -150, -0.01, "Box");
        Ui.Click(Find<Button>(view, "Button01"));
        await Ui.Until(() => TestApp.OpenWindows.OfType<W050101AllTrades>().Any());
        var grid = Find<DataGrid>(Ui.Open<W050101AllTrades>(), "DataGrid01");
        await Ui.Until(() => grid.ItemsSource != null);
        // Rows are dictionaries keyed by column name, in the order the trades were inserted.
        var rows = grid.ItemsSource.Cast<Dictionary<string, object?>>().ToList();
        Assert.Equal(["Hints", "Box"], rows.Select(r => r["Strategy"]));
        Assert.Equal([400.0, -150.0], rows.Select(r => Convert.ToDouble(r["PnL"], CultureInfo.InvariantCulture)));

        Ui.CloseAll();
        ClearTables();
    }

    // ---- Performance ----

    /// <summary>A raw getIndicesData body: the index row first, then its stocks.</summary>
    private static string Body(double pChange, params string[] stocks) =>
        $"{{\"data\": {{\"data\": [{{\"symbol\": \"INDEX\", \"pChange\": {pChange}}}{string.Concat(stocks.Select(s => "," + s))}]}}}}";

    /// <summary>
    /// perChange30d is spliced in raw. A caller passes either a number such as "-12" or a quoted
    /// JSON string, as DELTA's "-" is.
    /// </summary>
    private static string Stock(string symbol, double ltp, double pChange, long volume, double high, double low, double nearWkh, double nearWkl, string perChange30d) =>
        $"{{\"symbol\": \"{symbol}\", \"lastPrice\": {ltp}, \"pChange\": {pChange}, \"totalTradedVolume\": {volume}, \"dayHigh\": {high}, \"dayLow\": {low}, " +
        $"\"nearWKH\": {nearWkh}, \"nearWKL\": {nearWkl}, \"perChange30d\": {perChange30d}}}";

    private static void WriteEquity(Dictionary<string, string> bodies)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(EquityFile)!);
        // The whole file is rewritten each call, so any key left out of a later call no longer has
        // a body.
        File.WriteAllText(EquityFile, "{" + string.Join(",", bodies.Select(b => $"\"{b.Key}\": {b.Value}")) + "}");
    }

    private static async Task<(W050000Main Main, W050200Performance View)> OpenPerformanceAsync()
    {
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050200Performance>("PerformanceView")!;
        await main.ShowOnly(view);
        return (main, view);
    }

    private static void RaiseCycle()
    {
        // The event's backing field is read by reflection and invoked on the calling thread. The
        // field is null when nothing has subscribed, and then nothing is raised.
        var field = typeof(App).GetField("OptionChainCycleCompleted", BindingFlags.Static | BindingFlags.NonPublic)!;
        ((EventHandler?)field.GetValue(null))?.Invoke(null, EventArgs.Empty);
    }

    [AvaloniaFact]
    public async Task PerformanceTilesAreColouredByBandAndRefreshedAfterEachCycle()
    {
        // CEMENT has no body here, so its tile is expected to read 0.00% on Samya.
        WriteEquity(new() { ["NIFTY50"] = Body(0.5), ["AUTO"] = Body(1.5), ["IT"] = Body(-2.0), ["BANK"] = Body(-0.8), ["METAL"] = Body(-0.3) });
        var (main, view) = await OpenPerformanceAsync();

        // 2 gainers: band ceil(2/3) = 1, so the first is darkest, the second middle.
        Assert.Equal("Auto ▲ 1.50%", Text(view, "Label07"));
        Assert.Same(Brush("HaritaGhana"), Find<Label>(view, "Label07").Background);
        Assert.Same(Brush("Harita"), Find<Label>(view, "Label02").Background);
        // 3 losers: band 1; IT darkest, Bank middle, Metal lightest with the dark text.
        Assert.Equal("IT ▼ 2.00%", Text(view, "Label15"));
        Assert.Equal([Brush("RaktaGhana"), Brush("Rakta"), Brush("RaktaManda")],
            new[] { "Label15", "Label08", "Label17" }.Select(n => Find<Label>(view, n).Background));
        Assert.Same(Brush("RaktaGhana"), Find<Label>(view, "Label17").Foreground);
        Assert.Equal("Cement 0.00%", Text(view, "Label09"));
        Assert.Same(Brush("Samya"), Find<Label>(view, "Label09").Background);
        Assert.StartsWith("Data updated at : ", Text(view, "Label107"));

        // The rewrite leaves only AUTO, so after the cycle the Nifty 50 tile falls back to 0.00%.
        WriteEquity(new() { ["AUTO"] = Body(-1.1) });
        RaiseCycle();
        await Ui.Until(() => Text(view, "Label07") == "Auto ▼ 1.10%");
        Assert.Equal("Nifty 50 0.00%", Text(view, "Label02"));

        main.Close();
        File.Delete(EquityFile);
    }

    [AvaloniaFact]
    public async Task PerformanceCountdownShowsMarketClosedOrTheNextUpdate()
    {
        var (main, view) = await OpenPerformanceAsync();
        // Waits just over a second so the countdown has had time to update before it is read.
        await Task.Delay(1100);
        var open = OptionChainScheduler.IsMarketOpen(DateTime.Now);
        var text = Text(view, "Label108")!;
        // While the market is open the text counts down from 60 to 1 seconds. The pattern admits
        // 1-9, 10-59 and 60, and never 0.
        if (open) Assert.Matches(@"^Next update in ([1-9]|[1-5][0-9]|60)s$", text);
        else Assert.Equal("Market closed. Next update at 09:10 am", text);
        main.Close();
    }

    [AvaloniaFact]
    public async Task PerformanceSectorClickShowsTopGainersAndLosersWithScores()
    {
        // Five AUTO stocks, three rising and two falling. DELTA's 30-day figure is the JSON string
        // "-" rather than a number.
        var stocks = new[]
        {
            Stock("ALPHA", 199, 3.2, 250000, 200, 190, 4, 30, "-12"),
            Stock("BETA", 100, 5.1, 12345678, 101, 95, 0.5, 40, "31"),
            Stock("GAMMA", 50, 0.2, 4500, 55, 49, 25, 10, "1"),
            Stock("DELTA", 80, -1.0, 900, 85, 79.9, 20, 1, "\"-\""),
            Stock("EPSILON", 60, -4.5, 2000, 66, 59, 40, 3, "-22"),
        };
        WriteEquity(new() { ["AUTO"] = Body(1.5, stocks), ["NIFTY50"] = Body(0.5) });
        var (main, view) = await OpenPerformanceAsync();
        Assert.False(Find<Label>(view, "Label30").IsVisible);

        // Label07 is the Auto tile; pressing it lists that body's stocks and borders the tile with
        // Svarna.
        Ui.Press(Find<Label>(view, "Label07"));
        await Ui.Until(() => Text(view, "Label30") == "BETA");

        Assert.True(Find<Button>(view, "Button01").IsVisible);
        Assert.Same(Brush("Svarna"), Find<Label>(view, "Label07").BorderBrush);
        // Gainers by rise: BETA, ALPHA, GAMMA; the rest of the rows blank.
        Assert.Equal(["BETA", "ALPHA", "GAMMA", "", ""], new[] { 30, 37, 44, 51, 58 }.Select(i => Text(view, $"Label{i}")));
        // ALPHA: momentum 3.2% -> 24, intraday (200 - 199) / 200 = 0.5% -> 19, 52w 4 -> 15,
        // 30d |-12| -> 9; raw 67, Auto is the top sector (rank 1) so x1.10 = 73.7 -> 74.
        Assert.Equal(["ALPHA", "₹199.00", "▲ 3.20%", "2.50L", "₹200.00", "₹190.00", "74"],
            Enumerable.Range(37, 7).Select(i => Text(view, $"Label{i}")));
        // Each row spans seven labels from its start: name, price, change, volume, high, low and
        // score. Label33 is therefore BETA's volume, where 12345678 shows as 1.23Cr just as
        // ALPHA's 250000 shows as 2.50L.
        Assert.Equal("1.23Cr", Text(view, "Label33"));
        // Losers by fall: EPSILON, DELTA (whose "-" 30-day figure reads as 0).
        Assert.Equal(["EPSILON", "DELTA", ""], new[] { 72, 79, 86 }.Select(i => Text(view, $"Label{i}")));
        // Label81 is the change in DELTA's row, which starts at Label79; it is drawn in red text.
        Assert.Equal("▼ 1.00%", Text(view, "Label81"));
        Assert.Same(Brushes.Red, Find<Label>(view, "Label81").Foreground);

        // An index tile has no sector picture, and its body has no stocks.
        Ui.Press(Find<Label>(view, "Label02"));
        // Label02 is the Nifty 50 index tile. Pressing it clears the stock rows and hides the
        // sector button.
        await Ui.Until(() => Text(view, "Label30") == "");
        Assert.False(Find<Button>(view, "Button01").IsVisible);

        main.Close();
        File.Delete(EquityFile);
    }

    [AvaloniaFact]
    public async Task PerformanceSectorButtonOpensTheSectorPicture()
    {
        // METAL is the only body; Label17 is its tile, and pressing it shows the sector button
        // titled Metal.
        WriteEquity(new() { ["METAL"] = Body(-0.3) });
        var (main, view) = await OpenPerformanceAsync();
        Ui.Press(Find<Label>(view, "Label17"));
        var button = Find<Button>(view, "Button01");
        await Ui.Until(() => button.IsVisible);
        Assert.Equal("Metal", button.Content);

        // The button opens the distribution window, whose image must load without any message
        // being shown.
        Ui.Click(button);
        var window = Ui.Open<W050201Distribution>();
        await Ui.Until(() => window.IsLoaded);
        var image = Find<Image>(window, "Image01");
        Assert.NotNull(image.Source);
        Assert.Null(Ui.LastMessage());

        Ui.CloseAll();
        File.Delete(EquityFile);
    }

    // ---- Radar ----

    [AvaloniaFact]
    public async Task RadarFavouritesTakeTickedScannersAndScannerClicksSayTheyAreNotAvailable()
    {
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050300Radar>("RadarView")!;
        await main.ShowOnly(view);
        Assert.Equal(DateTime.Today.ToString("dd-MMMM-yy"), Text(view, "Label01"));
        var favourites = Enumerable.Range(1, 4).Select(i => Find<Button>(view, $"ButtonFav0{i}")).ToList();
        CheckBox Box(string name) => Find<CheckBox>(view, $"CheckBox{name}");

        // Ticked boxes fill the four favourite buttons in order. Tag holds the display name, with
        // a space in Narrow Range, and Content prefixes an icon.
        foreach (var name in new[] { "Rocket", "Doji", "NarrowRange", "Pulse" }) Box(name).IsChecked = true;
        Assert.Equal(["Rocket", "Doji", "Narrow Range", "Pulse"], favourites.Select(b => b.Tag));
        Assert.Equal("🚀 Rocket", favourites[0].Content);

        // A fifth has no free place and is cleared again.
        Box("Breakout").IsChecked = true;
        Assert.False(Box("Breakout").IsChecked);
        // Clearing a box frees its place for the next one ticked.
        Box("Doji").IsChecked = false;
        Assert.Null(favourites[1].Tag);
        Assert.Null(favourites[1].Content);
        // Breakout takes the freed second place rather than a place after Pulse.
        Box("Breakout").IsChecked = true;
        Assert.Equal("Breakout", favourites[1].Tag);

        // Button12 is expected to report the Narrow Range scanner; a favourite button reports its
        // own scanner the same way.
        Ui.Click(Find<Button>(view, "Button12"));
        await Ui.Until(() => Ui.LastMessage() == "Narrow Range scanner is not available yet");
        Ui.Click(favourites[3]);
        await Ui.Until(() => Ui.LastMessage() == "Pulse scanner is not available yet");

        Ui.CloseAll();
    }
}
