/*
 * Code-behind for a dashboard view that reads trading data from a SQLite database and draws it
 * into named Avalonia controls. On load it fills three month calendars. TriggerDataLoadAsync
 * refreshes the rest: the current-month calendar, a win/loss pie chart from Journal, a bar chart
 * of daily net profit from AccountIND, the summary labels and two filter combo boxes. The bar
 * chart, summary labels and combo boxes share one connection opened there, while the pie chart
 * opens its own. SetHost stores the owning window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050100Dashboard : UserControl
{
    /// <summary>
    /// Owning window, set only through SetHost; it stays null until that call.
    /// </summary>
    private W050000Main? _host;

    public void SetHost(W050000Main host) => _host = host;

    public W050100Dashboard()
    {
        // Must run first, because it creates the named controls that the following lines use.
        InitializeComponent();

        // All eight images receive the same zoom arguments.
        ZoomHelper.AttachZoomEffect(Image02, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image03, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image04, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image05, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image06, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image07, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image08, 1.20, 150);
        ZoomHelper.AttachZoomEffect(Image09, 1.20, 150);

        // Both combo boxes are registered with the same two names.
        ForegroundHandler.AttachDynamicForeground(ComboBox01, "Dhumra", "Rajat");
        ForegroundHandler.AttachDynamicForeground(ComboBox02, "Dhumra", "Rajat");

        // The lambdas adapt the Task-returning handlers to the event signature, so selection
        // changes run them asynchronously.
        ComboBox01.SelectionChanged += async (s, e) => await ComboBox01_OnSelectionChanged(s, e);
        ComboBox02.SelectionChanged += async (s, e) => await ComboBox02_OnSelectionChanged(s, e);
    }

    /// <summary>
    /// Each calendar call gets its own set of numbers and its own header label name, so the three
    /// months fill separate groups of labels.
    /// </summary>
    void Control_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Set today's date
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");

        // Load Calendar for Previous Month
        LoadMonthCalendar(1,76,117,"Label75",83,76,82);

        // Load Calendar for Current Month
        LoadMonthCalendar(2,119, 160, "Label118", 126,119,125);

        // Load Calendar for Next Month
        LoadMonthCalendar(3,162, 203, "Label161", 169,162,168);
    }

    /// <summary>
    /// Sections run in order, and each database part has its own try/catch. A failure in the bar
    /// chart or the combo boxes is logged without stopping the sections after it, while the outer
    /// catch covers opening the connection and the summary queries.
    /// </summary>
    public async Task TriggerDataLoadAsync()
    {
        // Load Current Month Calendar
        LoadCurrentMonthCalendar();

        // Load the Piegraph
        LoadPieChartAsync();

        // Update Capital, P&L, Win/loss Count
        Update_Labels();

        // Update Profit & Strategy
        Update_ProfitAndStrategy();

        try
        {
            // Disposed when the method ends, after every section below has used it.
            await using var connection = GlobalDatabase.GetSqLiteConnection();

            // Open the connection async
            await connection.OpenAsync();

            // Bar Graph
            try
            {
                var dailyData = new List<(DateTime date, double profit)>();

                await using (var command = connection.CreateCommand())
                {
                    // NetProfit is cast to REAL so that text-stored values sum as numbers; rows
                    // are grouped by the raw Date text.
                    command.CommandText = @"SELECT
                                                Date,
                                                SUM(CAST(NetProfit AS REAL)) AS DailyNetProfit
                                            FROM AccountIND
                                            WHERE Date IS NOT NULL
                                            GROUP BY Date;";

                    await using var reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        var dateStr = reader.GetString(0);
                        // A NULL sum becomes 0 instead of throwing during conversion.
                        var profit = reader.IsDBNull(1) ? 0.0 : Convert.ToDouble(reader.GetValue(1));

                        // Parse date using the known format
                        if (DateTime.TryParseExact(dateStr, "dd-MMM-yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                        {
                            // Dates that do not match dd-MMM-yy are dropped silently; for example
                            // "05-Jan-24" becomes 5 January 2024. Sorting happens afterwards on
                            // the parsed value, because the text form does not order
                            // chronologically.
                            dailyData.Add((parsedDate, profit));
                        }
                    }
                }

                // Sort by date and take the latest 30 days
                dailyData = dailyData
                    .OrderBy(x => x.date)
                    .TakeLast(30)
                    .ToList();

                //Prepare Labels and Values
                string[] labels = new string[30];
                // The arrays always hold 30 slots. With 12 days of data, slots 0–11 are filled and
                // slots 12–29 get an empty label and NaN, so the real bars sit at the left.
                double[] barData = new double[30];

                for (int i = 0; i < 30; i++)
                {
                    if (i < dailyData.Count)
                    {
                        labels[i] = dailyData[i].date.ToString("dd-MM", CultureInfo.InvariantCulture);
                        barData[i] = dailyData[i].profit;
                    }
                    else
                    {
                        labels[i] = string.Empty;
                        barData[i] = double.NaN;
                    }
                }

                // DefaultIfEmpty keeps Max from throwing when no day is positive, so the result is
                // 0 in that case.
                var maxProfit = dailyData
                    .Where(item => item.profit > 0)
                    .Select(item => item.profit)
                    .DefaultIfEmpty(0)
                    .Max();

                // Most negative daily profit, or 0 when no day lost money.
                var maxLoss = dailyData
                    .Where(item => item.profit < 0)
                    .Select(item => item.profit)
                    .DefaultIfEmpty(0)
                    .Min();

                var barSeries = new ColumnSeries<double>
                {
                    Name = "Daily Net Profit",
                    Values = barData,
                    MaxBarWidth = 35,
                    AnimationsSpeed = TimeSpan.FromMilliseconds(800)
                };

                #pragma warning disable CS0419
                // The shading object keeps both extremes, and its ApplyShade runs for each point
                // as the series measures it.
                barSeries.PointMeasured += new ProfitLossShading { maxProfit = maxProfit, maxLoss = maxLoss }.ApplyShade;
                #pragma warning restore CS0419
                
                BarChartView.Series =
                [
                    barSeries
                ];

                BarChartView.XAxes =
                [
                    new Axis
                    {
                        // The labels align index for index with barData, so blank slots get blank
                        // labels.
                        Labels = labels,
                        Name = null,
                        TextSize = 11,
                        LabelsPaint = new SolidColorPaint(SKColor.Parse(ForegroundHandler.GetForeground()).WithAlpha(150)),
                        SeparatorsPaint = null,
                        TicksPaint = new SolidColorPaint(SKColor.Parse(ForegroundHandler.GetForeground()).WithAlpha(150)),
                        SubticksPaint = null,
                        LabelsRotation = 0
                    }
                ];

                BarChartView.YAxes =
                [
                    new Axis
                    {
                        // The en-IN grouping yields amounts such as 1234567 shown as "₹
                        // 12,34,567".
                        Name = null,
                        Labeler = Value => $"₹ {Value.ToString("#,##0", CultureInfo.GetCultureInfo("en-IN"))}",
                        TextSize = 11,
                        LabelsPaint = new SolidColorPaint(SKColor.Parse(ForegroundHandler.GetForeground()).WithAlpha(150)),
                        SeparatorsPaint = null,
                        TicksPaint = new SolidColorPaint(SKColor.Parse(ForegroundHandler.GetForeground()).WithAlpha(150)),
                        SubticksPaint = null,
                        MinLimit = null,
                        MaxLimit = null
                    }
                ];

                // Made visible only after the series and axes are set; an exception above leaves
                // the visibility unchanged.
                BarChartView.IsVisible = true;
            }
            catch (Exception e)
            {
                AppLogger.LogError("Daily Net Profit Bar Graph Error: ", e);
            }

            // LOAD THE BOX VALUES

            // Load Capital, P&L, Net's Profit
            var totalCapital = FetchScalar(connection, "SELECT SUM(Capital) FROM BrokerIND");
            // Each value comes from its own scalar query on the shared open connection.
            var totalPnl     = FetchScalar(connection, "SELECT SUM(NetProfit) FROM AccountIND");
            var maxGain      = FetchScalar(connection, "SELECT MAX(CAST(NetProfit AS REAL)) FROM AccountIND WHERE CAST(NetProfit AS REAL) > 0");
            var worstLoss    = FetchScalar(connection, "SELECT MIN(CAST(NetProfit AS REAL)) FROM AccountIND WHERE CAST(NetProfit AS REAL) < 0");
            Label57.Content = FormatCurrency(totalCapital);
            Label58.Content = FormatCurrency(totalPnl);

            // Capital plus total profit or loss, shown as the resulting balance.
            var result = totalCapital + totalPnl;
            Label59.Content = FormatCurrency(result);

            // Zero capital yields an empty string, which avoids dividing by zero. With capital
            // 200000 and P&L 15000, 7.5 is formatted as "+7.50%"; negative results already carry a
            // minus sign.
            Label60.Content = (totalCapital != 0) switch
            {
                true => (totalPnl / totalCapital * 100) switch
                {
                    >= 0 => $"+{totalPnl / totalCapital * 100:F2}%",
                    _ => $"{totalPnl / totalCapital * 100:F2}%"
                },
                false => ""
            };

            Label61.Content = FormatCurrency(maxGain);
            Label62.Content = FormatCurrency(worstLoss);

            // Populate ComboBox01 with Accounts
            try
            {
                // The two fixed entries come before the account names from the query.
                PopulateComboBox(ComboBox01,"SELECT DISTINCT Name FROM AccountIND", ["Select Account", "All Accounts"]);
            }
            catch (Exception e)
            {
                AppLogger.LogError("Database connection error: ", e);
            }

            // Populate ComboBox02 with Month-Date
            try
            {
                // Clear Items
                ComboBox02.Items.Clear();
                // A placeholder sits at index 0 and is selected once the list is filled.
                ComboBox02.Items.Add("Month-Year");

                await using (var command = connection.CreateCommand())
                {
                    // Date is stored as "DD-MMM-YY" in AccountIND.
                    // substr(Date,4,3)  = month (e.g., "Jan")
                    // substr(Date,8,2)  = 2-digit year (e.g., "24")
                    command.CommandText = @"SELECT DISTINCT substr(Date, 4, 3) || '-' || substr(Date, 8, 2) AS MonthYear FROM AccountIND;";

                    await using var reader = await command.ExecuteReaderAsync();

                    // DISTINCT already removes repeated month-year values, so each row is added as
                    // read.
                    while (reader.Read())
                    {
                        // DISTINCT makes MonthYear unique here (MMM-YY), so no HashSet is needed.
                        var monthYear = reader["MonthYear"].ToString();

                        // A NULL Date makes the whole concatenation NULL, which converts to an
                        // empty string and is skipped here.
                        if (!string.IsNullOrEmpty(monthYear))
                        {
                            ComboBox02.Items.Add(monthYear);
                        }
                    }
                }

                // Clear removes the selection, so setting index 0 changes it and raises
                // SelectionChanged, which runs ComboBox02_OnSelectionChanged.
                ComboBox02.SelectedIndex = 0;
            }
            catch (Exception e)
            {
                AppLogger.LogError("Error populating Month-Year: ", e);
            }
        }
        catch (Exception e)
        {
            AppLogger.LogError("CHKDB error: ", e);
        }
    }

    /// <summary>
    /// Current-month variant; it passes null for the last two arguments, unlike the three calls
    /// made on load.
    /// </summary>
    void LoadCurrentMonthCalendar() => LoadMonthCalendar(0, 10, 44, "Label02", 10, null, null);

    private async Task LoadPieChartAsync()
    {
        try
        {
            // Uses its own connection, separate from the one in TriggerDataLoadAsync.
            await using var connection = GlobalDatabase.GetSqLiteConnection();
            
            connection.Open();

            string queryWin = "SELECT COUNT(PnL) FROM Journal WHERE PnL > 0";
            string queryLoss = "SELECT COUNT(PnL) FROM Journal WHERE PnL < 0";

            await using (var command = new SqliteCommand(queryWin, connection))
            await using (var cmd = new SqliteCommand(queryLoss, connection))
            {
                // Rows with PnL equal to zero fall in neither count.
                int piewinCount = Convert.ToInt32(command.ExecuteScalar());
                int pielossCount = Convert.ToInt32(cmd.ExecuteScalar());

                // The chart is hidden and the percentage label made transparent before rebuilding,
                // so the label can fade in afterwards.
                PieChartView.IsVisible = false;
                Label45.Opacity = 0;

                PieChartView.Series = [];

                // --- Green slice ---
                var greenSeries = new PieSeries<double>
                {
                    Values = [0],
                    Fill = new SolidColorPaint(SKColors.DarkGreen),
                    Stroke = new SolidColorPaint(SKColor.Parse("#D9D9D9")) { StrokeThickness = 2 },
                    DataLabelsPaint = null,
                    Pushout = 0,
                    InnerRadius = 40,
                    AnimationsSpeed = TimeSpan.FromMilliseconds(0)
                };

                // --- Red slice ---
                var redSeries = new PieSeries<double>
                {
                    Values = [0],
                    Fill = new SolidColorPaint(SKColors.DarkRed),
                    Stroke = new SolidColorPaint(SKColor.Parse("#D9D9D9")) { StrokeThickness = 2 },
                    DataLabelsPaint = null,
                    Pushout = 0,
                    InnerRadius = 40,
                    AnimationsSpeed = TimeSpan.FromMilliseconds(0)
                };
                
                // The green slice is added and animated alone before the red slice joins, so the
                // two grow one after the other.
                PieChartView.IsVisible = true;

                // Add Initial Green slice, show
                PieChartView.Series = [greenSeries];
                await AnimateSeries(greenSeries, piewinCount);

                // Add Red slice, animate
                PieChartView.Series = [greenSeries, redSeries];
                await AnimateSeries(redSeries, pielossCount);

                double total = piewinCount + pielossCount;
                // With 30 wins and 10 losses this shows "75%"; with no counted trades it shows
                // nothing.
                Label45.Content = total > 0 ? $"{(100.0 * piewinCount / total):F0}%" : "";
                
                // Fade-in: opacity rises by 0.05 on each 30 ms tick, about 20 ticks or roughly 600
                // ms, then it is clamped to 1 and the timer stops.
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(30)
                };

                double step = 0.05;

                timer.Tick += (_, _) =>
                {
                    Label45.Opacity += step;

                    if (Label45.Opacity >= 1)
                    {
                        Label45.Opacity = 1;
                        timer.Stop();
                    }
                };
                
                timer.Start();
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("PieChartError: ", ex);
        }
    }

    
    // ANIMATION FOR PIE GRAPH
    private async Task AnimateSeries(PieSeries<double> series, int target, int steps = 25, int intervalMs = 25)
    {
        // Use double to keep the step size accurate
        double increment = (double)target / steps;
        // The series grows from 0 toward the target in equal steps. With target 10 and 25 steps
        // the increment is 0.4, and Math.Round gives 0, 1, 1, 2, 2, … for the displayed values,
        // each shown for about 25 ms.
        double current = 0;

        for (int i = 0; i < steps; i++)
        {
            current += increment;

            series.Values = [Math.Round(current)];
            // Awaiting the delay lets the chart redraw between steps instead of jumping straight
            // to the final value.
            await Task.Delay(intervalMs);
        }

        // Snap exactly to the target value at the end to prevent floating-point drift
        series.Values = [target];
    }
}
