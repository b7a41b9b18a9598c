/*
 * Builds the open-interest bar chart for the index chosen in App.GlobalVariables.OiTable. It reads
 * strike, put OI and call OI rows from that index's SQLite table and replaces the chart's series
 * and axes with them. This is one part of the W050400Indian control, and UpdateCharts in the other
 * part calls it first on each refresh.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using App = QuaroDor.App;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.Tracing;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Data;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Data.Sqlite;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using SkiaSharp;

namespace QuaroDor._02_Views
{
    public partial class W050400Indian : UserControl
    {
         private void Update_BarChart()
        {
            List<string> strikes = new List<string>();
            List<double> putOI = new List<double>();
            List<double> callOI = new List<double>();

            // OiTable values 1, 2 and 3 pick the Nifty, Banknifty and Finnifty tables. Any other
            // value, 0 included, falls back to the Nifty table.
            string currentTable = App.GlobalVariables.OiTable switch
            {
                1 => "NiftyBarChart",
                2 => "BankniftyBarChart",
                3 => "FinniftyBarChart",
                _ => "NiftyBarChart"
            };

            using (var connection = GlobalDatabase.GetSqLiteConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // The interpolated name can only be one of the three fixed names from the
                    // switch above.
                    command.CommandText =
                        $"SELECT Strike, PutOI, CallOI FROM {currentTable} ORDER BY Strike";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Every row adds exactly one entry to each of the three lists, so
                            // strikes[i], putOI[i] and callOI[i] always describe the same row.
                            var strike = reader["Strike"].ToString() ?? "NA";
                            strikes.Add(strike);

                            // A value that doesn't parse is stored as 0 instead of being skipped.
                            // A DBNull reads as an empty string and so also becomes 0. This keeps
                            // the three lists the same length.
                            var putVal = double.TryParse(reader["PutOI"].ToString(), out var put) ? put : 0;
                            putOI.Add(putVal);

                            var callVal = double.TryParse(reader["CallOI"].ToString(), out var call) ? call : 0;
                            callOI.Add(callVal);
                        }
                    }
                }
            }

            // ✅ assign only after all data processed
            BarChart.Series = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    // The bars are matched to the axis labels only by position, so put bar i and
                    // call bar i stand above strikes[i].
                    Values = putOI,
                    Name = "Put OI",
                    Fill = new SolidColorPaint(SKColors.DarkGreen),
                    Padding = 0.5
                },
                new ColumnSeries<double>
                {
                    Values = callOI,
                    Name = "Call OI",
                    Fill = new SolidColorPaint(SKColors.DarkRed),
                    Padding = 0.5
                }
            };

            BarChart.XAxes = new Axis[]
            {
                new Axis
                {
                    // Strike labels are drawn level, with no rotation, and with no separator
                    // lines.
                    Labels = strikes,
                    LabelsRotation = 0,
                    LabelsPaint = new SolidColorPaint(SKColor.Parse("#D9D9D9")),
                    NamePaint = new SolidColorPaint(SKColor.Parse("#D9D9D9")),
                    TextSize = 12,
                    SeparatorsPaint = null
                }
            };
            BarChart.YAxes = new Axis[]
            {
                new Axis
                {
                    LabelsPaint = new SolidColorPaint(SKColor.Parse("#D9D9D9")),
                    NamePaint = new SolidColorPaint(SKColor.Parse("#D9D9D9")),
                    TextSize = 12,
                    SeparatorsPaint = null
                }
            };

            // Only the pan flags are set, on both axes; no zoom flag is included.
            BarChart.ZoomMode = LiveChartsCore.Measure.ZoomAndPanMode.PanX | LiveChartsCore.Measure.ZoomAndPanMode.PanY;
        }
    }
}
