using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Styling;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050600Journal : UserControl
{
    private W050000Main? _host;
    public void SetHost(W050000Main host) => _host = host;
    private bool _isFormatting;
    private bool _isFormattingTextBoxStrike;

    private static decimal ParseCurrency(string text)
    {
        return decimal.TryParse((text ?? "").Replace("₹", "").Replace(",", "").Trim(), out decimal val) ? val : 0;
    }
    
    private static async Task FlashLabelAsync(Label label)
    {
        label.Opacity = 1;

        var animation = new Animation
        {
            Duration = TimeSpan.FromSeconds(5),
            Easing = new CubicEaseOut(),
            Children =
            {
                new KeyFrame { Setters = { new Setter(OpacityProperty, 1.0) }, Cue = new Cue(0) },
                new KeyFrame { Setters = { new Setter(OpacityProperty, 0.0) }, Cue = new Cue(1) }
            }
        };

        await animation.RunAsync(label);
        label.Opacity = 0.0;
    }
    
    private static readonly System.Globalization.CultureInfo EnIn = System.Globalization.CultureInfo.GetCultureInfo("en-IN");

    public W050600Journal()
    {
        InitializeComponent();
        
        ZoomHelper.AttachZoomEffect(Image01, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image02, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image03, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image04, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image06, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image07, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image08, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image09, 1.2, 150);

        ForegroundHandler.AttachDynamicForeground(ComboBox01, "Dhumra", "Rajat");
        ForegroundHandler.AttachDynamicForeground(ComboBox02, "Dhumra", "Rajat");
        ForegroundHandler.AttachDynamicForeground(ComboBox03, "Dhumra", "Rajat");
        ForegroundHandler.AttachDynamicForeground(ComboBox04, "Dhumra", "Rajat");
        ForegroundHandler.AttachDynamicForeground(ComboBox05, "Dhumra", "Rajat");

        try
        {
            using (SqliteConnection connection = GlobalDatabase.GetSqLiteConnection())
            {
                connection.Open();

                string query = "SELECT Name FROM BrokerIND";

                using (SqliteCommand cmd = new SqliteCommand(query, connection))
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Adds all brokers (including duplicates)
                        ComboBox01.Items.Add(reader["Name"].ToString());
                        ComboBox05.Items.Add(reader["Name"].ToString());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error:", ex);
        }
    }

    private void Control_OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
    }

    private void Button01_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _ = HandleButton01ClickAsync();
    }

    private async Task HandleButton01ClickAsync()
    {
        try
        {
            if (CalendarDatePicker01.SelectedDate == null)
            {
                MessageBoxHelper.Show("Please select Date");
                CalendarDatePicker01.Focus();
                return;
            }

            if (!TimeSpan.TryParse(TextBox02.Text?.Trim(), out TimeSpan _))
            {
                MessageBoxHelper.Show("Invalid Time 1. Please use 24-hour format (e.g., 14:30 or 14:30:15).");
                TextBox02.Focus();
                return;
            }

            if (!TimeSpan.TryParse(TextBox03.Text?.Trim(), out TimeSpan _))
            {
                MessageBoxHelper.Show("Invalid Time 2. Please use 24-hour format (e.g., 14:30 or 14:30:15).");
                TextBox03.Focus();
                return;
            }
            
            if (!TimeSpan.TryParse(TextBox04.Text?.Trim(), out TimeSpan _))
            {
                MessageBoxHelper.Show("Invalid Time 1. Please use 24-hour format (e.g., 14:30 or 14:30:15).");
                TextBox04.Focus();
                return;
            }

            if (!TimeSpan.TryParse(TextBox05.Text?.Trim(), out TimeSpan _))
            {
                MessageBoxHelper.Show("Invalid Time 2. Please use 24-hour format (e.g., 14:30 or 14:30:15).");
                TextBox05.Focus();
                return;
            }
            
            if (string.IsNullOrWhiteSpace(ComboBox02.SelectedItem as string))
            {
                MessageBoxHelper.Show("Please enter Broker");
                ComboBox02.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(ComboBox03.SelectedItem as string))
            {
                MessageBoxHelper.Show("Please select Symbol");
                ComboBox03.Focus();
                return;
            }

            string selectedBroker = ComboBox02.SelectedItem as string ?? "";
            string selectedSymbol = ComboBox03.SelectedItem as string ?? "";
            string selectedAmtStatus = ComboBox04.SelectedItem as string ?? "";

            if (!LocalFileLogger.CheckUniqueness("Entry_&_Exit_Journal.txt", col =>
                col[1] == CalendarDatePicker01.SelectedDate?.ToString("dd/MM/yyyy") &&
                col[2] == TextBox02.Text && col[3] == TextBox03.Text && col[4] == selectedBroker && 
                col[6] == selectedSymbol && col[7] == TextBox07.Text && col[8] == selectedAmtStatus))
            {
                MessageBoxHelper.Show("Duplicate entry detected! This trade is already in the journal.");
                return;
            }

            if (Button01 is Button btn) { btn.IsEnabled = false; btn.Content = "Saving"; }

            string date = CalendarDatePicker01.SelectedDate?.ToString("dd/MM/yyyy") ?? "N/A";
            string strategy = ComboBox01.SelectedItem as string ?? "N/A";
            string time1 = TextBox02.Text?.Trim() ?? "N/A";
            string time2 = TextBox03.Text?.Trim() ?? "N/A";
            string time1P = TextBox04.Text?.Trim() ?? "N/A";
            string time2P = TextBox05.Text?.Trim() ?? "N/A";
            string amtStatus = ComboBox04.SelectedItem as string ?? "N/A";
            string investedAmount = TextBox06.Text?.Replace("₹", "").Replace(",", "").Trim() ?? "N/A";
            string lotSize = TextBox07.Text?.Trim() ?? "N/A";
            string strike = TextBox08.Text?.Trim() ?? "N/A";
            string type = TextBox09.Text?.Trim() ?? "N/A";
            string plannedEntry = TextBox10.Text?.Trim() ?? "N/A";
            string plannedExit = TextBox11.Text?.Trim() ?? "N/A";
            string actualEntry = TextBox12.Text?.Trim() ?? "N/A";
            string actualExit = TextBox13.Text?.Trim() ?? "N/A";
            string stopLoss = TextBox14.Text?.Trim() ?? "N/A";
            string details = TextBox15.Text?.Trim() ?? "N/A";

            string record = $@"
Date ----------------------------------------------------> {date}
Strategy ------------------------------------------------> {strategy}
Time 1 --------------------------------------------------> {time1}
Time 2 --------------------------------------------------> {time2}
Time 1 (i.e., Planned) -----------------------------------> {time1P}
Time 2 (i.e., Planned) -----------------------------------> {time2P}
Amt Status ----------------------------------------------> {amtStatus}
Broker --------------------------------------------------> {selectedBroker}
Symbol --------------------------------------------------> {selectedSymbol}
Invested Amt --------------------------------------------> {investedAmount}
Lot Size ------------------------------------------------> {lotSize}
Strike --------------------------------------------------> {strike}
Type ----------------------------------------------------> {type}
Planned Entry (i.e., Premium Difference) ----------------> {plannedEntry}
Planned Exit (i.e., Premium Difference) -----------------> {plannedExit}
Actual Entry (i.e., Premium Difference) -----------------> {actualEntry}
Actual Exit (i.e., Premium Difference) ------------------> {actualExit}
Stop Loss -----------------------------------------------> {stopLoss}

Details: ------------------------------------------------> {details}";

            bool saved = await AzureFileLogger.AppendLogAsync("Entry_&_Exit_Journal.txt", record, "Journal");
            
            if (saved)
            {
                ComboBox01.SelectedIndex = -1; TextBox02.Text = ""; TextBox03.Text = "";
                TextBox04.Text = ""; TextBox05.Text = ""; ComboBox02.SelectedIndex = -1;
                ComboBox03.SelectedIndex = -1; ComboBox04.SelectedIndex = -1; TextBox06.Text = "";
                TextBox07.Text = ""; TextBox08.Text = ""; TextBox09.Text = ""; TextBox10.Text = "";
                TextBox11.Text = ""; TextBox12.Text = ""; TextBox13.Text = ""; TextBox14.Text = ""; TextBox15.Text = "";
                MessageBoxHelper.Show("Saved Successfully");
            }
            else
            {
                MessageBoxHelper.Show("Failed to save to cloud. Please check your connection.");
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error:", ex);
            MessageBoxHelper.Show("An unexpected error occurred while saving.");
        }
        finally
        {
            if (Button01 is Button btn)
            {
                btn.IsEnabled = true;
                btn.Content = btn.Content?.ToString().Contains("Update") == true ? "Update" : "Save";
            }
        }
    }

    private void TextBox15_OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Button01_OnClick(sender, null);
            e.Handled = true;
        }
    }
    
    private void Button02_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _ = HandleButton02ClickAsync();
    }

    private async Task HandleButton02ClickAsync()
    {
        if (CalendarDatePicker03.SelectedDate == null)
        {
            MessageBoxHelper.Show("Please select a date from the Exit Date picker to locate the trade.");
            return;
        }

        if (!TimeSpan.TryParse(TextBox16.Text?.Trim(), out TimeSpan _))
        {
            MessageBoxHelper.Show("Invalid Time 2. Please use 24-hour format (e.g., 14:30 or 14:30:15).");
            TextBox16.Focus();
            return;
        }

        string? userName = await UserPickerHelper.SelectUserAsync(this);
        if (string.IsNullOrEmpty(userName)) return;

        if (Button02 is Button btn) { btn.IsEnabled = false; btn.Content = "Searching & Updating..."; }

        try
        {
            // Convert the picked date to yyMMdd string format to safely use StartsWith
            DateTime inputDate = CalendarDatePicker03.SelectedDate.Value.Date;
            string dateToMatch = inputDate.ToString("yyMMdd"); // E.g., "260408"
            
            string time2 = TextBox16.Text?.Trim() ?? "N/A";

            var logs = await AzureFileLogger.ReadLogsAsync("Entry_&_Exit_Journal.txt");
            int targetIndex = -1;
            string rawLine = "";
            
            AppLogger.LogDebug($"--- STARTING JOURNAL UPDATE SEARCH ---", context: "Button02_OnClick");
            AppLogger.LogDebug($"Looking for Exit Date: {dateToMatch}", context: "Button02_OnClick");
            AppLogger.LogDebug($"Looking for Time: '{time2}'", context: "Button02_OnClick");
            AppLogger.LogDebug($"Looking for Symbol: '{ComboBox05.SelectedItem}'", context: "Button02_OnClick");
            AppLogger.LogDebug($"Total logs found in Azure: {logs.Count}", context: "Button02_OnClick");

            for (int i = 0; i < logs.Count; i++)
            {
                string line = logs[i];
                if (string.IsNullOrWhiteSpace(line)) continue;

                var parsed = TradeJournalEngine.ParseAzureJournalTrade(line);
                
                AppLogger.LogDebug($"Scanning Log {i}: Date='{parsed.EntryDate}', Time2='{parsed.Time2}', Symbol='{parsed.Symbol}'", context: "Button02_OnClick");

                // Compare using StartsWith to ignore hidden timestamps
                bool isDateMatch = parsed.EntryDate.StartsWith(dateToMatch);
                
                string formattedSymbol = DashboardData.FormatCalendarSymbol(ComboBox05.SelectedItem?.ToString() ?? "");
                
                // Compare Symbol using Contains in case the parser attached a timestamp
                bool isSymbolMatch = parsed.Symbol.Contains(formattedSymbol);
                bool isTimeMatch = parsed.Time2 == time2;

                if (isDateMatch && isTimeMatch && isSymbolMatch)
                {
                    AppLogger.LogDebug($"SUCCESS! Found the trade at Log {i}", context: "Button02_OnClick");
                    targetIndex = i;
                    rawLine = line;
                    break;
                }
            }

            if (targetIndex != -1)
            {
                AppLogger.LogDebug($"Locking in Row for update: {rawLine}", context: "Button02_OnClick");
                
                bool success = await ExcelUpdater.UpdateAzureCellAsync("Entry_&_Exit_Journal.txt", targetIndex, 20, "Journal", userName);

                if (success)
                {
                    MessageBoxHelper.Show("Exit Date & Time updated successfully!\n\nNote: Allow up to 15 minutes for Azure Cache to refresh.");
                    TextBox16.Text = ""; 
                    CalendarDatePicker03.SelectedDate = null;
                    ComboBox05.SelectedIndex = -1;
                }
                else
                {
                    MessageBoxHelper.Show("Failed to update the cloud database. Please check your connection.");
                }
            }
            else
            {
                AppLogger.LogDebug($"No matching trade record found for Date: {dateToMatch}, Time: {time2}, Symbol: {ComboBox05.SelectedItem}", context: "Button02_OnClick");
                MessageBoxHelper.Show("No matching trade found for the provided Date, Time, and Symbol.");
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error:", ex);
            MessageBoxHelper.Show("An error occurred while trying to update the record.");
        }
        finally
        {
            if (Button02 is Button btnFinal) { btnFinal.IsEnabled = true; btnFinal.Content = "Update"; }
        }
    }

    private void TextBox16_OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Button02_OnClick(sender, null);
            e.Handled = true;
        }
    }
    
    private void TextBoxTime_OnLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        string rawText = textBox.Text ?? "";
        string digitsOnly = new string(rawText.Where(char.IsDigit).ToArray());

        if (digitsOnly.Length != 6)
        {
            textBox.Text = "";
            MessageBoxHelper.Show("Please enter 6 digits of time.");
            return;
        }

        int hh = int.Parse(digitsOnly.Substring(0, 2));
        int mm = int.Parse(digitsOnly.Substring(2, 2));
        int ss = int.Parse(digitsOnly.Substring(4, 2));

        if (hh > 23 || mm > 59 || ss > 59)
        {
            textBox.Text = "";
            return;
        }

        textBox.Text = $"{hh:D2}:{mm:D2}:{ss:D2}";
    }
    
    private void TextBoxStrike_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_isFormattingTextBoxStrike || sender is not TextBox textBox) return;

        _isFormattingTextBoxStrike = true;

        string text = textBox.Text?.Replace(",", "").Trim() ?? "";

        if (long.TryParse(text, out long value))
        {
            string formattedValue = value.ToString("N0", EnIn);
            textBox.Text = formattedValue;
            textBox.CaretIndex = formattedValue.Length;
        }

        _isFormattingTextBoxStrike = false;
    }

    private void TextBoxAmount_OnTextInput(object? sender, Avalonia.Input.TextInputEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text) || (!char.IsDigit(e.Text[0]) && e.Text != "."))
        {
            e.Handled = true;
            MessageBoxHelper.Show("Only numbers and a decimal point are allowed.");
            return;
        }

        if (sender is TextBox textBox)
        {
            string currentText = textBox.Text ?? "";
            
            if (e.Text == "." && currentText.Contains("."))
            {
                e.Handled = true;
                MessageBoxHelper.Show("Only one decimal point is allowed.");
            }
        }
    }

    private void TextBoxAmount_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_isFormatting || sender is not TextBox textBox) return;

        string currentText = textBox.Text ?? "";
        int currentCaret = textBox.CaretIndex;

        _isFormatting = true;
        string cleanText = currentText.Replace("₹", "").Replace(",", "").Trim();

        int numBeforeCaret = 0;
        for (int i = 0, j = 0; i < currentCaret && j < cleanText.Length; i++)
        {
            if (char.IsDigit(currentText[i]) || currentText[i] == '.') numBeforeCaret++;
        }

        string validNumberStr = "";
        bool hasDecimal = false;

        foreach (char c in cleanText)
        {
            if (char.IsDigit(c)) validNumberStr += c;
            else if (c == '.' && !hasDecimal)
            {
                validNumberStr += c;
                hasDecimal = true;
            }
        }

        if (!decimal.TryParse(validNumberStr, out decimal value))
        {
            _isFormatting = false;
            return;
        }

        string formatted = "₹ " + value.ToString("N2", EnIn);

        int newCaretIndex = 2;
        int digitCount = 0;
        for (int i = 2; i < formatted.Length; i++)
        {
            if (char.IsDigit(formatted[i]) || formatted[i] == '.') digitCount++;
            if (digitCount == numBeforeCaret)
            {
                newCaretIndex = i + 1;
                break;
            }
        }

        textBox.Text = formatted;
        textBox.CaretIndex = Math.Min(newCaretIndex, formatted.Length);

        _isFormatting = false;
    }
    
    private void Image_OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        _ = HandleImagePointerPressedAsync(sender);
    }

    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host == null || sender is not Image img) return;

        switch (img.Name)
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
            case "Image04":
                await _host.ShowOnly(_host.IndianView);
                break;
            // Journal (Image05) is skipped since this is the Journal screen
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
