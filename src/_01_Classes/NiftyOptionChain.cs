/*
 * Downloads the NSE option chain for the globally configured Nifty expiry through the shared HTTP
 * client, caches the payload on disk and falls back to the cached copy when the download fails.
 * The payload is parsed into per-strike call and put data with Black-Scholes Greeks, plus
 * aggregates: put/call ratios, a trend label and OI-based support and resistance. The strike
 * window is published to global state, then the window's rows are written to four SQLite tables in
 * one transaction, and a global sentiment label is derived from them. A single-slot semaphore
 * taken without waiting makes overlapping ticks return early instead of queueing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace QuaroDor._01_Classes;

/// <summary>
/// Per-tick refresh of Nifty Options Chain. Authentication uses the shared
/// <see cref="NseHttpClient.Instance"/>.
/// </summary>
public class NiftyOptionChain : IOptionChainLoader, IDisposable
{
    /// <summary>
    /// Rebuilt on every call from the global expiry in four-digit-year form and only read later in
    /// the same call, to build the request URL.
    /// </summary>
    private string _formattedNiftyExpiry;
    /// <summary>
    /// Annual risk-free rate as a fraction, used in d1 and in the discounting term of theta.
    /// </summary>
    private const double RiskFreeRate = 0.05333;
    /// <summary>
    /// Cloned so it outlives the disposed document; substituted when a record has no CE or PE
    /// object, so every property lookup on that side fails and its fields fall back to 0.
    /// </summary>
    private static readonly JsonElement EmptyJson = JsonDocument.Parse("{}").RootElement.Clone();
    /// <summary>
    /// Initial and maximum count of 1, so at most one refresh holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _fetchLock = new SemaphoreSlim(1, 1);

    public string Symbol => "NIFTY";

    /// <summary>
    /// Bridge to the tick loop. <see cref="IOptionChainLoader"/> requires
    /// <c>LoadDataAsync</c>; we simply forward to <see cref="LoadNiftyData"/>.
    /// </summary>
    /// <returns>A task that completes once the Nifty data fetch and persist cycle ends.</returns>
    public Task LoadDataAsync() => LoadNiftyData();

#pragma warning disable CA1416 // Validate platform compatibility
    /// <summary>
    /// Fetches and persists the Nifty option chain. Skips cleanly when the
    /// previous fetch is still running so a slow tick cannot overlap with the
    /// next one.
    /// </summary>
    /// <returns>A task that completes once the Nifty option chain refresh has finished.</returns>
    public async Task LoadNiftyData()
    {
        // A zero timeout returns false at once when the slot is held, so a late tick is dropped
        // rather than queued behind the running one.
        if (!await _fetchLock.WaitAsync(0))
        {
            AppLogger.Log("NIFTY: previous refresh still running, skipping this tick.");
            return;
        }

        try
        {
            // Exact "dd-MMM-yy" parse with the invariant culture; on success the date is
            // reformatted with a four-digit year for the URL query.
            var isparsed = DateTime.TryParseExact(App.GlobalVariables.Niftyexpiry, "dd-MMM-yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedExpiry);
            // Assigned by the second, looser parse further down, not by this exact parse.
            DateTime expiryDate;
            if (isparsed)
            {
                _formattedNiftyExpiry = parsedExpiry.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
            }
            else
            {
                AppLogger.Log("Invalid Nifty expiry format.");
                // Thrown in the outer try, which has only a finally, so this exception escapes
                // LoadNiftyData to the caller after the lock is released.
                throw new Exception("Invalid Nifty expiry format.");
            }

            try
            {
                string niftyAPIURL = $"https://www.nseindia.com/api/option-chain-v3?type=Indices&symbol=NIFTY&expiry={_formattedNiftyExpiry}";
                // Cache folder under the roaming application-data folder; CreateDirectory does
                // nothing when the folder already exists.
                string exeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selmetec Galdeto", "QuaroDor", "JSON");
                Directory.CreateDirectory(exeFolder);
                string jsonPath = Path.Combine(exeFolder, "responsenifty.json");
                string backupPath = Path.Combine(exeFolder, "responsenifty_backup.json");

                string niftyresponse;
                try
                {
                    // Any failure here, including a network error or a non-success status, moves
                    // to the catch below, which falls back to the cached files.
                    niftyresponse = await NseHttpClient.Instance.GetStringAsync(niftyAPIURL);
                    if (string.IsNullOrWhiteSpace(niftyresponse))
                    {
                        // A blank body is treated like a failed download, so the cached payload is
                        // used instead of parsing nothing.
                        throw new Exception("Received empty response from NSE");
                    }

                    // Successful refresh: archive the previous payload before overwriting,
                    // so a mid-cycle network drop has last-known-good data to fall back to.
                    if (File.Exists(jsonPath))
                    {
                        // The copy runs before the new payload is written, so the backup always
                        // holds the payload from the previous successful refresh.
                        File.Copy(jsonPath, backupPath, overwrite: true);
                    }

                    // The fresh payload becomes the primary cache, which the fallback below reads
                    // first on a later failure.
                    await File.WriteAllTextAsync(jsonPath, niftyresponse);
                }
                catch (Exception ex)
                {
                    AppLogger.LogError("Download failed", ex);
                    // Fallback order: the primary file, then the backup; the download error is
                    // only rethrown when neither file exists.
                    if (File.Exists(jsonPath))
                    {
                        niftyresponse = await File.ReadAllTextAsync(jsonPath);
                    }
                    else if (File.Exists(backupPath))
                    {
                        niftyresponse = await File.ReadAllTextAsync(backupPath);
                    }
                    else
                    {
                        // Rethrows the original download exception, which the catch further down
                        // logs, so that tick persists nothing.
                        throw;
                    }
                }

                // The document is disposed when this try block ends; ParseRecords copies
                // everything it needs into plain values before that happens.
                using var doc = JsonDocument.Parse(niftyresponse);
                var root = doc.RootElement;
                // GetProperty throws when "records" or "data" is missing, and the catch further
                // down logs it as a fetch error.
                root = root.GetProperty("records");
                JsonElement niftyrecords = root.GetProperty("data");
                // Also throws if "data" is not an array; an empty array ends the cycle without
                // touching the database.
                if (niftyrecords.GetArrayLength() == 0)
                {
                    throw new Exception("No option chain data found");
                }

                // This parses with the invariant culture, separately from the exact parse above; a
                // failure here is logged by the catch below rather than escaping.
                if (!DateTime.TryParse(App.GlobalVariables.Niftyexpiry, CultureInfo.InvariantCulture, DateTimeStyles.None, out expiryDate))
                {
                    throw new Exception("Invalid Nifty expiry value.");
                }

                // Only records whose expiry matches this date are turned into chain rows.
                var result = ParseRecords(niftyrecords, expiryDate);

                // The globals are updated before persisting, so they change even if the database
                // write later fails.
                App.GlobalVariables.NiftyLowerBound = result.LowerBound;
                App.GlobalVariables.NiftyUpperBound = result.UpperBound;

                // PersistAsync logs its own errors, so a database failure does not reach the catch
                // below.
                await PersistAsync(result);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Error fetching Nifty NSE data: ", ex);
            }
        }
        finally
        {
            // Runs on every path, including the rethrown expiry error, so the next tick can take
            // the lock.
            _fetchLock.Release();
        }
    }
#pragma warning restore CA1416 // Validate platform compatibility

    /// <summary>
    /// Parses the raw NSE JSON payload for Nifty into an immutable result
    /// without performing any I/O.
    /// </summary>
    private static ParseResult ParseRecords(JsonElement niftyrecords, DateTime selectedExpiry)
    {
        // Stays 0 when no record has a numeric CE underlyingValue; the window then becomes
        // -1000..1000, every Greek is zero and SaveUnderlyingValueAsync skips its row.
        double underlyingValue = 0.0;

        // First pass: takes the spot price from the first record that has one, regardless of that
        // record's expiry.
        foreach (JsonElement record in niftyrecords.EnumerateArray())
        {
            if (record.TryGetProperty("CE", out JsonElement ceForUnderlying)
                && ceForUnderlying.TryGetProperty("underlyingValue", out JsonElement uv)
                && uv.TryGetDouble(out double uvValue))
            {
                underlyingValue = uvValue;
                break;
            }
        }

        // Rounds the spot down to a 50-point strike and spans 1000 points on each side; for
        // example spot 22437.6 gives floor(448.752) = 448, 448*50 = 22400, so the window is
        // 21400..23400.
        int lowerBound = (int)Math.Floor(underlyingValue / 50.0) * 50 - 1000;
        int upperBound = (int)Math.Floor(underlyingValue / 50.0) * 50 + 1000;

        // OI-based support/resistance: within the bounded window, the strike with
        // the largest PE open interest is the support and the strike with the
        // largest CE open interest is the resistance.
        double totalPeOi = 0, totalCeOi = 0;
        // The total sums cover every strike of the selected expiry; the bounded sums cover only
        // strikes inside the window and feed the trend parameter.
        double totalPeChangeOi = 0, totalCeChangeOi = 0;
        double boundedPeChangeOi = 0, boundedCeChangeOi = 0;
        // The maxima start at 0 and are compared strictly, so a strike with zero OI is never
        // picked, ties keep the first strike seen, and the strike stays 0 when no strike in the
        // window has positive OI.
        int maxPeOi = 0, maxCeOi = 0;
        int supportStrike = 0, resistanceStrike = 0;
        // Holds one entry per accepted record, including strikes outside the window; PersistAsync
        // filters them later.
        List<OptionData> chainItems = new List<OptionData>();

        foreach (JsonElement record in niftyrecords.EnumerateArray())
        {
            // Each record is guarded on its own, so a malformed record is logged and skipped
            // without ending the loop.
            try
            {
                // Records with a missing or malformed expiry are skipped silently.
                if (!record.TryGetProperty("expiryDates", out JsonElement niftyexpiryDate)
                    || string.IsNullOrEmpty(niftyexpiryDate.GetString()))
                {
                    continue;
                }

                string expiryDateRaw = niftyexpiryDate.GetString()!;
                if (!DateTime.TryParse(expiryDateRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime niftycurrentRecordDate))
                {
                    continue;
                }

                // Only the calendar day is compared, so any time part on either side is ignored.
                if (niftycurrentRecordDate.Date != selectedExpiry.Date)
                {
                    continue;
                }

                // TryGetInt32 fails for a fractional or out-of-range strike, and such a record is
                // skipped.
                if (!record.TryGetProperty("strikePrice", out JsonElement niftystrikePrice)
                    || !niftystrikePrice.TryGetInt32(out int strikePrice))
                {
                    continue;
                }

                // When a side is missing, the out variable stays default with ValueKind Undefined,
                // which the check below and the Ce/Pe selection in the row both test.
                JsonElement niftyceData = record.TryGetProperty("CE", out JsonElement ce) ? ce : EmptyJson;
                JsonElement niftypeData = record.TryGetProperty("PE", out JsonElement pe) ? pe : EmptyJson;

                // A record with neither a CE nor a PE object carries nothing to show and is
                // skipped.
                if (ce.ValueKind == JsonValueKind.Undefined && pe.ValueKind == JsonValueKind.Undefined)
                {
                    continue;
                }

                // NSE encodes the numeric CE/PE fields as doubles; counts are
                // floored to whole contracts before the cast.
                double niftyceOpenInterestRaw = niftyceData.TryGetProperty("openInterest", out JsonElement niftyceOIElement) && niftyceOIElement.TryGetDouble(out double niftyceOIraw) ? niftyceOIraw : 0;
                int niftyceOpenInterest = niftyceOpenInterestRaw != 0 ? (int)Math.Floor(niftyceOpenInterestRaw) : 0;
                // Math.Floor rounds a negative change toward more negative, so -1234.5 becomes
                // -1235, not -1234.
                double niftycechangeInOpenInterestRaw = niftyceData.TryGetProperty("changeinOpenInterest", out JsonElement niftycechangeInOpenInterest) && niftycechangeInOpenInterest.TryGetDouble(out double niftycechangeInOpenInterestDouble) ? Math.Floor(niftycechangeInOpenInterestDouble) : 0;
                int niftycechangeInOpenInterestValue = niftycechangeInOpenInterestRaw != 0 ? (int)niftycechangeInOpenInterestRaw : 0;
                double niftyceTotalTradedVolumeRaw = niftyceData.TryGetProperty("totalTradedVolume", out JsonElement niftyceTotalTradedVolume) && niftyceTotalTradedVolume.TryGetDouble(out double niftyceTotalTradedVolumeDouble) ? Math.Floor(niftyceTotalTradedVolumeDouble) : 0;
                // Volume is held as a long; open interest and change in OI are cast to int.
                long niftyceTotalTradedVolumeValue = niftyceTotalTradedVolumeRaw != 0 ? (long)niftyceTotalTradedVolumeRaw : 0;
                double niftyceimpliedVolatility = niftyceData.TryGetProperty("impliedVolatility", out JsonElement iv) && iv.TryGetDouble(out double ivValue) ? ivValue : 0;
                double niftyceLastPrice = niftyceData.TryGetProperty("lastPrice", out JsonElement ltp) && ltp.TryGetDouble(out double ltpValue) ? ltpValue : 0;
                // The price change is rounded to one decimal, for example 12.34 becomes 12.3.
                double niftycechange = niftyceData.TryGetProperty("change", out JsonElement chg) && chg.TryGetDouble(out double chgValue) ? Math.Round(chgValue, 1) : 0;

                double niftypeOpenInterestRaw = niftypeData.TryGetProperty("openInterest", out JsonElement niftypeOIElement) && niftypeOIElement.TryGetDouble(out double niftypeOIraw) ? niftypeOIraw : 0;
                int niftypeOpenInterest = niftypeOpenInterestRaw != 0 ? (int)Math.Floor(niftypeOpenInterestRaw) : 0;
                double niftypechangeInOpenInterestRaw = niftypeData.TryGetProperty("changeinOpenInterest", out JsonElement niftypechangeInOpenInterestRaw2) && niftypechangeInOpenInterestRaw2.TryGetDouble(out double niftypechangeInOpenInterestDouble2) ? Math.Floor(niftypechangeInOpenInterestDouble2) : 0;
                int niftypechangeInOpenInterest = niftypechangeInOpenInterestRaw != 0 ? (int)niftypechangeInOpenInterestRaw : 0;
                double niftypeTotalTradedVolumeRaw = niftypeData.TryGetProperty("totalTradedVolume", out JsonElement niftypeTotalTradedVolume) && niftypeTotalTradedVolume.TryGetDouble(out double niftypeTotalTradedVolumeDouble) ? Math.Floor(niftypeTotalTradedVolumeDouble) : 0;
                long niftypeTotalTradedVolumeValue = niftypeTotalTradedVolumeRaw != 0 ? (long)niftypeTotalTradedVolumeRaw : 0;
                double niftypeimpliedVolatility = niftypeData.TryGetProperty("impliedVolatility", out JsonElement niftypeiv) && niftypeiv.TryGetDouble(out double niftypeivValue) ? niftypeivValue : 0;
                double niftypeLastPrice = niftypeData.TryGetProperty("lastPrice", out JsonElement niftypeltp) && niftypeltp.TryGetDouble(out double niftypeltpValue) ? niftypeltpValue : 0;
                double niftypechange = niftypeData.TryGetProperty("change", out JsonElement niftypechg) && niftypechg.TryGetDouble(out double niftypechgValue) ? Math.Round(niftypechgValue, 1) : 0;

                // These running totals use every strike of the expiry, not just the window, and
                // feed both put/call ratios.
                totalPeOi += niftypeOpenInterest;
                totalCeOi += niftyceOpenInterest;
                totalPeChangeOi += niftypechangeInOpenInterest;
                totalCeChangeOi += niftycechangeInOpenInterestValue;

                // Both window bounds are inclusive.
                if (strikePrice >= lowerBound && strikePrice <= upperBound)
                {
                    boundedPeChangeOi += niftypechangeInOpenInterest;
                    boundedCeChangeOi += niftycechangeInOpenInterestValue;

                    // The put side with the largest OI is taken as support and the call side with
                    // the largest OI as resistance, as the comment above describes.
                    if (niftypeOpenInterest > maxPeOi)
                    {
                        maxPeOi = niftypeOpenInterest;
                        supportStrike = strikePrice;
                    }

                    if (niftyceOpenInterest > maxCeOi)
                    {
                        maxCeOi = niftyceOpenInterest;
                        resistanceStrike = strikePrice;
                    }
                }

                // Greeks are computed even for a missing side; its IV is then 0, so
                // CalculateOptionGreeks returns all zeros.
                OptionGreeks ceGreeks = CalculateOptionGreeks(
                    underlyingValue,
                    strikePrice,
                    niftyceimpliedVolatility,
                    selectedExpiry,
                    isCall: true);

                OptionGreeks peGreeks = CalculateOptionGreeks(
                    underlyingValue,
                    strikePrice,
                    niftypeimpliedVolatility,
                    selectedExpiry,
                    isCall: false);

                // A missing side gets an all-zero OptionDetails, so later sums and table rows can
                // read Ce and Pe without null checks.
                chainItems.Add(new OptionData
                {
                    StrikePrice = strikePrice,
                    ExpiryDate = expiryDateRaw,
                    UnderlyingValue = underlyingValue,
                    Ce = niftyceData.ValueKind != JsonValueKind.Undefined
                        ? new OptionDetails
                        {
                            OpenInterest = niftyceOpenInterest,
                            ChangeInOpenInterest = niftycechangeInOpenInterestValue,
                            Volume = niftyceTotalTradedVolumeValue,
                            ImpliedVolatility = niftyceimpliedVolatility,
                            LastPrice = niftyceLastPrice,
                            Change = niftycechange,
                            Delta = ceGreeks.Delta,
                            Gamma = ceGreeks.Gamma,
                            Theta = ceGreeks.Theta,
                            Vega = ceGreeks.Vega
                        }
                        : new OptionDetails(),
                    Pe = niftypeData.ValueKind != JsonValueKind.Undefined
                        ? new OptionDetails
                        {
                            OpenInterest = niftypeOpenInterest,
                            ChangeInOpenInterest = niftypechangeInOpenInterest,
                            Volume = niftypeTotalTradedVolumeValue,
                            ImpliedVolatility = niftypeimpliedVolatility,
                            LastPrice = niftypeLastPrice,
                            Change = niftypechange,
                            Delta = peGreeks.Delta,
                            Gamma = peGreeks.Gamma,
                            Theta = peGreeks.Theta,
                            Vega = peGreeks.Vega
                        }
                        : new OptionDetails()
                });
            }
            catch (Exception ex)
            {
                // The record that failed is left out of chainItems, but any totals already added
                // for it before the failure stay counted.
                AppLogger.LogError("Error processing record: ", ex);
            }
        }

        // Total PCR, for example PE OI 1,200,000 over CE OI 1,000,000 gives 1.2; it is 0 when
        // there is no call OI.
        double pcr = totalCeOi > 0 ? Math.Round(totalPeOi / totalCeOi, 2) : 0.0;
        // Intraday PCR uses change in OI, so it can be negative: a PE change of 30000 over a CE
        // change of -10000 gives -3.
        double intradayPcr = (totalCeChangeOi != 0.0) ? Math.Round(totalPeChangeOi / totalCeChangeOi, 2) : 0.0;
        // The window's PE change in OI minus its CE change in OI; positive means puts added faster
        // than calls.
        double parameter = boundedPeChangeOi - boundedCeChangeOi;

        // Arms are tried in order, so 150000 matches Strong Bullish before Bullish, -50000 gives
        // Bearish, and exactly 40000 or -40000 falls through to Sideways.
        string trend = parameter switch
        {
            > 100000 => "Strong Bullish",
            > 40000 => "Bullish",
            < -100000 => "Strong Bearish",
            < -40000 => "Bearish",
            _ => "Sideways"
        };

        return new ParseResult
        {
            UnderlyingValue = underlyingValue,
            LowerBound = lowerBound,
            UpperBound = upperBound,
            Items = chainItems,
            TotalPcr = pcr,
            IntradayPcr = intradayPcr,
            Parameter = parameter,
            Trend = trend,
            StrongSupportStrike = supportStrike,
            StrongResistanceStrike = resistanceStrike
        };
    }

    /// <summary>
    /// Black-Scholes Greeks without dividends; a guarded or invalid input returns an OptionGreeks
    /// with every value 0.
    /// </summary>
    private static OptionGreeks CalculateOptionGreeks(
        double spotPrice,
        double strikePrice,
        double impliedVolatility,
        DateTime expiryDate,
        bool isCall)
    {
        // A zero spot, strike or IV would make the log or the division below undefined, so these
        // return zeros.
        if (spotPrice <= 0 || strikePrice <= 0 || impliedVolatility <= 0)
        {
            return new OptionGreeks();
        }

        // Expiry is taken as 15:30 on the expiry day and compared with the machine's local clock.
        DateTime expiryTime = expiryDate.Date.AddHours(15).AddMinutes(30);
        DateTime now = DateTime.Now;
        double timeToExpiryDays = (expiryTime - now).TotalDays;

        // Once the expiry time has passed, the Greeks are reported as zero instead of using a
        // negative time.
        if (timeToExpiryDays <= 0)
        {
            return new OptionGreeks();
        }

        // Calendar days over 365 give the year fraction T.
        double timeToExpiryYears = timeToExpiryDays / 365.0;
        // IV arrives in percent, for example 14.5 becomes 0.145.
        double volatility = impliedVolatility / 100.0;
        if (volatility <= 0)
        {
            return new OptionGreeks();
        }

        double sqrtTime = Math.Sqrt(timeToExpiryYears);
        // d1 = (ln(S/K) + (r + sigma^2/2)T) / (sigma*sqrt(T)), and d2 = d1 - sigma*sqrt(T).
        double d1 = (Math.Log(spotPrice / strikePrice) + (RiskFreeRate + volatility * volatility / 2.0) * timeToExpiryYears)
            / (volatility * sqrtTime);
        double d2 = d1 - volatility * sqrtTime;

        double pdfD1 = NormalPdf(d1);
        double cdfD1 = NormalCdf(d1);
        double cdfD2 = NormalCdf(d2);
        double cdfMinusD2 = NormalCdf(-d2);

        // Call delta lies in 0..1; put delta is N(d1) - 1 and lies in -1..0.
        double delta = isCall ? cdfD1 : cdfD1 - 1.0;
        // Gamma is the same for calls and puts.
        double gamma = pdfD1 / (spotPrice * volatility * sqrtTime);
        // Shared decay term; the discounted-strike term added below differs in sign and CDF
        // argument between calls and puts.
        double thetaAnnual = -(spotPrice * pdfD1 * volatility) / (2.0 * sqrtTime);
        double theta = isCall
            ? thetaAnnual - RiskFreeRate * strikePrice * Math.Exp(-RiskFreeRate * timeToExpiryYears) * cdfD2
            : thetaAnnual + RiskFreeRate * strikePrice * Math.Exp(-RiskFreeRate * timeToExpiryYears) * cdfMinusD2;

        // Converts the annual theta to decay per calendar day.
        theta /= 365.0;
        // Scaled by 0.01 so vega is the price change per one percentage point of volatility.
        double vega = spotPrice * pdfD1 * sqrtTime * 0.01;

        // The rounding places match the fixed formats SaveNiftyDataAsync uses when it writes these
        // values as text.
        return new OptionGreeks
        {
            Delta = Math.Round(delta, 4),
            Gamma = Math.Round(gamma, 6),
            Theta = Math.Round(theta, 4),
            Vega = Math.Round(vega, 4)
        };
    }

    /// <summary>
    /// Standard normal density.
    /// </summary>
    private static double NormalPdf(double x) => Math.Exp(-0.5 * x * x) / Math.Sqrt(2.0 * Math.PI);

    /// <summary>
    /// Standard normal CDF: a polynomial approximation for x &gt;= 0; negative inputs use the
    /// symmetry N(x) = 1 - N(-x).
    /// </summary>
    private static double NormalCdf(double x)
    {
        if (x >= 0)
        {
            const double p = 0.2316419;
            double k = 1.0 / (1.0 + p * x);
            double poly = 0.319381530 * k
                          - 0.356563782 * Math.Pow(k, 2)
                          + 1.781477937 * Math.Pow(k, 3)
                          - 1.821255978 * Math.Pow(k, 4)
                          + 1.330274429 * Math.Pow(k, 5);
            return 1.0 - NormalPdf(x) * poly;
        }

        // -x is positive here, so the recursion goes only one level deep.
        return 1.0 - NormalCdf(-x);
    }

    /// <summary>
    /// Writes the parsed result into Underlying, NiftyChangeOI, NiftyOptionChain
    /// and NiftyBarChart inside a single connection and transaction, then
    /// recomputes sentiment.
    /// </summary>
    private async Task PersistAsync(ParseResult result)
    {
        try
        {
            // Only strikes inside the window are persisted or used for sentiment; the wider list
            // feeds only the totals already in result.
            List<OptionData> boundedItems = result.Items
                .Where(o => o.StrikePrice >= result.LowerBound && o.StrikePrice <= result.UpperBound)
                .ToList();

            // Disposed on exit, after the transaction because it was declared first.
            await using var connection = GlobalDatabase.GetSqLiteConnection();
            await connection.OpenAsync();
            // If any save below throws, Commit is never reached and disposing the transaction
            // rolls back all four tables together.
            await using var transaction = connection.BeginTransaction();

            await SaveUnderlyingValueAsync(connection, transaction, result);
            await SaveChangeOiHistoryAsync(connection, transaction, boundedItems);
            await SaveNiftyDataAsync(connection, transaction, boundedItems);
            await SaveNiftyBarChartAsync(connection, transaction, boundedItems, result.LowerBound, result.UpperBound);
            transaction.Commit();

            // Runs only after a successful commit, so the global sentiment is never updated from
            // data that was rolled back.
            UpdateSentiment(boundedItems);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the tick loop keeps running.
            AppLogger.LogError("Error saving Nifty data: ", ex);
        }
    }

    private static async Task SaveUnderlyingValueAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ParseResult result)
    {
        // A missing spot price leaves the previous Underlying row in place instead of replacing
        // it.
        if (result.UnderlyingValue == 0.0)
        {
            AppLogger.Log("Warning: Retrieved underlying value is 0.0. Check data source.");
            return;
        }

        // Delete then insert keeps a single 'NIFTY 50' row in the table.
        await using (var deleteCmd = new SqliteCommand("DELETE FROM Underlying WHERE \"Index\" = 'NIFTY 50'", connection, transaction))
        {
            await deleteCmd.ExecuteNonQueryAsync();
        }

        const string insertQuery = @"
                INSERT INTO Underlying (""Index"", Value, IntradayPCR, TotalPCR, Parameter, Trend, Support, Resistance)
                VALUES ('NIFTY 50', @Value, @IntradayPCR, @TotalPCR, @Parameter, @Trend, @Support, @Resistance)";

        await using var insertCmd = new SqliteCommand(insertQuery, connection, transaction);
        // Values are bound as invariant-culture strings, so the decimal separator is always a
        // point whatever the machine's locale.
        insertCmd.Parameters.AddWithValue("@Value", result.UnderlyingValue.ToString(CultureInfo.InvariantCulture));
        insertCmd.Parameters.AddWithValue("@IntradayPCR", result.IntradayPcr.ToString(CultureInfo.InvariantCulture));
        insertCmd.Parameters.AddWithValue("@TotalPCR", result.TotalPcr.ToString(CultureInfo.InvariantCulture));
        insertCmd.Parameters.AddWithValue("@Parameter", result.Parameter.ToString(CultureInfo.InvariantCulture));
        insertCmd.Parameters.AddWithValue("@Trend", result.Trend);
        insertCmd.Parameters.AddWithValue("@Support", result.StrongSupportStrike.ToString(CultureInfo.InvariantCulture));
        insertCmd.Parameters.AddWithValue("@Resistance", result.StrongResistanceStrike.ToString(CultureInfo.InvariantCulture));
        await insertCmd.ExecuteNonQueryAsync();
    }

    private static async Task SaveChangeOiHistoryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyCollection<OptionData> boundedItems)
    {
        // The current time is shown in India Standard Time whatever the machine's own zone is.
        TimeZoneInfo istZone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
        DateTime istNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, istZone);
        // Minute resolution; each successful cycle appends one row, so several ticks within a
        // minute add several rows with the same time.
        string timeString = istNow.ToString("HH:mm", CultureInfo.InvariantCulture);

        // Summed over the window only, unlike the totals kept in ParseResult.
        double totalCeChange = boundedItems.Sum(o => o.Ce.ChangeInOpenInterest);
        double totalPeChange = boundedItems.Sum(o => o.Pe.ChangeInOpenInterest);

        const string insertQuery = @"
                INSERT INTO NiftyChangeOI (Time, CEChangeOI, PEChangeOI)
                VALUES (@Time, @CEChangeOI, @PEChangeOI)";

        await using var insertCmd = new SqliteCommand(insertQuery, connection, transaction);
        insertCmd.Parameters.AddWithValue("@Time", timeString);
        insertCmd.Parameters.AddWithValue("@CEChangeOI", totalCeChange.ToString(CultureInfo.InvariantCulture));
        insertCmd.Parameters.AddWithValue("@PEChangeOI", totalPeChange.ToString(CultureInfo.InvariantCulture));
        await insertCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Replaces the whole NiftyOptionChain table with one row per strike in the window.
    /// </summary>
    private static async Task SaveNiftyDataAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<OptionData> boundedItems)
    {
        // Deleting every row first means strikes that left the window do not linger.
        const string deleteQuery = "DELETE FROM NiftyOptionChain";

        await using (var deleteCmd = new SqliteCommand(deleteQuery, connection, transaction))
        {
            await deleteCmd.ExecuteNonQueryAsync();
        }

        const string insertQuery = @"
            INSERT INTO NiftyOptionChain 
                (Strike, CETimeValue, CELTP, CEChange, CEIV, CEChangeOI, CETotalOI, CEVolume, CEInterpretation, CEDelta, CEGamma, CETheta, CEVega,
                         PETimeValue, PELTP, PEChange, PEIV, PEChangeOI, PETotalOI, PEVolume, PEInterpretation, PEDelta, PEGamma, PETheta, PEVega)
            VALUES 
                (@Strike, @CETimeValue, @CELTP, @CEChange, @CEIV, @CEChangeOI, @CETotalOI, @CEVolume, @CEInterpretation, @CEDelta, @CEGamma, @CETheta, @CEVega,
                          @PETimeValue, @PELTP, @PEChange, @PEIV, @PEChangeOI, @PETotalOI, @PEVolume, @PEInterpretation, @PEDelta, @PEGamma, @PETheta, @PEVega)";

        // One prepared command is reused for every row; only the parameter values change per
        // strike.
        await using var command = new SqliteCommand(insertQuery, connection, transaction);

        // Parameters are added once and reused for every strike row.
        SqliteParameter pStrike = command.Parameters.Add("@Strike", SqliteType.Integer);
        SqliteParameter pCeTimeValue = command.Parameters.Add("@CETimeValue", SqliteType.Real);
        SqliteParameter pCeLtp = command.Parameters.Add("@CELTP", SqliteType.Real);
        SqliteParameter pCeChange = command.Parameters.Add("@CEChange", SqliteType.Real);
        SqliteParameter pCeIv = command.Parameters.Add("@CEIV", SqliteType.Real);
        SqliteParameter pCeChangeOi = command.Parameters.Add("@CEChangeOI", SqliteType.Integer);
        SqliteParameter pCeTotalOi = command.Parameters.Add("@CETotalOI", SqliteType.Integer);
        SqliteParameter pCeVolume = command.Parameters.Add("@CEVolume", SqliteType.Integer);
        SqliteParameter pCeInterp = command.Parameters.Add("@CEInterpretation", SqliteType.Text);
        SqliteParameter pCeDelta = command.Parameters.Add("@CEDelta", SqliteType.Text);
        SqliteParameter pCeGamma = command.Parameters.Add("@CEGamma", SqliteType.Text);
        SqliteParameter pCeTheta = command.Parameters.Add("@CETheta", SqliteType.Text);
        SqliteParameter pCeVega = command.Parameters.Add("@CEVega", SqliteType.Text);
        SqliteParameter pPeTimeValue = command.Parameters.Add("@PETimeValue", SqliteType.Real);
        SqliteParameter pPeLtp = command.Parameters.Add("@PELTP", SqliteType.Real);
        SqliteParameter pPeChange = command.Parameters.Add("@PEChange", SqliteType.Real);
        SqliteParameter pPeIv = command.Parameters.Add("@PEIV", SqliteType.Real);
        SqliteParameter pPeChangeOi = command.Parameters.Add("@PEChangeOI", SqliteType.Integer);
        SqliteParameter pPeTotalOi = command.Parameters.Add("@PETotalOI", SqliteType.Integer);
        SqliteParameter pPeVolume = command.Parameters.Add("@PEVolume", SqliteType.Integer);
        SqliteParameter pPeInterp = command.Parameters.Add("@PEInterpretation", SqliteType.Text);
        SqliteParameter pPeDelta = command.Parameters.Add("@PEDelta", SqliteType.Text);
        SqliteParameter pPeGamma = command.Parameters.Add("@PEGamma", SqliteType.Text);
        SqliteParameter pPeTheta = command.Parameters.Add("@PETheta", SqliteType.Text);
        SqliteParameter pPeVega = command.Parameters.Add("@PEVega", SqliteType.Text);

        foreach (var item in boundedItems)
        {
            pStrike.Value = item.StrikePrice;
            pCeLtp.Value = item.Ce.LastPrice;
            // Call time value: the intrinsic part is removed only when the call is in the money.
            // For example, spot 22437.6, strike 22300 and LTP 190 give 190 - 137.6 = 52.4. The
            // result is clamped at 0 and rounded to 2 places.
            double ceVal = item.UnderlyingValue > item.StrikePrice
                ? item.Ce.LastPrice - (item.UnderlyingValue - item.StrikePrice)
                : item.Ce.LastPrice;
            pCeTimeValue.Value = Math.Round(Math.Max(ceVal, 0), 2);
            pCeChange.Value = item.Ce.Change;
            pCeIv.Value = item.Ce.ImpliedVolatility;
            pCeChangeOi.Value = item.Ce.ChangeInOpenInterest;
            pCeTotalOi.Value = item.Ce.OpenInterest;
            pCeVolume.Value = item.Ce.Volume;
            // Labels each side from the signs of its price change and change in OI; see
            // GetSentiment.
            pCeInterp.Value = GetSentiment(item.Ce.Change, item.Ce.ChangeInOpenInterest);
            // Greeks are stored as fixed-decimal text rather than as real numbers.
            pCeDelta.Value = item.Ce.Delta.ToString("0.0000", CultureInfo.InvariantCulture);
            pCeGamma.Value = item.Ce.Gamma.ToString("0.000000", CultureInfo.InvariantCulture);
            pCeTheta.Value = item.Ce.Theta.ToString("0.0000", CultureInfo.InvariantCulture);
            pCeVega.Value = item.Ce.Vega.ToString("0.0000", CultureInfo.InvariantCulture);
            pPeLtp.Value = item.Pe.LastPrice;
            // Put time value mirrors the call: the intrinsic part is removed only when the strike
            // is above the spot.
            double peVal = item.UnderlyingValue < item.StrikePrice
                ? item.Pe.LastPrice - (item.StrikePrice - item.UnderlyingValue)
                : item.Pe.LastPrice;
            pPeTimeValue.Value = Math.Round(Math.Max(peVal, 0), 2);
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

            // Runs once per strike inside the caller's transaction.
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Sums price changes and OI changes over both sides of every strike in the window. Both sums
    /// above zero give Bullish, both below zero give Bearish, and any other combination, including
    /// a zero sum, gives Neutral.
    /// </summary>
    private static void UpdateSentiment(IReadOnlyCollection<OptionData> boundedItems)
    {
        double totalOIChange = boundedItems.Sum(o => o.Ce.ChangeInOpenInterest + o.Pe.ChangeInOpenInterest);
        double totalPriceChange = boundedItems.Sum(o => o.Ce.Change + o.Pe.Change);

        App.GlobalVariables.NiftySentiment = (totalPriceChange > 0 && totalOIChange > 0) ? "Bullish"
            : (totalPriceChange < 0 && totalOIChange < 0) ? "Bearish"
                : "Neutral";
    }

    /// <summary>
    /// Both values above zero give Long Build-Up, both below zero give Long Unwinding, and mixed
    /// signs give Short Build-Up or Short Covering; a zero in either value gives Neutral.
    /// </summary>
    private static string GetSentiment(double priceChange, double changeOi)
    {
        if (priceChange > 0 && changeOi > 0) return "Long Build-Up";
        if (priceChange < 0 && changeOi < 0) return "Long Unwinding";
        if (priceChange < 0 && changeOi > 0) return "Short Build-Up";
        if (priceChange > 0 && changeOi < 0) return "Short Covering";
        return "Neutral";
    }

    /// <summary>
    /// Upserts the per-strike PUT/CALL open interest for every 50-point strike
    /// in the bounded Nifty range, writing zero where no record exists.
    /// </summary>
    private static async Task SaveNiftyBarChartAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<OptionData> boundedItems,
        int lowerBound,
        int upperBound)
    {
        // ToDictionary throws if two items share a strike; the error reaches PersistAsync, which
        // rolls the whole cycle back.
        Dictionary<int, OptionData> itemsByStrike = boundedItems.ToDictionary(o => o.StrikePrice);

        // ON CONFLICT(Strike) needs a unique constraint on Strike; an existing strike's OI is
        // overwritten instead of a duplicate row being added.
        const string collapsedNiftyOiQuery = @"
            INSERT INTO NiftyBarChart
                (Strike, PutOI, CallOI)
            VALUES
                (@Strike, @PutOI, @CallOI)
            ON CONFLICT(Strike) DO UPDATE SET
                PutOI = excluded.PutOI,
                CallOI = excluded.CallOI;";

        await using var insertCmd = new SqliteCommand(collapsedNiftyOiQuery, connection, transaction);
        // All three values are bound as strings, which the loop below fills in with ToString.
        insertCmd.Parameters.Add(new SqliteParameter("@Strike", DbType.String));
        insertCmd.Parameters.Add(new SqliteParameter("@PutOI", DbType.String));
        insertCmd.Parameters.Add(new SqliteParameter("@CallOI", DbType.String));

        // Because lowerBound is a multiple of 50, this walks exactly the 41 strikes from
        // lowerBound to lowerBound + 2000. Rows for strikes outside the current window are left in
        // the table.
        for (int strike = lowerBound; strike <= upperBound; strike += 50)
        {
            // A strike missing from the chain leaves the record null, so both OI values are
            // written as "0".
            itemsByStrike.TryGetValue(strike, out OptionData? record);

            insertCmd.Parameters["@Strike"].Value = strike.ToString();
            insertCmd.Parameters["@PutOI"].Value = record?.Pe.OpenInterest.ToString() ?? "0";
            insertCmd.Parameters["@CallOI"].Value = record?.Ce.OpenInterest.ToString() ?? "0";

            await insertCmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Disposes the soft-concurrency lock used by <see cref="LoadNiftyData"/>.
    /// </summary>
    public void Dispose() => _fetchLock.Dispose();

    /// <summary>
    /// One strike of the selected expiry, with its call and put sides; a side that is absent from
    /// the payload is an all-zero OptionDetails.
    /// </summary>
    private sealed class OptionData
    {
        public int StrikePrice { get; init; }
        /// <summary>
        /// Set from the record's raw expiry string when a row is built; "Unknown" is only the
        /// initial default.
        /// </summary>
        public string ExpiryDate { get; init; } = "Unknown";
        public double UnderlyingValue { get; init; }
        public OptionDetails Ce { get; init; } = new OptionDetails();
        public OptionDetails Pe { get; init; } = new OptionDetails();
    }

    /// <summary>
    /// Per-side market data and Greeks; every value defaults to 0, which stands for a side that is
    /// absent from the payload.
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
    /// The immutable result of ParseRecords, carrying the window, every parsed strike and the
    /// aggregates that PersistAsync writes.
    /// </summary>
    private sealed class ParseResult
    {
        public double UnderlyingValue { get; init; }
        public int LowerBound { get; init; }
        public int UpperBound { get; init; }
        public List<OptionData> Items { get; init; } = new List<OptionData>();
        public double TotalPcr { get; init; }
        public double IntradayPcr { get; init; }
        public double Parameter { get; init; }
        public string Trend { get; init; } = "Sideways";
        public int StrongSupportStrike { get; init; }
        public int StrongResistanceStrike { get; init; }
    }

    /// <summary>
    /// All-zero defaults are what CalculateOptionGreeks returns for invalid inputs or after expiry.
    /// </summary>
    private sealed class OptionGreeks
    {
        public double Delta { get; init; }
        public double Gamma { get; init; }
        public double Theta { get; init; }
        public double Vega { get; init; }
    }
}
