using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace QuaroDor._01_Classes;

public static class ForegroundHandler
{
    /// <summary>
    /// Keeps the control's Foreground on the brush <paramref name="emptyKey"/> while nothing is chosen
    /// (combo box on no item, or on its first item when that item is the prompt because the box has no
    /// placeholder text; check box unticked) and on <paramref name="chosenKey"/> after.
    /// </summary>
    public static void AttachDynamicForeground(Control control, string emptyKey, string chosenKey)
    {
        void Update()
        {
            bool chosen = control switch
            {
                ComboBox comboBox => comboBox.SelectedIndex > (string.IsNullOrEmpty(comboBox.PlaceholderText) ? 0 : -1),
                ToggleButton toggle => toggle.IsChecked == true,
                _ => false
            };
            control[!TemplatedControl.ForegroundProperty] = control.GetResourceObservable(chosen ? chosenKey : emptyKey).ToBinding();
        }

        Update();
        control.PropertyChanged += (_, e) =>
        {
            if (e.Property == SelectingItemsControl.SelectedIndexProperty || e.Property == ToggleButton.IsCheckedProperty)
                Update();
        };
    }

    /// <summary>
    /// The text colour (resource Rajat) as "#AARRGGBB", for chart paints.
    /// </summary>
    public static string GetForeground() =>
        Application.Current?.FindResource("Rajat") is ISolidColorBrush brush ? brush.Color.ToString() : Colors.Silver.ToString();
}
