/*
 * Downloads the FINNIFTY option chain for the expiry held in App.GlobalVariables.Finniftyexpiry,
 * falling back to the last saved JSON response when the download fails. It parses the rows for
 * that expiry into an immutable ParseResult, computing per-strike Black-Scholes Greeks, put-call
 * ratios, a trend label, and the support and resistance strikes within a ±1000-point window around
 * the at-the-money strike. It then writes the window's strikes to several SQLite tables in one
 * transaction and updates the shared global bounds and sentiment. A single-slot semaphore makes
 * overlapping refreshes skip instead of queueing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using MongoDB.Driver;
using static System.Math;
//Main data for Finnifty Derivatives

namespace QuaroDor._01_Classes
{
    /// <summary>
    /// Implements IOptionChainLoader for one index; each instance owns the semaphore and must be
    /// disposed to release it.
    /// </summary>
    public class FinniftyOptionChain : IOptionChainLoader, IDisposable
    {
        /// <summary>
        /// Set from the validated expiry on each refresh and used only to build the request query
        /// string.
        /// </summary>
        private string _formattedFinniftyExpiry;
        // Prevent overlapping fetches if the tick interval is shorter than the network round-trip.
        private readonly SemaphoreSlim _fetchLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Returned as the loader's symbol and matching the 'FINNIFTY' literals used in the URL and
        /// SQL below.
        /// </summary>
        public string Symbol => "FINNIFTY";
        /// <summary>
        /// Annual rate in decimal form, used as r in the d1 formula and the theta term.
        /// </summary>
        private const double RiskFreeRate = 0.0533; // 5.33%
        /// <summary>
        /// Cloned so the element outlives the temporary JsonDocument; it stands in for a missing CE
        /// or PE object so every TryGetProperty on it returns false and the field falls back to 0.
        /// </summary>
        private static readonly JsonElement EmptyJson = JsonDocument.Parse("{}").RootElement.Clone();

        /// <summary>
        /// Interface entry point that simply forwards to the index-specific loader.
        /// </summary>
        public Task LoadDataAsync() => LoadFinniftyData();
        public async Task LoadFinniftyData()
        {
            // A zero timeout returns false at once when a refresh holds the lock, so this tick is
            // dropped rather than queued behind the running one.
            if (!await _fetchLock.WaitAsync(0))
            {
                AppLogger.Log("FINNIFTY: previous refresh still running, skipping this tick.");
                return;
            }
            try
            {
            // Validation of date
            if (DateTime.TryParseExact(App.GlobalVariables.Finniftyexpiry, "dd-MMM-yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
            {
                // Converts the stored two-digit-year form to the four-digit-year form that the
                // request URL carries as its expiry parameter.
                _formattedFinniftyExpiry = parsedDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
            }
            else
            {
                AppLogger.Log("Invalid Finnifty expiry format.");
                // This throw sits outside the inner try, so it reaches the caller instead of being
                // logged and swallowed; the finally block still releases the lock.
                throw new Exception("Invalid Finnifty expiry format.");
            }

            try
            {
                // The symbol and expiry in the query decide which chain is returned; everything
                // else in the pipeline trusts that the payload matches them.
                string url = $"https://www.nseindia.com/api/option-chain-v3?type=Indices&symbol=FINNIFTY&expiry={_formattedFinniftyExpiry}";

                // The JSON cache lives under the user's roaming application data; CreateDirectory
                // does nothing if the folder already exists.
                string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuataVel", "QuaroDor", "JSON");
                Directory.CreateDirectory(baseDir);

                string jsonPath = Path.Combine(baseDir, "responsefinnifty.json");
                string backupPath = Path.Combine(baseDir, "responsefinnifty_backup.json");

                string finniftyresponse;

                try
                {
                    // STEP 1: Try downloading the live file from NSE
                    finniftyresponse = await NseHttpClient.Instance.GetStringAsync(url);

                    // A blank body is treated like a network failure so that it never overwrites
                    // the saved copy and instead sends control to the fallback branch.
                    if (string.IsNullOrWhiteSpace(finniftyresponse))
                    {
                        throw new Exception("Received empty response from NSE");
                    }

                    // STEP 2 (Safe Only If Download Success)
                    if (File.Exists(jsonPath))
                    {
                        // Done only after a good download, so the backup always holds the response
                        // before the current one and the overwrite cannot lose the last good file.
                        File.Copy(jsonPath, backupPath, true);
                    }

                    // The saved file is rewritten on every successful download and becomes the
                    // fallback source for later failed ticks.
                    await File.WriteAllTextAsync(jsonPath, finniftyresponse);
                }
                catch (Exception ex)
                {
                    AppLogger.LogError("Download failed", ex);

                    // STEP 3: If download failed, try local JSON
                    if (File.Exists(jsonPath))
                    {
                        // Any earlier successful download leaves this file in place, so in
                        // practice the backup is read only when the primary file has been deleted.
                        finniftyresponse = await File.ReadAllTextAsync(jsonPath);
                    }
                    // STEP 4: If JSON also unavailable, use backup
                    else if (File.Exists(backupPath))
                    {
                        finniftyresponse = await File.ReadAllTextAsync(backupPath);
                    }
                    else
                    {
                        // Rethrowing lands in the outer catch below, which logs it; globals and
                        // database keep their previous values.
                        throw; // No fallback available
                    }
                }

                using JsonDocument doc = JsonDocument.Parse(finniftyresponse);
                // GetProperty throws when records or data is missing, which the outer catch logs,
                // leaving all stored state unchanged.
                JsonElement recordsElement = doc.RootElement.GetProperty("records");
                JsonElement finniftyrecords = recordsElement.GetProperty("data");

                if (finniftyrecords.GetArrayLength() == 0)
                {
                    throw new Exception("No option chain data found");
                }

                // A second parse of the same global gives the DateTime used both to filter rows by
                // expiry and as the settlement date for the Greeks.
                if (!DateTime.TryParse(App.GlobalVariables.Finniftyexpiry, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime selectedExpiry))
                {
                    throw new Exception("Invalid Finnifty expiry value.");
                }

                // Parsing has no side effects; all writes happen after it returns, so a parse that
                // yields no usable rows still produces a result with zero totals.
                var result = ParseRecords(finniftyrecords, selectedExpiry);

                App.GlobalVariables.FinniftyLowerBound = result.LowerBound;
                // The bounds are published before persistence, so they update even if the database
                // writes later fail.
                App.GlobalVariables.FinniftyUpperBound = result.UpperBound;

                // PersistAsync catches its own exceptions, so a database failure is logged there
                // and not here.
                await PersistAsync(result);
            }
            catch (Exception ex)
            {
                // Catches download-fallback failures, JSON shape errors, an empty data array and
                // an unparseable expiry; all of them end the tick with nothing saved.
                AppLogger.LogError("Error fetching Finnifty NSE data: ", ex);
            }
            }
            finally
            {
                _fetchLock.Release();
            }
        }

        // ────────────────────────────────────────────────
        // Pure parse stage: raw NSE JSON -> immutable result snapshot.
        // ────────────────────────────────────────────────
        private static ParseResult ParseRecords(JsonElement finniftyrecords, DateTime selectedExpiry)
        {
            // --- Determine underlying value from any strike row ---
            double underlyingValue = 0;
            // The first row whose CE carries a numeric underlyingValue supplies the spot price; if
            // no row has one it stays 0, giving a -1000..1000 window, zero Greeks and a skipped
            // Underlying save.
            foreach (var rec in finniftyrecords.EnumerateArray())
            {
                if (rec.TryGetProperty("CE", out var ce) &&
                    ce.TryGetProperty("underlyingValue", out var uv) && uv.TryGetDouble(out var val))
                {
                    underlyingValue = val;
                    break;
                }
            }

            // ±1000 window (50-step) around ATM.
            int lowerBound = (int)Floor(underlyingValue / 50) * 50 - 1000;
            // Example: spot 23,437.6 → Floor(468.752) = 468 → 23,400, so the window runs from
            // 22,400 to 24,400 inclusive.
            int upperBound = (int)Floor(underlyingValue / 50) * 50 + 1000;

            // --- Aggregated metrics ---
            double totalCallOI = 0, totalPutOI = 0, totalCallChangeOI = 0, totalPutChangeOI = 0;
            // Window-only change-OI sums; these feed the Parameter value and the trend label.
            double boundedPutChangeOI = 0, boundedCallChangeOI = 0;
            // Strikes with the highest call OI (resistance) and put OI (support) inside the
            // window; they stay 0 if every windowed OI is 0.
            double strongResistanceStrike = 0, strongSupportStrike = 0;
            double maxPutOI = 0, maxCallOI = 0;

            // --- Bounded data used by persistence stage ---
            var items = new List<OptionData>();

            // Second pass over every row; rows for other expiries or with bad fields are skipped
            // one at a time.
            foreach (JsonElement item in finniftyrecords.EnumerateArray())
            {
                // The per-row try means one malformed row (for example a non-string expiryDates,
                // where GetString throws) is logged and dropped while the rest are still
                // processed.
                try
                {
                    // --- Expiry filter ---
                    if (!item.TryGetProperty("expiryDates", out var expiryDatesProp) ||
                        string.IsNullOrEmpty(expiryDatesProp.GetString()))
                    {
                        // Rows without an expiry string cannot be matched to the selected expiry,
                        // so they are ignored.
                        continue;
                    }

                    string expiryDate = expiryDatesProp.GetString();
                    if (!DateTime.TryParse(expiryDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
                        continue;
                    // Only the calendar date is compared, so any time component in either value
                    // has no effect.
                    if (parsedDate.Date != selectedExpiry.Date)
                        continue;

                    // --- Strike price ---
                    if (!item.TryGetProperty("strikePrice", out var strikeProp) ||
                        !strikeProp.TryGetInt32(out int currentStrikePrice))
                    {
                        // Strikes must be whole numbers; a fractional or missing strikePrice skips
                        // the row.
                        continue;
                    }

                    // The out variables ce and pe keep their default (Undefined) kind when the
                    // property is absent, which the check below relies on.
                    var ceData = item.TryGetProperty("CE", out var ce) ? ce : EmptyJson;
                    var peData = item.TryGetProperty("PE", out var pe) ? pe : EmptyJson;

                    // A row with neither leg is skipped; a row with one leg is kept and the
                    // missing leg's fields all become 0.
                    if (ce.ValueKind == JsonValueKind.Undefined && pe.ValueKind == JsonValueKind.Undefined)
                        continue;

                    // --- CE raw fields ---
                    int callOI = ceData.TryGetProperty("openInterest", out var ceOIProp) && ceOIProp.TryGetDouble(out var ceOIVal)
                        ? (int)Floor(ceOIVal) : 0;

                    // Floor rounds toward negative infinity, so a change of -12.5 becomes -13, not
                    // -12.
                    int callChangeOI = ceData.TryGetProperty("changeinOpenInterest", out var ceCOIProp) && ceCOIProp.TryGetDouble(out var ceCOIVal)
                        ? (int)Floor(ceCOIVal) : 0;

                    long callVolume = ceData.TryGetProperty("totalTradedVolume", out var ceVProp) && ceVProp.TryGetDouble(out var ceVVal)
                        ? (long)Floor(ceVVal) : 0;

                    double callIV = ceData.TryGetProperty("impliedVolatility", out var ceIVProp) && ceIVProp.TryGetDouble(out var ceIVVal)
                        ? ceIVVal : 0;

                    double callLastPrice = ceData.TryGetProperty("lastPrice", out var ceLPProp) && ceLPProp.TryGetDouble(out var ceLPVal)
                        ? ceLPVal : 0;

                    // Price change is rounded to one decimal place before it feeds GetSentiment
                    // and the stored rows.
                    double callChange = ceData.TryGetProperty("change", out var ceChProp) && ceChProp.TryGetDouble(out var ceChVal)
                        ? Round(ceChVal, 1) : 0;

                    // --- PE raw fields ---
                    int putOI = peData.TryGetProperty("openInterest", out var peOIProp) && peOIProp.TryGetDouble(out var peOIVal)
                        ? (int)Floor(peOIVal) : 0;

                    int putChangeOI = peData.TryGetProperty("changeinOpenInterest", out var peCOIProp) && peCOIProp.TryGetDouble(out var peCOIVal)
                        ? (int)Floor(peCOIVal) : 0;

                    long putVolume = peData.TryGetProperty("totalTradedVolume", out var peVProp) && peVProp.TryGetDouble(out var peVVal)
                        ? (long)Floor(peVVal) : 0;

                    double putIV = peData.TryGetProperty("impliedVolatility", out var peIVProp) && peIVProp.TryGetDouble(out var peIVVal)
                        ? peIVVal : 0;

                    double putLastPrice = peData.TryGetProperty("lastPrice", out var peLPProp) && peLPProp.TryGetDouble(out var peLPVal)
                        ? peLPVal : 0;

                    double putChange = peData.TryGetProperty("change", out var peChProp) && peChProp.TryGetDouble(out var peChVal)
                        ? Round(peChVal, 1) : 0;

                    // --- Aggregates (full-expiry) ---
                    totalCallOI += callOI;
                    // Full-expiry totals include every strike for the selected expiry, not just
                    // the window, and drive both PCR values.
                    totalPutOI  += putOI;
                    totalPutChangeOI  += putChangeOI;
                    totalCallChangeOI += callChangeOI;

                    // --- Aggregates (±1000 window) for parameter calculation ---
                    if (currentStrikePrice >= lowerBound && currentStrikePrice <= upperBound)
                    {
                        // Only strikes inside the window contribute to Parameter, so far
                        // out-of-the-money activity does not move the trend.
                        boundedPutChangeOI += putChangeOI;
                        boundedCallChangeOI += callChangeOI;

                        // The strict comparison keeps the first strike reached when two strikes
                        // tie on OI.
                        if (callOI > maxCallOI)
                        {
                            maxCallOI = callOI;
                            strongResistanceStrike = currentStrikePrice;
                        }
                        if (putOI > maxPutOI)
                        {
                            maxPutOI = putOI;
                            strongSupportStrike = currentStrikePrice;
                        }
                    }

                    // --- OptionGreeks from Black-Scholes ---
                    var callGreeks = CalculateOptionGreeks(underlyingValue, currentStrikePrice, callIV, selectedExpiry, isCall: true);
                    // Each leg uses its own IV; a leg with IV 0 (including a missing leg) gets
                    // all-zero Greeks.
                    var putGreeks  = CalculateOptionGreeks(underlyingValue, currentStrikePrice, putIV,  selectedExpiry, isCall: false);

                    // Every matching strike is kept here; PersistAsync trims the list to the
                    // window before saving.
                    items.Add(new OptionData
                    {
                        StrikePrice     = currentStrikePrice,
                        ExpiryDate      = expiryDate,
                        UnderlyingValue = underlyingValue,
                        Ce = new OptionDetails
                        {
                            OpenInterest          = callOI,
                            ChangeInOpenInterest  = callChangeOI,
                            Volume                = callVolume,
                            ImpliedVolatility     = callIV,
                            LastPrice             = callLastPrice,
                            Change                = callChange,
                            Delta                 = callGreeks.Delta,
                            Gamma                 = callGreeks.Gamma,
                            Theta                 = callGreeks.Theta,
                            Vega                  = callGreeks.Vega
                        },
                        Pe = new OptionDetails
                        {
                            OpenInterest          = putOI,
                            ChangeInOpenInterest  = putChangeOI,
                            Volume                = putVolume,
                            ImpliedVolatility     = putIV,
                            LastPrice             = putLastPrice,
                            Change                = putChange,
                            Delta                 = putGreeks.Delta,
                            Gamma                 = putGreeks.Gamma,
                            Theta                 = putGreeks.Theta,
                            Vega                  = putGreeks.Vega
                        }
                    });
                }
                catch (Exception ex)
                {
                    // A failed row is absent from Items and from all totals, so the remaining rows
                    // still produce a result.
                    AppLogger.LogError("Error processing record: ", ex);
                }
            }

            // --- Derived ratios & parameter heuristic ---
            double totalPcr = totalCallOI > 0 ? Round(totalPutOI / totalCallOI, 2) : 0;
            // Example: put OI 150,000 and call OI 120,000 give 1.25. Intraday PCR tests != 0
            // because change-OI can be negative, so its ratio can also be negative.
            double intradayPcr = totalCallChangeOI != 0 ? Round(totalPutChangeOI / totalCallChangeOI, 2) : 0;
            // Example: windowed put change-OI 2,300 minus call change-OI 1,100 gives 1,200.
            double parameter = boundedPutChangeOI - boundedCallChangeOI;

            // With the thresholds below, 1,200 maps to Strong Bullish, 700 to Bullish and -600 to
            // Bearish, while exactly 500 or -500 falls through to Sideways.
            string trend =
                parameter > 1000  ? "Strong Bullish"  :
                parameter > 500   ? "Bullish"         :
                parameter < -1000 ? "Strong Bearish"  :
                parameter < -500  ? "Bearish"         : "Sideways";

            // Support and resistance are cast to int for storage; they hold whole strikes because
            // they were copied from int strike prices.
            return new ParseResult
            {
                UnderlyingValue = underlyingValue,
                LowerBound      = lowerBound,
                UpperBound      = upperBound,
                Items           = items,
                TotalPcr        = totalPcr,
                IntradayPcr     = intradayPcr,
                Parameter       = parameter,
                Trend           = trend,
                StrongSupportStrike   = (int)strongSupportStrike,
                StrongResistanceStrike = (int)strongResistanceStrike
            };
        }

        // ────────────────────────────────────────────────
        // Async persistence stage — underlying value, change-OI history,
        // option chain, sentiment.
        // ────────────────────────────────────────────────
        private async Task PersistAsync(ParseResult result)
        {
            // Any failure is logged here; the undisposed, uncommitted transaction is rolled back
            // when disposed, so no table is left half-written.
            try
            {
                // Bounded subset used by the option-chain upsert.
                var boundedItems = result.Items
                    .Where(o => o.StrikePrice >= result.LowerBound && o.StrikePrice <= result.UpperBound)
                    .ToList();

                // All four saves share this connection and transaction, so together they apply
                // fully or not at all.
                await using var connection = GlobalDatabase.GetSqLiteConnection();
                await connection.OpenAsync();
                await using var transaction = connection.BeginTransaction();

                // Skips silently (after a log line) when the spot is 0; the other three saves
                // still run.
                await SaveUnderlyingValueAsync(connection, transaction, result);
                await SaveChangeOiHistoryAsync(connection, transaction, boundedItems);
                await SaveFinniftyDataAsync(connection, transaction, boundedItems);
                // Receives the bounds separately because it writes a row for every 50-point strike
                // in the window, including strikes with no data.
                await SaveFinniftyBarChartAsync(connection, transaction, boundedItems, result.LowerBound, result.UpperBound);

                // Committing before UpdateSentiment means a failed save leaves the previous global
                // sentiment in place.
                transaction.Commit();

                // Uses the same windowed rows that were saved, so the global sentiment matches the
                // stored chain.
                UpdateSentiment(boundedItems);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Error saving Finnifty data: ", ex);
            }
        }

        private static async Task SaveUnderlyingValueAsync(SqliteConnection connection, SqliteTransaction transaction, ParseResult result)
        {
            // A zero spot means no row supplied underlyingValue; keeping the old row is preferred
            // to storing a meaningless one.
            if (result.UnderlyingValue == 0)
            {
                AppLogger.Log("Warning: Retrieved underlying value is 0.0. Check data source.");
                return;
            }

            // Delete-then-insert keeps a single FINNIFTY row; Index is quoted because INDEX is an
            // SQL keyword.
            await using (var deleteCmd = new SqliteCommand("DELETE FROM Underlying WHERE \"Index\" = 'FINNIFTY'", connection, transaction))
            {
                await deleteCmd.ExecuteNonQueryAsync();
            }

            await using (var insertCmd = new SqliteCommand(
                "INSERT INTO Underlying (\"Index\", Value, IntradayPCR, TotalPCR, Parameter, Trend, Support, Resistance) " +
                "VALUES ('FINNIFTY', @Value, @IntradayPCR, @TotalPCR, @Parameter, @Trend, @Support, @Resistance)",
                connection, transaction))
            {
                // Values are bound as invariant-culture strings so the decimal separator is always
                // a period regardless of the machine locale.
                insertCmd.Parameters.AddWithValue("@Value",       result.UnderlyingValue.ToString(CultureInfo.InvariantCulture));
                insertCmd.Parameters.AddWithValue("@IntradayPCR", result.IntradayPcr.ToString(CultureInfo.InvariantCulture));
                insertCmd.Parameters.AddWithValue("@TotalPCR",    result.TotalPcr.ToString(CultureInfo.InvariantCulture));
                insertCmd.Parameters.AddWithValue("@Parameter",   result.Parameter.ToString(CultureInfo.InvariantCulture));
                insertCmd.Parameters.AddWithValue("@Trend",       result.Trend);
                insertCmd.Parameters.AddWithValue("@Support",     result.StrongSupportStrike.ToString(CultureInfo.InvariantCulture));
                insertCmd.Parameters.AddWithValue("@Resistance",  result.StrongResistanceStrike.ToString(CultureInfo.InvariantCulture));

                await insertCmd.ExecuteNonQueryAsync();
            }
        }

        private static async Task SaveChangeOiHistoryAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyCollection<OptionData> boundedItems)
        {
            // Uses a Windows time-zone ID; if the lookup throws, the exception aborts the whole
            // transaction in PersistAsync.
            var istZone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
            DateTime currentIST = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, istZone);
            // Only hours and minutes are stored, so each successful refresh appends one row
            // stamped with the Indian clock time and no date.
            string currentTimeIST = currentIST.ToString("HH:mm", CultureInfo.InvariantCulture);

            // Window-wide sums of change-OI per leg; they add up the same windowed rows as the
            // bounded sums in ParseRecords.
            double finalCallOI_Bounded = boundedItems.Sum(o => o.Ce.ChangeInOpenInterest);
            double finalPutOI_Bounded  = boundedItems.Sum(o => o.Pe.ChangeInOpenInterest);

            await using var insertCmd = new SqliteCommand(
                "INSERT INTO FinniftyChangeOI (Time, CEChangeOI, PEChangeOI) VALUES (@Time, @CEChangeOI, @PEChangeOI)",
                connection, transaction);
            insertCmd.Parameters.AddWithValue("@Time",      currentTimeIST);
            insertCmd.Parameters.AddWithValue("@CEChangeOI", finalCallOI_Bounded.ToString(CultureInfo.InvariantCulture));
            insertCmd.Parameters.AddWithValue("@PEChangeOI", finalPutOI_Bounded.ToString(CultureInfo.InvariantCulture));
            await insertCmd.ExecuteNonQueryAsync();
        }

        private static async Task SaveFinniftyDataAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<OptionData> boundedItems)
        {
            // The table is cleared before inserting, so afterwards it holds exactly the current
            // window's strikes.
            await using (var deleteCmd = new SqliteCommand("DELETE FROM FinniftyOptionChain", connection, transaction))
            {
                await deleteCmd.ExecuteNonQueryAsync();
            }

            await using var command = new SqliteCommand(@"
            INSERT INTO FinniftyOptionChain 
                (Strike, CETimeValue, CELTP, CEChange, CEIV, CEChangeOI, CETotalOI, CEVolume, CEInterpretation, CEDelta, CEGamma, CETheta, CEVega,
                        PETimeValue, PELTP, PEChange, PEIV, PEChangeOI, PETotalOI, PEVolume, PEInterpretation, PEDelta, PEGamma, PETheta, PEVega)
            VALUES 
                (@Strike, @CETimeValue, @CELTP, @CEChange, @CEIV, @CEChangeOI, @CETotalOI, @CEVolume, @CEInterpretation, @CEDelta, @CEGamma, @CETheta, @CEVega,
                          @PETimeValue, @PELTP, @PEChange, @PEIV, @PEChangeOI, @PETotalOI, @PEVolume, @PEInterpretation, @PEDelta, @PEGamma, @PETheta, @PEVega)",
                connection, transaction);

            // Parameters are created once and their values reassigned for each strike, so one
            // prepared statement serves every insert.
            var pStrike       = command.Parameters.Add("@Strike",            SqliteType.Integer);
            var pCeTimeValue  = command.Parameters.Add("@CETimeValue",       SqliteType.Real);
            var pCeLtp        = command.Parameters.Add("@CELTP",             SqliteType.Real);
            var pCeChange     = command.Parameters.Add("@CEChange",          SqliteType.Real);
            var pCeIv         = command.Parameters.Add("@CEIV",              SqliteType.Real);
            var pCeChangeOi   = command.Parameters.Add("@CEChangeOI",        SqliteType.Integer);
            var pCeTotalOi    = command.Parameters.Add("@CETotalOI",         SqliteType.Integer);
            var pCeVolume     = command.Parameters.Add("@CEVolume",          SqliteType.Integer);
            var pCeInterp     = command.Parameters.Add("@CEInterpretation",  SqliteType.Text);
            // Greeks are bound as fixed-decimal invariant text (four places, six for gamma), not
            // as REAL values.
            var pCeDelta      = command.Parameters.Add("@CEDelta",           SqliteType.Text);
            var pCeGamma      = command.Parameters.Add("@CEGamma",           SqliteType.Text);
            var pCeTheta      = command.Parameters.Add("@CETheta",           SqliteType.Text);
            var pCeVega       = command.Parameters.Add("@CEVega",            SqliteType.Text);
            var pPeTimeValue  = command.Parameters.Add("@PETimeValue",       SqliteType.Real);
            var pPeLtp        = command.Parameters.Add("@PELTP",             SqliteType.Real);
            var pPeChange     = command.Parameters.Add("@PEChange",          SqliteType.Real);
            var pPeIv         = command.Parameters.Add("@PEIV",              SqliteType.Real);
            var pPeChangeOi   = command.Parameters.Add("@PEChangeOI",        SqliteType.Integer);
            var pPeTotalOi    = command.Parameters.Add("@PETotalOI",         SqliteType.Integer);
            var pPeVolume     = command.Parameters.Add("@PEVolume",          SqliteType.Integer);
            var pPeInterp     = command.Parameters.Add("@PEInterpretation",  SqliteType.Text);
            var pPeDelta      = command.Parameters.Add("@PEDelta",           SqliteType.Text);
            var pPeGamma      = command.Parameters.Add("@PEGamma",           SqliteType.Text);
            var pPeTheta      = command.Parameters.Add("@PETheta",           SqliteType.Text);
            var pPeVega       = command.Parameters.Add("@PEVega",            SqliteType.Text);

            foreach (var item in boundedItems)
            {
                pStrike.Value      = item.StrikePrice;

                pCeLtp.Value       = item.Ce.LastPrice;
                // Call time value is the premium minus intrinsic value. Example: spot 23,437.6,
                // strike 23,300, LTP 210.5 → intrinsic 137.6 → 72.9. Out of the money it equals
                // the LTP.
                double ceTimeValue = item.UnderlyingValue > item.StrikePrice
                    ? item.Ce.LastPrice - (item.UnderlyingValue - item.StrikePrice)
                    : item.Ce.LastPrice;
                // Clamped at 0 so a stale price below intrinsic value never stores a negative time
                // value.
                pCeTimeValue.Value = Round(Max(ceTimeValue, 0), 2);
                pCeChange.Value    = item.Ce.Change;
                pCeIv.Value        = item.Ce.ImpliedVolatility;
                pCeChangeOi.Value  = item.Ce.ChangeInOpenInterest;
                pCeTotalOi.Value   = item.Ce.OpenInterest;
                pCeVolume.Value    = item.Ce.Volume;
                // Labels the leg from the sign pair of price change and change-OI; see
                // GetSentiment.
                pCeInterp.Value    = GetSentiment(item.Ce.Change, item.Ce.ChangeInOpenInterest);

                pCeDelta.Value     = item.Ce.Delta.ToString("0.0000", CultureInfo.InvariantCulture);
                pCeGamma.Value     = item.Ce.Gamma.ToString("0.000000", CultureInfo.InvariantCulture);
                pCeTheta.Value     = item.Ce.Theta.ToString("0.0000", CultureInfo.InvariantCulture);
                pCeVega.Value      = item.Ce.Vega.ToString("0.0000", CultureInfo.InvariantCulture);

                pPeLtp.Value       = item.Pe.LastPrice;
                // Put intrinsic value applies only when the strike is above spot. Example: strike
                // 23,500, spot 23,437.6, LTP 120 → intrinsic 62.4 → 57.6.
                double peTimeValue = item.UnderlyingValue < item.StrikePrice
                    ? item.Pe.LastPrice - (item.StrikePrice - item.UnderlyingValue)
                    : item.Pe.LastPrice;
                pPeTimeValue.Value = Round(Max(peTimeValue, 0), 2);
                pPeChange.Value    = item.Pe.Change;
                pPeIv.Value        = item.Pe.ImpliedVolatility;
                pPeChangeOi.Value  = item.Pe.ChangeInOpenInterest;
                pPeTotalOi.Value   = item.Pe.OpenInterest;
                pPeVolume.Value    = item.Pe.Volume;
                pPeInterp.Value    = GetSentiment(item.Pe.Change, item.Pe.ChangeInOpenInterest);

                pPeDelta.Value     = item.Pe.Delta.ToString("0.0000", CultureInfo.InvariantCulture);
                pPeGamma.Value     = item.Pe.Gamma.ToString("0.000000", CultureInfo.InvariantCulture);
                pPeTheta.Value     = item.Pe.Theta.ToString("0.0000", CultureInfo.InvariantCulture);
                pPeVega.Value      = item.Pe.Vega.ToString("0.0000", CultureInfo.InvariantCulture);

                // One insert per windowed strike, all inside the caller's transaction.
                await command.ExecuteNonQueryAsync();
            }
        }

        private static void UpdateSentiment(IReadOnlyCollection<OptionData> boundedItems)
        {
            // Adds both legs together. Example: a net change-OI of +4,000 with a net price change
            // of +3.2 gives Bullish; if either sum is 0 or their signs differ, the result is
            // Neutral.
            double totalChangeInOi  = boundedItems.Sum(o => o.Ce.ChangeInOpenInterest + o.Pe.ChangeInOpenInterest);
            double totalPriceChange = boundedItems.Sum(o => o.Ce.Change + o.Pe.Change);

            string marketSentiment;
            if (totalPriceChange > 0 && totalChangeInOi > 0)
                marketSentiment = "Bullish";
            else if (totalPriceChange < 0 && totalChangeInOi < 0)
                marketSentiment = "Bearish";
            else
                marketSentiment = "Neutral";

            // Shared global read elsewhere in the app; it is written only after a successful
            // commit.
            App.GlobalVariables.FinniftySentiment = marketSentiment;
        }

        private static string GetSentiment(double priceChange, double changeOi)
        {
            // Example: +2.5 with +1,200 gives Long Build-Up and -1.0 with +800 gives Short
            // Build-Up; a zero in either argument falls through to Neutral.
            if (priceChange > 0 && changeOi > 0) return "Long Build-Up";
            if (priceChange < 0 && changeOi < 0) return "Long Unwinding";
            if (priceChange < 0 && changeOi > 0) return "Short Build-Up";
            if (priceChange > 0 && changeOi < 0) return "Short Covering";
            return "Neutral";
        }

        private static async Task SaveFinniftyBarChartAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            IReadOnlyList<OptionData> boundedItems,
            int lowerBound,
            int upperBound)
        {
            // Keyed by strike for the lookups below; a duplicate strike in the list makes
            // ToDictionary throw, which aborts the whole transaction.
            var stokes           = boundedItems.ToDictionary(o => o.StrikePrice);

            // Upserts on Strike; there is no delete, so rows for strikes outside the current
            // window remain from earlier refreshes.
            await using var insertCmd = new SqliteCommand(@"
            INSERT INTO FinniftyBarChart
                (Strike, PutOI, CallOI)
            VALUES
                (@Strike, @PutOI, @CallOI)

            ON CONFLICT(Strike) DO UPDATE SET
                PutOI = excluded.PutOI,
                CallOI = excluded.CallOI;",
                connection, transaction);

            // All three values are bound as strings, matching the ToString calls in the loop.
            insertCmd.Parameters.Add(new SqliteParameter("@Strike", System.Data.DbType.String));
            insertCmd.Parameters.Add(new SqliteParameter("@PutOI",  System.Data.DbType.String));
            insertCmd.Parameters.Add(new SqliteParameter("@CallOI", System.Data.DbType.String));

            // Example: bounds 22,400..24,400 give 41 strikes; the bounds are multiples of 50, so
            // every step lands on a standard strike.
            for (int strike = lowerBound; strike <= upperBound; strike += 50)
            {
                // On a miss, item is null and both OI columns become "0", so the chart always has
                // a bar slot for every strike in the window.
                stokes.TryGetValue(strike, out var item);
                ((SqliteParameter)insertCmd.Parameters["@Strike"]).Value = strike.ToString();
                ((SqliteParameter)insertCmd.Parameters["@PutOI"]).Value  = item?.Pe.OpenInterest.ToString() ?? "0";
                ((SqliteParameter)insertCmd.Parameters["@CallOI"]).Value = item?.Ce.OpenInterest.ToString() ?? "0";

                await insertCmd.ExecuteNonQueryAsync();
            }
        }

        public void Dispose()
        {
            // Frees the semaphore; calling LoadFinniftyData after this throws
            // ObjectDisposedException.
            _fetchLock.Dispose();
        }

        // ────────────────────────────────────────────────
        // Black-Scholes Option Greeks Calculation
        // ────────────────────────────────────────────────
        private static OptionGreeks CalculateOptionGreeks(double spotPrice, double strikePrice, double impliedVolatility, DateTime expiryDate, bool isCall)
        {
            // Invalid inputs return all-zero Greeks rather than NaN or infinity from Log and the
            // division by zero.
            if (spotPrice <= 0 || strikePrice <= 0 || impliedVolatility <= 0)
                return new OptionGreeks();

            // Settlement is taken as 15:30 on the expiry date and compared with the local clock,
            // so the machine's time zone affects the remaining time.
            var expirySettlement = expiryDate.Date.AddHours(15).AddMinutes(30); // Expiry at 15:30
            var now = DateTime.Now;
            double daysToExpiry = (expirySettlement - now).TotalDays;

            // On or after settlement, time to expiry is zero or negative and the formulas would
            // divide by zero, so zeros are returned.
            if (daysToExpiry <= 0)
                return new OptionGreeks();

            // Calendar-day year fraction. Example: 7 days → T ≈ 0.01918 and sqrtT ≈ 0.1385.
            double T     = daysToExpiry / 365.0;
            // IV arrives as a percentage. Example: 14.5 → σ 0.145.
            double sigma = impliedVolatility / 100.0;

            if (sigma <= 0)
                return new OptionGreeks();

            double sqrtT = Sqrt(T);

            // Black-Scholes d1 and d2
            double d1 = (Log(spotPrice / strikePrice) + (RiskFreeRate + sigma * sigma / 2) * T) / (sigma * sqrtT);
            // Standard Black-Scholes d2; nd1 below is the density at d1 and the Nd values are
            // cumulative probabilities.
            double d2 = d1 - sigma * sqrtT;

            double nd1 = NormalPdf(d1);
            double Nd1 = NormalCdf(d1);
            double Nd2 = NormalCdf(d2);
            double NNegD2 = NormalCdf(-d2);

            // Delta
            double delta = isCall ? Nd1 : Nd1 - 1;

            // Gamma (same for call and put)
            double gamma = nd1 / (spotPrice * sigma * sqrtT);

            // Theta (per day)
            double theta = -(spotPrice * nd1 * sigma) / (2 * sqrtT);
            // The rate term lowers call theta and raises put theta; the discount factor uses the
            // literal rate value rather than the RiskFreeRate constant.
            if (isCall)
                theta = theta - RiskFreeRate * strikePrice * Exp(-0.0533 * T) * Nd2;
            else
                theta = theta + RiskFreeRate * strikePrice * Exp(-0.0533 * T) * NNegD2;
            // Dividing by 365 turns annual decay into price decay per calendar day.
            theta = theta / 365.0; // Convert annual to daily

            // Vega (per 1% change in volatility)
            double vega = spotPrice * nd1 * sqrtT * 0.01;

            // Values are rounded here and then again by the fixed-decimal formatting when stored,
            // so both use the same precision.
            return new OptionGreeks
            {
                Delta = Math.Round(delta, 4),
                Gamma = Math.Round(gamma, 6),
                Theta = Math.Round(theta, 4),
                Vega  = Math.Round(vega, 4)
            };
        }

        /// <summary>Standard normal probability density function</summary>
        private static double NormalPdf(double x)
        {
            // Density of the standard normal, used for gamma, vega and theta and inside NormalCdf.
            return System.Math.Exp(-0.5 * x * x) / System.Math.Sqrt(2.0 * System.Math.PI);
        }

        /// <summary>Standard normal cumulative distribution function (Abramowitz and Stegun approximation)</summary>
        private static double NormalCdf(double x)
        {
            // The polynomial is applied only for non-negative x; negative inputs use the symmetry
            // N(-x) = 1 - N(x), which recurses exactly one level.
            if (x >= 0)
            {
                // Substitution variable of the approximation; for x ≥ 0, t lies in (0, 1].
                double t = 1.0 / (1.0 + 0.2316419 * x);
                return 1.0 - NormalPdf(x) * (0.319381530 * t + (-0.356563782) * System.Math.Pow(t, 2) +
                       1.781477937 * System.Math.Pow(t, 3) + (-1.821255978) * System.Math.Pow(t, 4) +
                       1.330274429 * System.Math.Pow(t, 5));
            }
            return 1.0 - NormalCdf(-x);
        }

        // ────────────────────────────────────────────────
        // POCO Models
        // ────────────────────────────────────────────────
        private sealed class OptionData
        {
            /// <summary>
            /// Whole-number strike used both as the window filter key and as the dictionary key in
            /// the bar-chart save.
            /// </summary>
            public int StrikePrice { get; init; }
            /// <summary>
            /// The raw expiry string from the feed, carried along without being reparsed.
            /// </summary>
            public string ExpiryDate { get; init; } = "Unknown";
            public double UnderlyingValue { get; init; }
            /// <summary>
            /// Defaults to an all-zero leg so a record missing CE or PE still has a non-null Ce.
            /// </summary>
            public OptionDetails Ce { get; init; } = new();
            public OptionDetails Pe { get; init; } = new();
        }

        /// <summary>
        /// Per-leg values for one strike: floored OI and volume, raw IV and price, one-decimal
        /// change and rounded Greeks.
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
        /// Immutable snapshot passed from the parse stage to persistence; Items holds every strike
        /// for the expiry, while the bounds mark the window that is saved.
        /// </summary>
        private sealed class ParseResult
        {
            public double UnderlyingValue { get; init; }
            public int LowerBound { get; init; }
            public int UpperBound { get; init; }
            public List<OptionData> Items { get; init; } = new();
            public double TotalPcr { get; init; }
            public double IntradayPcr { get; init; }
            public double Parameter { get; init; }
            /// <summary>
            /// The default matches the label used when Parameter lies within ±500.
            /// </summary>
            public string Trend { get; init; } = "Sideways";
            public int StrongSupportStrike { get; init; }
            public int StrongResistanceStrike { get; init; }
        }

        /// <summary>
        /// An instance with all-zero values is the result for invalid inputs or an expired option.
        /// </summary>
        private sealed class OptionGreeks
        {
            public double Delta { get; init; }
            public double Gamma { get; init; }
            public double Theta { get; init; }
            public double Vega { get; init; }
        }
        }
}
