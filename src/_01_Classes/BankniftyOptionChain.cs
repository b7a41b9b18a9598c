/*
 * Downloads the BANKNIFTY option chain for the expiry held in App.GlobalVariables, falling back to
 * the last saved JSON copy when the download fails, and turns it into per-strike call and put
 * figures with Black-Scholes Greeks, put-call ratios, a trend label and support and resistance
 * strikes. LoadBankniftyData reads the JSON, ParseRecords builds a ParseResult, the strike window
 * is published to the globals, and PersistAsync writes four tables inside one SQLite transaction
 * before setting the global sentiment. A single-slot semaphore keeps runs from overlapping, so one
 * instance should serve every refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace QuaroDor._01_Classes
{
    /// <summary>
    /// Exposes the loader through IOptionChainLoader (Symbol plus LoadDataAsync), and IDisposable
    /// only to release the semaphore.
    /// </summary>
    public class BankniftyOptionChain : IOptionChainLoader, IDisposable
    {
        public string Symbol => "BANKNIFTY";

        /// <summary>
        /// Forwards to LoadBankniftyData. The task faults only when the global expiry string fails
        /// the exact format check; every later failure is logged inside and the task completes
        /// normally.
        /// </summary>
        public Task LoadDataAsync()
        {
            return LoadBankniftyData();
        }

        /// <summary>
        /// One strike of the selected expiry. Ce and Pe default to empty instances, so they are
        /// never null, and a side missing from the JSON stays all zeros.
        /// </summary>
        private sealed class OptionData
        {
            public int StrikePrice { get; init; }
            public double UnderlyingValue { get; init; }
            public string ExpiryDate { get; init; } = "Unknown";
            public OptionDetails Ce { get; init; } = new();
            public OptionDetails Pe { get; init; } = new();
        }

        /// <summary>
        /// Per-side figures for one strike. OI fields are the JSON doubles floored to int, Change
        /// is rounded to one decimal, and the four Greeks come from CalculateOptionGreeks.
        /// </summary>
        private sealed class OptionDetails
        {
            public int OpenInterest { get; init; }
            public int ChangeInOpenInterest { get; init; }
            public long Volume { get; init; }
            public double ImpliedVolatility { get; init; }
            public double LastPrice { get; init; }
            public double Change { get; init; }
            public double Delta { get; init; }
            public double Gamma { get; init; }
            public double Theta { get; init; }
            public double Vega { get; init; }
        }

        /// <summary>
        /// Holds one slot, so at most one LoadBankniftyData run owns the download, parse and save
        /// at a time.
        /// </summary>
        private readonly SemaphoreSlim _fetchLock = new(1, 1);

        public void Dispose()
        {
            _fetchLock.Dispose();
        }

        /// <summary>
        /// Runs one refresh cycle: validate the expiry, obtain JSON from the network or from disk,
        /// parse it, publish the strike bounds, and persist. The lock is taken at the start and
        /// released in the finally block on every path, including the early throw for a bad expiry.
        /// </summary>
        public async Task LoadBankniftyData()
        {
            // Prevent overlapping fetch/save cycles — if a refresh is still
            // running, skip this tick rather than racing on the DB.
            if (!await _fetchLock.WaitAsync(0))
            {
                AppLogger.Log("BANKNIFTY: previous refresh still running, skipping this tick.");
                return;
            }

            try
            {
                // Requires a two-digit year with an abbreviated month name, parsed with the
                // invariant culture, so month names must be English.
                if (!DateTime.TryParseExact(
                        App.GlobalVariables.Bankniftyexpiry,
                        "dd-MMM-yy",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var expiryDate))
                {
                    AppLogger.Log("Invalid Banknifty expiry format.");
                    // Sits outside the inner catch, so the exception reaches the caller after the
                    // finally block releases the lock.
                    throw new Exception("Invalid BankNifty expiry format.");
                }

                // Expands the year to four digits for the request query; the field keeps the last
                // value between runs.
                _formattedBankniftyExpiry = expiryDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
                try
                {
                    var url = $"https://www.nseindia.com/api/option-chain-v3?type=Indices&symbol=BANKNIFTY&expiry={_formattedBankniftyExpiry}";

                    // Files live under the user's roaming application-data folder; CreateDirectory
                    // does nothing if the folder already exists.
                    string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuataVel", "QuaroDor", "JSON");
                    Directory.CreateDirectory(appDataPath);

                    // The main file always holds the newest non-empty download, and the backup
                    // holds the copy that was there before it.
                    string jsonPath = Path.Combine(appDataPath, "responsebanknifty.json");
                    string backupPath = Path.Combine(appDataPath, "responsebanknifty_backup.json");

                    // === Step 1: Download or fallback ===
                    string bankniftyresponse;
                    try
                    {
                        // The shared NseHttpClient instance is used; any HTTP failure or empty
                        // body drops into the catch below and triggers the fallback.
                        bankniftyresponse = await NseHttpClient.Instance.GetStringAsync(url);

                        // An empty or whitespace body is treated as a failure, so it never
                        // overwrites the saved copy.
                        if (string.IsNullOrWhiteSpace(bankniftyresponse))
                            throw new Exception("Received empty response from NSE");

                        // Backup existing file before overwriting
                        if (File.Exists(jsonPath))
                            File.Copy(jsonPath, backupPath, overwrite: true);

                        // Save the new data
                        await File.WriteAllTextAsync(jsonPath, bankniftyresponse);
                    }
                    catch (Exception ex)
                    {
                        // A successful save followed by a failed parse is not undone, which is why
                        // the previous version is copied to the backup first.
                        AppLogger.LogError("Download failed", ex);

                        // Fallback: try to load local JSON
                        if (File.Exists(jsonPath))
                        {
                            // The main file is preferred because it is the newest data that was
                            // downloaded successfully.
                            bankniftyresponse = await File.ReadAllTextAsync(jsonPath);
                        }
                        else if (File.Exists(backupPath))
                        {
                            bankniftyresponse = await File.ReadAllTextAsync(backupPath);
                        }
                        else
                        {
                            // Rethrows into the outer catch, which logs the error and ends this
                            // tick without writing to the database.
                            throw; // No fallback available
                        }
                    }

                    // === Step 2: Parse and validate JSON ===
                    using var doc = JsonDocument.Parse(bankniftyresponse);
                    var root = doc.RootElement;

                    // GetProperty throws KeyNotFoundException when either level is missing; the
                    // outer catch logs it like any other parse error.
                    var bankniftyrecords = root.GetProperty("records").GetProperty("data");

                    // An empty data array is rejected here, so ParseRecords never sees an empty
                    // chain.
                    if (bankniftyrecords.GetArrayLength() == 0)
                    {
                        throw new Exception("No option chain data found");
                    }
                    // Parses the same global string again, this time with TryParse, to get the
                    // DateTime used both to filter records by expiry and as the expiry for the
                    // Greeks.
                    if (!DateTime.TryParse(App.GlobalVariables.Bankniftyexpiry, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime selectedExpiry))
                    {
                        throw new Exception("Invalid Banknifty expiry value.");
                    }

                    // Parsing is static and touches no shared state; only the two assignments and
                    // PersistAsync below have side effects.
                    var result = ParseRecords(bankniftyrecords, selectedExpiry);

                    // The bounds are published before saving, so other readers see the new window
                    // even if PersistAsync then fails and logs.
                    App.GlobalVariables.BankniftyLowerBound = result.LowerBound;
                    App.GlobalVariables.BankniftyUpperBound = result.UpperBound;

                    await PersistAsync(result);
                }
                catch (Exception e)
                {
                    // Catches download fallback exhaustion, JSON shape errors and the second
                    // expiry check, so a bad tick never faults the returned task.
                    AppLogger.LogError("Error fetching Banknifty NSE data: ", e);
                }
            }
            finally
            {
                _fetchLock.Release();
            }
        }

        /// <summary>
        /// Everything ParseRecords derives in one pass: the underlying price, a strike window of
        /// ±2000 around it, all parsed strikes, and summary statistics.
        /// </summary>
        private sealed class ParseResult
        {
            public double UnderlyingValue { get; init; }
            public int LowerBound { get; init; }
            public int UpperBound { get; init; }
            public List<OptionData> Items { get; init; } = new();
            /// <summary>
            /// Put OI divided by call OI over every strike of the expiry, rounded to 2 places; 0
            /// when call OI totals 0.
            /// </summary>
            public double TotalPcr { get; init; }
            /// <summary>
            /// Ratio of summed put to call change in OI over every strike; it can be negative
            /// because changes can be.
            /// </summary>
            public double IntradayPcr { get; init; }
            /// <summary>
            /// Bounded put change-in-OI minus bounded call change-in-OI; Trend is derived from it.
            /// </summary>
            public double Parameter { get; init; }
            public string Trend { get; init; } = "Sideways";
            /// <summary>
            /// Strike with the highest put OI inside the window; 0 if no strike there has positive
            /// put OI.
            /// </summary>
            public int StrongSupportStrike { get; init; }
            public int StrongResistanceStrike { get; init; }
        }

        /// <summary>
        /// Stands in for a missing CE or PE object, so the TryGetProperty calls below return false
        /// and yield zeros. Clone detaches it from the parsed document, which is never disposed.
        /// </summary>
        private static readonly JsonElement EmptyJson = JsonDocument.Parse("{}").RootElement.Clone();

        /// <summary>
        /// Makes two passes over the records: the first finds the underlying price, the second
        /// filters to the selected expiry, builds OptionData items and accumulates totals. A record
        /// that throws is logged and skipped, so one bad entry does not drop the whole chain.
        /// </summary>
        private static ParseResult ParseRecords(JsonElement bankniftyrecords, DateTime selectedExpiry)
        {
            double underlyingValue = 0;
            // Takes the underlying from the first record whose CE carries a numeric
            // underlyingValue, whatever its expiry; if none does it stays 0 and every Greek
            // becomes zero.
            foreach (var record in bankniftyrecords.EnumerateArray())
            {
                if (record.TryGetProperty("CE", out var ceElem) && ceElem.TryGetProperty("underlyingValue", out var uvElem) && uvElem.TryGetDouble(out var uv))
                {
                    underlyingValue = uv;
                    break;
                }
            }
            // Rounds the underlying down to a multiple of 100 and reaches 2000 either side.
            // Example: 48237.5 → 48200 → window 46200 to 50200, both ends included.
            var lowerBound = (int)(Math.Floor(underlyingValue / 100.0) * 100) - 2000;
            var upperBound = (int)(Math.Floor(underlyingValue / 100.0) * 100) + 2000;

            // Totals over every matching strike feed the PCRs; the bounded ones only count strikes
            // inside the window.
            double totalCallOi = 0;
            double totalPutOi = 0;
            double boundedCallChangeOi = 0;
            double boundedPutChangeOi = 0;
            double totalCallChangeOi = 0;
            double totalPutChangeOi = 0;
            int strongSupportStrike = 0;
            int strongResistanceStrike = 0;
            // Start at 0 so a strike is chosen only for positive OI; with equal maxima the first
            // strike in array order wins, since the comparison is strict.
            int maxPutOi = 0;
            int maxCallOi = 0;

            var items = new List<OptionData>();

            foreach (var record in bankniftyrecords.EnumerateArray())
            {
                try
                {
                    // Records without an expiry, with an empty or unparseable one, or for another
                    // expiry are skipped quietly; a non-string expiryDates makes GetString throw
                    // and the catch logs it.
                    if (!record.TryGetProperty("expiryDates", out var expiryElem))
                    {
                        continue;
                    }
                    var expiryText = expiryElem.GetString();
                    if (string.IsNullOrEmpty(expiryText))
                    {
                        continue;
                    }

                    DateTime expiryDate;
                    if (!DateTime.TryParse(expiryText, CultureInfo.InvariantCulture, DateTimeStyles.None, out expiryDate))
                    {
                        continue;
                    }

                    // Compares calendar dates only, ignoring any time component from either parse.
                    if (expiryDate.Date != selectedExpiry.Date)
                    {
                        continue;
                    }

                    // Strike must be a whole number that fits in Int32; a strike written as
                    // 48200.5 fails TryGetInt32 and the record is skipped.
                    if (!record.TryGetProperty("strikePrice", out var strikeElem) || !strikeElem.TryGetInt32(out var strikePrice))
                        continue;

                    var ce = record.TryGetProperty("CE", out var ceProp) ? ceProp : EmptyJson;
                    var pe = record.TryGetProperty("PE", out var peProp) ? peProp : EmptyJson;

                    // A failed TryGetProperty leaves its out element at default, whose ValueKind
                    // is Undefined; records with neither side are skipped, while a one-sided
                    // record is kept with zeros on the other side.
                    if (ceProp.ValueKind == JsonValueKind.Undefined && peProp.ValueKind == JsonValueKind.Undefined)
                        continue;

                    // Each field falls back to 0 when absent or non-numeric. OI and change are
                    // floored, so -12.5 becomes -13.
                    var callOi = ce.TryGetProperty("openInterest", out var ceOiElem) && ceOiElem.TryGetDouble(out var ceOiVal) ? (int)Math.Floor(ceOiVal) : 0;
                    var callChangeOi = ce.TryGetProperty("changeinOpenInterest", out var ceChgOiElem) && ceChgOiElem.TryGetDouble(out var ceChgOiVal) ? (int)Math.Floor(ceChgOiVal) : 0;
                    var callVolume = ce.TryGetProperty("totalTradedVolume", out var ceVolElem) && ceVolElem.TryGetDouble(out var ceVolVal) ? (long)Math.Floor(ceVolVal) : 0L;
                    var callIv = ce.TryGetProperty("impliedVolatility", out var ceIvElem) && ceIvElem.TryGetDouble(out var ceIvVal) ? ceIvVal : 0.0;
                    var callLtp = ce.TryGetProperty("lastPrice", out var ceLtpElem) && ceLtpElem.TryGetDouble(out var ceLtpVal) ? ceLtpVal : 0.0;
                    // Price change is rounded to one decimal before it is stored and before
                    // GetSentiment compares it with zero.
                    var callChange = ce.TryGetProperty("change", out var ceChgElem) && ceChgElem.TryGetDouble(out var ceChgVal) ? Math.Round(ceChgVal, 1) : 0.0;

                    var putOi = pe.TryGetProperty("openInterest", out var peOiElem) && peOiElem.TryGetDouble(out var peOiVal) ? (int)Math.Floor(peOiVal) : 0;
                    var putChangeOi = pe.TryGetProperty("changeinOpenInterest", out var peChgOiElem) && peChgOiElem.TryGetDouble(out var peChgOiVal) ? (int)Math.Floor(peChgOiVal) : 0;
                    var putVolume = pe.TryGetProperty("totalTradedVolume", out var peVolElem) && peVolElem.TryGetDouble(out var peVolVal) ? (long)Math.Floor(peVolVal) : 0L;
                    var putIv = pe.TryGetProperty("impliedVolatility", out var peIvElem) && peIvElem.TryGetDouble(out var peIvVal) ? peIvVal : 0.0;
                    var putLtp = pe.TryGetProperty("lastPrice", out var peLtpElem) && peLtpElem.TryGetDouble(out var peLtpVal) ? peLtpVal : 0.0;
                    var putChange = pe.TryGetProperty("change", out var peChgElem) && peChgElem.TryGetDouble(out var peChgVal) ? Math.Round(peChgVal, 1) : 0.0;

                    // Totals include every strike of the expiry, not just those inside the window.
                    totalPutOi += putOi;
                    totalCallOi += callOi;
                    totalPutChangeOi += putChangeOi;
                    totalCallChangeOi += callChangeOi;

                    // Inclusive on both ends, and the same test PersistAsync uses, so the bounded
                    // sums match the rows that get saved.
                    if (strikePrice >= lowerBound && strikePrice <= upperBound)
                    {
                        boundedPutChangeOi += putChangeOi;
                        boundedCallChangeOi += callChangeOi;

                        if (putOi > maxPutOi)
                        {
                            maxPutOi = putOi;
                            strongSupportStrike = strikePrice;
                        }
                        if (callOi > maxCallOi)
                        {
                            maxCallOi = callOi;
                            strongResistanceStrike = strikePrice;
                        }
                    }

                    // Greeks are computed for every strike, but only those inside the window are
                    // persisted later.
                    var ceGreeks = CalculateOptionGreeks(underlyingValue, strikePrice, callIv, selectedExpiry, true);
                    var peGreeks = CalculateOptionGreeks(underlyingValue, strikePrice, putIv, selectedExpiry, false);

                    // ExpiryDate keeps the raw JSON text; a side absent from the JSON gets an
                    // all-zero OptionDetails even though its Greeks were computed.
                    items.Add(new OptionData
                    {
                        StrikePrice = strikePrice,
                        ExpiryDate = expiryText,
                        UnderlyingValue = underlyingValue,
                        Ce = ceProp.ValueKind == JsonValueKind.Undefined ? new OptionDetails() : new OptionDetails
                        {
                            OpenInterest = callOi,
                            ChangeInOpenInterest = callChangeOi,
                            Volume = callVolume,
                            ImpliedVolatility = callIv,
                            LastPrice = callLtp,
                            Change = callChange,
                            Delta = ceGreeks.Delta,
                            Gamma = ceGreeks.Gamma,
                            Theta = ceGreeks.Theta,
                            Vega = ceGreeks.Vega
                        },
                        Pe = peProp.ValueKind == JsonValueKind.Undefined ? new OptionDetails() : new OptionDetails
                        {
                            OpenInterest = putOi,
                            ChangeInOpenInterest = putChangeOi,
                            Volume = putVolume,
                            ImpliedVolatility = putIv,
                            LastPrice = putLtp,
                            Change = putChange,
                            Delta = peGreeks.Delta,
                            Gamma = peGreeks.Gamma,
                            Theta = peGreeks.Theta,
                            Vega = peGreeks.Vega
                        }
                    });
                }
                catch (Exception e)
                {
                    AppLogger.LogError("Error processing record: ", e);
                }
            }

            // Example: put OI 150000 and call OI 100000 give 1.5.
            var totalPcr = totalCallOi > 0 ? Math.Round(totalPutOi / totalCallOi, 2) : 0.0;
            // Example: put change 30000 and call change -10000 give -3.0; a zero call change gives
            // 0 instead of dividing.
            var intradayPcr = totalCallChangeOi != 0 ? Math.Round(totalPutChangeOi / totalCallChangeOi, 2) : 0.0;
            var parameter = boundedPutChangeOi - boundedCallChangeOi;
            // Arms are checked in order, so 45000 matches Strong Bullish before Bullish. Exactly
            // ±20000 or ±40000 falls to the milder label, and 25000 is Bullish.
            var trend = parameter switch
            {
                > 40000 => "Strong Bullish",
                > 20000 => "Bullish",
                < -40000 => "Strong Bearish",
                < -20000 => "Bearish",
                _ => "Sideways"
            };

            return new ParseResult
            {
                UnderlyingValue = underlyingValue,
                LowerBound = lowerBound,
                UpperBound = upperBound,
                Items = items,
                TotalPcr = totalPcr,
                IntradayPcr = intradayPcr,
                Parameter = parameter,
                Trend = trend,
                StrongSupportStrike = strongSupportStrike,
                StrongResistanceStrike = strongResistanceStrike
            };
        }

        // Custom Black-Scholes Option Greeks Calculator for Accurate Greeks
        private sealed class OptionGreeks
        {
            /// <summary>
            /// Delta is unitless, Gamma per point of spot, Theta per calendar day, and Vega per one
            /// percentage point of volatility.
            /// </summary>
            public double Delta { get; init; }
            public double Gamma { get; init; }
            public double Theta { get; init; }
            public double Vega { get; init; }
        }

        /// <summary>
        /// Used as the continuously compounded annual rate r in d1 and in theta's discount term.
        /// </summary>
        private const double RiskFreeRate = 0.05333;

        /// <summary>
        /// Prices a European option on a non-dividend asset. Non-positive spot, strike or IV, or an
        /// expiry already past, returns all zeros instead of computing log or dividing by zero.
        /// </summary>
        private static OptionGreeks CalculateOptionGreeks(double spotPrice, double strikePrice, double impliedVolatility, DateTime expiryDate, bool isCall)
        {
            if (spotPrice <= 0 || strikePrice <= 0 || impliedVolatility <= 0)
                return new OptionGreeks();

            // Calculate Time to Expiry using exact closing time (3:30 PM)
            var expiryTime = expiryDate.Date.AddHours(15).AddMinutes(30);
            // Measured from the machine's local clock to 15:30 on the expiry date; during expiry
            // afternoon this is a fraction of a day and the Greeks grow sharply.
            var daysToExpiry = (expiryTime - DateTime.Now).TotalDays;
            if (daysToExpiry <= 0)
                return new OptionGreeks();

            // Years by calendar days: 7 days gives t ≈ 0.01918.
            var t = daysToExpiry / 365.0;
            // IV arrives as a percentage: 15 becomes 0.15.
            var sigma = impliedVolatility / 100.0;

            if (sigma <= 0) return new OptionGreeks();

            var sqrtT = Math.Sqrt(t);
            // Example: spot and strike equal, sigma 0.15, t 0.01918: d1 = (0.05333 + 0.01125) ×
            // 0.01918 / (0.15 × 0.1385) ≈ 0.0596.
            var d1 = (Math.Log(spotPrice / strikePrice) + (RiskFreeRate + sigma * sigma / 2) * t) / (sigma * sqrtT);
            var d2 = d1 - sigma * sqrtT;

            var nd1 = NormalPdf(d1);
            var nNd1 = NormalCdf(d1);
            var nNd2 = NormalCdf(d2);
            // N(-d2) is needed only for the put theta term.
            var nNnd2 = NormalCdf(-d2);

            // Put delta is call delta minus one, so it lies between -1 and 0.
            var delta = isCall ? nNd1 : (nNd1 - 1);
            // Gamma is the same formula for calls and puts.
            var gamma = nd1 / (spotPrice * sigma * sqrtT);
            var theta = -(spotPrice * nd1 * sigma) / (2 * sqrtT);
            // The rate term makes call theta more negative and offsets part of put theta.
            if (isCall)
            {
                theta -= RiskFreeRate * strikePrice * Math.Exp(-RiskFreeRate * t) * nNd2;
            }
            else
            {
                theta += RiskFreeRate * strikePrice * Math.Exp(-RiskFreeRate * t) * nNnd2;
            }
            // Converts annual decay to decay per calendar day.
            theta /= 365;

            // Scaled by 0.01 so vega is the price change per one-point move in IV, matching how IV
            // is quoted.
            var vega = spotPrice * nd1 * sqrtT * 0.01;

            // Rounding here matches the fixed formats used when the Greeks are written as text.
            return new OptionGreeks
            {
                Delta = Math.Round(delta, 4),
                Gamma = Math.Round(gamma, 6),
                Theta = Math.Round(theta, 4),
                Vega = Math.Round(vega, 4)
            };
        }

        private static double NormalPdf(double x) => Math.Exp(-0.5 * x * x) / Math.Sqrt(2 * Math.PI);

        /// <summary>
        /// Polynomial approximation in k = 1/(1 + 0.2316419x) for x ≥ 0. Negative inputs use N(x) =
        /// 1 − N(−x), which recurses once into the non-negative branch.
        /// </summary>
        private static double NormalCdf(double x)
        {
            if (x >= 0)
            {
                double k = 1.0 / (1.0 + 0.2316419 * x);
                return 1.0 - NormalPdf(x) * (0.319381530 * k + -0.356563782 * Math.Pow(k, 2) + 1.781477937 * Math.Pow(k, 3) + -1.821255978 * Math.Pow(k, 4) + 1.330274429 * Math.Pow(k, 5));
            }
            return 1.0 - NormalCdf(-x);
        }

        /// <summary>
        /// Saves only strikes inside the window. The four writes share one transaction, and
        /// sentiment is set only after a successful commit; any exception before Commit disposes
        /// the uncommitted transaction, which rolls it back, and is logged, not thrown.
        /// </summary>
        private async Task PersistAsync(ParseResult result)
        {
            try
            {
                // Applies the same inclusive window as ParseRecords, so the saved sums match
                // Parameter.
                var boundedItems = result.Items
                    .Where(o => o.StrikePrice >= result.LowerBound && o.StrikePrice <= result.UpperBound)
                    .ToList();

                await using var connection = GlobalDatabase.GetSqLiteConnection();
                await connection.OpenAsync();

                await using var transaction = connection.BeginTransaction();

                // Order within the transaction does not matter for correctness, since none of
                // these writes reads another's output.
                await SaveUnderlyingValueAsync(connection, transaction, result);
                await SaveChangeOiHistoryAsync(connection, transaction, boundedItems);
                await SaveBankniftyDataAsync(connection, transaction, boundedItems);
                await SaveBankniftyBarChartAsync(connection, transaction, boundedItems, result.LowerBound, result.UpperBound);

                transaction.Commit();

                // Runs after Commit, so the global sentiment never reflects a save that was rolled
                // back.
                UpdateSentiment(boundedItems);
            }
            catch (Exception e)
            {
                AppLogger.LogError("Error saving Banknifty data: ", e);
            }
        }

        /// <summary>
        /// Replaces the single BANKNIFTY row in Underlying. When the underlying is 0 nothing is
        /// deleted or inserted, so the previous row stays. Numbers go in as invariant-culture
        /// strings, so decimals always use a point.
        /// </summary>
        private static async Task SaveUnderlyingValueAsync(SqliteConnection connection, SqliteTransaction transaction, ParseResult result)
        {
            if (result.UnderlyingValue == 0)
            {
                AppLogger.Log("Warning: Retrieved underlying value is 0.0. Check data source.");
                return;
            }

            await using var deleteCmd = new SqliteCommand("DELETE FROM Underlying WHERE \"Index\" = 'BANKNIFTY'", connection, transaction);
            await deleteCmd.ExecuteNonQueryAsync();

            await using var insertCmd = new SqliteCommand("INSERT INTO Underlying (\"Index\", Value, IntradayPCR, TotalPCR, Parameter, Trend, Support, Resistance) VALUES ('BANKNIFTY', @Value, @IntradayPCR, @TotalPCR, @Parameter, @Trend, @Support, @Resistance)",
                connection, transaction);
            insertCmd.Parameters.AddWithValue("@Value", result.UnderlyingValue.ToString(CultureInfo.InvariantCulture));
            insertCmd.Parameters.AddWithValue("@IntradayPCR", result.IntradayPcr.ToString(CultureInfo.InvariantCulture));
            insertCmd.Parameters.AddWithValue("@TotalPCR", result.TotalPcr.ToString(CultureInfo.InvariantCulture));
            insertCmd.Parameters.AddWithValue("@Parameter", result.Parameter.ToString(CultureInfo.InvariantCulture));
            insertCmd.Parameters.AddWithValue("@Trend", result.Trend);
            insertCmd.Parameters.AddWithValue("@Support", result.StrongSupportStrike.ToString(CultureInfo.InvariantCulture));
            insertCmd.Parameters.AddWithValue("@Resistance", result.StrongResistanceStrike.ToString(CultureInfo.InvariantCulture));
            await insertCmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Appends one history row per successful run, stamped with the current India time as
        /// HH:mm; two runs in the same minute give two rows with the same Time.
        /// </summary>
        private static async Task SaveChangeOiHistoryAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyCollection<OptionData> boundedItems)
        {
            var indiaTimeZone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
            var indiaTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, indiaTimeZone);
            var indiaTimeOnly = indiaTime.ToString("HH:mm", CultureInfo.InvariantCulture);

            // Sums are over the bounded strikes only, matching the window used for Parameter.
            var totalCeChangeOi = boundedItems.Sum(o => (double)o.Ce.ChangeInOpenInterest);
            var totalPeChangeOi = boundedItems.Sum(o => (double)o.Pe.ChangeInOpenInterest);

            await using var insertCmd = new SqliteCommand(
                "INSERT INTO BankniftyChangeOI (Time, CEChangeOI, PEChangeOI) VALUES (@Time, @CEChangeOI, @PEChangeOI)",
                connection, transaction);
            insertCmd.Parameters.AddWithValue("@Time", indiaTimeOnly);
            insertCmd.Parameters.AddWithValue("@CEChangeOI", totalCeChangeOi.ToString(CultureInfo.InvariantCulture));
            insertCmd.Parameters.AddWithValue("@PEChangeOI", totalPeChangeOi.ToString(CultureInfo.InvariantCulture));
            await insertCmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Replaces the whole BankniftyOptionChain table with the bounded strikes. One command is
        /// built with typed parameters, and only their values change for each row.
        /// </summary>
        private static async Task SaveBankniftyDataAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<OptionData> boundedItems)
        {
            await using var deleteCmd = new SqliteCommand("DELETE FROM BankniftyOptionChain", connection, transaction);
            await deleteCmd.ExecuteNonQueryAsync();

            var sql = @"
            INSERT INTO BankniftyOptionChain 
                (Strike, CETimeValue, CELTP, CEChange, CEIV, CEChangeOI, CETotalOI, CEVolume, CEInterpretation, CEDelta, CEGamma, CETheta, CEVega,
                         PETimeValue, PELTP, PEChange, PEIV, PEChangeOI, PETotalOI, PEVolume, PEInterpretation, PEDelta, PEGamma, PETheta, PEVega)
            VALUES 
                (@Strike, @CETimeValue, @CELTP, @CEChange, @CEIV, @CEChangeOI, @CETotalOI, @CEVolume, @CEInterpretation, @CEDelta, @CEGamma, @CETheta, @CEVega,
                          @PETimeValue, @PELTP, @PEChange, @PEIV, @PEChangeOI, @PETotalOI, @PEVolume, @PEInterpretation, @PEDelta, @PEGamma, @PETheta, @PEVega)";

            await using var command = new SqliteCommand(sql, connection, transaction);

            var pStrike = command.Parameters.Add("@Strike", SqliteType.Integer);
            var pCeTimeValue = command.Parameters.Add("@CETimeValue", SqliteType.Real);
            var pCeLtp = command.Parameters.Add("@CELTP", SqliteType.Real);
            var pCeChange = command.Parameters.Add("@CEChange", SqliteType.Real);
            var pCeIv = command.Parameters.Add("@CEIV", SqliteType.Real);
            var pCeChangeOi = command.Parameters.Add("@CEChangeOI", SqliteType.Integer);
            var pCeTotalOi = command.Parameters.Add("@CETotalOI", SqliteType.Integer);
            var pCeVolume = command.Parameters.Add("@CEVolume", SqliteType.Integer);
            var pCeInterp = command.Parameters.Add("@CEInterpretation", SqliteType.Text);
            // Greeks go in as fixed-decimal text, while prices, IV and OI are numeric columns.
            var pCeDelta = command.Parameters.Add("@CEDelta", SqliteType.Text);
            var pCeGamma = command.Parameters.Add("@CEGamma", SqliteType.Text);
            var pCeTheta = command.Parameters.Add("@CETheta", SqliteType.Text);
            var pCeVega = command.Parameters.Add("@CEVega", SqliteType.Text);

            var pPeTimeValue = command.Parameters.Add("@PETimeValue", SqliteType.Real);
            var pPeLtp = command.Parameters.Add("@PELTP", SqliteType.Real);
            var pPeChange = command.Parameters.Add("@PEChange", SqliteType.Real);
            var pPeIv = command.Parameters.Add("@PEIV", SqliteType.Real);
            var pPeChangeOi = command.Parameters.Add("@PEChangeOI", SqliteType.Integer);
            var pPeTotalOi = command.Parameters.Add("@PETotalOI", SqliteType.Integer);
            var pPeVolume = command.Parameters.Add("@PEVolume", SqliteType.Integer);
            var pPeInterp = command.Parameters.Add("@PEInterpretation", SqliteType.Text);
            var pPeDelta = command.Parameters.Add("@PEDelta", SqliteType.Text);
            var pPeGamma = command.Parameters.Add("@PEGamma", SqliteType.Text);
            var pPeTheta = command.Parameters.Add("@PETheta", SqliteType.Text);
            var pPeVega = command.Parameters.Add("@PEVega", SqliteType.Text);

            foreach (var item in boundedItems)
            {
                pStrike.Value = item.StrikePrice;

                pCeLtp.Value = item.Ce.LastPrice;
                // Time value is LTP minus intrinsic value, floored at 0. Example: spot 48237.5,
                // strike 48000, call LTP 350 → intrinsic 237.5 → 112.5.
                var ceTimeValue = item.UnderlyingValue > item.StrikePrice ? item.Ce.LastPrice - (item.UnderlyingValue - item.StrikePrice) : item.Ce.LastPrice;
                pCeTimeValue.Value = Math.Round(Math.Max(ceTimeValue, 0), 2);
                pCeChange.Value = item.Ce.Change;
                pCeIv.Value = item.Ce.ImpliedVolatility;
                pCeChangeOi.Value = item.Ce.ChangeInOpenInterest;
                pCeTotalOi.Value = item.Ce.OpenInterest;
                pCeVolume.Value = item.Ce.Volume;
                // Labels each side from its own price change and OI change; see GetSentiment.
                pCeInterp.Value = GetSentiment(item.Ce.Change, item.Ce.ChangeInOpenInterest);
                pCeDelta.Value = item.Ce.Delta.ToString("0.0000", CultureInfo.InvariantCulture);
                pCeGamma.Value = item.Ce.Gamma.ToString("0.000000", CultureInfo.InvariantCulture);
                pCeTheta.Value = item.Ce.Theta.ToString("0.0000", CultureInfo.InvariantCulture);
                pCeVega.Value = item.Ce.Vega.ToString("0.0000", CultureInfo.InvariantCulture);

                pPeLtp.Value = item.Pe.LastPrice;
                // Mirror of the call case: intrinsic value applies only when the strike is above
                // spot.
                var peTimeValue = item.UnderlyingValue < item.StrikePrice ? item.Pe.LastPrice - (item.StrikePrice - item.UnderlyingValue) : item.Pe.LastPrice;
                pPeTimeValue.Value = Math.Round(Math.Max(peTimeValue, 0), 2);
                pPeChange.Value = item.Pe.Change;
                pPeIv.Value = item.Pe.ImpliedVolatility;
                pPeChangeOi.Value = item.Pe.ChangeInOpenInterest;
                pPeTotalOi.Value = item.Pe.OpenInterest;
                pPeVolume.Value = item.Pe.Volume;
                pPeInterp.Value = GetSentiment(item.Pe.Change, item.Pe.ChangeInOpenInterest);
                pPeDelta.Value = item.Pe.Delta.ToString("0.0000", CultureInfo.InvariantCulture);
                pPeGamma.Value = item.Pe.Gamma.ToString("0.000000", CultureInfo.InvariantCulture);
                pPeTheta.Value = item.Pe.Theta.ToString("0.0000", CultureInfo.InvariantCulture);
                pPeVega.Value = item.Pe.Vega.ToString("0.0000", CultureInfo.InvariantCulture);

                await command.ExecuteNonQueryAsync();
            }
        }

        private static void UpdateSentiment(IReadOnlyCollection<OptionData> boundedItems)
        {
            // Combines calls and puts into one OI change and one price change across the bounded
            // strikes; it is Bullish only when both are positive, Bearish only when both are
            // negative, and otherwise Neutral.
            var totalOiChange = boundedItems.Sum(o => (double)(o.Ce.ChangeInOpenInterest + o.Pe.ChangeInOpenInterest));
            var priceChange = boundedItems.Sum(o => o.Ce.Change + o.Pe.Change);
            var sentiment = priceChange > 0 && totalOiChange > 0 ? "Bullish" : priceChange < 0 && totalOiChange < 0 ? "Bearish" : "Neutral";
            App.GlobalVariables.BankniftySentiment = sentiment;
        }

        /// <summary>
        /// A zero price change or a zero OI change always falls through to Neutral, because each
        /// arm needs both signs to be strict.
        /// </summary>
        private static string GetSentiment(double priceChange, double changeOi) => priceChange switch
        {
            > 0 when changeOi > 0 => "Long Build-Up",
            < 0 when changeOi < 0 => "Long Unwinding",
            < 0 when changeOi > 0 => "Short Build-Up",
            > 0 when changeOi < 0 => "Short Covering",
            _ => "Neutral"
        };

        /// <summary>
        /// Upserts one row for every 100-point strike in the window, 41 rows for a ±2000 span, so
        /// the chart has a fixed set of strikes. Strikes absent from the chain get "0" for both OI
        /// values.
        /// </summary>
        private static async Task SaveBankniftyBarChartAsync(SqliteConnection connection, SqliteTransaction transaction,
            IReadOnlyList<OptionData> boundedItems, int lowerBound, int upperBound)
        {
            // ToDictionary throws if two bounded items share a strike; PersistAsync would log it
            // and roll back the transaction.
            var strikeLookup = boundedItems.ToDictionary(o => o.StrikePrice);

            // ON CONFLICT(Strike) relies on a unique constraint or key on Strike in
            // BankniftyBarChart.
            await using var insertCmd = new SqliteCommand(@"
            INSERT INTO BankniftyBarChart
                (Strike, PutOI, CallOI)
            VALUES
                (@Strike, @PutOI, @CallOI)
            ON CONFLICT(Strike) DO UPDATE SET
                PutOI = excluded.PutOI,
                CallOI = excluded.CallOI;",
                connection, transaction);

            insertCmd.Parameters.Add(new SqliteParameter("@Strike", System.Data.DbType.String));
            insertCmd.Parameters.Add(new SqliteParameter("@PutOI", System.Data.DbType.String));
            insertCmd.Parameters.Add(new SqliteParameter("@CallOI", System.Data.DbType.String));

            // Bounds are multiples of 100 whenever the underlying is non-zero, so each step lands
            // on a strike key that can be looked up.
            for (var strike = lowerBound; strike <= upperBound; strike += 100)
            {
                // On a miss, item is null and the null-conditional expressions below fall back to
                // "0".
                strikeLookup.TryGetValue(strike, out var item);

                insertCmd.Parameters["@Strike"].Value = strike.ToString();
                insertCmd.Parameters["@PutOI"].Value = item?.Pe.OpenInterest.ToString() ?? "0";
                insertCmd.Parameters["@CallOI"].Value = item?.Ce.OpenInterest.ToString() ?? "0";
                await insertCmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Four-digit-year expiry from the latest run, used to build the request query.
        /// </summary>
        private string? _formattedBankniftyExpiry;
    }
}
