/*
 * Downloads index data for every entry in Endpoints, up to four requests at a time, and merges the
 * successful responses into one indented JSON file under the user's application-data folder, keyed
 * by the Endpoints names. A semaphore allows one refresh at a time, and a call made while another
 * runs logs and returns at once. The old file is copied to a backup before fetching, and if no
 * endpoint succeeds the backup is copied back. Errors inside the refresh are logged, not thrown to
 * the caller.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroDor._01_Classes
{
    /// <summary>
    /// Dispose frees the semaphore, so it belongs after the last refresh has ended; Release on a
    /// disposed SemaphoreSlim throws.
    /// </summary>
    public sealed class EquityPerformance : IOptionChainLoader, IDisposable
    {
        public string Symbol => "EQUITY";

        private readonly SemaphoreSlim _fetchLock = new(1, 1);

        /// <summary>
        /// Each key becomes a top-level property of the written file and appears in log messages;
        /// each value is that index's request URL.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> Endpoints = new()
        {
            new KeyValuePair<string, string>("NIFTY50","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%2050"),
            new KeyValuePair<string, string>("NIFTYSMALLCAP50","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20SMLCAP%2050"),
            new KeyValuePair<string, string>("NIFTYMIDCAP50","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20MIDCAP%2050"),
            new KeyValuePair<string, string>("NIFTYLARGECAP50","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20LARGEMID250"),
            new KeyValuePair<string, string>("NIFTYNEXT50","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20NEXT%2050"),
            new KeyValuePair<string, string>("AUTO","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20AUTO"),
            new KeyValuePair<string, string>("BANK","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20BANK"),
            new KeyValuePair<string, string>("CEMENT","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20CEMENT"),
            new KeyValuePair<string, string>("CHEMICAL","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20CHEMICALS"),
            new KeyValuePair<string, string>("CONSUMER","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20CONSR%20DURBL"),
            new KeyValuePair<string, string>("FINANCIAL","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20FIN%20SERVICE"),
            new KeyValuePair<string, string>("FMCG","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20FMCG"),
            new KeyValuePair<string, string>("HEALTHCARE","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20HEALTHCARE"),
            new KeyValuePair<string, string>("IT","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20IT"),
            new KeyValuePair<string, string>("MEDIA","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20MEDIA"),
            new KeyValuePair<string, string>("METAL","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20METAL"),
            new KeyValuePair<string, string>("OILGAS","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20OIL%20AND%20GAS"),
            new KeyValuePair<string, string>("PHARMA","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20PHARMA"),
            new KeyValuePair<string, string>("PRIVATEBANK","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20PVT%20BANK"),
            new KeyValuePair<string, string>("PSUBANK","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20PSU%20BANK"),
            new KeyValuePair<string, string>("REALTY","https://www.nseindia.com/api/NextApi/apiClient/marketWatchApi?functionName=getIndicesData&symbol=NIFTY%20REALTY")
        };

        public async Task LoadDataAsync()
        {
            // A zero timeout only tests the permit, so overlapping calls are dropped, not queued.
            // This return sits outside the try, so the finally that releases the permit runs only
            // for a call that took it.
            if (!await _fetchLock.WaitAsync(0))
            {
                AppLogger.Log(
                    $"Equity Performance: Previous refresh still running.");
                return;
            }

            try
            {
                string folderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QuataVel",
                "Mimenex",
                "JSON");

                Directory.CreateDirectory(folderPath);

                string jsonPath = Path.Combine(folderPath, "equityperformance.json");
                string backupPath = Path.Combine(folderPath, "equityperformance_backup.json");

                // The current file is saved over the previous backup before any download; on a
                // first run there is nothing to copy.
                if (File.Exists(jsonPath))
                {
                    File.Copy(jsonPath, backupPath, true);
                }

                // Downloads complete on several threads and Dictionary is not thread-safe, so
                // every write goes through responseLock.
                Dictionary<string, string> responses = new();
                Lock responseLock = new();

                // Each body catches its own exceptions, so a failed index is logged and skipped
                // instead of making ForEachAsync cancel the other downloads and throw.
                await Parallel.ForEachAsync(Endpoints, new ParallelOptions
                {
                    MaxDegreeOfParallelism = 4
                }, async (endpoint, _) =>
                {
                    try
                    {
                        string json = await NseHttpClient.Instance.GetStringAsync(endpoint.Value, CancellationToken.None);

                        if (string.IsNullOrWhiteSpace(json))
                        {
                            // A blank body counts as a failure and lands in the catch below,
                            // leaving that index out.
                            throw new Exception("Empty response.");
                        }

                        // A body that is not JSON (an error or block page) fails here, like a failed
                        // download, before the file below is truncated.
                        JsonDocument.Parse(json).Dispose();

                        lock (responseLock)
                        {
                            responses[endpoint.Key] = json;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogError($"Failed downloading {endpoint.Key}", ex);
                    }
                });

                // Reached only when every endpoint failed and jsonPath is still untouched. With no
                // backup, the exception below is caught by the outer handler and only logged.
                if (responses.Count == 0)
                {
                    // Restore backup if complete fetch fails.
                    if (File.Exists(backupPath))
                    {
                        File.Copy(backupPath, jsonPath, true);
                        return;
                    }

                    throw new Exception("No data downloaded.");
                }

                // A partial success is still written: File.Create truncates the old file, and
                // failed indexes are simply absent. The writer is declared after the stream, so
                // await using disposes it first.
                await using FileStream fs = File.Create(jsonPath);

                await using Utf8JsonWriter writer = new(fs, new JsonWriterOptions
                {
                    Indented = true
                });

                writer.WriteStartObject();

                foreach (var pair in responses)
                {
                    // Each response is parsed again and its root copied as the value, e.g. two
                    // successes give {"BANK": {...}, "IT": {...}}.
                    writer.WritePropertyName(pair.Key);

                    using JsonDocument doc =
                        JsonDocument.Parse(pair.Value);

                    doc.RootElement.WriteTo(writer);
                }

                writer.WriteEndObject();

                await writer.FlushAsync();
            }
            catch (Exception ex)
            {
                // Catches I/O errors from the copy and write steps and the "No data downloaded."
                // exception.
                AppLogger.LogError("Error updating Equity Performance JSON.", ex);
            }
            finally
            {
                // Frees the permit even after a failure, so the next call can refresh.
                _fetchLock.Release();
            }
        }

        public void Dispose()
        {
            _fetchLock.Dispose();
        }
    }
}
