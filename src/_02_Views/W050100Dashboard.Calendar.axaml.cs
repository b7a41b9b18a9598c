/*
 * Fills the dashboard's statistics labels, month calendars, combo boxes and data grid from the
 * SQLite Journal and AccountIND tables, and sends image clicks on to other views. Each method that
 * queries opens and disposes its own connection from GlobalDatabase, except FetchScalar, which
 * runs on its caller's open connection. Calendar cells are found by name, "Label" plus a number,
 * through FindControl. They are coloured with application brushes from GetBrush, using the daily
 * PnL totals and holidays that FetchPnLAndHolidays returns. The account and month selection builds
 * a filter and passes it to FetchAndPopulateData, which assigns the rows to DataGrid01 on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;
using IBrush = Avalonia.Media.IBrush;

namespace QuaroDor._02_Views;

public partial class W050100Dashboard : UserControl
{
    /// <summary>
    /// Profit factor and trade ratio come from aggregates over all Journal rows. Any failure is
    /// both logged and shown in a message box, so the two labels keep their previous text when a
    /// query fails.
    /// </summary>
    private void Update_Labels()
    {
        try
        {
            using var connection = GlobalDatabase.GetSqLiteConnection();
            connection.Open();

            // Profit Factor = Sum(Profit Gross) / Abs(Sum(Loss Gross))
            const string profitSql = "SELECT SUM(Gross) FROM Journal WHERE PnL > 0";
            const string lossSql = "SELECT SUM(Gross) FROM Journal WHERE PnL < 0";
            var profitSum = FetchScalar(connection, profitSql);
            var lossSum = FetchScalar(connection, lossSql);
            // Loss sums are negative, so negating the divisor gives a positive ratio; for example
            // a profit Gross sum of 300 and a loss Gross sum of -150 give 2.0. With no losing rows
            // FetchScalar returns 0, and the result is 0 rather than a division by zero.
            var profitFactor = lossSum != 0 ? profitSum / (-1 * lossSum) : 0.0;
            Label46.Content = profitFactor == 0 ? "0" : profitFactor.ToString("0.0");

            // Trade Ratio = Abs(Avg(Loss net)) / Avg(Profit net)
            const string avgProfitNetSql = "SELECT AVG(PnL) FROM Journal WHERE PnL > 0";
            const string avgLossNetSql = "SELECT AVG(PnL) FROM Journal WHERE PnL < 0";
            var avgProfit = FetchScalar(connection, avgProfitNetSql);
            var avgLossRaw = FetchScalar(connection, avgLossNetSql);
            var avgLoss = -(avgLossRaw);
            // With an average win of 200 and an average loss of -100, avgLoss becomes 100 and the
            // ratio is 0.5. With no winning rows the ratio falls back to 0.
            var tradeRatio = avgProfit != 0 ? avgLoss / avgProfit : 0.0;
            Label47.Content = tradeRatio == 0 ? "0" : tradeRatio.ToString("0.0");
        }
        catch (Exception ex)
        {
            AppLogger.LogError("UpdateLabelsError: ", ex);
            MessageBoxHelper.Show($"UpdateLabelsError: {ex.Message}", false);
        }
    }

    /// <summary>
    /// There is no try/catch here, so a query or conversion failure propagates to the caller.
    /// </summary>
    private void Update_ProfitAndStrategy()
    {
        using var connection = GlobalDatabase.GetSqLiteConnection();
        connection.Open();

        // Rows are grouped by the raw ExitDate text, and the group with the largest PnL sum wins.
        // The text is parsed with the current culture and shown as a day name plus date;
        // unparsable text or no rows gives an empty label.
        Label48.Content = DateTime.TryParse(new SqliteCommand("SELECT ExitDate FROM Journal WHERE PnL IS NOT NULL GROUP BY ExitDate ORDER BY SUM(PnL) DESC LIMIT 1", connection).ExecuteScalar()?.ToString(), out var profitDay) ? profitDay.ToString("ddd, dd MMM yyyy") : string.Empty;
        Label49.Content = DateTime.TryParse(new SqliteCommand("SELECT ExitDate FROM Journal WHERE PnL IS NOT NULL GROUP BY ExitDate ORDER BY SUM(PnL) ASC LIMIT 1", connection).ExecuteScalar()?.ToString(), out var lossDay) ? lossDay.ToString("ddd, dd MMM yyyy") : string.Empty;
        Label50.Content = Convert.ToInt32(new SqliteCommand("SELECT COUNT(*) FROM Journal", connection).ExecuteScalar() ?? 0);
        // IFNULL turns an empty set into 0. The rounded decimal is turned into text first, so this
        // call uses the string overload of FormatCurrency, which re-parses that text.
        Label51.Content = FormatCurrency(Math.Round(Convert.ToDecimal(new SqliteCommand("SELECT IFNULL(AVG(PnL), 0) FROM Journal WHERE PnL > 0", connection).ExecuteScalar()), 2).ToString(CultureInfo.GetCultureInfo("en-IN")));
        Label52.Content = FormatCurrency(Math.Round(Convert.ToDecimal(new SqliteCommand("SELECT IFNULL(AVG(PnL), 0) FROM Journal WHERE PnL < 0", connection).ExecuteScalar()), 2).ToString(CultureInfo.GetCultureInfo("en-IN")));
        Label53.Content = new SqliteCommand("SELECT Strategy FROM Journal WHERE PnL IS NOT NULL GROUP BY Strategy ORDER BY SUM(PnL) DESC LIMIT 1", connection).ExecuteScalar()?.ToString() ?? string.Empty;
        Label54.Content = new SqliteCommand("SELECT Strategy FROM Journal WHERE PnL IS NOT NULL GROUP BY Strategy ORDER BY SUM(PnL) ASC LIMIT 1", connection).ExecuteScalar()?.ToString() ?? string.Empty;
        // The "P2" format multiplies by 100, so an average Gross of 0.0125 shows as 1.25 percent.
        Label55.Content = Convert.ToDecimal(new SqliteCommand("SELECT IFNULL(AVG(Gross), 0) FROM Journal WHERE Gross > 0", connection).ExecuteScalar()).ToString("P2", CultureInfo.GetCultureInfo("en-IN"));
        Label56.Content = Convert.ToDecimal(new SqliteCommand("SELECT IFNULL(AVG(Gross),0) FROM Journal WHERE Gross < 0", connection).ExecuteScalar()).ToString("P2", CultureInfo.GetCultureInfo("en-IN"));
    }

    /// <summary>
    /// A NULL aggregate, such as SUM over no rows, comes back as DBNull; both that and null map to
    /// 0.0, which the callers treat as "no data".
    /// </summary>
    private static double FetchScalar(SqliteConnection connection, string sql)
    {
        using var command = new SqliteCommand(sql, connection);
        var result = command.ExecuteScalar();
        return (result != null && result is not DBNull)
            ? Convert.ToDouble(result)
            : 0.0;
    }

    /// <summary>
    /// Pattern separators follow the current culture; under a culture using comma grouping, 1234.5
    /// becomes "₹ 1,234.50".
    /// </summary>
    private static string FormatCurrency(double amount) => $"₹ {amount:#,##0.00}";

    /// <summary>
    /// Clears and repaints one month grid. Cells are the labels numbered firstLabelIndex to
    /// lastLabelIndex; monthsAgo selects the month counting back from today.
    /// </summary>
    private void LoadMonthCalendar(
        int monthsAgo,
        int firstLabelIndex,
        int lastLabelIndex,
        string monthHeaderLabelName,
        int dateLabelStart,
        int? weekdayLabelStart = null,
        int? weekdayLabelEnd = null)
    {
        // Only labels that exist are added, so later lookups in this dictionary skip absent cell
        // numbers.
        var labelDictionary = new Dictionary<int, Label>();
        for (var i = firstLabelIndex; i <= lastLabelIndex; i++)
        {
            if (this.FindControl<Label>($"Label{i}") is not { } label)
                continue;
            labelDictionary[i] = label;
            label.Content = string.Empty;
            label.Background = GetBrush("Vana");
        }

        var monthHeaderLabel = this.FindControl<Label>(monthHeaderLabelName);
        if (monthHeaderLabel != null)
            monthHeaderLabel.Content = string.Empty;

        // Only the year and month are used, so AddMonths clamping the day, as on 31 March minus
        // one month, does not matter.
        var targetMonth = DateTime.Now.AddMonths(-monthsAgo);
        var targetYear = targetMonth.Year;
        var targetMonthNumber = targetMonth.Month;

        try
        {
            var firstDayOfMonth = new DateTime(targetYear, targetMonthNumber, 1);
            var daysInMonth = DateTime.DaysInMonth(targetYear, targetMonthNumber);
            var (pnlByDate, holidays) = FetchPnLAndHolidays(targetMonth);

            if (monthHeaderLabel != null)
                monthHeaderLabel.Content = $"{CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(firstDayOfMonth.Month)} {targetYear}";

            // Labels in the weekday range receive SUN to SAT by their position among the found
            // labels, so a missing label shifts the names that follow it.
            if (weekdayLabelStart.HasValue && weekdayLabelEnd.HasValue)
            {
                string[] weekdays = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
                labelDictionary
                    .Where(kv => kv.Key >= weekdayLabelStart.Value && kv.Key <= weekdayLabelEnd.Value)
                    .Select((kv, i) => (Label: kv.Value, Text: weekdays[i]))
                    .ToList()
                    .ForEach(x =>
                    {
                        x.Label.Content = x.Text;
                        x.Label.Background = GetBrush("Vatika");
                    });
            }

            // DayOfWeek counts Sunday as 0, so the month's first day lands in the column under its
            // weekday. With dateLabelStart 100 and a month starting on Saturday, day 1 goes to
            // Label106 and day 2 to Label107.
            var dayLabelIndex = ((int)firstDayOfMonth.DayOfWeek) + dateLabelStart;
            for (var day = 1; day <= daysInMonth; day++)
            {
                // Running past the last existing cell wraps back to the first date cell, so late
                // days reuse cells at the top of the grid.
                if (!labelDictionary.ContainsKey(dayLabelIndex))
                    dayLabelIndex = dateLabelStart;

                var date = new DateTime(targetYear, firstDayOfMonth.Month, day);
                // This only fails when the dateLabelStart label itself is absent; the day is then
                // left undrawn, and the next day moves on one cell.
                if (!labelDictionary.TryGetValue(dayLabelIndex, out var label))
                {
                    dayLabelIndex++;
                    continue;
                }

                label.Content = day.ToString();
                // A holiday takes precedence over any PnL on that date. A total of exactly 0
                // counts as a loss and gets "RaktaGhana".
                if (holidays.Contains(date))
                {
                    label.Background = GetBrush("Sutti");
                }
                else if (pnlByDate.TryGetValue(date, out var pnl))
                {
                    label.Background = GetBrush(pnl > 0 ? "Harita" : "RaktaGhana");
                }
                else
                {
                    label.Background = GetBrush("Vatika");
                }

                dayLabelIndex++;
            }
        }
        catch (FormatException)
        {
            if (monthHeaderLabel != null)
                monthHeaderLabel.Content = "Invalid month format.";
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error updating calendar: ", ex);
        }
    }

    /// <summary>
    /// Sums PnL per ExitDate across the whole Journal, not just the target month; the caller looks
    /// up only this month's dates. Rows whose ExitDate is not a parsable string, or whose sum is
    /// NULL, are skipped.
    /// </summary>
    private static (Dictionary<DateTime, double> PnLByDate, HashSet<DateTime> Holidays) FetchPnLAndHolidays(DateTime targetMonth)
    {
        var pnlByDate = new Dictionary<DateTime, double>();

        using (var connection = GlobalDatabase.GetSqLiteConnection())
        {
            connection.Open();

            using var command = new SqliteCommand("SELECT ExitDate, SUM(PnL) AS TotalPnL FROM Journal GROUP BY ExitDate", connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (reader["ExitDate"] is string exitDateStr &&
                    DateTime.TryParse(exitDateStr, out var exitDate) &&
                    reader["TotalPnL"] != DBNull.Value)
                {
                    var truncatedDate = exitDate.Date; // Strip time from ExitDate
                    // Two ExitDate strings on the same date, for example with different times, add up.
                    pnlByDate[truncatedDate] = pnlByDate.GetValueOrDefault(truncatedDate) + Convert.ToDouble(reader["TotalPnL"]);
                }
            }
        }

        // Holidays come back as whole dates, matching the midnight DateTime values that
        // LoadMonthCalendar builds for lookup.
        var holidays = HolidayList.ForMonth(targetMonth.Year, targetMonth.Month);

        return (pnlByDate, holidays);
    }
    
    /// <summary>
    /// Looks up the key in application-level resources with no theme variant. A found value is cast
    /// to IBrush; a missing key yields a transparent brush, so cells simply show no colour.
    /// </summary>
    private IBrush GetBrush(string key)
    {
        // Try application-level resources (App.axaml)
        if (Application.Current?.Resources.TryGetResource(key, null, out var value) == true)
            return (IBrush)value!;

        // Fallback if not found
        return Brushes.Transparent;
    }
    
    /// <summary>
    /// Opens the all-trades view only when the Journal has at least one row. Otherwise it prompts
    /// the user, and a database failure is only logged.
    /// </summary>
    private void Button01_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            using var connection = GlobalDatabase.GetSqLiteConnection();
            connection.Open();
            const string sqlComm = "SELECT COUNT(*) FROM Journal";
            using var command = new SqliteCommand(sqlComm, connection);
            var result = Convert.ToInt32(command.ExecuteScalar());
            
            if (result == 0)
            {
                MessageBoxHelper.Show("Please update at least 1 trade in Journal", false);
            }
            else
            {
                new W050101AllTrades().Show();
            }
        }
        catch (Exception ex)
        {
            // Handle exceptions
            AppLogger.LogError("Database connection error", ex);
        }
    }

    /// <summary>
    /// Default items come first, followed by the first column of each result row. Empty or NULL
    /// values are skipped, since DBNull converts to an empty string. The first item is then
    /// selected; on failure the error is logged and the combo box keeps its old items.
    /// </summary>
    private static void PopulateComboBox(
        ComboBox comboBox, string query, params string[] defaultItems)
    {
        try
        {
            using var connection = GlobalDatabase.GetSqLiteConnection();
            connection.Open();

            var items = new ObservableCollection<string>();

            foreach (var item in defaultItems)
                items.Add(item);

            using var command = new SqliteCommand(query, connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                var value = reader[0].ToString();
                if (!string.IsNullOrEmpty(value))
                    items.Add(value);
            }

            comboBox.ItemsSource = items;
            comboBox.SelectedIndex = 0;
        }
        catch (Exception e)
        {
            // Handle exceptions
            AppLogger.LogError("Error populating combobox", e);
        }
    }

    /// <summary>
    /// A non-string selection returns at once. The placeholder account, or no account, clears the
    /// grid.
    /// </summary>
    private async Task ComboBox02_OnSelectionChanged(object? sender, SelectionChangedEventArgs c)
    {
        if (sender is not ComboBox { SelectedItem: string selectedMonth }) return;
        try
        {
            var accountName = ComboBox01.SelectedItem as string;

            if (accountName == null || accountName == "Select Account")
            {
                DataGrid01.ItemsSource = null;
                return;
            }

            if (accountName == "All Accounts")
            {
                // The month key is taken from characters 4–6 and 8–9 of Date; for a Date stored
                // like 05-Mar-24 that gives Mar-24, which must equal the selected month text.
                const string queryAll = @"SELECT Date, Capital, NetProfit 
                          FROM AccountIND 
                          WHERE substr(Date, 4, 3) || '-' || substr(Date, 8, 2) = @MonthYear;";
                
                await FetchAndPopulateData(queryAll, "@MonthYear", selectedMonth);
                return;
            }

            // FetchAndPopulateData binds only one parameter, so account and month travel together
            // as "name|month". The SQL splits them at the first '|', so "Acc1|Mar-24" matches Name
            // Acc1 and month Mar-24.
            const string query = @"SELECT Date, Capital, NetProfit 
                          FROM AccountIND 
                          WHERE Name = substr(@Filter, 1, instr(@Filter, '|') - 1)
                          AND substr(Date, 4, 3) || '-' || substr(Date, 8, 2) = substr(@Filter, instr(@Filter, '|') + 1);";
            
            var filter = accountName + "|" + selectedMonth;
            await FetchAndPopulateData(query, "@Filter", filter);
        }
        catch (Exception e)
        {
            // Handle exceptions
            AppLogger.LogError("Error: ", e);
        }
    }

    /// <summary>
    /// Binds a single named parameter, reads Date and NetProfit, and puts the rows into DataGrid01.
    /// A wait cursor shows meanwhile, and the finally block always restores the arrow.
    /// </summary>
    private async Task FetchAndPopulateData(string query, string parameterName, string selectedValue)
    {
        var topLevel = TopLevel.GetTopLevel(DataGrid01);
        try
        {
            // Set busy cursor
            if (topLevel != null) topLevel.Cursor = new Cursor(StandardCursorType.Wait);
            
            // When the grid is not yet available, the whole call is queued again on the UI thread
            // at background priority.
            if (DataGrid01 == null)
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                    await FetchAndPopulateData(query, parameterName, selectedValue),
                    DispatcherPriority.Background);
                return;
            }

            await using var connection = GlobalDatabase.GetSqLiteConnection();
            connection.Open();

            await using var command = new SqliteCommand(query, connection);
            if (!string.IsNullOrEmpty(parameterName))
            {
                command.Parameters.AddWithValue(parameterName, selectedValue);
            }
            await using var reader = await command.ExecuteReaderAsync();

            var tradesList = new List<UpdatePnL>();

            while (reader.Read())
            {
                var trade = new UpdatePnL
                {
                    Date = reader["Date"] is DBNull ? "-" : reader["Date"].ToString(),
                    PnL = FormatCurrency(reader["NetProfit"].ToString() ?? "0"),
                };

                tradesList.Add(trade);
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // An empty result sets ItemsSource to null rather than an empty list.
                DataGrid01.ItemsSource = tradesList.Count > 0 ? tradesList : null;
            });
        }
        catch (Exception e)
        {
            AppLogger.LogError("Data Grid Error: ", e);
        }
        finally
        {
            if (topLevel != null) topLevel.Cursor = new Cursor(StandardCursorType.Arrow);
        }
    }
    
    /// <summary>
    /// Parses with the current culture and formats as en-IN currency, adding a space after the
    /// rupee sign, so 1234.5 becomes "₹ 1,234.50". Unparsable text returns an empty string.
    /// </summary>
    private static string FormatCurrency(string value)
    {
        return !decimal.TryParse(value, out var number) ? "" : number.ToString("C", CultureInfo.GetCultureInfo("en-IN")).Replace("₹", "₹ ");
    }

    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs? e)
    {
        // The task is discarded so the void event handler returns at once while the view switch
        // runs.
        _ = HandleImagePointerPressedAsync(sender);
    }

    /// <summary>
    /// Does nothing without a host or when the sender is not an Image. Each known image name passes
    /// one view to _host.ShowOnly, and any other name is ignored.
    /// </summary>
    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host is null)
            return;

        if (sender is not Image img) return;

        switch (img.Name)
        {
            case "Image02":
                await _host.ShowOnly(_host.PerformanceView);
                break;

            case "Image03":
                await _host.ShowOnly(_host.RadarView);
                break;

            case "Image04":
                await _host.ShowOnly(_host.IndianView);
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
