/*
 * Shows or hides a numbered series of child controls, working out once whether the numbers are
 * plain or zero-padded.
 */
using Avalonia.Controls;

namespace QuaroDor._01_Classes;

public static class VisibilityToggler
{
    public static void ToggleControlsVisibility(Control parent, string baseName, int start, int end, bool isVisible)
    {
        int? format = null;
        for (var i = start; i <= end; i++)
        {
            string name;
            // Until a control is found, each index tries the plain number, then 2, 3 and 4 digit
            // padding. Missing Row1 but present Row01 fixes format 2, so later lookups use Row02.
            if (format is null)
            {
                name = baseName + i;
                if (parent.FindControl<Control>(name) != null)
                    format = 0;
                else
                {
                    for (var j = 2; j <= 4; j++)
                    {
                        name = baseName + i.ToString($"D{j}");
                        if (parent.FindControl<Control>(name) != null)
                        {
                            format = j;
                            break;
                        }
                    }
                }

                // Indices that match no format are skipped.
                if (format is null)
                    continue;
            }

            name = format == 0 ? baseName + i : baseName + i.ToString($"D{format}");

            var control = parent.FindControl<Control>(name);
            if (control != null)
                control.IsVisible = isVisible;
        }
    }
}
