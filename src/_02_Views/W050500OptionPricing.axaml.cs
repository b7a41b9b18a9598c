/*
 * Projects an index option's price at target and stop-loss index levels and shows the results in
 * this Avalonia view. Choosing an index shows its expiry and loads its strikes from that index's
 * option-chain table in SQLite. Choosing CALL or PUT then reads that strike's LTP, IV and greeks
 * into labels. The calculate button validates the selections and takes levels from typed boxes
 * (strategy "Other") or from strategy labels. It then shifts the entry price by a Black-Scholes
 * model's change between the entry and each projected level. The amount and strike boxes regroup
 * their text in Indian style as the user types, with flags that stop their own change events from
 * looping.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Text;
using QuaroDor._01_Classes;
using QuaroDor;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia.Collections;
using System.Net.Http;
using Avalonia.Layout;
using System.Text.Json.Serialization;

namespace QuaroDor._02_Views
{
    public partial class W050500OptionPricing : UserControl
    {
        /// <summary>
        /// Annual rate passed to every Black-Scholes call as the risk-free rate. It is compounded
        /// continuously by Math.Exp when the strike is discounted.
        /// </summary>
        private const double RiskFreeRate = 0.05333;
        /// <summary>
        /// Indian grouping: three digits, then pairs, so 1234567 formats as 12,34,567.
        /// </summary>
        private static readonly CultureInfo EnIn = CultureInfo.GetCultureInfo("en-IN");

        private W050000Main? _host;
        /// <summary>
        /// Set while TextBoxAmount_OnTextChanged writes formatted text back, so the TextChanged
        /// event that this write raises returns at once instead of formatting again.
        /// </summary>
        private bool _isFormatting;
        /// <summary>
        /// Same guard for the strike box, so writing its regrouped text does not start another
        /// regrouping pass.
        /// </summary>
        private bool _isFormattingTextBoxStrike;

        /// <summary>
        /// Named controls resolved once in the constructor. The ! assumes each name exists; a
        /// missing name leaves the field null, and the first handler that touches it throws.
        /// </summary>
        private readonly ComboBox ComboBox01;
        private readonly ComboBox ComboBox02;
        private readonly ComboBox ComboBox03;
        private readonly ComboBox ComboBox04;
        private readonly TextBox TextBox01;
        private readonly TextBox TextBox02;
        private readonly TextBox TextBox03;
        private readonly TextBox TextBox04;
        private readonly TextBox TextBox05;
        private readonly Label Label01;
        private readonly Label Label03;
        private readonly Label Label05;
        private readonly Label Label09;
        private readonly Label Label11;
        private readonly Label Label13;
        private readonly Label Label15;
        private readonly Label Label17;
        private readonly Label Label20;
        private readonly Label Label22;
        private readonly Label Label24;
        private readonly Label Label26;
        private readonly Label Label30;
        private readonly Label Label32;
        private readonly Label Label34;
        private readonly Label Label36;

        public W050500OptionPricing()
        {
            // FindControl can only find controls that already exist, so the lookups below come
            // after PopulateLayout(this).
            PopulateLayout(this);

            ComboBox01 = this.FindControl<ComboBox>("ComboBox01")!;
            ComboBox02 = this.FindControl<ComboBox>("ComboBox02")!;
            ComboBox03 = this.FindControl<ComboBox>("ComboBox03")!;
            ComboBox04 = this.FindControl<ComboBox>("ComboBox04")!;
            TextBox01 = this.FindControl<TextBox>("TextBox01")!;
            TextBox02 = this.FindControl<TextBox>("TextBox02")!;
            TextBox03 = this.FindControl<TextBox>("TextBox03")!;
            TextBox04 = this.FindControl<TextBox>("TextBox04")!;
            TextBox05 = this.FindControl<TextBox>("TextBox05")!;
            Label01 = this.FindControl<Label>("Label01")!;
            Label03 = this.FindControl<Label>("Label03")!;
            Label05 = this.FindControl<Label>("Label05")!;
            Label09 = this.FindControl<Label>("Label09")!;
            Label11 = this.FindControl<Label>("Label11")!;
            Label13 = this.FindControl<Label>("Label13")!;
            Label15 = this.FindControl<Label>("Label15")!;
            Label17 = this.FindControl<Label>("Label17")!;
            Label20 = this.FindControl<Label>("Label20")!;
            Label22 = this.FindControl<Label>("Label22")!;
            Label24 = this.FindControl<Label>("Label24")!;
            Label26 = this.FindControl<Label>("Label26")!;
            Label30 = this.FindControl<Label>("Label30")!;
            Label32 = this.FindControl<Label>("Label32")!;
            Label34 = this.FindControl<Label>("Label34")!;
            Label36 = this.FindControl<Label>("Label36")!;
        }

        /// <summary>
        /// The main window whose views the image handlers switch to. Until this is called, those
        /// handlers do nothing.
        /// </summary>
        public void SetHost(W050000Main host) => _host = host;

        /// <summary>
        /// Completes at once: this view loads its data when the selection changes, not when the
        /// host asks.
        /// </summary>
        public Task TriggerDataLoadAsync() => Task.CompletedTask;

        private void Control_OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Today's date as day, full month name and two-digit year, in the current culture.
            Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
            // The manual level boxes start hidden, and so do the result labels in the Label 28–42
            // range. The calculate handler passes true for the same label range once it has filled
            // them.
            VisibilityToggler.ToggleControlsVisibility(this, "TextBox", 1, 4, false);
            VisibilityToggler.ToggleControlsVisibility(this, "Label", 28, 42, false);
        }

        private void ComboBox01_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Only the exact item "Other" switches to typed levels. Any other strategy, or none,
            // shows the four level labels instead; TryGetLevel and GetOptionalLevel choose between
            // the same boxes and labels.
            var isOther = ComboBox01.SelectedItem as string == "Other";

            foreach (var textBox in new[] { TextBox01, TextBox02, TextBox03, TextBox04 })
                textBox.IsVisible = isOther;
            foreach (var label in new[] { Label20, Label22, Label24, Label26 })
                label.IsVisible = !isOther;
        }

        private void ComboBox02_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // The expiry label follows the index. An unknown or cleared selection blanks it.
            Label05.Content = (ComboBox02.SelectedItem as string) switch
            {
                "NIFTY" => App.GlobalVariables.Niftyexpiry,
                "BANKNIFTY" => App.GlobalVariables.Bankniftyexpiry,
                "FINNIFTY" => App.GlobalVariables.Finniftyexpiry,
                _ => string.Empty
            };

            // The strikes the option-chain loaders keep for the chosen index.
            ComboBox03.Items.Clear();
            // The list was already cleared, so an index without a table leaves the strike list
            // empty rather than showing the previous index's strikes.
            if (OptionChainTable() is not { } table) return;
            try
            {
                using var connection = GlobalDatabase.GetSqLiteConnection();
                connection.Open();
                using var command = connection.CreateCommand();
                // The table name can only be one of OptionChainTable's three fixed names. Strikes
                // come back in ascending order as invariant-culture strings, the same text that
                // ComboBox04's query binds as @Strike and that TryParseNumber reads.
                command.CommandText = $"SELECT Strike FROM {table} ORDER BY Strike";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    ComboBox03.Items.Add(Convert.ToString(reader["Strike"], CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // A database failure is logged and keeps any strikes added before it.
                AppLogger.LogError("Failed to load strikes for option pricing.", ex);
            }
        }

        private void ComboBox04_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // LTP, IV and greeks of the chosen strike and side, from the option-chain table.
            foreach (var label in new[] { Label09, Label11, Label13, Label15, Label17 })
                label.Content = string.Empty;

            // The labels were cleared first, so any early return below leaves all five blank. The
            // side becomes the column prefix: PUT reads PELTP, PEIV, PEDelta, PETheta and PEVega.
            var side = (ComboBox04.SelectedItem as string) switch
            {
                "CALL" => "CE",
                "PUT" => "PE",
                _ => null
            };
            // Nothing is read until an index, a strike and a side are all chosen. The strike is
            // bound as a parameter in its stored text form.
            if (side is null || OptionChainTable() is not { } table || ComboBox03.SelectedItem is not string strike) return;
            try
            {
                using var connection = GlobalDatabase.GetSqLiteConnection();
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = $"SELECT {side}LTP, {side}IV, {side}Delta, {side}Theta, {side}Vega FROM {table} WHERE Strike = @Strike";
                command.Parameters.AddWithValue("@Strike", strike);
                using var reader = command.ExecuteReader();
                // With no row for the strike, the labels stay blank. Otherwise the columns map in
                // select order: LTP to Label09, IV to Label11, delta to Label13, theta to Label15
                // and vega to Label17. The calculate handler parses the IV from Label11.
                if (!reader.Read()) return;
                Label09.Content = Convert.ToString(reader[0], CultureInfo.InvariantCulture);
                Label11.Content = Convert.ToString(reader[1], CultureInfo.InvariantCulture);
                Label13.Content = Convert.ToString(reader[2], CultureInfo.InvariantCulture);
                Label15.Content = Convert.ToString(reader[3], CultureInfo.InvariantCulture);
                Label17.Content = Convert.ToString(reader[4], CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Failed to load option data for option pricing.", ex);
            }
        }

        /// <summary>
        /// Maps the selected index to its option-chain table. Any other item, or no selection,
        /// gives null, and both database handlers treat null as nothing to load.
        /// </summary>
        private string? OptionChainTable() => (ComboBox02.SelectedItem as string) switch
        {
            "NIFTY" => "NiftyOptionChain",
            "BANKNIFTY" => "BankniftyOptionChain",
            "FINNIFTY" => "FinniftyOptionChain",
            _ => null
        };

        private void TextBoxStrike_OnTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_isFormattingTextBoxStrike || sender is not TextBox textBox) return;

            _isFormattingTextBoxStrike = true;

            // Commas are stripped so already-grouped text parses again. Typing 7 after 1,23,456
            // gives 1,23,4567, then 1234567, then 12,34,567. Text that is not a whole number, such
            // as one with a point or letters, stays as typed.
            string text = textBox.Text?.Replace(",", "").Trim() ?? "";

            if (long.TryParse(text, out long value))
            {
                string formattedValue = value.ToString("N0", EnIn);
                textBox.Text = formattedValue;
                // The caret moves to the end, so an edit in the middle sends it there after each
                // regrouping.
                textBox.CaretIndex = formattedValue.Length;
            }

            // Released only after the write, so the nested TextChanged raised by that write is
            // ignored.
            _isFormattingTextBoxStrike = false;
        }

        private void TextBoxAmount_OnTextInput(object? sender, TextInputEventArgs e)
        {
            // Only the first character of the input is checked. Empty input, or anything other
            // than a digit or a point, is swallowed and a message is shown.
            if (string.IsNullOrEmpty(e.Text) || (!char.IsDigit(e.Text[0]) && e.Text != "."))
            {
                e.Handled = true;
                QuaroDor._01_Classes.MessageBoxHelper.Show("Only numbers and a decimal point are allowed.");
                return;
            }

            // A second point is always blocked. The amount handler always writes two decimals, so
            // a formatted box always holds a point already.
            if (sender is TextBox textBox && e.Text == "." && (textBox.Text ?? "").Contains('.'))
            {
                e.Handled = true;
                // The point the formatted amount already shows: typing it before there moves to the decimals.
                if (textBox.CaretIndex <= textBox.Text!.IndexOf('.'))
                    textBox.CaretIndex = textBox.Text.IndexOf('.') + 1;
                else
                    QuaroDor._01_Classes.MessageBoxHelper.Show("Only one decimal point is allowed.");
            }
        }

        private void TextBoxAmount_OnTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_isFormatting || sender is not TextBox textBox) return;

            var rawText = textBox.Text ?? "";
            // The caret is remembered so it can go back beside the same digit after the grouping
            // commas shift.
            var caret = textBox.CaretIndex;

            _isFormatting = true;
            var cleaned = rawText.Replace("₹", "").Replace(",", "").Trim();
            var digitCountBeforeCaret = 0;

            // Counts digits and points left of the caret in the raw text. The rupee sign, spaces
            // and commas are not counted.
            for (var i = 0; i < caret && i < rawText.Length; i++)
            {
                if (!char.IsDigit(rawText[i]) && rawText[i] != '.') continue;
                digitCountBeforeCaret++;
            }

            var numericBuilder = new StringBuilder();
            var hasDecimalPoint = false;
            // Keeps every digit and only the first point; any later point is dropped.
            foreach (var ch in cleaned)
            {
                if (char.IsDigit(ch))
                {
                    numericBuilder.Append(ch);
                    continue;
                }

                if (ch != '.' || hasDecimalPoint) continue;
                numericBuilder.Append(ch);
                hasDecimalPoint = true;
            }

            var numericText = numericBuilder.ToString();

            // Empty text or a lone point fails to parse, and the box keeps what was typed.
            if (!decimal.TryParse(numericText, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
            {
                _isFormatting = false;
                return;
            }

            // Always two decimals, so typing 1234 gives "₹ 1,234.00".
            var formatted = "₹ " + amount.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

            // Finds where the same count of digits and points ends in the new text, starting after
            // the two-character "₹ " prefix. For caret 4 in "1234", the count is 4; the fourth
            // digit of "₹ 1,234.00" sits at index 6, so the caret goes to 7, just after the 4. A
            // count of 0 never matches, so the caret stays at 2.
            var newCaret = 2;
            var newDigitCount = 0;
            for (var i = 2; i < formatted.Length; i++)
            {
                if (char.IsDigit(formatted[i]) || formatted[i] == '.')
                    newDigitCount++;

                if (newDigitCount != digitCountBeforeCaret) continue;
                newCaret = i + 1;
                break;
            }

            // This write raises TextChanged again, and the _isFormatting guard turns it away.
            textBox.Text = formatted;
            textBox.CaretIndex = Math.Min(newCaret, formatted.Length);

            _isFormatting = false;
        }

        private void Button01_OnClick(object? sender, RoutedEventArgs e)
        {
            // Runs without awaiting; HandleButton01ClickAsync catches its own exceptions.
            _ = HandleButton01ClickAsync();
        }

        private async Task HandleButton01ClickAsync()
        {
            try
            {
                // Inputs are checked in a fixed order: strategy, side, strike, entry price, entry
                // level, stop-loss, IV and expiry. The first failure shows a message and stops
                // before any result label changes.
                var strategy = ComboBox01.SelectedItem?.ToString() ?? string.Empty;
                var optionType = ComboBox04.SelectedItem?.ToString()?.ToUpperInvariant() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(strategy))
                {
                    ShowButtonValidationError("Please select a strategy.");
                    return;
                }

                // The side is upper-cased, so case does not matter; anything other than CALL or
                // PUT stops here.
                if (optionType != "CALL" && optionType != "PUT")
                {
                    ShowButtonValidationError("Please select CALL or PUT.");
                    return;
                }

                if (!TryParseNumber(ComboBox03.SelectedItem?.ToString(), out var strike) || strike <= 0)
                {
                    ShowButtonValidationError("Please select a valid strike.");
                    return;
                }

                if (!TryParseNumber(TextBox05.Text, out var entryOptionPrice) || entryOptionPrice <= 0)
                {
                    ShowButtonValidationError("Enter a valid entry option price.");
                    TextBox05.Focus();
                    return;
                }

                var isOtherStrategy = strategy.Equals("Other", StringComparison.OrdinalIgnoreCase);

                // Entry and stop-loss levels are required. The two targets may be missing and then
                // show a dash instead of a price.
                if (!TryGetLevel(isOtherStrategy, TextBox01.Text, Label20.Content?.ToString(), out var entryLevel) || entryLevel <= 0)
                {
                    ShowButtonValidationError("Enter or select a valid index entry level.");
                    return;
                }

                var firstTarget = GetOptionalLevel(isOtherStrategy, TextBox02.Text, Label22.Content?.ToString());
                var secondTarget = GetOptionalLevel(isOtherStrategy, TextBox03.Text, Label24.Content?.ToString());

                if (!TryGetLevel(isOtherStrategy, TextBox04.Text, Label26.Content?.ToString(), out var stopLevel) || stopLevel <= 0)
                {
                    ShowButtonValidationError("Enter or select a valid stop-loss level.");
                    return;
                }

                // The IV comes from Label11, which the ComboBox04 handler fills from the chosen
                // strike's IV column.
                if (!TryParseNumber(Label11.Content?.ToString(), out var volatility))
                {
                    ShowButtonValidationError("Option IV is unavailable. Re-select the strike and option.");
                    return;
                }

                // An IV above 1 is treated as a percentage, so 14.5 becomes 0.145. A value of 1 or
                // below is kept as a fraction, and anything outside (0, 5] is then refused.
                if (volatility > 1)
                {
                    volatility /= 100;
                }

                if (volatility is <= 0 or > 5)
                {
                    ShowButtonValidationError("The selected option has an invalid implied volatility.");
                    return;
                }

                if (!TryGetSelectedExpiryDate(out var expiryDate))
                {
                    ShowButtonValidationError("Expiry date is unavailable for the selected index.");
                    return;
                }

                // Expiry is taken as 15:30 local time on the expiry date.
                var expiry = expiryDate.Date
                    .AddHours(15)
                    .AddMinutes(30);

                // Years to expiry on a 365-day year, counted in seconds. For example, 3 days 6
                // hours gives 280800 / 31536000 ≈ 0.0089. Past expiry this is 0, which makes
                // BlackScholesPrice return intrinsic value.
                var timeToExpiryYears = Math.Max(0, (expiry - DateTime.Now).TotalSeconds / (365 * 24 * 60 * 60));
                var isCall = optionType == "CALL";

                // Label30 shows the entry price, Label32 and Label34 the two targets, and Label36
                // the stop-loss.
                Label30.Content = $"₹{entryOptionPrice:N2}";
                Label32.Content = FormatProjection(entryOptionPrice, entryLevel, firstTarget, strike, timeToExpiryYears, volatility, isCall);
                Label34.Content = FormatProjection(entryOptionPrice, entryLevel, secondTarget, strike, timeToExpiryYears, volatility, isCall);
                Label36.Content = FormatProjection(entryOptionPrice, entryLevel, stopLevel, strike, timeToExpiryYears, volatility, isCall);

                VisibilityToggler.ToggleControlsVisibility(this, "Label", 28, 42, true);
                AppLogger.Log("Option price projections calculated successfully.");
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Any other exception shows a general message and is logged with its details.
                QuaroDor._01_Classes.MessageBoxHelper.Show("Unable to calculate projected option prices. Check the selected data.", false);
                AppLogger.LogError("Failed to calculate projected option prices.", ex);
            }
        }

        /// <summary>
        /// Shows the message and logs it as a plain entry, not as an error.
        /// </summary>
        private static void ShowButtonValidationError(string message)
        {
            QuaroDor._01_Classes.MessageBoxHelper.Show(message, false);
            AppLogger.Log(message);
        }

        /// <summary>
        /// Shifts the real entry price by the model's change instead of quoting the model price.
        /// Entry 100, with a model price of 120 at the entry level and 150 at the projected level,
        /// gives 100 + 150 − 120 = 130. Both model prices use the same time and IV, so only the
        /// index move is priced, and the result is floored at 0.
        /// </summary>
        private static double ProjectOptionPrice(
            double entryOptionPrice,
            double indexEntry,
            double projectedIndex,
            double strike,
            double timeToExpiryYears,
            double volatility,
            bool isCall)
        {
            var currentOptionPrice = BlackScholesPrice(
                indexEntry,
                strike,
                timeToExpiryYears,
                volatility,
                RiskFreeRate,
                0,
                isCall);

            var projectedOptionPrice = BlackScholesPrice(
                projectedIndex,
                strike,
                timeToExpiryYears,
                volatility,
                RiskFreeRate,
                0,
                isCall);

            return Math.Max(0, entryOptionPrice + projectedOptionPrice - currentOptionPrice);
        }

        /// <summary>
        /// A target left blank arrives as null and shows an em dash. Other levels are projected and
        /// shown in rupees with two decimals.
        /// </summary>
        private static string FormatProjection(
            double entryOptionPrice,
            double indexEntry,
            double? projectedIndex,
            double strike,
            double timeToExpiryYears,
            double currentIv,
            bool isCall)
        {
            if (projectedIndex == null)
            {
                return "—";
            }

            var projectedOptionPrice = ProjectOptionPrice(
                entryOptionPrice,
                indexEntry,
                projectedIndex.Value,
                strike,
                timeToExpiryYears,
                currentIv,
                isCall);

            return $"₹{projectedOptionPrice:N2}";
        }

        /// <summary>
        /// Black-Scholes price with a continuous dividend yield; this view always passes 0 for the
        /// yield.
        /// </summary>
        private static double BlackScholesPrice(
            double spot,
            double strike,
            double timeToExpiryYears,
            double volatility,
            double riskFreeRate,
            double dividendYield,
            bool isCall)
        {
            // A non-positive spot or strike prices at 0, which also keeps the logarithm below away
            // from a non-positive ratio.
            if (spot <= 0 || strike <= 0)
            {
                return 0;
            }

            // At or past expiry, or with no volatility, the price is intrinsic value. A call with
            // spot 22500 and strike 22000 is worth 500, and the put 0.
            if (timeToExpiryYears <= 0 || volatility <= 0)
            {
                return Math.Max(0, isCall ? spot - strike : strike - spot);
            }

            var sqrtTime = Math.Sqrt(timeToExpiryYears);
            // At the money, with t = 1 and σ = 0.2, log(spot/strike) is 0, so d1 = (0.05333 +
            // 0.02) / 0.2 ≈ 0.367 and d2 ≈ 0.167.
            var d1 = (Math.Log(spot / strike) + (riskFreeRate - dividendYield + 0.5 * volatility * volatility) * timeToExpiryYears)
                / (volatility * sqrtTime);
            var d2 = d1 - volatility * sqrtTime;

            var discountedSpot = spot * Math.Exp(-dividendYield * timeToExpiryYears);
            var discountedStrike = strike * Math.Exp(-riskFreeRate * timeToExpiryYears);

            // The call is discounted spot times N(d1) minus discounted strike times N(d2). The put
            // uses N(−d2) and N(−d1) in the reverse order. The final Max keeps the result at 0 or
            // above.
            var price = isCall
                ? (discountedSpot * NormalCdf(d1)) - (discountedStrike * NormalCdf(d2))
                : (discountedStrike * NormalCdf(-d2)) - (discountedSpot * NormalCdf(-d1));

            return Math.Max(0, price);
        }

        /// <summary>
        /// Polynomial approximation of the standard normal CDF, computed at |value| and mirrored as
        /// 1 − N(x) for negative inputs. At 0, t is 1, the coefficients sum to 1.253314136 and the
        /// density is about 0.39894, so the result is about 0.5.
        /// </summary>
        private static double NormalCdf(double value)
        {
            const double p = 0.2316419;
            const double b1 = 0.319381530;
            const double b2 = -0.356563782;
            const double b3 = 1.781477937;
            const double b4 = -1.821255978;
            const double b5 = 1.330274429;

            var absoluteValue = Math.Abs(value);
            var t = 1.0 / (1.0 + p * absoluteValue);
            // Standard normal density at |value|.
            var density = 0.3989422804014327 * Math.Exp(-0.5 * absoluteValue * absoluteValue);
            var polynomial = ((((b5 * t + b4) * t + b3) * t + b2) * t + b1) * t;
            var cdf = 1.0 - density * polynomial;

            return value >= 0 ? cdf : 1.0 - cdf;
        }

        /// <summary>
        /// Reads the typed box for the Other strategy and the strategy label otherwise; both go
        /// through TryParseNumber.
        /// </summary>
        private static bool TryGetLevel(bool isOther, string textBoxValue, string? labelValue, out double value)
        {
            return TryParseNumber(isOther ? textBoxValue : labelValue, out value);
        }

        /// <summary>
        /// Blank text, a hyphen or an em dash means no level and returns null. Text that does not
        /// parse also returns null, so a bad target shows a dash instead of stopping the
        /// calculation.
        /// </summary>
        private static double? GetOptionalLevel(bool isOther, string textBoxValue, string? labelValue)
        {
            var rawValue = isOther ? textBoxValue : labelValue;
            if (string.IsNullOrWhiteSpace(rawValue) || rawValue.Trim() is "-" or "—")
            {
                return null;
            }

            return TryParseNumber(rawValue, out var parsed) ? parsed : null;
        }

        private static bool TryParseNumber(string? text, out double value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // The rupee sign, commas and percent are stripped first, so "₹ 1,23,456.50" becomes
            // 123456.50 and "14.5%" becomes 14.5.
            var sanitized = text.Trim()
                .Replace("₹", string.Empty, StringComparison.Ordinal)
                .Replace(",", string.Empty, StringComparison.Ordinal)
                .Replace("%", string.Empty, StringComparison.Ordinal)
                .Trim();

            // The invariant culture is tried first, then en-IN.
            return double.TryParse(
                       sanitized,
                       NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                       CultureInfo.InvariantCulture,
                       out value)
                   || double.TryParse(
                       sanitized,
                       NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                       CultureInfo.GetCultureInfo("en-IN"),
                       out value);
        }

        private bool TryGetSelectedExpiryDate(out DateTime expiryDate)
        {
            expiryDate = default;

            // Label03 is used only when no index is selected. Upper-casing lets lowercase text
            // match the switch below.
            var selectedIndex = ComboBox02.SelectedItem?.ToString()?.Trim().ToUpperInvariant()
                                ?? Label03.Content?.ToString()?.Trim().ToUpperInvariant();

            var expiryValue = selectedIndex switch
            {
                "NIFTY" => App.GlobalVariables.Niftyexpiry,
                "BANKNIFTY" => App.GlobalVariables.Bankniftyexpiry,
                "FINNIFTY" => App.GlobalVariables.Finniftyexpiry,
                _ => null
            };

            return TryParseExpiryValue(expiryValue, out expiryDate);
        }

        /// <summary>
        /// Accepts a DateTime, a DateTimeOffset or text and keeps only the date part. Null or blank
        /// text fails.
        /// </summary>
        private static bool TryParseExpiryValue(object? value, out DateTime expiryDate)
        {
            expiryDate = default;

            if (value == null)
            {
                return false;
            }

            if (value is DateTime dateTimeValue)
            {
                expiryDate = dateTimeValue.Date;
                return true;
            }

            if (value is DateTimeOffset dateTimeOffsetValue)
            {
                expiryDate = dateTimeOffsetValue.Date;
                return true;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Formats are tried in this order. A slash date whose first two parts are both 12 or
            // below therefore reads day first, because dd/MM/yyyy comes before MM/dd/yyyy.
            var exactFormats = new[]
            {
                "dd-MMM-yyyy",
                "d-MMM-yyyy",
                "dd-MMMM-yyyy",
                "d-MMMM-yyyy",
                "yyyy-MM-dd",
                "dd-MMM-yy",
                "d-MMM-yy",
                "dd/MM/yyyy",
                "d/M/yyyy",
                "MM/dd/yyyy",
                "M/d/yyyy",
                "yyyyMMdd"
            };

            // If no exact format matches, general parsing in en-IN and then in the invariant
            // culture is tried.
            if (DateTime.TryParseExact(
                    text,
                    exactFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out expiryDate)
                || DateTime.TryParse(text, CultureInfo.GetCultureInfo("en-IN"), DateTimeStyles.AllowWhiteSpaces, out expiryDate)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out expiryDate))
            {
                expiryDate = expiryDate.Date;
                return true;
            }

            return false;
        }

        private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Runs without awaiting. Any exception from the navigation is not observed here.
            _ = HandleImagePointerPressedAsync(sender);
        }

        private async Task HandleImagePointerPressedAsync(object? sender)
        {
            // Does nothing until SetHost has run, or when the sender is not an Image.
            if (_host is null || sender is not Image image) return;

            // Each listed image name opens one host view; any other name is ignored.
            switch (image.Name)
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
                case "Image05":
                    await _host.ShowOnly(_host.JournalView);
                    break;
                case "Image06":
                    await _host.ShowOnly(_host.StrategiesView);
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
