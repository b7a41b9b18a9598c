using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuaroDor._02_Views
{
    public partial class W050417OiTable : Window
    {
        // Maps GlobalVariables.OiTable index → symbol name, strike step, DB table name
        private static readonly Dictionary<int, (string Symbol, int Step, string Table)> IndexMap =
        new()
            {
                { 1, ("NIFTY 50",  50,  "NiftyOptionChain")      },
                { 2, ("BANKNIFTY", 100, "BankniftyOptionChain")   },
                { 3, ("FINNIFTY",  50,  "FinniftyOptionChain")    },
            };

        private readonly int _selectedIndex;

        public W050417OiTable()
        {
            InitializeComponent();                           // OI201

            // Cell templates: the interpretation ("Code") as a bull/bear chip, every other figure on
            // a badge that marks the ATM row.
            string[] basicPaths = { "CeInterpretation", "CeTotalOi", "CeChangeOi", "CeVolume", "CeChange", "CeLtp", "Strike",
                "PeLtp", "PeChange", "PeVolume", "PeChangeOi", "PeTotalOi", "PeInterpretation" };
            string[] greeksPaths = { "CeIv", "CeVega", "CeGamma", "CeTheta", "CeDelta", "Strike",
                "PeDelta", "PeTheta", "PeGamma", "PeVega", "PeIv" };
            for (int i = 0; i < basicPaths.Length; i++)
                ((DataGridTemplateColumn)BasicDataGrid.Columns[i]).CellTemplate = basicPaths[i].EndsWith("Interpretation")
                    ? CreateChipTemplate(basicPaths[i], "BullBearBrushConverter", basicPaths[i])
                    : CreateAtmCellTemplate("IsAtmStrike", basicPaths[i]);
            for (int i = 0; i < greeksPaths.Length; i++)
                ((DataGridTemplateColumn)GreeksDataGrid.Columns[i]).CellTemplate = CreateAtmCellTemplate("IsAtmStrike", greeksPaths[i]);

            _selectedIndex = App.GlobalVariables.OiTable;    // OI202

            _ = RefreshAsync();                              // OI203

            App.OptionChainCycleCompleted += OnOptionChainCycleCompleted;  // OI204
            Closed += (_, _) =>                              // OI205
            {
                App.OptionChainCycleCompleted -= OnOptionChainCycleCompleted;  // OI206
            };
        }

        private async Task RefreshAsync()
        {
            switch (_selectedIndex)                          // OI207
            {
                case 1:                                      // OI208
                    await Load_Nifty();                      // OI209
                    break;                                   // OI210

                case 2:                                      // OI211
                    await Load_Banknifty();                  // OI212
                    break;                                   // OI213

                case 3:                                      // OI214
                    await Load_Finnifty();                   // OI215
                    break;                                   // OI216
            }
        }

        private void OnOptionChainCycleCompleted(object? sender, EventArgs e)  // OI217
        {
            Dispatcher.UIThread.InvokeAsync(async () =>     // OI218
            {
                try
                {
                    await RefreshAsync();                    // OI219
                }
                catch (Exception ex)                        // OI220
                {
                    AppLogger.LogError("Error during OI table auto-refresh", ex);  // OI221
                }
            });
        }

        private async Task LoadOptionChainAsync(string indexName, string tableName, int strikeStep)
        {
            TopLevel? topLevel = TopLevel.GetTopLevel(BasicDataGrid);  // OI222
            try
            {
                if (topLevel is not null)                    // OI223
                    topLevel.Cursor = new Cursor(StandardCursorType.Wait);  // OI224

                string query = "SELECT * FROM " + tableName;     // OI225

                await using var connection = GlobalDatabase.GetSqLiteConnection();  // OI226
                await connection.OpenAsync();                // OI227
                await using var command    = new SqliteCommand(query, connection);  // OI228
                await using var reader = await command.ExecuteReaderAsync();  // OI229

                var optionsList = new List<OptionRecords>(); // OI230

                double totalCeChange   = 0;                  // OI231
                double totalCeChangeOi = 0;                  // OI232
                double totalPeChange   = 0;                  // OI233
                double totalPeChangeOi = 0;                  // OI234

                while (await reader.ReadAsync())             // OI235
                {
                    OptionRecords option = new OptionRecords // OI236
                    {
                        Strike = GetValue(reader, "Strike"), // OI237

                        CeLtp = GetValue(reader, "CELTP"), // OI238
                        CeChange = GetValue(reader, "CEChange"), // OI239
                        CeIv = GetValue(reader, "CEIV"), // OI240
                        CeChangeOi = GetValue(reader, "CEChangeOI"), // OI241
                        CeTotalOi = GetValue(reader, "CETotalOI"), // OI242
                        CeInterpretation = GetValue(reader, "CEInterpretation"), // OI243
                        CeVolume = GetValue(reader, "CEVolume"), // OI244
                        CeDelta = GetValue(reader, "CEDelta"), // OI245
                        CeGamma = GetValue(reader, "CEGamma"), // OI246
                        CeTheta = GetValue(reader, "CETheta"), // OI247
                        CeVega = GetValue(reader, "CEVega"), // OI248

                        PeLtp = GetValue(reader, "PELTP"), // OI249
                        PeChange = GetValue(reader, "PEChange"), // OI250
                        PeIv = GetValue(reader, "PEIV"), // OI251
                        PeChangeOi = GetValue(reader, "PEChangeOI"), // OI252
                        PeTotalOi = GetValue(reader, "PETotalOI"), // OI253
                        PeInterpretation = GetValue(reader, "PEInterpretation"), // OI254
                        PeVolume = GetValue(reader, "PEVolume"), // OI255
                        PeDelta = GetValue(reader, "PEDelta"), // OI256
                        PeGamma = GetValue(reader, "PEGamma"), // OI257
                        PeTheta = GetValue(reader, "PETheta"), // OI258
                        PeVega = GetValue(reader, "PEVega") // OI259
                    };

                    optionsList.Add(option);             // OI260

                    // Accumulate totals for aggregate sentiment
                    totalCeChange   += GetDouble(reader, "CEChange");    // OI261
                    totalCeChangeOi += GetDouble(reader, "CEChangeOI");  // OI262
                    totalPeChange   += GetDouble(reader, "PEChange");    // OI263
                    totalPeChangeOi += GetDouble(reader, "PEChangeOI");  // OI264
                }

                // Fetch underlying data for trend and ATM strike
                var (trend, spotValue) = await GetUnderlyingDataAsync(indexName);  // OI265
                ApplyOverallTrendColor(trend);               // OI266

                // ATM calculation — spot price rounded to nearest strike step
                decimal? atmStrike = CalculateAtmStrike(spotValue, strikeStep);  // OI267

                // Mark ATM strike in all loaded records
                foreach (OptionRecords option in optionsList)  // OI268
                {
                    if (atmStrike.HasValue && decimal.TryParse(option.Strike, out decimal strikeVal))  // OI269
                        option.IsAtmStrike = strikeVal == atmStrike.Value;  // OI270
                }

                // Compute aggregate CE and PE sentiment using the same Change/ChangeOI logic
                string callSentiment = GetAggregateSentiment(totalCeChange, totalCeChangeOi);  // OI271
                string putSentiment  = GetAggregateSentiment(totalPeChange, totalPeChangeOi);  // OI272

                await Dispatcher.UIThread.InvokeAsync(() =>  // OI273
                {
                    BasicDataGrid.ItemsSource  = optionsList.Count > 0 ? optionsList : null;  // OI274
                    GreeksDataGrid.ItemsSource = optionsList.Count > 0 ? optionsList : null;  // OI275

                    ApplySentimentColor(Label04, callSentiment);  // OI276
                    ApplySentimentColor(Label06, putSentiment);   // OI277
                });
            }
            catch (Exception ex)                            // OI278
            {
                AppLogger.LogError(indexName + " OI table error", ex);  // OI279
            }
            finally
            {
                if (topLevel is not null)                    // OI280
                    topLevel.Cursor = new Cursor(StandardCursorType.Arrow);  // OI281
            }
        }

        private async Task Load_Nifty()                  // OI282
        {
            Label01.Content = "NIFTY CALL VIEW";         // OI283
            Label02.Content = "NIFTY OVERALL VIEW";      // OI284
            Label03.Content = "NIFTY PUT VIEW";          // OI285
            var (symbol, step, table) = IndexMap[1];     // OI286
            await LoadOptionChainAsync(symbol, table, step);  // OI287
        }

        private async Task Load_Banknifty()              // OI288
        {
            Label01.Content = "BANKNIFTY CALL VIEW";     // OI289
            Label02.Content = "BANKNIFTY OVERALL VIEW";  // OI290
            Label03.Content = "BANKNIFTY PUT VIEW";      // OI291
            var (symbol, step, table) = IndexMap[2];     // OI292
            await LoadOptionChainAsync(symbol, table, step);  // OI293
        }

        private async Task Load_Finnifty()               // OI294
        {
            Label01.Content = "FINNIFTY CALL VIEW";      // OI295
            Label02.Content = "FINNIFTY OVERALL VIEW";   // OI296
            Label03.Content = "FINNIFTY PUT VIEW";       // OI297
            var (symbol, step, table) = IndexMap[3];     // OI298
            await LoadOptionChainAsync(symbol, table, step);  // OI299
        }

        private static string GetValue(SqliteDataReader reader, string columnName)  // OI300
        {
            return reader[columnName] is DBNull ? "-" : reader[columnName].ToString() ?? "-";  // OI301
        }

        private static double GetDouble(SqliteDataReader reader, string columnName)  // OI302
        {
            if (reader[columnName] is DBNull) return 0.0;  // OI303
            return double.TryParse(reader[columnName].ToString(), out double v) ? v : 0.0;  // OI304
        }

        private static async Task<(string Trend, decimal? Spot)> GetUnderlyingDataAsync(string indexName)  // OI305
        {
            await using var connection = GlobalDatabase.GetSqLiteConnection();  // OI306
            await connection.OpenAsync();                // OI307
            const string query =
                "SELECT Value, Trend FROM Underlying WHERE \"Index\" = @IndexName";  // OI308
            await using var command = new SqliteCommand(query, connection);  // OI309
            command.Parameters.AddWithValue("@IndexName", indexName);  // OI310
            await using var reader = await command.ExecuteReaderAsync();  // OI311
            if (!await reader.ReadAsync())               // OI312
                return ("Sideways", null);               // OI313
            string trend    = reader["Trend"] is DBNull ? "Sideways" : reader["Trend"].ToString() ?? "Sideways";  // OI314
            decimal? spot   = reader["Value"] is DBNull ? null : Convert.ToDecimal(reader["Value"]);  // OI315
            return (trend, spot);                        // OI316
        }

        // ATM = spot price rounded to the nearest strike step
        private static decimal? CalculateAtmStrike(decimal? spot, int step)  // OI317
        {
            if (!spot.HasValue) return null;             // OI318
            return Math.Round(spot.Value / step, MidpointRounding.AwayFromZero) * step;  // OI319
        }

        private void ApplyOverallTrendColor(string trend)  // OI320
        {
            var res = Avalonia.Application.Current?.Resources;  // OI321
            if (res is null) return;                     // OI322

            var Vana      = (Avalonia.Media.IBrush)res["Vana"];         // OI323
            var Rajat     = (Avalonia.Media.IBrush)res["Rajat"];        // OI324
            var HaritaG   = (Avalonia.Media.IBrush)res["HaritaGhana"];  // OI325
            var Harita    = (Avalonia.Media.IBrush)res["Harita"];       // OI326
            var Samya     = (Avalonia.Media.IBrush)res["Samya"];        // OI327
            var RaktaM    = (Avalonia.Media.IBrush)res["RaktaManda"];   // OI328
            var RaktaG    = (Avalonia.Media.IBrush)res["RaktaGhana"];   // OI329

            Label05.Content    = trend;                  // OI330
            Label05.Background = trend switch {          // OI331
                "Strong Bullish" => HaritaG,             // OI332
                "Bullish"        => Harita,              // OI333
                "Sideways"       => Samya,               // OI334
                "Bearish"        => RaktaM,              // OI335
                "Strong Bearish" => RaktaG,              // OI336
                _                => Vana                 // OI337
            };

            Label05.Foreground = trend switch {          // OI338
                "Strong Bullish" => Rajat,               // OI339
                "Strong Bearish" => Rajat,               // OI340
                _                => Vana                 // OI341
            };
        }

        private static string GetAggregateSentiment(double priceChange, double changeOi)  // OI342
        {
            if (priceChange >  0 && changeOi >  0) return "Long Build-Up";   // OI343
            if (priceChange <  0 && changeOi <  0) return "Long Unwinding";  // OI344
            if (priceChange <  0 && changeOi >  0) return "Short Build-Up";  // OI345
            if (priceChange >  0 && changeOi <  0) return "Short Covering";  // OI346
            return "Neutral";                            // OI347
        }

        private static void ApplySentimentColor(Label label, string sentiment)  // OI348
        {
            var res = Avalonia.Application.Current?.Resources;  // OI349
            if (res is null) return;                     // OI350

            var Vana   = (Avalonia.Media.IBrush)res["Vana"];         // OI351
            var Rajat  = (Avalonia.Media.IBrush)res["Rajat"];        // OI352
            var Harita = (Avalonia.Media.IBrush)res["Harita"];       // OI353
            var HaritaM= (Avalonia.Media.IBrush)res["HaritaManda"];  // OI354
            var Samya  = (Avalonia.Media.IBrush)res["Samya"];        // OI355
            var RaktaM = (Avalonia.Media.IBrush)res["RaktaManda"];   // OI356
            var RaktaG = (Avalonia.Media.IBrush)res["RaktaGhana"];   // OI357

            label.Content    = sentiment;                // OI358
            label.Background = sentiment switch {        // OI359
                "Long Build-Up"   => Harita,             // OI360
                "Short Covering"  => HaritaM,            // OI361
                "Neutral"         => Samya,              // OI362
                "Short Build-Up"  => RaktaM,             // OI363
                "Long Unwinding"  => RaktaG,             // OI364
                _                 => Vana               // OI365
            };

            label.Foreground = sentiment switch {        // OI366
                "Long Build-Up"   => Vana,               // OI367
                "Short Covering"  => Vana,               // OI368
                "Neutral"         => Vana,               // OI369
                "Short Build-Up"  => Rajat,              // OI370
                "Long Unwinding"  => Rajat,              // OI371
                _                 => Vana               // OI372
            };
        }
    }
}
