using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Data.Sqlite;
using MongoDB.Bson;
using MongoDB.Driver;
using SkiaSharp;
using QuaroDor._01_Classes;
using Avalonia.Animation;
using Avalonia;
using Avalonia.Themes.Fluent;
using Avalonia.Data;
using System;
using System.Threading.Tasks;
using Key = Avalonia.Input.Key;
using Windows = Avalonia.Controls.Window;
using AlertWindows = QuaroDor._01_Classes.AlertWindow;
using DocTypeFile = QuaroDor._01_Classes.DocumentType.File;

namespace QuaroDor._02_Views;

public partial class W050100Dashboard : UserControl
{
    // Chart 1 method
    private async Task TriggerDataLoadAsync()
    {
        Curr_MthData();
        Pie_Chart();
        Update_Labels();
        Update_ProfitAndStrategy();

        // Only the chart and the combo boxes have their own catch. A failure in opening the
        // connection or in the summary reads skips every later step.
        try
        {
            await using var conn = GlobalDatabase.GetSqLiteConnection();
            conn.Open();

            // READ CHART DATA
            try
            {
                var allBarData = new List<(DateTime Date, double DailyNetProfit)>();

                await using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT\n    Date,\n    SUM(CAST(NetProfit AS REAL)) AS DailyNetProfit\nFROM AccountIND\nWHERE Date IS NOT NULL\nGROUP BY Date;";

                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    string dateStr = reader.GetString(0);
                    // A group whose NetProfit values are all NULL sums to NULL and is plotted as
                    // 0.
                    double profit = reader.IsDBNull(1) ? 0 : Convert.ToDouble(reader.GetValue(1));

                    // Dates must be stored as dd-MMM-yy text. Rows in any other format are skipped
                    // without logging.
                    if (DateTime.TryParseExact(dateStr, "dd-MMM-yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
                    {
                        allBarData.Add((parsedDate, profit));
                    }
                }

                // Sorting happens here, after parsing, because the Date text does not sort by
                // calendar order. TakeLast keeps the latest 30 dates that have rows, not the last
                // 30 calendar days: with 45 dates, the oldest 15 are dropped.
                allBarData = allBarData.OrderBy(x => x.Date).TakeLast(30).ToList();

                var dynamicLabels = new string[30];
                var dynamicValues = new double[30];

                // The chart always has 30 slots. When fewer dates exist, the trailing slots get an
                // empty label and NaN, so the real bars sit at the left.
                for (int i = 0; i < 30; i++)
                {
                    if (i < allBarData.Count)
                    {
                        dynamicLabels[i] = allBarData[i].Date.ToString("dd-MM", CultureInfo.InvariantCulture);
                        dynamicValues[i] = allBarData[i].DailyNetProfit;
                    }
                    else
                    {
                        dynamicLabels[i] = string.Empty;
                        dynamicValues[i] = double.NaN;
                    }
                }

                // DefaultIfEmpty(0) keeps Max and Min from throwing when there are no gains or no
                // losses.
                double maxProfit = allBarData.Where(x => x.DailyNetProfit > 0).Select(x => x.DailyNetProfit).DefaultIfEmpty(0d).Max();
                double maxLoss = allBarData.Where(x => x.DailyNetProfit < 0).Select(x => x.DailyNetProfit).DefaultIfEmpty(0d).Min();

                var barSeries = new ColumnSeries<double>
                {
                    Name = "Daily Net Profit",
                    Values = dynamicValues,
                    MaxBarWidth = 35,
                    AnimationsSpeed = TimeSpan.FromMilliseconds(800)
                };

                barSeries.PointMeasured += point =>
                {
                    if (point.Visual is null) return;
                    double value = point.Model;
                    // Each bar's opacity is scaled against the largest bar on its own side of
                    // zero. Alpha runs from 100 to 255: with maxProfit 2000, a 500 bar gets 100 +
                    // 155 × 0.25, which truncates to 138. If that side has no bars, the limit is 0
                    // and alpha stays at 255.
                    double limit = value >= 0 ? maxProfit : -maxLoss;
                    byte alpha = limit > 0 ? (byte)(100 + 155 * Math.Min(1d, Math.Abs(value) / limit)) : (byte)255;
                    point.Visual.Fill = new SolidColorPaint(value >= 0 ? new SKColor(34, 197, 94, alpha) : new SKColor(239, 68, 68, alpha));
                };
                BarChartView.Series = new[] { barSeries };

                BarChartView.XAxes = new[]
                {
                    new Axis
                    {
                        Labels = dynamicLabels,
                        Name = null,
                        TextSize = 11,
                        LabelsPaint = XaxisLabelColor("Rajat"),
                        SeparatorsPaint = null,
                        TicksPaint = XaxisLabelColor("Rajat"),
                        SubticksPaint = null,
                        LabelsRotation = 0
                    }
                };

               BarChartView.YAxes =
               [
                   new Axis
                   {
                        // The labeler rounds to whole rupees using the current culture's grouping,
                        // so 12345.6 is shown as ₹12,346 where commas group digits.
                        Name = null,
                        Labeler = value => "₹" + Convert.ToDecimal(value).ToString("N0"),
                        TextSize = 11,
                        LabelsPaint = XaxisLabelColor("Rajat"),
                        SeparatorsPaint = null,
                        TicksPaint = XaxisLabelColor("Rajat"),
                        SubticksPaint = null,
                        MinLimit = null,
                        MaxLimit = null
                   }
               ];

                BarChartView.IsVisible = true;
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Daily Net Profit Bar Graph Error: ", ex);
            }

            // READ ALL DATA
            double totalCapital = FetchScalar(conn, @"SELECT SUM(Capital) FROM BrokerIND");
            double totalNetProfit = FetchScalar(conn, @"SELECT SUM(NetProfit) FROM AccountIND");
            // The sign filters mean the best result only counts gains and the worst result only
            // counts losses.
            double maxProfitValue = FetchScalar(conn, @"SELECT MAX(CAST(NetProfit AS REAL)) FROM AccountIND WHERE CAST(NetProfit AS REAL) > 0");
            double maxLossValue = FetchScalar(conn, @"SELECT MIN(CAST(NetProfit AS REAL)) FROM AccountIND WHERE CAST(NetProfit AS REAL) < 0");

            Label57.Content = FormatCurrency(totalCapital);
            Label58.Content = FormatCurrency(totalNetProfit);

            // Worth is capital plus net profit, so 100000 and 12500 give 112500.
            double totalPortfolioWorth = totalCapital + totalNetProfit;
            Label59.Content = FormatCurrency(totalPortfolioWorth);

            // The Profit Margin Percentage Calculation
            Label60.Content = totalCapital != 0 ? (totalNetProfit / totalCapital * 100) >= 0
                    ? $"+{(totalNetProfit / totalCapital * 100):F2}%"
                    : $"{(totalNetProfit / totalCapital * 100):F2}%"
                    : "";

            Label61.Content = FormatCurrency(maxProfitValue);
            Label62.Content = FormatCurrency(maxLossValue);

            // POPULATE FIRST COMBOBOX
            try
            {
                PopulateComboBox01(ComboBox01, "SELECT DISTINCT Name FROM AccountIND", "Select Account", "All Accounts");
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Database connection error: ", ex);
            }

            // POPULATE SECOND COMBOBOX (MONTH-YEAR)
            try
            {
                ComboBox02.Items.Clear();
                ComboBox02.Items.Add("Month-Year");

                await using var cmd = conn.CreateCommand();
                // In dd-MMM-yy text, characters 4–6 are the month and 8–9 are the year, which
                // yields MMM-yy.
                cmd.CommandText = "SELECT DISTINCT substr(Date, 4, 3) || '-' || substr(Date, 8, 2) AS MonthYear FROM AccountIND;";

                await using var reader = await cmd.ExecuteReaderAsync();
                while (reader.Read())
                {
                    string myear = reader["MonthYear"].ToString();
                    // A NULL Date gives DBNull, whose text is empty, so it is not listed.
                    if (!string.IsNullOrEmpty(myear))
                    {
                        ComboBox02.Items.Add(myear);
                    }
                }
                // Selects the Month-Year placeholder added first.
                ComboBox02.SelectedIndex = 0; 
            }

            catch (Exception ex)
            {
                AppLogger.LogError("Error populating Month-Year: ", ex);
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("CHKDB error: ", ex);
        }
    }
}
