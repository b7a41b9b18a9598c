/*
 * Finds, for NIFTY and BANKNIFTY, the option strike whose last traded premium is nearest a fixed
 * target and shows it in Label32 or Label33. Each button handler awaits its loader. The loader
 * reads a saved option-chain JSON file from the user's application-data folder and walks
 * records.data. It keeps only entries whose expiry matches the expiry held in App.GlobalVariables,
 * and reads the CE or PE last price according to HereafterDirection. The two loaders share one
 * shape and differ in file, label, expiry variable and the numbers 50 and 100. UI changes are
 * posted to the dispatcher, and a finally block restores the cursor on every exit.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using QuaroDor._01_Classes;
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using InputElement = Avalonia.Input.InputElement;
namespace QuaroDor._02_Views
{
    public partial class W050415HereafterStrategy : UserControl
    {

        /// <summary>
        /// async void is needed for the event signature; the loader wraps its work in try/catch and
        /// reports failures itself.
        /// </summary>
        private async void BtnLoadNiftyData_Click(object? sender, RoutedEventArgs e)
        {
            await HandleLoadNiftyDataAsync();
        }

        /// <summary>
        /// Same pattern as the NIFTY button: the handler only awaits its loader.
        /// </summary>
        private async void btnLoadBankniftyData_Click(object? sender, RoutedEventArgs e)
        {
            await HandleLoadBankniftyDataAsync();
        }

        private async Task HandleLoadNiftyDataAsync()
        {
            try
            {
                // Posted rather than set directly, so the wait cursor and loading text appear when
                // the dispatcher runs the queued action.
                Dispatcher.UIThread.Post(() =>
                {
                    TopLevel.GetTopLevel(this)!.Cursor = new Cursor(StandardCursorType.Wait);
                    Label32.Content = "Loading...";
                });

                string filePath = Path.Combine(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Selmetec Galdeto",
                        "QuaroDor",
                        "JSON"
                    ),
                "responsenifty.json");

                // A missing file shows a message, sets the label to Not available and returns; the
                // finally block still resets the cursor.
                if (!File.Exists(filePath))
                {
                    AppLogger.Log("NIFTY JSON file not found.");
                    MessageBoxHelper.Show("NIFTY option chain not found. Please try again after it refreshes.");
                    Dispatcher.UIThread.Post(() => { Label32.Content = "Not available"; });
                    return;
                }

                // The whole file is read asynchronously before parsing, and the JsonDocument stays
                // alive until the try block ends, which covers every use of its elements in the
                // loop.
                string jsonString = await File.ReadAllTextAsync(filePath);
                using JsonDocument document = JsonDocument.Parse(jsonString);
                JsonElement root = document.RootElement;

                // If records or data is missing, the method returns after logging and does not
                // change the label text.
                if (!root.TryGetProperty("records", out JsonElement records))
                {
                    AppLogger.Log("'records' property missing");
                    return;
                }
                if (!records.TryGetProperty("data", out JsonElement dataArray))
                {
                    AppLogger.Log("'data' property missing");
                    return;
                }

                // The global expiry is expected in dd-MMM-yy form, for example 27-Mar-25.
                if (!DateTime.TryParseExact(App.GlobalVariables.Niftyexpiry, "dd-MMM-yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime niftyExpiryDate))
                {
                    AppLogger.Log("Invalid expiry format");
                }

                // Reformats with a four-digit year, so 27-Mar-25 becomes 27-Mar-2025, the form
                // that is compared against each record's expiryDates string.
                string expiryDateFormatted = niftyExpiryDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
                OptionData? closestOption = null;
                // Starting at MaxValue lets the first priced record always win the first
                // comparison.
                double closestDifference = double.MaxValue;
                int recordCount = 0;

                foreach (JsonElement item in dataArray.EnumerateArray())
                {
                    // Counts every array entry, including skipped ones, for the log line after the
                    // loop.
                    recordCount++;
                    bool hasCE = item.TryGetProperty("CE", out JsonElement ceElement);
                    bool hasPE = item.TryGetProperty("PE", out JsonElement peElement);

                    // A record with neither leg is skipped before its expiry or strike is read.
                    if (!hasCE && !hasPE)
                    {
                        AppLogger.Log("Skipping record - No CE/PE data");
                        continue;
                    }

                    string? recordExpiry = item.TryGetProperty("expiryDates", out JsonElement expiryElement) ? expiryElement.GetString() : null;

                    // Plain string equality is ordinal and case-sensitive, and a record without
                    // expiryDates (null) never matches.
                    if (recordExpiry != expiryDateFormatted) continue;

                    // GetProperty throws if strikePrice is absent and GetInt32 throws on a
                    // non-integer; either ends the loop and lands in the catch block.
                    int strike = item.GetProperty("strikePrice").GetInt32();
                    double optionPrice;

                    // Only the leg named by HereafterDirection is priced; any other direction
                    // value, or a missing leg, skips the record.
                    if (App.GlobalVariables.HereafterDirection == "CE" && hasCE)
                    {
                        if (!ceElement.TryGetProperty("lastPrice", out JsonElement ceLastPrice))
                        {
                            AppLogger.Log($"CE lastPrice missing for strike {strike}");
                            continue;
                        }
                        // GetDouble throws if lastPrice is not a number, for example JSON null,
                        // which ends the load through the catch block.
                        optionPrice = ceLastPrice.GetDouble();
                    }
                    else if (App.GlobalVariables.HereafterDirection == "PE" && hasPE)
                    {
                        if (!peElement.TryGetProperty("lastPrice", out JsonElement peLastPrice))
                        {
                            AppLogger.Log($"PE lastPrice missing for strike {strike}");
                            continue;
                        }
                        optionPrice = peLastPrice.GetDouble();
                    }
                    else
                    {
                        continue;
                    }

                    // Distance from the target premium of 50: prices 48 and 53 give 2 and 3, so
                    // the strike priced at 48 is kept.
                    double difference = Math.Abs(optionPrice - 50);

                    // Strict less-than keeps the earlier record on a tie; for example, 47 and 53
                    // both give 3 and the first one stays.
                    if (difference < closestDifference)
                    {
                        closestDifference = difference;
                        double finalUnderlyingValue = 0;

                        if (hasCE && ceElement.TryGetProperty("underlyingValue", out JsonElement underlyingValue))
                        {
                            // Rounds the CE underlying value up to the next multiple of 50:
                            // 22013.4 / 50 = 440.27, ceiling 441, times 50 = 22050. A record with
                            // only a PE leg leaves it at 0.
                            finalUnderlyingValue = Math.Ceiling(underlyingValue.GetDouble() / 50.0) * 50.0;
                        }

                        // Both legs' last prices are captured when present; a missing leg gets an
                        // empty OptionDetails.
                        closestOption = new OptionData
                        {
                            StrikePrice = strike,
                            ExpiryDate = recordExpiry,
                            UnderlyingValue = finalUnderlyingValue,
                            Ce = hasCE && ceElement.TryGetProperty("lastPrice", out JsonElement ceLast) ? new OptionDetails { LastPrice = ceLast.GetDouble() } : new OptionDetails(),
                            Pe = hasPE && peElement.TryGetProperty("lastPrice", out JsonElement peLast) ? new OptionDetails { LastPrice = peLast.GetDouble() } : new OptionDetails()
                        };
                    }
                }

                AppLogger.Log($"Records processed: {recordCount}");

                if (closestOption != null)
                {
                    // The label shows strike and direction only, for example NIFTY - 22000 CE.
                    string finalText = $"NIFTY - {closestOption.StrikePrice} {App.GlobalVariables.HereafterDirection}";
                    Dispatcher.UIThread.Post(() => { Label32.Content = finalText; });
                }
                else
                {
                    // When no record matches, the label is not updated here.
                    AppLogger.Log("No matching NIFTY option found");
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure shows a message and marks the label Not available.
                AppLogger.LogError("NIFTY Error", ex);
                MessageBoxHelper.Show("Could not read the NIFTY option chain.");
                Dispatcher.UIThread.Post(() => { Label32.Content = "Not available"; });
            }
            finally
            {
                // Runs on every exit, including the early returns, so the wait cursor is always
                // cleared.
                Dispatcher.UIThread.Post(() =>
                {
                    TopLevel.GetTopLevel(this)!.Cursor = null;
                });
            }
        }

        /// <summary>
        /// Same steps as the NIFTY loader, reading responsebanknifty.json and writing Label33, with
        /// 100 in place of 50 for both the premium target and the rounding step.
        /// </summary>
        private async Task HandleLoadBankniftyDataAsync()
        {
            try
            {
                Dispatcher.UIThread.Post(() =>
                {
                    TopLevel.GetTopLevel(this)!.Cursor = new Cursor(StandardCursorType.Wait);
                    Label33.Content = "Loading...";
                });

                string filePath = Path.Combine(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "QuataVel",
                        "QuaroDor",
                        "JSON"
                    ),
                "responsebanknifty.json");

                // As with NIFTY, a missing file sets Label33 to Not available before returning.
                if (!File.Exists(filePath))
                {
                    AppLogger.Log("BANKNIFTY JSON file not found.");
                    MessageBoxHelper.Show("BANKNIFTY option chain not found. Please try again after it refreshes.");
                    Dispatcher.UIThread.Post(() => { Label33.Content = "Not available"; });
                    return;
                }

                string jsonString = await File.ReadAllTextAsync(filePath);
                using JsonDocument document = JsonDocument.Parse(jsonString);
                JsonElement root = document.RootElement;

                // A missing records or data property returns after logging without updating
                // Label33.
                if (!root.TryGetProperty("records", out JsonElement records))
                {
                    AppLogger.Log("'records' property missing");
                    return;
                }
                if (!records.TryGetProperty("data", out JsonElement dataArray))
                {
                    AppLogger.Log("'data' property missing");
                    return;
                }

                // Uses Bankniftyexpiry in the same dd-MMM-yy form; for example, 24-Apr-25 becomes
                // 24-Apr-2025 below.
                if (!DateTime.TryParseExact(App.GlobalVariables.Bankniftyexpiry, "dd-MMM-yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime bankNiftyExpiryDate))
                {
                    AppLogger.Log("Invalid expiry format");
                }

                string expiryDateFormatted = bankNiftyExpiryDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
                OptionData? closestOption = null;
                double closestDifference = double.MaxValue;
                int recordCount = 0;

                foreach (JsonElement item in dataArray.EnumerateArray())
                {
                    recordCount++;
                    bool hasCE = item.TryGetProperty("CE", out JsonElement ceElement);
                    bool hasPE = item.TryGetProperty("PE", out JsonElement peElement);

                    if (!hasCE && !hasPE)
                    {
                        AppLogger.Log("Skipping record - No CE/PE data");
                        continue;
                    }

                    string? recordExpiry = item.TryGetProperty("expiryDates", out JsonElement expiryElement) ? expiryElement.GetString() : null;

                    if (recordExpiry != expiryDateFormatted) continue;

                    int strike = item.GetProperty("strikePrice").GetInt32();
                    double optionPrice;

                    if (App.GlobalVariables.HereafterDirection == "CE" && hasCE)
                    {
                        if (!ceElement.TryGetProperty("lastPrice", out JsonElement ceLastPrice))
                        {
                            AppLogger.Log($"CE lastPrice missing for strike {strike}");
                            continue;
                        }
                        optionPrice = ceLastPrice.GetDouble();
                    }
                    else if (App.GlobalVariables.HereafterDirection == "PE" && hasPE)
                    {
                        if (!peElement.TryGetProperty("lastPrice", out JsonElement peLastPrice))
                        {
                            AppLogger.Log($"PE lastPrice missing for strike {strike}");
                            continue;
                        }
                        optionPrice = peLastPrice.GetDouble();
                    }
                    else
                    {
                        continue;
                    }

                    // The target premium here is 100: prices 96 and 105 give 4 and 5, so the
                    // strike priced at 96 is kept.
                    double difference = Math.Abs(optionPrice - 100);

                    if (difference < closestDifference)
                    {
                        closestDifference = difference;
                        double finalUnderlyingValue = 0;

                        if (hasCE && ceElement.TryGetProperty("underlyingValue", out JsonElement underlyingValue))
                        {
                            // Rounds up to a multiple of 100: 48012.5 / 100 = 480.125, ceiling
                            // 481, so 48100.
                            finalUnderlyingValue = Math.Ceiling(underlyingValue.GetDouble() / 100.0) * 100.0;
                        }

                        closestOption = new OptionData
                        {
                            StrikePrice = strike,
                            ExpiryDate = recordExpiry,
                            UnderlyingValue = finalUnderlyingValue,
                            Ce = hasCE && ceElement.TryGetProperty("lastPrice", out JsonElement ceLast) ? new OptionDetails { LastPrice = ceLast.GetDouble() } : new OptionDetails(),
                            Pe = hasPE && peElement.TryGetProperty("lastPrice", out JsonElement peLast) ? new OptionDetails { LastPrice = peLast.GetDouble() } : new OptionDetails()
                        };
                    }
                }

                AppLogger.Log($"Records processed: {recordCount}");

                if (closestOption != null)
                {
                    // Produces text such as BANKNIFTY - 48000 PE.
                    string finalText = $"BANKNIFTY - {closestOption.StrikePrice} {App.GlobalVariables.HereafterDirection}";
                    Dispatcher.UIThread.Post(() => { Label33.Content = finalText; });
                }
                else
                {
                    AppLogger.Log("No matching BANKNIFTY option found");
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("BANKNIFTY Error", ex);
                MessageBoxHelper.Show("Could not read the BANKNIFTY option chain.");
                Dispatcher.UIThread.Post(() => { Label33.Content = "Not available"; });
            }
            finally
            {
                Dispatcher.UIThread.Post(() =>
                {
                    TopLevel.GetTopLevel(this)!.Cursor = null;
                });
            }
        }

    }
}
