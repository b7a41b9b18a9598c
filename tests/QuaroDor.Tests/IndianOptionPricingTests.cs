/*
 * Exercises the Indian index view, its option-chain window and the option pricing view against
 * rows written straight into the SQL tables. Each test clears the six tables first and last,
 * inserts Underlying and option-chain rows with numbers as invariant text, and opens the main
 * window showing only the view under test. It then reads labels, chart series and grid rows back.
 * Refreshes come from invoking the private OptionChainCycleCompleted event on a pool thread, after
 * which the changed text is awaited.
 */
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using LiveChartsCore.SkiaSharpView;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

public class IndianOptionPricingTests
{
    /// <summary>
    /// These are all the tables the tests seed; Clear empties each one at the start and end of a
    /// test.
    /// </summary>
    private static readonly string[] Tables =
        ["Underlying", "NiftyBarChart", "BankniftyBarChart", "NiftyChangeOI", "BankniftyChangeOI", "NiftyOptionChain"];

    private static void Clear()
    {
        foreach (var table in Tables) Ui.Sql($"DELETE FROM {table}");
    }

    /// <summary>The end of an option-chain cycle, raised off the UI thread as the scheduler raises it.</summary>
    private static void RaiseCycle()
    {
        var handler = (EventHandler?)typeof(App).GetField("OptionChainCycleCompleted", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        // Task.Run invokes the handler on a thread-pool thread without waiting, so tests await the
        // refreshed text afterwards. A null handler means no subscriber, and nothing runs.
        Task.Run(() => handler?.Invoke(null, EventArgs.Empty));
    }

    /// <summary>
    /// Parameter is always written as 0, and numbers go in as invariant-culture text such as
    /// 24137.6.
    /// </summary>
    private static void Underlying(string index, double value, double intradayPcr, double totalPcr, string trend, double support, double resistance) =>
        Ui.Sql("INSERT INTO Underlying (\"Index\", Value, IntradayPCR, TotalPCR, Parameter, Trend, Support, Resistance) VALUES (@i, @v, @ip, @tp, 0, @t, @s, @r)",
            ("@i", index), ("@v", value.ToString(CultureInfo.InvariantCulture)), ("@ip", intradayPcr.ToString(CultureInfo.InvariantCulture)),
            ("@tp", totalPcr.ToString(CultureInfo.InvariantCulture)), ("@t", trend), ("@s", support.ToString(CultureInfo.InvariantCulture)),
            ("@r", resistance.ToString(CultureInfo.InvariantCulture)));

    /// <summary>One NiftyOptionChain row as the loader writes it (greeks as invariant text).</summary>
    private static void Chain(int strike, double ceLtp, double ceChange, int ceChgOi, string ceCode, double peLtp, double peChange, int peChgOi, string peCode) =>
        Ui.Sql("INSERT INTO NiftyOptionChain VALUES (@s, 0, @cl, @cc, 12.5, @co, 50000, 300000, @cx, '0.6300', '0.000400', '-8.2000', '11.5000', " +
               "0, @pl, @pc, 13.1, @po, 70000, 200000, @px, '-0.3700', '0.000400', '-7.9000', '11.4000')",
            ("@s", strike), ("@cl", ceLtp), ("@cc", ceChange), ("@co", ceChgOi), ("@cx", ceCode),
            ("@pl", peLtp), ("@pc", peChange), ("@po", peChgOi), ("@px", peCode));

    private static IBrush Brush(string key) => (IBrush)Application.Current!.Resources[key]!;

    [AvaloniaFact]
    public async Task IndexTabsSwitchChartsAndSummaryAndACycleRefreshesThem()
    {
        Clear();
        Underlying("NIFTY 50", 24137.6, 1.8, 0.54, "Bullish", 24000, 24200);
        Underlying("BANKNIFTY", 52345.7, 2.45, 0.43, "Strong Bullish", 52000, 52500);
        Underlying("FINNIFTY", 23456.8, 1.39, 0.43, "Bullish", 23400, 23500);
        // Bar rows are a key followed by two values. The second row's zeros still count, so the
        // first series holds two values.
        Ui.Sql("INSERT INTO NiftyBarChart VALUES ('24000', '120000', '50000'), ('24050', '0', '0')");
        Ui.Sql("INSERT INTO BankniftyBarChart VALUES ('52000', '60000', '30000')");
        // ChangeOI rows are a time followed by two values; 09:20 lands at minute 5 of the line
        // series.
        Ui.Sql("INSERT INTO NiftyChangeOI VALUES ('09:20', '50000', '101000')");
        Ui.Sql("INSERT INTO BankniftyChangeOI VALUES ('09:20', '28000', '67000')");
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050400Indian>("IndianView")!;
        await main.ShowOnly(view);
        string? Text(string name) => view.FindControl<Label>(name)!.Content?.ToString();
        // On both charts, series 0 takes each row's first value after the key and series 1 takes
        // the second.
        double[] Bars(int series) => ((ColumnSeries<double>)Chart(view, "BarChart").Series.ElementAt(series)).Values!.ToArray();
        double? Line(int series, int minute) => ((LineSeries<double?>)Chart(view, "LineChart").Series.ElementAt(series)).Values!.ElementAt(minute);

        // Label18 selects NIFTY. Label21 to Label23 show all three index values with thousands
        // grouping and two decimals.
        Ui.Press(view.FindControl<Label>("Label18")!);
        Assert.Equal(["24,137.60", "52,345.70", "23,456.80"], new[] { Text("Label21"), Text("Label22"), Text("Label23") });
        // Label24 to Label27 show the chosen index's support, total PCR, intraday PCR and
        // resistance, so 0.54 is the total and 1.80 the intraday figure.
        Assert.Equal(["24,000", "0.54", "1.80", "24,200"], new[] { Text("Label24"), Text("Label25"), Text("Label26"), Text("Label27") });
        Assert.Equal(new double[] { 120000, 0 }, Bars(0));
        Assert.Equal(50000d, Line(0, 5)); // 09:20 is the sixth minute from 09:15

        // Label19 switches to BANKNIFTY; the summary and both charts then read the Banknifty rows.
        Ui.Press(view.FindControl<Label>("Label19")!);
        Assert.Equal(["52,000", "0.43", "2.45", "52,500"], new[] { Text("Label24"), Text("Label25"), Text("Label26"), Text("Label27") });
        Assert.Equal(new double[] { 30000 }, Bars(1));
        Assert.Equal(67000d, Line(1, 5));

        // The new Value and the 09:21 row appear only after a cycle is raised.
        Ui.Sql("UPDATE Underlying SET Value = 52400.1 WHERE \"Index\" = 'BANKNIFTY'");
        Ui.Sql("INSERT INTO BankniftyChangeOI VALUES ('09:21', '31000', '69000')");
        RaiseCycle();
        await Ui.Until(() => Text("Label22") == "52,400.10");
        // 09:21 is minute 6, and series 0 gives its first value, 31000.
        Assert.Equal(31000d, Line(0, 6));

        Ui.CloseAll();
        Clear();
    }

    [AvaloniaFact]
    public async Task TheStatusLineShowsTheChosenIndexsTrendAndSentiment()
    {
        Clear();
        Underlying("NIFTY 50", 24137.6, 1.8, 0.54, "Bullish", 24000, 24200);
        Underlying("BANKNIFTY", 52345.7, 2.45, 0.43, "Strong Bearish", 52000, 52500);
        (App.GlobalVariables.NiftySentiment, App.GlobalVariables.BankniftySentiment) = ("Bullish", "Neutral");
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050400Indian>("IndianView")!;
        await main.ShowOnly(view);
        // With BANKNIFTY chosen, the trend comes from its Underlying row and the sentiment from
        // BankniftySentiment.
        Ui.Press(view.FindControl<Label>("Label19")!);
        Assert.Equal(["Trend: Strong Bearish", "Sentiment: Neutral"], new[] { "Label28", "Label29" }.Select(name => view.FindControl<Label>(name)!.Content?.ToString()));
        Ui.CloseAll();
        Clear();
    }

    private static LiveChartsCore.SkiaSharpView.Avalonia.CartesianChart Chart(Control view, string name) =>
        view.FindControl<LiveChartsCore.SkiaSharpView.Avalonia.CartesianChart>(name)!;

    [AvaloniaFact]
    public async Task AnIndexValueOpensItsOptionChainWithTheAtmRowMarkedAndACycleRefreshesIt()
    {
        Clear();
        // Spot 24137.6 / step 50 = 482.75, rounds to 483, so the ATM strike is 24150.
        Underlying("NIFTY 50", 24137.6, 1.8, 0.54, "Bullish", 24000, 24200);
        Chain(24100, 160, 12.5, 4000, "Long Build-Up", 90, -8, 7000, "Short Build-Up");
        Chain(24150, 130, 5, 2000, "Long Build-Up", 110, -3, 6000, "Short Build-Up");
        Chain(24200, 100, -2, 1000, "Short Build-Up", 140, 4, 5000, "Long Build-Up");
        var main = await Ui.OpenMainAsync();
        var view = main.FindControl<W050400Indian>("IndianView")!;
        await main.ShowOnly(view);

        // Pressing the NIFTY value opens the OI table window for its chain.
        Ui.Press(view.FindControl<Label>("Label21")!);
        await Ui.Until(() => TestApp.OpenWindows.OfType<W050417OiTable>().Any());
        var window = Ui.Open<W050417OiTable>();
        var grid = window.FindControl<DataGrid>("BasicDataGrid")!;
        Label L(string name) => window.FindControl<Label>(name)!;
        (string?, IBrush?) Shown(string name) => (L(name).Content as string, L(name).Background);
        await Ui.Until(() => grid.ItemsSource != null);
        // Rendering one frame makes the grid build its cell visuals. Cell then searches those
        // visuals for a TextBlock and its enclosing Border.
        window.CaptureRenderedFrame();
        Border Cell(string text) => grid.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == text).FindAncestorOfType<Border>()!;

        Assert.Equal(["24150"], grid.ItemsSource!.Cast<OptionRecords>().Where(o => o.IsAtmStrike).Select(o => o.Strike));
        Assert.Equal(Brush("Vatika"), Cell("24150").Background);       // ATM strike badge
        Assert.Equal(Brushes.Transparent, Cell("24100").Background);
        // The first Long Build-Up cell found is expected on Harita, the same key the calls'
        // summary uses.
        Assert.Equal(Brush("Harita"), grid.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Long Build-Up").FindAncestorOfType<Border>()!.Background);
        // The greeks grid keeps the put vega as the text the row stored, 11.4000.
        Assert.Equal("11.4000", window.FindControl<DataGrid>("GreeksDataGrid")!.ItemsSource!.Cast<OptionRecords>().First().PeVega);
        // Calls: change 12.5 + 5 - 2 > 0 and change in OI 7000 > 0: long build-up. Puts: change -8 - 3 + 4 < 0, OI 18000 > 0: short build-up.
        Assert.Equal(("Long Build-Up", Brush("Harita")), Shown("Label04"));
        Assert.Equal(("Short Build-Up", Brush("RaktaManda")), Shown("Label06"));
        Assert.Equal(("Bullish", Brush("Harita")), Shown("Label05"));

        Ui.Sql("UPDATE NiftyOptionChain SET CEChange = -CEChange - 1");
        // The trend becomes Strong Bearish, which Label05 is expected to show on RaktaGhana after
        // the cycle.
        Ui.Sql("UPDATE Underlying SET Trend = 'Strong Bearish'");
        RaiseCycle();
        // Calls now: change -13.5 - 6 + 1 < 0 with OI up: short build-up.
        await Ui.Until(() => L("Label04").Content as string == "Short Build-Up");
        Assert.Equal(("Strong Bearish", Brush("RaktaGhana")), Shown("Label05"));
        Ui.CloseAll();
        Clear();
    }

    [AvaloniaFact]
    public async Task OptionPricingFillsTheOptionFromTheChainProjectsPremiumsAndRefusesMissingInputs()
    {
        Clear();
        // Expiry is written in the dd-MMM-yy form that Label05 later shows.
        var expiry = DateTime.Today.AddDays(365);
        App.GlobalVariables.Niftyexpiry = expiry.ToString("dd-MMM-yy", CultureInfo.InvariantCulture);
        // Each row stores call IV 12.5 and four greek texts per side. Label11, Label13, Label15
        // and Label17 later show the call's 12.5, 0.6300, -8.2000 and 11.5000.
        Chain(24000, 200, 15, 10000, "Long Build-Up", 40, -12, 70000, "Short Build-Up");
        Chain(24050, 170, 10, 9000, "Long Build-Up", 60, -10, 60000, "Short Build-Up");
        var main = await Ui.OpenMainAsync();
        await App.StartOptionChainRefreshAsync(); // its expiry fetch would otherwise replace the expiry set here
        App.GlobalVariables.Niftyexpiry = expiry.ToString("dd-MMM-yy", CultureInfo.InvariantCulture);
        var view = main.FindControl<W050500OptionPricing>("OptionPricingView")!;
        await main.ShowOnly(view);
        T C<T>(string name) where T : Control => view.FindControl<T>(name)!;

        Assert.False(C<TextBox>("TextBox01").IsVisible);
        C<ComboBox>("ComboBox01").SelectedItem = "Other";
        Assert.True(C<TextBox>("TextBox01").IsVisible && C<TextBox>("TextBox04").IsVisible && !C<Label>("Label20").IsVisible);
        // Choosing NIFTY fills the expiry label and lists the chain's strikes in ascending order.
        C<ComboBox>("ComboBox02").SelectedItem = "NIFTY";
        Assert.Equal(App.GlobalVariables.Niftyexpiry, C<Label>("Label05").Content);
        Assert.Equal(["24000", "24050"], C<ComboBox>("ComboBox03").Items.Cast<string>());
        C<ComboBox>("ComboBox03").SelectedItem = "24000";
        // Strike 24000 as CALL fills the call's LTP, IV and three greeks, read back as text.
        C<ComboBox>("ComboBox04").SelectedItem = "CALL";
        Assert.Equal(["200", "12.5", "0.6300", "-8.2000", "11.5000"],
            new[] { "Label09", "Label11", "Label13", "Label15", "Label17" }.Select(n => C<Label>(n).Content?.ToString()));

        // Going by the hand figures below, TextBox01 to TextBox05 hold spot, first and second
        // target, stop loss and entry price. The entry is missing on this first click.
        C<TextBox>("TextBox01").Text = "24000";
        C<TextBox>("TextBox02").Text = "24200";
        C<TextBox>("TextBox03").Text = "";
        C<TextBox>("TextBox04").Text = "23900";
        Ui.Click(C<Button>("Button01"));
        await Ui.Until(() => Ui.LastMessage() == "Enter a valid entry option price.");
        // The entry is now given but the stop loss is cleared, so the stop-loss message comes next
        // and the result labels stay hidden.
        C<TextBox>("TextBox05").Text = "200";
        C<TextBox>("TextBox04").Text = "";
        Ui.Click(C<Button>("Button01"));
        await Ui.Until(() => Ui.LastMessage() == "Enter or select a valid stop-loss level.");
        Assert.False(C<Label>("Label30").IsVisible);

        C<TextBox>("TextBox04").Text = "23900";
        Ui.Click(C<Button>("Button01"));
        await Ui.Until(() => C<Label>("Label30").IsVisible);
        // By hand, T = 1 year (365 days to expiry; the time of day moves it by under 1/365), sigma 0.125, r 0.05333, K 24000:
        // S 24000: d1 = (0 + (0.05333 + 0.0078125)) / 0.125 = 0.48914, d2 = 0.36414, N = 0.68763, 0.64212,
        //          call = 24000 * 0.68763 - 24000 * e^-0.05333 (22753.61) * 0.64212 = 1892.47
        // S 24200: d1 = (ln(24200/24000) = 0.0082988 + 0.0611425) / 0.125 = 0.55553, d2 = 0.43053, N = 0.71073, 0.66660,
        //          call = 24200 * 0.71073 - 22753.61 * 0.66660 = 2032.32
        // Target 1 premium = 200 + 2032.32 - 1892.47 = 339.85.
        Assert.Equal("₹200.00", C<Label>("Label30").Content);
        // Results are parsed after stripping the rupee sign and checked within 0.05 of the hand
        // value, since the time of day shifts T slightly.
        Assert.InRange(double.Parse(((string)C<Label>("Label32").Content!).TrimStart('₹'), CultureInfo.CurrentCulture), 339.80, 339.90);
        // An empty second target shows a dash instead of a premium.
        Assert.Equal("—", C<Label>("Label34").Content);
        // Stop loss at 23900: d1 = (-0.0041580 + 0.0611425) / 0.125 = 0.45574, call = 23900 * 0.67571 - 22753.61 * 0.62958 = 1824.30,
        // premium = 200 + 1824.30 - 1892.47 = 131.83.
        Assert.InRange(double.Parse(((string)C<Label>("Label36").Content!).TrimStart('₹'), CultureInfo.CurrentCulture), 131.78, 131.88);
        Ui.CloseAll();
        Clear();
    }
}
