/*
 * Checks that a text box, combo box or date picker holds a value. If it is empty, the control's
 * background fades from the error colour back to its own colour, and then the control gets focus.
 * Controls of any other type pass. Awaiting callers get true for valid and false once the fade has
 * finished.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

namespace QuaroDor._01_Classes
{
    public static class ValidateControl
    {
        public static async Task<bool> Validate(Control control)
        {
            // The "Rakta" resource must be a solid colour brush, or the cast fails.
            var errorColor = (ISolidColorBrush)Application.Current!.Resources["Rakta"]!;
            // A new mutable brush goes on the control, so the loop can change its Color without
            // touching the shared resource.
            var animatedBrush = new SolidColorBrush(errorColor.Color, 1);

            ISolidColorBrush OriginalBrush;
            switch (control)
            {
                case TextBox tbox:
                    if (!string.IsNullOrWhiteSpace(tbox.Text))
                        return true;
                    // A null or non-solid background counts as transparent, and the transparent
                    // brush is what gets restored.
                    OriginalBrush = tbox.Background as ISolidColorBrush
                                    ?? new ImmutableSolidColorBrush(Colors.Transparent);
                    tbox.Background = animatedBrush;
                    break;

                case ComboBox cmb:
                    // Both checks must pass, so a null item or index -1 counts as empty.
                    if (cmb.SelectedItem is not null && cmb.SelectedIndex != -1)
                        return true;
                    OriginalBrush = cmb.Background as ISolidColorBrush
                                    ?? new ImmutableSolidColorBrush(Colors.Transparent);
                    cmb.Background = animatedBrush;
                    break;

                case CalendarDatePicker dp:
                    if (dp.SelectedDate is not null)
                        return true;

                    OriginalBrush = dp.Background as ISolidColorBrush
                                    ?? new ImmutableSolidColorBrush(Colors.Transparent);
                    dp.Background = animatedBrush;
                    break;

                default:
                    return true;
            }

            const int steps = 10;
            const int delayMs = 50;

            // i runs from 0 to 10 inclusive, giving eleven updates from t = 0 (error colour) to t
            // = 1 (original colour), about 550 ms in all.
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                animatedBrush.Color = LerpColor(errorColor.Color, OriginalBrush.Color, t);
                await Task.Delay(delayMs);
            }

            switch (control)
            {
                case TextBox textBox:
                    textBox.Background = OriginalBrush;
                    textBox.Focus();
                    break;

                case ComboBox comboBox:
                    comboBox.Background = OriginalBrush;
                    comboBox.Focus();
                    break;

                case CalendarDatePicker picker:
                    picker.Background = OriginalBrush;
                    picker.Focus();
                    break;
            }

            return false;
        }

        /// <summary>
        /// Each channel is blended linearly and truncated by the byte cast, e.g. R from 200 to 0 at
        /// t = 0.5 gives 100.
        /// </summary>
        private static Color LerpColor(Color from, Color to, float t)
        {
            byte a = (byte)(from.A + (to.A - from.A) * t);
            byte r = (byte)(from.R + (to.R - from.R) * t);
            byte g = (byte)(from.G + (to.G - from.G) * t);
            byte b = (byte)(from.B + (to.B - from.B) * t);
            return Color.FromArgb(a, r, g, b);
        }
    }
}
