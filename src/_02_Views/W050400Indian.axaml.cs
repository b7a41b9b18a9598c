/*
 * Runs the Indian market page: it shows today's date on load and redraws the bar chart, the
 * change-in-OI line chart and the summary labels for the index held in
 * App.GlobalVariables.OiTable. It does this when App.OptionChainCycleCompleted fires while loaded,
 * when an index name is clicked, or when TriggerDataLoadAsync is called. Clicking a value label
 * stores its table number and opens a W050417OiTable window. Other labels and images ask the host
 * W050000Main, supplied through SetHost, to show another view. The three updates share one try
 * block, so a failure in one skips the ones after it and is only logged.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using QuaroDor._01_Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Avalonia.Controls;
using System.Threading.Tasks;
using Avalonia.Threading;


namespace QuaroDor._02_Views;

public partial class W050400Indian : UserControl
{
    /// <summary>
    /// This stays null until SetHost runs, and both navigation handlers do nothing while it is
    /// null.
    /// </summary>
    private W050000Main? _host;

    public void SetHost(W050000Main host) => _host = host;

    public W050400Indian()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Subscribing on Loaded and unsubscribing on Unloaded keeps one handler attached per load, and
    /// stops updates once the control leaves the tree.
    /// </summary>
    private void Control_OnLoaded(object? sender, RoutedEventArgs e)
    {
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        App.OptionChainCycleCompleted += OnOptionChainCycleCompleted;
    }

    private void Control_OnUnloaded(object? sender, RoutedEventArgs e)
    {
        App.OptionChainCycleCompleted -= OnOptionChainCycleCompleted;
    }

    /// <summary>
    /// The update runs synchronously on the calling thread and the returned task is already
    /// complete. The caller must be on the UI thread, because the update sets Avalonia control
    /// properties.
    /// </summary>
    public Task TriggerDataLoadAsync()
    {
        UpdateCharts();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Post queues UpdateCharts on the UI thread, where the chart and label properties may be set,
    /// and this handler returns without waiting for it.
    /// </summary>
    private void OnOptionChainCycleCompleted(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(UpdateCharts);
    }

    /// <summary>
    /// The order is fixed: if the bar chart throws, the line chart and summary are not redrawn. The
    /// exception is logged, not rethrown, so whatever was not reached keeps its previous content.
    /// </summary>
    private void UpdateCharts()
    {
        try
        {
            Update_BarChart();
            Update_LineChart();
            Update_Summary();
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error updating Indian charts: ", ex);
        }
    }

    // Index values of all three indices, and support, PCRs, resistance and trend of the chosen one, as the
    // option-chain loaders leave them in Underlying; the chosen one's sentiment as its loader set it.
    private void Update_Summary()
    {
        // en-IN groups digits in the Indian style, so 1234567.8 with "N2" becomes "12,34,567.80".
        var enIn = System.Globalization.CultureInfo.GetCultureInfo("en-IN");
        // Unlike the table switches, this maps to the index names stored in Underlying's Index
        // column. Any value other than 2 or 3 means "NIFTY 50".
        string selected = App.GlobalVariables.OiTable switch
        {
            2 => "BANKNIFTY",
            3 => "FINNIFTY",
            _ => "NIFTY 50"
        };
        // These labels are reset before reading. If the chosen index has no row, its labels show
        // "-" and the trend is empty, instead of the previous index's values.
        foreach (var label in new[] { Label24, Label25, Label26, Label27 })
            label.Content = "-";
        Label28.Content = null;
        // Sentiment comes from the globals, not from the Underlying table, so it is set even when
        // the query returns nothing.
        Label29.Content = "Sentiment: " + selected switch
        {
            "BANKNIFTY" => App.GlobalVariables.BankniftySentiment,
            "FINNIFTY" => App.GlobalVariables.FinniftySentiment,
            _ => App.GlobalVariables.NiftySentiment
        };

        using var cn = GlobalDatabase.GetSqLiteConnection();
        cn.Open();
        using var cmd = cn.CreateCommand();
        // Index is quoted because INDEX is an SQL keyword in SQLite.
        cmd.CommandText = "SELECT \"Index\", Value, IntradayPCR, TotalPCR, Support, Resistance, Trend FROM Underlying";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string index = reader["Index"].ToString() ?? "";
            Label? valueLabel = index switch
            {
                "NIFTY 50" => Label21,
                "BANKNIFTY" => Label22,
                "FINNIFTY" => Label23,
                _ => null
            };
            // Rows for any index other than the three known names are ignored.
            if (valueLabel is null) continue;
            valueLabel.Content = Convert.ToDouble(reader["Value"]).ToString("N2", enIn);
            if (index != selected) continue;

            // Support and resistance are shown with no decimals, while both PCRs are shown with
            // two.
            Label24.Content = Convert.ToDouble(reader["Support"]).ToString("N0", enIn);
            Label25.Content = Convert.ToDouble(reader["TotalPCR"]).ToString("N2", enIn);
            Label26.Content = Convert.ToDouble(reader["IntradayPCR"]).ToString("N2", enIn);
            Label27.Content = Convert.ToDouble(reader["Resistance"]).ToString("N0", enIn);
            Label28.Content = "Trend: " + reader["Trend"];
        }
    }

    private void Nifty_OnPointerPressed(object? sender, PointerPressedEventArgs e) => SelectIndex(1);

    private void Banknifty_OnPointerPressed(object? sender, PointerPressedEventArgs e) => SelectIndex(2);

    private void Finnifty_OnPointerPressed(object? sender, PointerPressedEventArgs e) => SelectIndex(3);

    /// <summary>
    /// This writes the shared global that the bar, line and summary updates all read, then redraws
    /// all three for the new index.
    /// </summary>
    private void SelectIndex(int oiTable)
    {
        App.GlobalVariables.OiTable = oiTable;
        UpdateCharts();
    }
  
    // ========================================================================
    // LINE CHART UPDATE
    // ========================================================================


    private void Update_LineChart()
    {

        List<string> timeLabels = [];
        List<double?> ceData = [];
        List<double?> peData = [];

        // The range 09:15 to 15:30 inclusive yields 376 one-minute slots (375 minutes plus the
        // first). Slot i is i minutes after 09:15.
        TimeSpan startTime = TimeSpan.Parse("09:15");
        TimeSpan endTime = TimeSpan.Parse("15:30");

        // --- Prepare 1-minute time slots ---
        for (TimeSpan now = startTime; now <= endTime; now = now.Add(TimeSpan.FromMinutes(1)))
        {
            // The colon is escaped because TimeSpan custom formats treat an unescaped ":" as
            // invalid.
            timeLabels.Add(now.ToString(@"hh\:mm"));
            ceData.Add(null);
            peData.Add(null);
        }


        // --- Determine Table ---
        string tableName = App.GlobalVariables.OiTable switch
        {
            1 => "NiftyChangeOI",
            2 => "BankniftyChangeOI",
            3 => "FinniftyChangeOI",
            _ => "NiftyChangeOI"
        };


        using var cn = GlobalDatabase.GetSqLiteConnection();
        try
        {

            cn.Open();
            using var cmd = cn.CreateCommand();

            cmd.CommandText = $"SELECT Time, CEChangeOI, PEChangeOI FROM {tableName} WHERE Time >= '09:15' AND Time <= '15:30' ORDER BY Time";
            {
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string timeStr = reader["Time"].ToString() ?? "";
                    if (!TimeSpan.TryParse(timeStr, out var t)) continue;

                    // For example, a row at "10:02" gives 47. A row at "10:02:40" gives 47.67,
                    // which truncates to 47. Rows come in time order, so a later row in the same
                    // minute overwrites an earlier one.
                    int index = (int)(t - startTime).TotalMinutes;
                    // Times outside 09:15 to 15:30 after parsing fall outside 0..375 and are
                    // dropped.
                    if (index < 0 || index >= ceData.Count) continue;

                    // An unparseable value becomes 0, not null, so that minute still counts as
                    // data for the continuation logic below.
                    ceData[index] = double.TryParse(reader["CEChangeOI"].ToString(), out var ce) ? ce : 0;
                    peData[index] = double.TryParse(reader["PEChangeOI"].ToString(), out var pe) ? pe : 0;

                }
                // --- Continuity logic (carry forward last value) ---
                int lastCeIndex = ceData.FindLastIndex(v => v.HasValue);
                // Each of these is -1 when the series has no data at all. In that case its
                // continuation series stays entirely null.
                int lastPeIndex = peData.FindLastIndex(v => v.HasValue);

                // The clean copies carry the real points and keep any null gaps between readings
                // inside the day.
                var ceClean = new List<double?>(ceData);
                var peClean = new List<double?>(peData);
                // A new double?[n] holds n nulls, so each future list is as long as the label list
                // and shares its indices.
                var ceFuture = new List<double?>(new double?[ceData.Count]);
                var peFuture = new List<double?>(new double?[peData.Count]);

                // --- Continuity logic ---
                if (lastCeIndex >= 0)
                {
                    // Example: if the last CE reading is 5000 at 11:00 (slot 105), then
                    // ceFuture[106..375] all become 5000. This draws a flat line from 11:01 to
                    // 15:30, starting one slot after the real line ends.
                    double lastCe = ceData[lastCeIndex]!.Value;
                    for (int i = lastCeIndex + 1; i < ceData.Count; i++)
                    {
                        ceClean[i] = null;
                        ceFuture[i] = lastCe;
                    }
                }

                if (lastPeIndex >= 0)
                {
                    double lastPe = peData[lastPeIndex]!.Value;
                    for (int i = lastPeIndex + 1; i < peData.Count; i++)
                    {
                        peClean[i] = null;
                        peFuture[i] = lastPe;
                    }
                }

                // Both continuation series share this one paint object.
                var dashedPaint = new SolidColorPaint(SKColor.Parse("#162D2D")) { StrokeThickness = 2 };


                // --- Chart Configuration ---
                LineChart.Series = new ISeries[]
                {
                    // Real CE line
                    new LineSeries<double?>
                    {
                        Values = ceClean,
                        Name = "CE Change OI",
                        Stroke = new SolidColorPaint(SKColors.DarkGreen) { StrokeThickness = 2 },
                        Fill = null,
                        GeometrySize = 0,
                        GeometryStroke = null
                    },

                    // Real PE line
                    new LineSeries<double?>
                    {
                        Values = peClean,
                        Name = "PE Change OI",
                        Stroke = new SolidColorPaint(SKColors.DarkRed) { StrokeThickness = 2 },
                        Fill = null,
                        GeometrySize = 0,
                        GeometryStroke = null
                    },

                    // CE continuation line
                    new LineSeries<double?>
                    {
                        Values = ceFuture,
                        Name = "CE Change OI (future)",
                        Stroke = dashedPaint,
                        Fill = null,
                        GeometrySize = 0,
                        GeometryStroke = null,
                        IsHoverable = false,
                        IsVisibleAtLegend = false
                    },

                    // PE continuation line
                    new LineSeries<double?>
                    {
                        Values = peFuture,
                        Name = "PE Change OI (future)",
                        Stroke = dashedPaint,
                        Fill = null,
                        GeometrySize = 0,
                        GeometryStroke = null,
                        IsHoverable = false,
                        IsVisibleAtLegend = false
                    }
                };



            }
        }
        finally
        {
            // The connection is closed here before the axes are set. If the query throws, the
            // connection is still closed and the exception still reaches UpdateCharts, so the axes
            // are not updated.
            cn.Dispose();
        }


        // --- X-Axis setup ---
        LineChart.XAxes = new[]
        {
            new Axis
            {
                // There are 376 labels, one per slot, rotated 45 degrees to fit the dense minute
                // ticks.
                Labels = timeLabels,
                LabelsRotation = 45,
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#D9D9D9")),
                NamePaint = new SolidColorPaint(SKColor.Parse("#D9D9D9")),
                TextSize = 12,
                SeparatorsPaint = null
            }
        };

        LineChart.YAxes = new[]
        {
            new Axis
            {
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#D9D9D9")),
                NamePaint = new SolidColorPaint(SKColor.Parse("#D9D9D9")),
                TextSize = 12,
                SeparatorsPaint = null
            }
        };

        LineChart.ZoomMode = LiveChartsCore.Measure.ZoomAndPanMode.PanX | LiveChartsCore.Measure.ZoomAndPanMode.PanY;





    }

    private void LabelValue_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The label's Tag must hold the table number as text, for example "2". A sender that isn't
        // a Label, a missing Tag or a non-numeric Tag all do nothing.
        if (sender is not Label label) return;
        var tag = label.Tag as string;
        if (tag == null) return;
        if (!int.TryParse(tag, out int tableNumber)) return;

        // The global changes without redrawing this page. The next update here will use the new
        // index.
        App.GlobalVariables.OiTable = tableNumber;   // tell the subpage
        // A new window is created on every click, so repeated clicks open several windows.
        new W050417OiTable().Show();                 // show it (stays open)
    }

    /// <summary>
    /// This handler and the next swap a label's Background between the "Vatika" and "Vana"
    /// resources. If the lookup fails or the resource isn't a brush, the background is left as it
    /// was.
    /// </summary>
    private void Label_OnPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Label label) return;

        // Resolve the brush from the label's own resources / the nearest
        // scoped resource in the logical tree (local styles count too).
        if (label.FindResource("Vatika") is IBrush brush)
            label.Background = brush;                 // set the Label's own property
    }

    private void Label_OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Label label) return;

        // Setting the control's own Background property always wins over
        // any style/template underneath it - even when the new brush comes
        // from ResourceDictionary.MergedDictionaries.
        if (label.FindResource("Vana") is IBrush brush)
            label.Background = brush;
    }


    /// <summary>
    /// The task is not awaited, so the event handler returns at the first await inside it. Any
    /// exception from ShowOnly stays in that task.
    /// </summary>
    private void Label_OnPointerPressed(object? sender, PointerPressedEventArgs e) => HandleLabelPointerPressedAsync(sender, e);
    private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs c)
    {
        if (_host is not null && sender is Label wLabel)
        {
            // Names Label02 to Label17 each map to one host view. Any other name does nothing.
            switch (wLabel.Name)
            {
                case "Label02":
                    await _host.ShowOnly(_host.HintsView);
                    break;
                case "Label03":
                    await _host.ShowOnly(_host.PurviewView);
                    break;
                case "Label04":
                    await _host.ShowOnly(_host.HighwayView);
                    break;
                case "Label05":
                    await _host.ShowOnly(_host.PerimeterView);
                    break;
                case "Label06":
                    await _host.ShowOnly(_host.BoundaryView);
                    break;
                case "Label07":
                    await _host.ShowOnly(_host.HindsightView);
                    break;
                case "Label08":
                    await _host.ShowOnly(_host.PortalView);
                    break;
                case "Label09":
                    await _host.ShowOnly(_host.BoxView);
                    break;
                case "Label10":
                    await _host.ShowOnly(_host.InsiderView);
                    break;
                case "Label11":
                    await _host.ShowOnly(_host.SpaceView);
                    break;
                case "Label12":
                    await _host.ShowOnly(_host.GateView);
                    break;
                case "Label13":
                    await _host.ShowOnly(_host.BorderView);
                    break;
                case "Label14":
                    await _host.ShowOnly(_host.LimitView);
                    break;
                case "Label15":
                    await _host.ShowOnly(_host.SlopeView);
                    break;
                case "Label16":
                    await _host.ShowOnly(_host.HereafterView);
                    break;
                case "Label17":
                    await _host.ShowOnly(_host.ResurrectView);
                    break;
            }
        }
    }
    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e) => HandleImagePointerPressedAsync(sender);
    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host is not null && sender is Image wImage)
        {
            // Only the listed image names navigate; any other name, Image04 included, does
            // nothing.
            switch (wImage.Name)
            {
                case "Image01":
                    await _host.ShowOnly(_host.DashboardView);
                    break;
                case "Image02":
                    await _host.ShowOnly(_host.PerformanceView);
                    break;
                case "Image03":
                    await _host.ShowOnly(_host.RadarView);
                    break;
                case "Image05":
                    await _host.ShowOnly(_host.JournalView);
                    break;
                case "Image06":
                    await _host.ShowOnly(_host.StrategiesView);
                    break;
                case "Image07":
                    await _host.ShowOnly(_host.OptionPricingView);
                    break;
                case "Image08":
                    await _host.ShowOnly(_host.GurukulView);
                    break;
                case "Image09":
                    await _host.ShowOnly(_host.SettingsView);
                    break;
            }
        }
    }
}
