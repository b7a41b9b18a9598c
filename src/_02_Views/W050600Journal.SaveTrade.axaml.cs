/*
 * Saves one trade from the journal form as a row in the Journal table. The handler checks the
 * required controls one by one and parses quantity, prices and brokerage. It then computes the
 * trade's profit and return ratio for its long or short direction, keeping those figures and the
 * week-commencing Monday in App.GlobalVariables. Next it inserts the row with a derived Intraday
 * or Swing style, week and month labels, cleaned numeric text and optional notes, then clears
 * every input and flashes Label02.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;
using System;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;

namespace QuaroDor._02_Views
{
    public partial class W050600Journal : UserControl
    {
        private async Task HandleButton01ClickAsync(object? sender, RoutedEventArgs e)
        {
            try
            {
                // --- 1. VALIDATION ---
                if (!await ValidateControl.Validate(ComboBox01)) return;
                // Like the ComboBox01 check above, each check returns at the first control that
                // fails. TextBox05 and ComboBox02 are not checked, so they may be empty.
                if (!await ValidateControl.Validate(CalendarDatePicker01)) return;
                if (!await ValidateControl.Validate(CalendarDatePicker02)) return;
                if (!await ValidateControl.Validate(TextBox01)) return;
                if (!await ValidateControl.Validate(TextBox02)) return;
                if (!await ValidateControl.Validate(TextBox03)) return;
                if (!await ValidateControl.Validate(TextBox04)) return;
                if (!await ValidateControl.Validate(ComboBox03)) return;
                if (!await ValidateControl.Validate(TextBox06)) return;
                if (!await ValidateControl.Validate(ComboBox04)) return;
                if (!await ValidateControl.Validate(TextBox07)) return;
                if (!await ValidateControl.Validate(TextBox08)) return;
                if (!await ValidateControl.Validate(TextBox09)) return;

                // --- 2. MATH ---
                decimal qty = ParseCurrency(TextBox06.Text);
                // Any exception from parsing reaches the outer catch, not the database one.
                decimal entryPrice = ParseCurrency(TextBox07.Text);
                decimal exitPrice = ParseCurrency(TextBox08.Text);
                decimal brokerage = ParseCurrency(TextBox09.Text);

                // The parsed values are copied into App.GlobalVariables as doubles, and the profit
                // lines below use those copies. So TotalProfit and NetProfit are double
                // arithmetic, while Gross stays decimal.
                App.GlobalVariables.Quantity = (double)qty;
                App.GlobalVariables.EntryPrice = (double)entryPrice;
                App.GlobalVariables.ExitPrice = (double)exitPrice;
                App.GlobalVariables.Brokerage = (double)brokerage;

                string? selectedOption = ComboBox02.SelectedItem as string;
                // Only the exact text "Long (Buy)" counts as long; any other selection, or none,
                // takes the short branch.
                bool isLong = (ComboBox03.SelectedItem as string) == "Long (Buy)";

                if (isLong)
                {
                    // For a long trade the profit is the quantity times the price rise. Example:
                    // 10 units entered at 100 and exited at 110 give a TotalProfit of 100, and
                    // Gross is (1100 - 1000) / 1000 = 0.1.
                    App.GlobalVariables.TotalProfit = (App.GlobalVariables.Quantity * App.GlobalVariables.ExitPrice) - (App.GlobalVariables.Quantity * App.GlobalVariables.EntryPrice);
                    // Gross is the profit as a fraction of the entry value, rounded to four
                    // places. A zero quantity or entry price makes this decimal division throw,
                    // and the outer catch reports it.
                    App.GlobalVariables.Gross = Math.Round((exitPrice * qty - entryPrice * qty) / (entryPrice * qty), 4);
                }
                else
                {
                    // For a short trade the profit is the price fall: 10 units entered at 100 and
                    // exited at 90 give 100 and a Gross of 0.1. The divisor is still the entry
                    // value.
                    App.GlobalVariables.TotalProfit = (App.GlobalVariables.Quantity * App.GlobalVariables.EntryPrice) - (App.GlobalVariables.Quantity * App.GlobalVariables.ExitPrice);
                    App.GlobalVariables.Gross = Math.Round((entryPrice * qty - exitPrice * qty) / (entryPrice * qty), 4);
                }

                // Brokerage is subtracted after the direction is applied; with a brokerage of 20
                // the example above nets 80, later stored as "80.00".
                App.GlobalVariables.NetProfit = App.GlobalVariables.TotalProfit - App.GlobalVariables.Brokerage;

                var selectedDate = CalendarDatePicker02.SelectedDate;

                // Without an exit date, WeekCommencingDate keeps whatever value it held before.
                if (selectedDate.HasValue )
                {
                     // The week commences on Monday (the name below); -DayOfWeek alone gave the Sunday before.
                     App.GlobalVariables.WeekCommencingDate = selectedDate.Value.AddDays(-(((int)selectedDate.Value.DayOfWeek + 6) % 7));
                }

                // Traced: a Wednesday has DayOfWeek 3, and (3 + 6) % 7 = 2, so the date goes back
                // two days. A Sunday gives 6, which goes back to the Monday before.
                DateTime monday = App.GlobalVariables.WeekCommencingDate;
                // This format call uses the current culture, so the month abbreviation follows the
                // user's locale.
                string mondayString = monday.ToString("dd-MMM-yy");

                // --- 3. DATABASE INSERTION ---
                try
                {
                    // The connection is opened for each save and disposed at the end of this try
                    // block, after the reset and the label flash.
                    await using var conn = GlobalDatabase.GetSqLiteConnection();
                    conn.Open();
                    await using var cmd = new SqliteCommand(@"INSERT INTO Journal (WCDate, Type, Style, Account, MonthYear, Strategy, EntryDate, ExitDate, EntryTime, ExitTime, Symbol, Strike, Option, Trade, Quantity, Leverage, EntryPrice, ExitPrice, Brokerage, PnL, Gross, Candle, Chart, Indicator, Logic, Emotions, Comments) VALUES (@WCDate, @Type, @Style, @Account, @MonthYear, @Strategy, @EntryDate, @ExitDate, @EntryTime, @ExitTime, @Symbol, @Strike, @Option, @Trade, @Quantity, @Leverage, @EntryPrice, @ExitPrice, @Brokerage, @PnL, @Gross, @Candle, @Chart, @Indicator, @Logic, @Emotions, @Comments)", conn);

                    cmd.Parameters.AddWithValue("@WCDate", mondayString);
                    // Any ComboBox02 choice other than "Equity", including none, is recorded as
                    // FNO; the raw choice also goes to the Option column.
                    cmd.Parameters.AddWithValue("@Type", selectedOption == "Equity" ? "Equity" : "FNO");

                    var entryDate = CalendarDatePicker01.SelectedDate;
                    var exitDate = CalendarDatePicker02.SelectedDate;

                    // The style is Intraday when both pickers hold equal values and Swing
                    // otherwise.
                    string mode = (entryDate == exitDate) ? "Intraday" : "Swing";

                    cmd.Parameters.AddWithValue("@Style", mode);
                    cmd.Parameters.AddWithValue("@Account", ComboBox01.SelectedItem?.ToString());
                    // MonthYear files the trade under its exit month; this column and the two date
                    // columns use the current culture's month names.
                    cmd.Parameters.AddWithValue("@MonthYear", exitDate.HasValue ? exitDate.Value.ToString("MMM-yy") : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Strategy", TextBox01.Text);
                    cmd.Parameters.AddWithValue("@EntryDate", entryDate.HasValue ? entryDate.Value.ToString("dd-MMM-yy") : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@ExitDate", exitDate.HasValue ? exitDate.Value.ToString("dd-MMM-yy") : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@EntryTime", TextBox02.Text);
                    cmd.Parameters.AddWithValue("@ExitTime", TextBox03.Text);
                    cmd.Parameters.AddWithValue("@Symbol", TextBox04.Text);
                    // Strike is optional: commas are stripped, and a null text becomes an empty
                    // string rather than NULL.
                    cmd.Parameters.AddWithValue("@Strike", TextBox05.Text?.Replace(",", "").Trim() ?? "");
                    cmd.Parameters.AddWithValue("@Option", ComboBox02.SelectedItem as string ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Trade", ComboBox03.SelectedItem as string ?? (object)DBNull.Value);
                    // ComboBox04 holds ComboBoxItem elements, so its label is read from Content;
                    // the other combo boxes are read as strings.
                    cmd.Parameters.AddWithValue("@Leverage", ComboBox04.SelectedItem is ComboBoxItem selectedItem && selectedItem.Content != null ? selectedItem.Content.ToString() : DBNull.Value);
                    // Quantity and the prices are stored as cleaned input text, with commas and
                    // the rupee sign removed, not as the parsed decimals used for the math.
                    cmd.Parameters.AddWithValue("@Quantity", TextBox06.Text?.Replace(",", "").Trim() ?? "");
                    cmd.Parameters.AddWithValue("@EntryPrice", TextBox07.Text?.Replace("₹", "").Replace(",", "").Trim() ?? "");
                    cmd.Parameters.AddWithValue("@ExitPrice", TextBox08.Text?.Replace("₹", "").Replace(",", "").Trim() ?? "");
                    cmd.Parameters.AddWithValue("@Brokerage", TextBox09.Text?.Replace("₹", "").Replace(",", "").Trim() ?? "");
                    // PnL and Gross are stored as fixed-point strings with two and four decimals.
                    cmd.Parameters.AddWithValue("@PnL", App.GlobalVariables.NetProfit.ToString("0.00"));
                    cmd.Parameters.AddWithValue("@Gross", App.GlobalVariables.Gross.ToString("0.0000"));
                    // A note field that is empty or only whitespace is stored as NULL rather than
                    // as empty text.
                    cmd.Parameters.AddWithValue("@Candle", !string.IsNullOrWhiteSpace(TextBox10.Text) ? TextBox10.Text : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Chart", !string.IsNullOrWhiteSpace(TextBox11.Text) ? TextBox11.Text : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Indicator", !string.IsNullOrWhiteSpace(TextBox12.Text) ? TextBox12.Text : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Logic", !string.IsNullOrWhiteSpace(TextBox13.Text) ? TextBox13.Text : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Emotions", !string.IsNullOrWhiteSpace(TextBox14.Text) ? TextBox14.Text : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Comments", !string.IsNullOrWhiteSpace(TextBox15.Text) ? TextBox15.Text : DBNull.Value);

                    cmd.ExecuteNonQuery();

                    // --- 4. RESET & SUCCESS ---
                    ComboBox01.SelectedIndex = -1;
                    // The form is cleared only after the insert returns, so a failed insert leaves
                    // the entry in place for another try.
                    CalendarDatePicker01.SelectedDate = null;
                    CalendarDatePicker02.SelectedDate = null;
                    TextBox01.Text = string.Empty;
                    TextBox02.Text = string.Empty;
                    TextBox03.Text = string.Empty;
                    TextBox04.Text = string.Empty;
                    TextBox05.Text = string.Empty;
                    ComboBox02.SelectedIndex = -1;
                    ComboBox03.SelectedIndex = -1;
                    TextBox06.Text = string.Empty;
                    ComboBox04.SelectedIndex = -1;
                    TextBox07.Text = string.Empty;
                    TextBox08.Text = string.Empty;
                    TextBox09.Text = string.Empty;
                    TextBox10.Text = string.Empty;
                    TextBox11.Text = string.Empty;
                    TextBox12.Text = string.Empty;
                    TextBox13.Text = string.Empty;
                    TextBox14.Text = string.Empty;
                    TextBox15.Text = string.Empty;

                    // Flashing Label02 is the only success signal; if it throws, the catch below
                    // reports it as a database error.
                    await FlashLabelAsync(Label02);
                }
                catch (Exception ex)
                {
                    // This inner catch covers the connection, the insert, the reset and the flash.
                    // Its own log prefix tells these failures apart from validation and
                    // calculation failures.
                    AppLogger.LogError("Database Journal: ", ex);
                    MessageBoxHelper.Show("An error occurred: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Reached for failures before the database step, such as in validation, parsing or
                // the profit math.
                AppLogger.LogError("Error Journal: ", ex);
                MessageBoxHelper.Show("An error occurred: " + ex.Message);
            }
        }
    }
}
