/*
 * Shows the option chain of one of three indices in a basic grid and a Greeks grid. The index is
 * read once from App.GlobalVariables.OiTable at construction. The constructor assigns cell
 * templates, starts a first load and subscribes to App.OptionChainCycleCompleted, which reloads
 * the data on the UI thread after every cycle until the window closes. Each load reads every row
 * of the index's table as display strings and sums the CE and PE change and change-in-OI figures.
 * It then fetches spot and trend from the Underlying table, marks the ATM row, binds both grids to
 * the same list and colours the trend and sentiment labels.
 */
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

        /// <summary>
        /// Captured once, so later changes to the global selection are not followed; a value other
        /// than 1, 2 or 3 makes RefreshAsync load nothing.
        /// </summary>
        private readonly int _selectedIndex;

        public W050417OiTable()
        {
            InitializeComponent();

            // Cell templates: the interpretation ("Code") as a bull/bear chip, every other figure on
            // a badge that marks the ATM row.
            string[] basicPaths = { "CeInterpretation", "CeTotalOi", "CeChangeOi", "CeVolume", "CeChange", "CeLtp", "Strike",
                "PeLtp", "PeChange", "PeVolume", "PeChangeOi", "PeTotalOi", "PeInterpretation" };
            string[] greeksPaths = { "CeIv", "CeVega", "CeGamma", "CeTheta", "CeDelta", "Strike",
                "PeDelta", "PeTheta", "PeGamma", "PeVega", "PeIv" };
            // Templates are assigned by column position, so these arrays must follow the XAML
            // column order: 13 basic and 11 Greeks columns, each a DataGridTemplateColumn, or the
            // cast or the index throws. Only the two Interpretation columns get the chip; their
            // text path also serves as the converter's input path.
            for (int i = 0; i < basicPaths.Length; i++)
                ((DataGridTemplateColumn)BasicDataGrid.Columns[i]).CellTemplate = basicPaths[i].EndsWith("Interpretation")
                    ? CreateChipTemplate(basicPaths[i], "BullBearBrushConverter", basicPaths[i])
                    : CreateAtmCellTemplate("IsAtmStrike", basicPaths[i]);
            for (int i = 0; i < greeksPaths.Length; i++)
                ((DataGridTemplateColumn)GreeksDataGrid.Columns[i]).CellTemplate = CreateAtmCellTemplate("IsAtmStrike", greeksPaths[i]);

            _selectedIndex = App.GlobalVariables.OiTable;

            // Not awaited; the constructor finishes while the first load runs, and failures inside
            // LoadOptionChainAsync are logged there.
            _ = RefreshAsync();

            App.OptionChainCycleCompleted += OnOptionChainCycleCompleted;
            // Unsubscribing on Closed stops cycle notifications from reloading a window that is no
            // longer shown.
            Closed += (_, _) =>
            {
                App.OptionChainCycleCompleted -= OnOptionChainCycleCompleted;
            };
        }

        private async Task RefreshAsync()
        {
            switch (_selectedIndex)
            {
                case 1:
                    await Load_Nifty();
                    break;

                case 2:
                    await Load_Banknifty();
                    break;

                case 3:
                    await Load_Finnifty();
                    break;
            }
        }

        private void OnOptionChainCycleCompleted(object? sender, EventArgs e)
        {
            // The notification may arrive off the UI thread, so the reload is marshalled to it;
            // the returned task is not awaited, so errors are caught and logged inside the lambda.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    await RefreshAsync();
                }
                catch (Exception ex)
                {
                    AppLogger.LogError("Error during OI table auto-refresh", ex);
                }
            });
        }

        private async Task LoadOptionChainAsync(string indexName, string tableName, int strikeStep)
        {
            // The wait cursor goes on the grid's top-level window and the finally block restores
            // the arrow, even when the load fails.
            TopLevel? topLevel = TopLevel.GetTopLevel(BasicDataGrid);
            try
            {
                if (topLevel is not null)
                    topLevel.Cursor = new Cursor(StandardCursorType.Wait);

                // SQLite cannot bind a table name as a parameter, so it is concatenated; only the
                // fixed names from IndexMap reach this method.
                string query = "SELECT * FROM " + tableName;

                // Connection, command and reader are disposed at the end of the try block, before
                // the finally block runs.
                await using var connection = GlobalDatabase.GetSqLiteConnection();
                await connection.OpenAsync();
                await using var command    = new SqliteCommand(query, connection);
                await using var reader = await command.ExecuteReaderAsync();

                var optionsList = new List<OptionRecords>();

                double totalCeChange   = 0;
                double totalCeChangeOi = 0;
                double totalPeChange   = 0;
                double totalPeChangeOi = 0;

                while (await reader.ReadAsync())
                {
                    // Every field is stored as display text through GetValue, so a NULL column
                    // shows as "-" rather than as an empty cell.
                    OptionRecords option = new OptionRecords
                    {
                        Strike = GetValue(reader, "Strike"),

                        CeLtp = GetValue(reader, "CELTP"),
                        CeChange = GetValue(reader, "CEChange"),
                        CeIv = GetValue(reader, "CEIV"),
                        CeChangeOi = GetValue(reader, "CEChangeOI"),
                        CeTotalOi = GetValue(reader, "CETotalOI"),
                        CeInterpretation = GetValue(reader, "CEInterpretation"),
                        CeVolume = GetValue(reader, "CEVolume"),
                        CeDelta = GetValue(reader, "CEDelta"),
                        CeGamma = GetValue(reader, "CEGamma"),
                        CeTheta = GetValue(reader, "CETheta"),
                        CeVega = GetValue(reader, "CEVega"),

                        PeLtp = GetValue(reader, "PELTP"),
                        PeChange = GetValue(reader, "PEChange"),
                        PeIv = GetValue(reader, "PEIV"),
                        PeChangeOi = GetValue(reader, "PEChangeOI"),
                        PeTotalOi = GetValue(reader, "PETotalOI"),
                        PeInterpretation = GetValue(reader, "PEInterpretation"),
                        PeVolume = GetValue(reader, "PEVolume"),
                        PeDelta = GetValue(reader, "PEDelta"),
                        PeGamma = GetValue(reader, "PEGamma"),
                        PeTheta = GetValue(reader, "PETheta"),
                        PeVega = GetValue(reader, "PEVega")
                    };

                    optionsList.Add(option);

                    // Accumulate totals for aggregate sentiment
                    totalCeChange   += GetDouble(reader, "CEChange");
                    totalCeChangeOi += GetDouble(reader, "CEChangeOI");
                    totalPeChange   += GetDouble(reader, "PEChange");
                    totalPeChangeOi += GetDouble(reader, "PEChangeOI");
                }

                // Fetch underlying data for trend and ATM strike
                var (trend, spotValue) = await GetUnderlyingDataAsync(indexName);
                // Called before the ATM step because the same query supplies both trend and spot.
                ApplyOverallTrendColor(trend);

                // ATM calculation — spot price rounded to nearest strike step
                decimal? atmStrike = CalculateAtmStrike(spotValue, strikeStep);

                // Mark ATM strike in all loaded records
                foreach (OptionRecords option in optionsList)
                {
                    // Strikes that do not parse as decimals, such as "-", keep IsAtmStrike
                    // unchanged, and when no spot was found no row is marked. With spot 22437.6
                    // and step 50 the ATM is 22450, so only the row whose strike parses to 22450
                    // is marked.
                    if (atmStrike.HasValue && decimal.TryParse(option.Strike, out decimal strikeVal))
                        option.IsAtmStrike = strikeVal == atmStrike.Value;
                }

                // Compute aggregate CE and PE sentiment using the same Change/ChangeOI logic
                string callSentiment = GetAggregateSentiment(totalCeChange, totalCeChangeOi);
                string putSentiment  = GetAggregateSentiment(totalPeChange, totalPeChangeOi);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // An empty table clears the grids by setting null instead of binding an empty
                    // list; both grids share one list instance.
                    BasicDataGrid.ItemsSource  = optionsList.Count > 0 ? optionsList : null;
                    GreeksDataGrid.ItemsSource = optionsList.Count > 0 ? optionsList : null;

                    // Label04 holds the call sentiment, Label06 the put sentiment and Label05 the
                    // trend.
                    ApplySentimentColor(Label04, callSentiment);
                    ApplySentimentColor(Label06, putSentiment);
                });
            }
            catch (Exception ex)
            {
                AppLogger.LogError(indexName + " OI table error", ex);
            }
            finally
            {
                if (topLevel is not null)
                    topLevel.Cursor = new Cursor(StandardCursorType.Arrow);
            }
        }

        private async Task Load_Nifty()
        {
            Label01.Content = "NIFTY CALL VIEW";
            Label02.Content = "NIFTY OVERALL VIEW";
            Label03.Content = "NIFTY PUT VIEW";
            // The tuple is deconstructed as symbol, step, table but passed as symbol, table, step
            // to match the parameter order of LoadOptionChainAsync.
            var (symbol, step, table) = IndexMap[1];
            await LoadOptionChainAsync(symbol, table, step);
        }

        private async Task Load_Banknifty()
        {
            Label01.Content = "BANKNIFTY CALL VIEW";
            Label02.Content = "BANKNIFTY OVERALL VIEW";
            Label03.Content = "BANKNIFTY PUT VIEW";
            var (symbol, step, table) = IndexMap[2];
            await LoadOptionChainAsync(symbol, table, step);
        }

        private async Task Load_Finnifty()
        {
            Label01.Content = "FINNIFTY CALL VIEW";
            Label02.Content = "FINNIFTY OVERALL VIEW";
            Label03.Content = "FINNIFTY PUT VIEW";
            var (symbol, step, table) = IndexMap[3];
            await LoadOptionChainAsync(symbol, table, step);
        }

        private static string GetValue(SqliteDataReader reader, string columnName)
        {
            // A NULL becomes "-"; a column missing from the table makes the reader's indexer
            // throw, which ends the load in the caller's catch block.
            return reader[columnName] is DBNull ? "-" : reader[columnName].ToString() ?? "-";
        }

        private static double GetDouble(SqliteDataReader reader, string columnName)
        {
            if (reader[columnName] is DBNull) return 0.0;
            // Parsing uses the current culture, matching the culture used by ToString on the same
            // value.
            return double.TryParse(reader[columnName].ToString(), out double v) ? v : 0.0;
        }

        /// <summary>
        /// Only the first matching row is read; with no row, or a NULL trend, the trend is
        /// "Sideways", and a NULL or missing value gives a null spot. Index is quoted because it is
        /// an SQL keyword. A non-numeric Value makes Convert.ToDecimal throw, which the caller
        /// logs.
        /// </summary>
        private static async Task<(string Trend, decimal? Spot)> GetUnderlyingDataAsync(string indexName)
        {
            await using var connection = GlobalDatabase.GetSqLiteConnection();
            await connection.OpenAsync();
            const string query =
                "SELECT Value, Trend FROM Underlying WHERE \"Index\" = @IndexName";
            await using var command = new SqliteCommand(query, connection);
            command.Parameters.AddWithValue("@IndexName", indexName);
            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                return ("Sideways", null);
            string trend    = reader["Trend"] is DBNull ? "Sideways" : reader["Trend"].ToString() ?? "Sideways";
            decimal? spot   = reader["Value"] is DBNull ? null : Convert.ToDecimal(reader["Value"]);
            return (trend, spot);
        }

        // ATM = spot price rounded to the nearest strike step
        private static decimal? CalculateAtmStrike(decimal? spot, int step)
        {
            if (!spot.HasValue) return null;
            // AwayFromZero settles exact midpoints upward for positive spots: 22425 / 50 = 448.5
            // rounds to 449, giving 22450 where banker's rounding would give 22400. The step
            // always comes from IndexMap, so it is 50 or 100.
            return Math.Round(spot.Value / step, MidpointRounding.AwayFromZero) * step;
        }

        private void ApplyOverallTrendColor(string trend)
        {
            // Without application resources the label keeps its previous text and colours.
            var res = Avalonia.Application.Current?.Resources;
            if (res is null) return;

            var Vana      = (Avalonia.Media.IBrush)res["Vana"];
            var Rajat     = (Avalonia.Media.IBrush)res["Rajat"];
            var HaritaG   = (Avalonia.Media.IBrush)res["HaritaGhana"];
            var Harita    = (Avalonia.Media.IBrush)res["Harita"];
            var Samya     = (Avalonia.Media.IBrush)res["Samya"];
            var RaktaM    = (Avalonia.Media.IBrush)res["RaktaManda"];
            var RaktaG    = (Avalonia.Media.IBrush)res["RaktaGhana"];

            Label05.Content    = trend;
            // Trend text outside the five known values is still shown, on the Vana background.
            Label05.Background = trend switch {
                "Strong Bullish" => HaritaG,
                "Bullish"        => Harita,
                "Sideways"       => Samya,
                "Bearish"        => RaktaM,
                "Strong Bearish" => RaktaG,
                _                => Vana
            };

            // Only the two strong trends switch the text to Rajat; every other trend uses Vana.
            Label05.Foreground = trend switch {
                "Strong Bullish" => Rajat,
                "Strong Bearish" => Rajat,
                _                => Vana
            };
        }

        /// <summary>
        /// Only the signs of the summed figures matter. Price change +120 with OI change -3000
        /// gives "Short Covering", and a zero in either total gives "Neutral".
        /// </summary>
        private static string GetAggregateSentiment(double priceChange, double changeOi)
        {
            if (priceChange >  0 && changeOi >  0) return "Long Build-Up";
            if (priceChange <  0 && changeOi <  0) return "Long Unwinding";
            if (priceChange <  0 && changeOi >  0) return "Short Build-Up";
            if (priceChange >  0 && changeOi <  0) return "Short Covering";
            return "Neutral";
        }

        private static void ApplySentimentColor(Label label, string sentiment)
        {
            var res = Avalonia.Application.Current?.Resources;
            if (res is null) return;

            var Vana   = (Avalonia.Media.IBrush)res["Vana"];
            var Rajat  = (Avalonia.Media.IBrush)res["Rajat"];
            var Harita = (Avalonia.Media.IBrush)res["Harita"];
            var HaritaM= (Avalonia.Media.IBrush)res["HaritaManda"];
            var Samya  = (Avalonia.Media.IBrush)res["Samya"];
            var RaktaM = (Avalonia.Media.IBrush)res["RaktaManda"];
            var RaktaG = (Avalonia.Media.IBrush)res["RaktaGhana"];

            label.Content    = sentiment;
            // An unknown sentiment string falls back to Vana for both background and foreground,
            // the same colour twice.
            label.Background = sentiment switch {
                "Long Build-Up"   => Harita,
                "Short Covering"  => HaritaM,
                "Neutral"         => Samya,
                "Short Build-Up"  => RaktaM,
                "Long Unwinding"  => RaktaG,
                _                 => Vana
            };

            // Rajat text is used only on the two red backgrounds; every other sentiment uses Vana.
            label.Foreground = sentiment switch {
                "Long Build-Up"   => Vana,
                "Short Covering"  => Vana,
                "Neutral"         => Vana,
                "Short Build-Up"  => Rajat,
                "Long Unwinding"  => Rajat,
                _                 => Vana
            };
        }
    }
}
