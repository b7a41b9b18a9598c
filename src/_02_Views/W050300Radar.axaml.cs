using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using QuaroDor._02_Views;
using System;
using System.Linq;
using QuaroDor._01_Classes;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuaroDor._02_Views
{
    public partial class W050300Radar : UserControl
    {
        private W050000Main? _host;

        public W050300Radar()
        {
            InitializeComponent();
        }

        public void SetHost(W050000Main host) => _host = host;

        public Task TriggerDataLoadAsync() => Task.CompletedTask;

        private void Control_OnLoaded(object? sender, RoutedEventArgs e)
        {
            Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        }

        private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            _ = HandleImagePointerPressedAsync(sender!, e);
        }

        /// <summary>
        /// Scanner and favourite buttons share this handler and carry only the scanner's name in Tag;
        /// an empty favourite has none. No scanner is built into the program yet, so a click tells
        /// the user so.
        /// </summary>
        private void Button_OnClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string tag })
                return;

            MessageBoxHelper.Show($"{tag} scanner is not available yet", false);
        }

        /// <summary>
        /// Ticking a cell's box puts its scanner (the button beside it) on the first free favourite
        /// button; with all four taken the box is cleared again. Clearing the box takes the scanner
        /// off its favourite button.
        /// </summary>
        private void CheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox { Parent: Grid cell } checkBox)
                return;

            var scanner = cell.Children.OfType<Button>().First();
            var favorites = new[] { ButtonFav01, ButtonFav02, ButtonFav03, ButtonFav04 };

            if (checkBox.IsChecked == true)
            {
                var free = favorites.FirstOrDefault(x => x.Tag == null);
                if (free == null)
                {
                    checkBox.IsChecked = false;
                    return;
                }

                free.Content = scanner.Content;
                free.Tag = scanner.Tag;
            }
            else if (favorites.FirstOrDefault(x => Equals(x.Tag, scanner.Tag)) is { } favorite)
            {
                favorite.Content = null;
                favorite.Tag = null;
            }
        }

        private async Task HandleImagePointerPressedAsync(object sender, PointerPressedEventArgs e)
        {
            if (_host == null)
                return;

            if (sender is not Image img)
                return;

            switch (img.Name)
            {
                case "Image01":
                    await _host.ShowOnly(_host.DashboardView);
                    break;

                case "Image02":
                    await _host.ShowOnly(_host.PerformanceView);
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
}
