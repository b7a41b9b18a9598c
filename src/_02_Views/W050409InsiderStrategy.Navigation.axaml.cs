/*
 * Routes pointer presses on named labels and images in this control to views held by `_host`. Each
 * handler checks the sender's `Name` against a fixed set of strings and awaits `_host.ShowOnly`
 * with the matching view property. Both handlers share `_host` and do nothing until it is set.
 * Label presses and image presses use two separate name-to-view tables.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Threading.Tasks;

namespace QuaroDor._02_Views
{
    public partial class W050409InsiderStrategy : UserControl
    {
        /// <summary>
        /// Handles label presses by awaiting `_host.ShowOnly` with the view picked by the label's
        /// name, then returning once that call finishes.
        /// </summary>
        private async Task HandleLabelPointerPressedAsync(object? sender, PointerPressedEventArgs e)
        {
            // When `_host` is still null, or the sender is not a `Label`, the press is ignored and
            // no view changes.
            if (_host == null || sender is not Label lbl)
                return;

            // Matching is on the exact `Name` string, so renaming a label in markup silently
            // breaks its link. Names not listed, such as "Label01" or "Label10", match no case and
            // the press is ignored.
            switch (lbl.Name)
            {
                case "Label02":
                    await _host.ShowOnly(_host.HintsView);
                    break;

                case "Label03":
                    await _host.ShowOnly(_host.PurviewView);
                    break;

                case "Label04":
                    await _host.ShowOnly(_host.HighwayView);
                    break;

                case "Label05":
                    await _host.ShowOnly(_host.PerimeterView);
                    break;

                case "Label06":
                    await _host.ShowOnly(_host.BoundaryView);
                    break;

                case "Label07":
                    await _host.ShowOnly(_host.HindsightView);
                    break;

                case "Label08":
                    await _host.ShowOnly(_host.PortalView);
                    break;

                case "Label09":
                    await _host.ShowOnly(_host.BoxView);
                    break;

                case "Label11":
                    await _host.ShowOnly(_host.SpaceView);
                    break;

                case "Label12":
                    await _host.ShowOnly(_host.GateView);
                    break;

                case "Label13":
                    await _host.ShowOnly(_host.BorderView);
                    break;

                case "Label14":
                    await _host.ShowOnly(_host.LimitView);
                    break;

                case "Label15":
                    await _host.ShowOnly(_host.SlopeView);
                    break;

                case "Label16":
                    await _host.ShowOnly(_host.HereafterView);
                    break;

                case "Label17":
                    await _host.ShowOnly(_host.ResurrectView);
                    break;
            }
        }

        /// <summary>
        /// The event handler must return void, so it starts the async work and discards the task.
        /// It returns to the event source before the view switch completes.
        /// </summary>
        private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            _ = HandleImagePointerPressedAsync(sender);
        }

        private async Task HandleImagePointerPressedAsync(object? sender)
        {
            // Same guard as the label path: a null `_host` or a non-`Image` sender ends the call
            // here.
            if (_host == null || sender is not Image img)
                return;

            // For example, a press on the image named "Image03" awaits
            // `_host.ShowOnly(_host.RadarView)`, and any unlisted name falls through with no
            // action.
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
