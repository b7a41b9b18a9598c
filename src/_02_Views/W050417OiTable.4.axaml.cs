using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace QuaroDor._02_Views {

    public partial class W050417OiTable : Window {

        private Control BuildFlowValueCell() {
            return BuildOiCell("Oi.FlowValue");
        }

        private Control BuildLoadFactorCell() {
            return BuildOiCell("Oi.LoadFactor");
        }

        private Control BuildPressValueCell() {
            return BuildOiCell("Oi.PressValue");
        }

        private Control BuildTemperatureValueCell() {
            return BuildOiCell("Oi.TemperatureValue");
        }

        private Control BuildTotalCostCell() {
            return BuildOiCell("Oi.TotalCost");
        }

        /// <summary>
        /// Both bindings are relative, so each badge reads IsAtm and its figure from the Oi member
        /// of whatever DataContext it receives.
        /// </summary>
        private Control BuildOiCell(string valuePath) {
            Border border = new Border();
            // If the resource is missing or is not an IValueConverter, the cast yields null and
            // the binding runs without a converter.
            border.Bind(Border.BackgroundProperty, new Binding("Oi.IsAtm") {
                Converter = this.FindResource("AtmBrushConverter") as IValueConverter
            });
            border.CornerRadius = new CornerRadius(5, 5, 5, 5);
            border.Padding = new Thickness(6, 2, 6, 2);
            // Centring sizes the badge to its text rather than stretching it across the cell.
            border.HorizontalAlignment = HorizontalAlignment.Center;
            border.VerticalAlignment = VerticalAlignment.Center;

            TextBlock text = new TextBlock();
            border.Child = text;
            text.Bind(TextBlock.TextProperty, new Binding(valuePath));
            // Without a brush under this key, the text keeps its inherited foreground.
            if (this.FindResource("Rajat") is IBrush foreground) {
                text.Foreground = foreground;
            }
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;

            return border;
        }
    }
}
