/*
 * Records a broker name and starting capital as a setup step. Each time the control becomes
 * visible, it loads the newest profile picture from the Image table and clears both text boxes.
 * The capital box is filtered as text is typed and reformatted on every change as a rupee amount
 * with Indian digit grouping. The button validates both boxes and, under the window's wait
 * overlay, inserts rows into BrokerIND and AccountIND. It then shows confirmation text and asks
 * the host to switch to AnoBrokerView. SetHost must be called before the button is used, or the
 * click only reports a navigation failure.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;
namespace QuaroDor._02_Views;

public partial class W030400Broker : UserControl
{
    private W030000Setup? _host;
    /// <summary>
    /// Set while TextBox02_OnTextChanged writes back formatted text, so the TextChanged raised by
    /// that write returns at once instead of formatting again.
    /// </summary>
    private bool _isFormatting;


    public void SetHost(W030000Setup host)
    {
        _host = host;
    }

    public W030400Broker()
    {
        InitializeComponent();
        // Tunnel routing lets the handler see typed text before the TextBox inserts it, so setting
        // Handled stops the character from being added.
        TextBox02.AddHandler(TextInputEvent, TextBox02_OnTextInput, RoutingStrategies.Tunnel);
        // Only transitions to visible pass the filter, so hiding the control never triggers a
        // reload.
        this.GetObservable(IsVisibleProperty)
            .Where(visible => visible)
            .Subscribe(OnVisibleChanged);
    }

    private void OnVisibleChanged(bool isVisible)
    {
        _ = LoadProfilePicAsync();   // fire & forget OK here
    }
    private async Task LoadProfilePicAsync()
    {
        try
        {
            byte[]? imageBytes = null;
            await using var connection = GlobalDatabase.GetSqLiteConnection();
            await connection.OpenAsync();

            const string query = """
                                 SELECT ProfilePic
                                 FROM Image
                                 ORDER BY Id DESC
                                 LIMIT 1
                                 """;
            await using var command = new SqliteCommand(query, connection);
            await using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                // A NULL column is not a byte array, so it is skipped here along with an empty
                // blob.
                if (reader["ProfilePic"] is byte[] data && data.Length > 0)
                {
                    imageBytes = data;
                }
            }

            await reader.CloseAsync();

            // When there is no row or no usable blob, the current image is left as it is.
            if (imageBytes is { Length: > 0 })
            {
                using var stream = new MemoryStream(imageBytes);
                Image01.Source = new Bitmap(stream);
            }

            // Clearing both boxes on every show removes the confirmation text left by
            // ShowInputsAsSet. The empty capital text fails to parse in the change handler, so it
            // stays empty.
            TextBox01.Text = string.Empty;
            TextBox02.Text = string.Empty;
        }
        catch (Exception e)
        {
            AppLogger.LogError("Error loading profile pic: ", e);
            MessageBoxHelper.Show("Error loading User Profile", false);
            Image01.Source = null;
        }
    }

    private void Button01_OnClick(object? sender, RoutedEventArgs e)
    {
        _ = HandleButtonClickAsync();
    }

    private async Task HandleButtonClickAsync()
    {
        // Checks run in order, so the capital box is not validated when the name box fails.
        if (!await ValidateControl.Validate(TextBox01))
            return;
        if (!await ValidateControl.Validate(TextBox02))
            return;

        // Get the parent window for the wait overlay
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window == null)
        {
            AppLogger.Log("Parent window not found");
            MessageBoxHelper.Show("Navigation failed. Contact Admin.", false);
            return;
        }
        if (_host == null)
        {
            AppLogger.Log("Navigation failed: host is null");
            MessageBoxHelper.Show("Navigation failed. Contact Admin.", false);
            return;
        }

        await WindowWaitHelper.RunAsync(window, async () =>
        {

                try
                {
                    await using var connection = GlobalDatabase.GetSqLiteConnection();
                    await connection.OpenAsync();

                    await SaveIndianMarketAsync(connection);

                    // Writing plain text into the capital box raises TextChanged. That text holds
                    // no digits, so parsing fails and it is shown unformatted.
                    ShowInputsAsSet();

                    // Optional delay for user feedback
                    await Task.Delay(1000);
                    _host.ShowOnly(_host.AnoBrokerView);
                }
                catch (Exception ex)
                {
                    AppLogger.LogError("An error occured: ", ex);
                    MessageBoxHelper.Show("An error occurred. Contact Admin.", false);
            }
        });
    }

    private async Task SaveIndianMarketAsync(SqliteConnection connection)
    {
        // The capital is read once, so both inserted rows get the same value.
        decimal capital = GetCapitalValue();

        await using (var command = new SqliteCommand(
                     "INSERT INTO BrokerIND (Name, Capital) VALUES (@Name, @Capital)",
                     connection))
        {
            command.Parameters.AddWithValue("@Name", TextBox01.Text);
            command.Parameters.AddWithValue("@Capital", capital);
            await command.ExecuteNonQueryAsync();
        }

        await using (var command = new SqliteCommand(
                     "INSERT INTO AccountIND (Date, Name, Capital, NetProfit) VALUES (@Date, @Name, @Capital, @NetProfit)",
                     connection))
        {
            // The date is stored as text: day, abbreviated English month, two-digit year. The
            // profit starts at zero for the new account.
            command.Parameters.AddWithValue("@Date", DateTime.Now.ToString("dd-MMM-yy", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@Name", TextBox01.Text);
            command.Parameters.AddWithValue("@Capital", capital);
            command.Parameters.AddWithValue("@NetProfit", 0);
            await command.ExecuteNonQueryAsync();
        }
    }

    private decimal GetCapitalValue()
    {
        // For example, "₹ 1,25,000.50" becomes "125000.50" and parses to 125000.50. Empty or
        // unparsable text gives 0.
        var cleanText = (TextBox02.Text ?? "")
            .Replace("₹", "")
            .Replace(",", "")
            .Trim();
        return decimal.TryParse(cleanText, NumberStyles.Number, CultureInfo.InvariantCulture, out var capital) ? capital : 0;
    }

    private void ShowInputsAsSet()
    {
        TextBox01.Text = "Broker is set";

        TextBox02.Text = "Starting Capital is set";
    }

        /// <summary>
        /// Only the first character of the incoming text is checked. Input that starts with
        /// anything other than a digit or a point is blocked with a message.
        /// </summary>
        private void TextBox02_OnTextInput(object? sender, TextInputEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text) ||
                (!char.IsDigit(e.Text[0]) && e.Text != "."))
            {
                e.Handled = true;
                MessageBoxHelper.Show("Only numbers and a decimal point are allowed.", false);
                return;
            }
            
            if (sender is TextBox textBox)
            {
                var currentText = textBox.Text ?? "";

                // The formatted amount always shows a point, so a typed point never reaches the
                // box while one exists.
                if (e.Text == "." && currentText.Contains("."))
                {
                    e.Handled = true;
                    // The point the formatted amount already shows: typing it before there moves to the decimals.
                    if (textBox.CaretIndex <= currentText.IndexOf('.'))
                        textBox.CaretIndex = currentText.IndexOf('.') + 1;
                    else
                        MessageBoxHelper.Show("Only one decimal point is allowed.", false);
                }
            }
        }

        private void TextBox02_OnTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_isFormatting || sender is not TextBox textBox)
                return;

            var rawText = textBox.Text ?? "";
            var caretIndex = textBox.CaretIndex;

            _isFormatting = true;

            // 1. Strip currency symbol, commas, and whitespace
            var strippedText = rawText.Replace("₹", "").Replace(",", "").Trim();

            // 2. Count significant characters (digits and decimal point) before the current caret position
            int sigCharsBeforeCaret = 0;
            // Digits and points are counted in the raw text, so the symbol, space and commas don't
            // shift the caret. For example, typing 4 into "₹ 123.00" with the caret after 3 gives
            // raw "₹ 1234.00" with the caret at 6, which counts 4.
            for (int i = 0; i < caretIndex && strippedText.Length > 0; i++)
            {
                if (char.IsDigit(rawText[i]) || rawText[i] == '.')
                {
                    sigCharsBeforeCaret++;
                }
            }

            // 3. Extract valid numeric string: digits and at most one decimal point
            string validNumericText = "";
            bool hasDecimal = false;
            foreach (var ch in strippedText)
            {
                if (char.IsDigit(ch))
                {
                    validNumericText += ch;
                }
                else if (ch == '.' && !hasDecimal)
                {
                    validNumericText += ch;
                    hasDecimal = true;
                }
            }

            // An empty string or a lone point fails to parse, and the box keeps the text as typed.
            if (!decimal.TryParse(validNumericText, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
            {
                _isFormatting = false;
                return;
            }

            // 4. Format the number to standard Indian numbering system with ₹
            var formattedText = "₹ " + number.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

            // 5. Map the caret position back to the formatted string
            int newCaretIndex = 2; // Start of the number part (after "₹" and space)
            int matchedCount = 0;
            for (int i = 2; i < formattedText.Length; i++)
            {
                char ch = formattedText[i];
                if (char.IsDigit(ch) || ch == '.')
                {
                    matchedCount++;
                }
                // Continuing the example, "₹ 1,234.00" reaches a count of 4 at the digit 4 in
                // position 6. The caret lands at 7, right after it.
                if (matchedCount == sigCharsBeforeCaret)
                {
                    newCaretIndex = i + 1;
                    break;
                }
            }

            textBox.Text = formattedText;

            // The caret is capped at the text length, so it never points past the formatted
            // string.
            textBox.CaretIndex = Math.Min(newCaretIndex, formattedText.Length);

            _isFormatting = false;
        }
}
