/*
 * Runs a journal entry screen: it loads broker names from the local SQLite database into two combo
 * boxes and reformats time, strike and amount text boxes as the user types or leaves them. Enter
 * in two text boxes runs the matching button's click path. Clicks on the navigation images ask the
 * host window to show another view, so SetHost must be called before navigation works. The strike
 * and amount formatters each use their own re-entry flag, because assigning Text inside a
 * TextChanged handler raises the same event again.
 */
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
    /// <summary>
    /// Stays null until SetHost is called, and while it is null the image clicks do nothing.
    /// </summary>
    private W050000Main? _host;
    public void SetHost(W050000Main host) => _host = host;
    private bool _isFormatting;
    private bool _isFormattingTextBoxStrike;

    /// <summary>
    /// Removes the rupee sign and the commas, then parses with the current culture. For example, "₹
    /// 1,23,456.50" gives 123456.50, and text that cannot be parsed, or null, gives 0.
    /// </summary>
    private static decimal ParseCurrency(string text)
    {
        return decimal.TryParse((text ?? "").Replace("₹", "").Replace(",", "").Trim(), out decimal val) ? val : 0;
    }
    
    /// <summary>
    /// The label is shown at full opacity and then fades to zero over five seconds with a cubic
    /// ease-out.
    /// </summary>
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
        // Sets the final value explicitly so the label stays hidden once the animation's values
        // stop applying.
        label.Opacity = 0.0;
    }
    
    /// <summary>
    /// The Indian grouping comes from this culture, so 1234567 formats with N0 as "12,34,567".
    /// </summary>
    private static readonly System.Globalization.CultureInfo EnIn = System.Globalization.CultureInfo.GetCultureInfo("en-IN");

    public W050600Journal()
    {
        InitializeComponent();
        
        // Image05 gets no zoom effect, matching the navigation switch below, which has no case for
        // it.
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

        // If the query fails, the error is only logged, the control is still built and both broker
        // lists stay empty.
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
        // The date shows as day, full month name and two-digit year, for example "05-March-25".
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
    }

    private void Button01_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The task is discarded, so the click handler returns at once while the async work goes
        // on.
        _ = HandleButton01ClickAsync(sender, e);
    }

    private void TextBox15_OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The RoutedEventArgs are passed as null, so the click path must not depend on them.
            // Marking the key handled stops Enter from travelling further.
            Button01_OnClick(sender, null);
            e.Handled = true;
        }
    }
    
    private void Button02_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _ = HandleButton02ClickAsync();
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
        // Separators are ignored, so "09:30:15" and "093015" both give the digits "093015".
        string digitsOnly = new string(rawText.Where(char.IsDigit).ToArray());

        // Anything other than exactly six digits clears the box and shows a message. "9:5:3" has
        // only three digits, so it is rejected.
        if (digitsOnly.Length != 6)
        {
            textBox.Text = "";
            MessageBoxHelper.Show("Please enter 6 digits of time.");
            return;
        }

        int hh = int.Parse(digitsOnly.Substring(0, 2));
        int mm = int.Parse(digitsOnly.Substring(2, 2));
        int ss = int.Parse(digitsOnly.Substring(4, 2));

        // Values out of range, such as "250000", are cleared without a message.
        if (hh > 23 || mm > 59 || ss > 59)
        {
            textBox.Text = "";
            return;
        }

        // Produces "09:30:15" from "093015". Running it again on text already in this form gives
        // the same result.
        textBox.Text = $"{hh:D2}:{mm:D2}:{ss:D2}";
    }
    
    private void TextBoxStrike_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_isFormattingTextBoxStrike || sender is not TextBox textBox) return;

        _isFormattingTextBoxStrike = true;

        string text = textBox.Text?.Replace(",", "").Trim() ?? "";

        // Text that does not parse as a long is left as typed. "-5000" becomes "-5,000", and the
        // caret goes to the end because the text was replaced.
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
        // Setting Handled stops the input from being inserted. Only the first character of the
        // input is tested against digits and the point.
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
                // The point the formatted amount already shows: typing it before there moves to the decimals.
                if (textBox.CaretIndex <= currentText.IndexOf('.'))
                    textBox.CaretIndex = currentText.IndexOf('.') + 1;
                else
                    MessageBoxHelper.Show("Only one decimal point is allowed.");
            }
        }
    }

    private void TextBoxAmount_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // _isFormatting must be cleared on every exit path, or every later edit would be skipped.
        if (_isFormatting || sender is not TextBox textBox) return;

        string currentText = textBox.Text ?? "";
        int currentCaret = textBox.CaretIndex;

        _isFormatting = true;
        string cleanText = currentText.Replace("₹", "").Replace(",", "").Trim();

        // Counts the digits and points to the left of the caret in the raw text, so the caret can
        // be placed again after the commas move.
        int numBeforeCaret = 0;
        for (int i = 0, j = 0; i < currentCaret && j < cleanText.Length; i++)
        {
            if (char.IsDigit(currentText[i]) || currentText[i] == '.') numBeforeCaret++;
        }

        string validNumberStr = "";
        bool hasDecimal = false;

        // Keeps the digits and only the first point. N2 then rounds to two decimals, so a third
        // decimal digit typed in does not survive.
        foreach (char c in cleanText)
        {
            if (char.IsDigit(c)) validNumberStr += c;
            else if (c == '.' && !hasDecimal)
            {
                validNumberStr += c;
                hasDecimal = true;
            }
        }

        // If nothing usable is left, such as an empty box, the text is left untouched.
        if (!decimal.TryParse(validNumberStr, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal value))
        {
            _isFormatting = false;
            return;
        }

        string formatted = "₹ " + value.ToString("N2", EnIn);

        // Walks the formatted text after the "₹ " prefix and puts the caret just after the
        // character where the count of digits and points reaches numBeforeCaret. For example,
        // typing 5 after the 4 in "₹ 1,234.00" gives "₹ 1,2345.00" with five digits before the
        // caret. That reformats to "₹ 12,345.00", and the caret lands at index 8, after the 5.
        // With zero digits before the caret there is never a match, so the caret stays at 2.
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

        // The choice is made by the control's Name string, so an image with any other name does
        // nothing.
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
