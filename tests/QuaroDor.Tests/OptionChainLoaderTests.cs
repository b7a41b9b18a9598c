/*
 * Feeds hand-built NSE option chain JSON files to the index loaders and checks the figures they
 * store in SQLite. Side and Record assemble one strike's JSON, and Serve writes a whole chain for
 * a symbol under TestApp.NseData. Row returns the first row of a query as an array so that several
 * columns can be compared at once. Further tests reuse these helpers to check that results do not
 * depend on the machine culture, that a failed download falls back to the last saved response, and
 * how the sector performance file is built from per-index responses.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using QuaroDor._01_Classes;
using Xunit;

namespace QuaroDor.Tests;

public class OptionChainLoaderTests
{
    /// <summary>
    /// Placing the expiry twenty days ahead keeps it in the future whenever the suite runs.
    /// </summary>
    private static readonly DateTime Expiry = DateTime.Today.AddDays(20);
    private static string ExpiryLong => Expiry.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

    private static string Side(double spot, int oi, int chgOi, int volume, double iv, double ltp, double change) =>
        $"{{\"underlyingValue\": {spot}, \"openInterest\": {oi}, \"changeinOpenInterest\": {chgOi}, \"totalTradedVolume\": {volume}, " +
        $"\"impliedVolatility\": {iv}, \"lastPrice\": {ltp}, \"change\": {change}}}";

    /// <summary>
    /// The expiry defaults to ExpiryLong; passing another date puts that strike into a different
    /// expiry.
    /// </summary>
    private static string Record(int strike, string? ce, string? pe, string? expiry = null) =>
        $"{{\"strikePrice\": {strike}, \"expiryDates\": \"{expiry ?? ExpiryLong}\"" +
        (ce is null ? "" : $", \"CE\": {ce}") + (pe is null ? "" : $", \"PE\": {pe}") + "}";

    private static void Serve(string symbol, params string[] records) =>
        File.WriteAllText(Path.Combine(TestApp.NseData, "option-chain", symbol + ".json"),
            $"{{\"records\": {{\"data\": [{string.Join(",", records)}]}}}}");

    /// <summary>
    /// Fails the assertion when the query returns no row, and returns only the first row.
    /// </summary>
    private static object?[] Row(string sql)
    {
        using var connection = GlobalDatabase.GetSqLiteConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read(), sql);
        var values = new object?[reader.FieldCount];
        reader.GetValues(values!);
        return values;
    }

    /// <summary>Serves a NIFTY chain (spot 24137.6) for the expiry 20 days from today.</summary>
    internal static void ServeNifty()
    {
        const double spot = 24137.6;
        // The 24100 strike carries a far expiry and very large figures. The three stored rows and
        // the totals asserted later show it is left out, since 999999 appears in none of them. The
        // 24300 strike has a put side only.
        Serve("NIFTY",
            Record(24000, Side(spot, 50000, 10000, 300000, 12.5, 200, 15.3), Side(spot, 120000, 70000, 400000, 13, 40, -12)),
            Record(24200, Side(spot, 150000, 40000, 500000, 11.8, 60, -20), Side(spot, 70000, 30000, 200000, 12.9, 100, 18)),
            Record(26000, Side(spot, 300000, 5000, 90000, 15, 2.5, -0.5), Side(spot, 1000, -2000, 100, 20, 1860, -30)),
            Record(24100, Side(spot, 999999, 999999, 1, 10, 300, 1), Side(spot, 999999, 999999, 1, 10, 250, 1), "05-Jan-2099"),
            Record(24300, null, Side(spot, 80000, 1000, 0, 14, 170, 5)));
    }

    [AvaloniaFact]
    public async Task OneRefreshOfEachIndexStoresItsFiguresFromTheServedChain()
    {
        var expiry = Expiry.ToString("dd-MMM-yy", CultureInfo.InvariantCulture);
        // All three expiries use the short dd-MMM-yy form in the invariant culture, for the same
        // date as the served long-form expiry.
        App.GlobalVariables.Niftyexpiry = App.GlobalVariables.Bankniftyexpiry = App.GlobalVariables.Finniftyexpiry = expiry;
        ServeNifty();
        const double bnf = 52345.7;
        Serve("BANKNIFTY",
            Record(52000, Side(bnf, 30000, 8000, 100000, 14, 600, 45), Side(bnf, 60000, 70000, 150000, 15, 250, -30)),
            Record(52500, Side(bnf, 80000, 20000, 200000, 13.5, 300, -25), Side(bnf, 20000, -3000, 50000, 14.5, 420, 10)),
            Record(53000, null, Side(bnf, 5000, 4000, 0, 16, 700, 20)),
            Record(56000, Side(bnf, 90000, 1000, 0, 0, 5, 0), Side(bnf, 1000, 0, 0, 0, 3600, 0)));
        const double fin = 23456.8;
        Serve("FINNIFTY",
            Record(23400, Side(fin, 4000, 900, 20000, 13, 150, 12), Side(fin, 6000, 2500, 25000, 14, 80, -9)),
            Record(23500, Side(fin, 7000, 600, 30000, 12.5, 90, -8), Side(fin, 3000, -200, 10000, 13.5, 130, 6)),
            Record(25000, Side(fin, 10000, 150, 0, 0, 1, 0), Side(fin, 50, 0, 0, 0, 1540, 0)),
            Record(23600, null, Side(fin, 0, 0, 0, 0, 75, 0)));
        // Clearing this table lets the single-row read below see only this refresh's change-OI
        // row.
        Ui.Sql("DELETE FROM NiftyChangeOI");

        await new NiftyOptionChain().LoadDataAsync();
        await new BankniftyOptionChain().LoadDataAsync();
        await new FinniftyOptionChain().LoadDataAsync();

        // NIFTY by hand: window 23100-25100; the put-only 24300 strike counts (its call side is empty).
        // Total PCR 271000/500000, intraday PCR 99000/55000, parameter (70000+30000+1000)-(10000+40000).
        Assert.Equal(new object?[] { "NIFTY 50", 24137.6, 1.8, 0.54, 51000.0, "Bullish", 24000.0, 24200.0 },
            Row("SELECT \"Index\", Value, IntradayPCR, TotalPCR, Parameter, Trend, Support, Resistance FROM Underlying WHERE \"Index\" = 'NIFTY 50'"));
        // The stored change-OI pair equals the two halves of the parameter: calls 10000+40000 =
        // 50000 and puts 70000+30000+1000 = 101000. The 26000 strike, outside the window, is left
        // out of both halves.
        Assert.Equal(new object?[] { 50000.0, 101000.0 }, Row("SELECT CEChangeOI, PEChangeOI FROM NiftyChangeOI"));
        // The three stored rows are 24000, 24200 and 24300; 26000 lies outside the window and
        // 24100 belongs to another expiry.
        Assert.Equal(3L, Ui.Sql("SELECT COUNT(*) FROM NiftyOptionChain"));
        // Time value is LTP minus intrinsic value. The 24000 call is 137.6 in the money, so 200 −
        // 137.6 = 62.4, while the out-of-the-money put keeps its whole 40. The call rose with
        // rising OI and the put fell with rising OI.
        Assert.Equal(new object?[] { 62.4, "Long Build-Up", 40.0, "Short Build-Up" },
            Row("SELECT CETimeValue, CEInterpretation, PETimeValue, PEInterpretation FROM NiftyOptionChain WHERE Strike = 24000"));
        // The 24300 put is 162.4 in the money, so 170 − 162.4 = 7.6. The missing call side is
        // stored as zero time value with Neutral.
        Assert.Equal(new object?[] { 0.0, "Neutral", 7.6, "Long Build-Up", 80000L },
            Row("SELECT CETimeValue, CEInterpretation, PETimeValue, PEInterpretation, PETotalOI FROM NiftyOptionChain WHERE Strike = 24300"));
        // CEDelta is stored as text, so it is parsed in the invariant culture; an in-the-money
        // call's delta lies between 0.5 and 1.
        var delta = double.Parse((string)Row("SELECT CEDelta FROM NiftyOptionChain WHERE Strike = 24000")[0]!, CultureInfo.InvariantCulture);
        Assert.InRange(delta, 0.5, 1);
        // The count of 41 matches one row every 50 points from 23100 to 25100 inclusive: 2000 / 50
        // + 1.
        Assert.Equal(41L, Ui.Sql("SELECT COUNT(*) FROM NiftyBarChart WHERE Strike BETWEEN 23100 AND 25100"));
        // A put-only strike still gets a bar-chart row, with zero call OI.
        Assert.Equal(new object?[] { 80000.0, 0.0 }, Row("SELECT PutOI, CallOI FROM NiftyBarChart WHERE Strike = 24300"));

        // Total PCR is (60000+20000+5000+1000) / (30000+80000+90000) = 86000/200000 = 0.43.
        // Intraday PCR is 71000/29000 ≈ 2.45. The parameter is 71000 − 28000 = 43000, which leaves
        // out the 56000 call's change of 1000.
        Assert.Equal(new object?[] { 52345.7, 2.45, 0.43, 43000.0, "Strong Bullish", 52000.0, 52500.0 },
            Row("SELECT Value, IntradayPCR, TotalPCR, Parameter, Trend, Support, Resistance FROM Underlying WHERE \"Index\" = 'BANKNIFTY'"));
        // Total PCR is 9050/21000 ≈ 0.43 and intraday PCR is 2300/1650 ≈ 1.39. The parameter is
        // 2300 − 1500 = 800, leaving out the 25000 call's change of 150.
        Assert.Equal(new object?[] { 23456.8, 1.39, 0.43, 800.0, "Bullish", 23400.0, 23500.0 },
            Row("SELECT Value, IntradayPCR, TotalPCR, Parameter, Trend, Support, Resistance FROM Underlying WHERE \"Index\" = 'FINNIFTY'"));
        // The 23400 call is 56.8 in the money, so 150 − 56.8 = 93.2. The 23500 put is 43.2 in the
        // money, so 130 − 43.2 = 86.8.
        Assert.Equal(new object?[] { 93.2, 86.8 }, Row("SELECT CETimeValue, (SELECT PETimeValue FROM FinniftyOptionChain WHERE Strike = 23500) FROM FinniftyOptionChain WHERE Strike = 23400"));
        // A put-only strike with zero OI, change and volume is still stored with its LTP.
        Assert.Equal(75.0, Ui.Sql("SELECT PELTP FROM FinniftyOptionChain WHERE Strike = 23600"));
    }

    [AvaloniaTheory]
    [InlineData("th-TH")]
    [InlineData("as-IN")]
    public async Task UnderANonEnglishMachineCultureEachIndexStillStoresItsExpiryAndHHmmTimes(string culture)
    {
        App.GlobalVariables.Niftyexpiry = App.GlobalVariables.Bankniftyexpiry = App.GlobalVariables.Finniftyexpiry =
            Expiry.ToString("dd-MMM-yy", CultureInfo.InvariantCulture);
        ServeNifty();
        Serve("BANKNIFTY", Record(52000, Side(52345.7, 30000, 8000, 100000, 14, 600, 45), null));
        Serve("FINNIFTY", Record(23400, Side(23456.8, 4000, 900, 20000, 13, 150, 12), null));
        foreach (var table in new[] { "NiftyOptionChain", "BankniftyOptionChain", "FinniftyOptionChain", "NiftyChangeOI", "BankniftyChangeOI", "FinniftyChangeOI" })
            Ui.Sql($"DELETE FROM {table}");
        var before = CultureInfo.CurrentCulture;
        // th-TH formats dates with the Thai Buddhist calendar by default, so any date text built
        // with the machine culture would carry a different year from the invariant expiry.
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            await new NiftyOptionChain().LoadDataAsync();
            await new BankniftyOptionChain().LoadDataAsync();
            await new FinniftyOptionChain().LoadDataAsync();
        }
        finally
        {
            // Restoring the culture in finally keeps a failed load from leaving the changed
            // culture on the thread for later tests.
            CultureInfo.CurrentCulture = before;
        }

        // Three NIFTY rows as in the previous test, plus one row each for the single-strike
        // chains.
        Assert.Equal(new object?[] { 3L, 1L, 1L }, Row("SELECT (SELECT COUNT(*) FROM NiftyOptionChain), " +
            "(SELECT COUNT(*) FROM BankniftyOptionChain), (SELECT COUNT(*) FROM FinniftyOptionChain)"));
        // One change-OI row per index, each with an HH:mm time in ASCII digits.
        Assert.Equal(3L, Ui.Sql("SELECT COUNT(*) FROM (SELECT Time FROM NiftyChangeOI UNION ALL SELECT Time FROM BankniftyChangeOI " +
            "UNION ALL SELECT Time FROM FinniftyChangeOI) WHERE Time GLOB '[0-2][0-9]:[0-5][0-9]'"));
    }

    [AvaloniaFact]
    public async Task AFailedDownloadFallsBackToTheLastSavedChainAndWithoutOneStoresNothing()
    {
        App.GlobalVariables.Niftyexpiry = Expiry.ToString("dd-MMM-yy", CultureInfo.InvariantCulture);
        ServeNifty();
        var loader = new NiftyOptionChain();
        // This first load succeeds and saves the response; the second load falls back to it once
        // the served file is gone.
        await loader.LoadDataAsync();
        File.Delete(Path.Combine(TestApp.NseData, "option-chain", "NIFTY.json"));
        // Underlying is emptied so the value asserted next can only come from the fallback load.
        Ui.Sql("DELETE FROM Underlying");

        await loader.LoadDataAsync();
        Assert.Equal(24137.6, Ui.Sql("SELECT Value FROM Underlying WHERE \"Index\" = 'NIFTY 50'"));

        var saved = Path.Combine(TestApp.Home, "config", "Selmetec Galdeto", "QuaroDor", "JSON");
        // With both saved copies removed, there is nothing left to fall back to.
        File.Delete(Path.Combine(saved, "responsenifty.json"));
        File.Delete(Path.Combine(saved, "responsenifty_backup.json"));
        Ui.Sql("DELETE FROM Underlying");
        await loader.LoadDataAsync();
        Assert.Equal(0L, Ui.Sql("SELECT COUNT(*) FROM Underlying"));
        var log = Path.Combine(TestApp.Home, "config", "Vendor Apps", "QuaroDor", "Logs", $"{DateTime.Today:dd-MMM-yy}.log");
        // The failure goes to today's log file, named with the dd-MMM-yy date.
        Assert.Contains("Error fetching Nifty NSE data", File.ReadAllText(log));
    }

    [AvaloniaFact]
    public async Task SectorDownloadWritesOneEntryPerServedIndex()
    {
        // Only these two index files are served, and the output is expected to hold exactly one
        // entry for each.
        File.WriteAllText(Path.Combine(TestApp.NseData, "indices", "NIFTY 50.json"), "{\"data\": [{\"pChange\": 0.8}]}");
        File.WriteAllText(Path.Combine(TestApp.NseData, "indices", "NIFTY AUTO.json"), "{\"data\": [{\"pChange\": -1.2}]}");

        await new EquityPerformance().LoadDataAsync();

        var file = Path.Combine(TestApp.Home, "config", "QuataVel", "Mimenex", "JSON", "equityperformance.json");
        using var json = JsonDocument.Parse(File.ReadAllText(file));
        // The served names map to keys as "NIFTY AUTO" → "AUTO" and "NIFTY 50" → "NIFTY50". The
        // keys are sorted because their order in the file is not asserted.
        Assert.Equal(["AUTO", "NIFTY50"], json.RootElement.EnumerateObject().Select(p => p.Name).Order());
        Assert.Equal(-1.2, json.RootElement.GetProperty("AUTO").GetProperty("data")[0].GetProperty("pChange").GetDouble());
    }

    [AvaloniaFact]
    public async Task SectorDownloadLeavesOutAnIndexThatAnswersAnErrorPage()
    {
        File.WriteAllText(Path.Combine(TestApp.NseData, "indices", "NIFTY 50.json"), "{\"data\": [{\"pChange\": 0.8}]}");
        // An HTML page cannot be parsed as JSON, so that index is expected to be missing while the
        // other still appears.
        File.WriteAllText(Path.Combine(TestApp.NseData, "indices", "NIFTY AUTO.json"), "<html><body>Access Denied</body></html>");

        await new EquityPerformance().LoadDataAsync();

        var file = Path.Combine(TestApp.Home, "config", "QuataVel", "Mimenex", "JSON", "equityperformance.json");
        using var json = JsonDocument.Parse(File.ReadAllText(file));
        Assert.Equal(["NIFTY50"], json.RootElement.EnumerateObject().Select(p => p.Name));
    }
}
