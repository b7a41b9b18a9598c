/*
 * Drives the main window headlessly and checks that every way of switching pages leaves exactly
 * the expected view showing. The Menu and Strategies arrays list the view names in the order their
 * controls are numbered. Shown reports which of those views is visible, and both tests compare it
 * with the view the pressed control or shortcut should open.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

public class NavigationTests
{
    private static readonly string[] Menu =
        ["DashboardView", "PerformanceView", "RadarView", "IndianView", "JournalView", "StrategiesView", "OptionPricingView", "GurukulView", "SettingsView"];

    private static readonly string[] Strategies =
    [
        "HintsView", "PurviewView", "HighwayView", "PerimeterView", "BoundaryView", "HindsightView", "PortalView", "BoxView", "InsiderView",
        "SpaceView", "GateView", "BorderView", "LimitView", "SlopeView", "HereafterView", "ResurrectView"
    ];

    /// <summary>
    /// SingleOrDefault throws when two views are visible at once, so a switch that leaves the old
    /// view showing fails instead of passing by chance.
    /// </summary>
    private static string? Shown(W050000Main main) =>
        Menu.Concat(Strategies).SingleOrDefault(name => main.FindControl<UserControl>(name)!.IsVisible);

    [AvaloniaFact]
    public async Task EveryMenuImageAndToolStripLabelShowsItsViewAndAViewsOwnIconStays()
    {
        var main = await Ui.OpenMainAsync();
        // Failures are collected rather than asserted one by one, so a single run reports every
        // broken link.
        var failures = new List<string>();
        foreach (var from in Menu.Concat(Strategies))
        {
            var view = main.FindControl<UserControl>(from)!;
            // ImageNN is numbered from 01 in Menu order; for example Image03 should open
            // RadarView.
            var targets = Menu.Select((to, i) => ($"Image{i + 1:00}", to)).ToList();
            // Only strategy views and IndianView are checked for the strategy labels. These start
            // at Label02, so Label02 targets HintsView and Label17 targets ResurrectView, and a
            // strategy view's own label is not pressed.
            if (Strategies.Contains(from) || from == "IndianView")
                targets.AddRange(Strategies.Select((to, i) => ($"Label{i + 2:00}", to)).Where(t => t.to != from));
            foreach (var (control, to) in targets)
            {
                // The source view is shown again before each press because the previous press
                // switched away from it.
                await main.ShowOnly(view);
                if (view.FindControl<Control>(control) is not { } target) { failures.Add($"{from}: no {control}"); continue; }
                Ui.Press(target);
                await Task.Delay(30);
                if (Shown(main) != to) failures.Add($"{from}: {control} showed {Shown(main)}, not {to}");
            }
        }
        Assert.Empty(failures);
        main.Close();
    }

    [AvaloniaFact]
    public async Task CtrlShiftShortcutsShowTheirViews()
    {
        var main = await Ui.OpenMainAsync();
        Key[] keys = [Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9,
            Key.Q, Key.W, Key.E, Key.R, Key.T, Key.Y, Key.U, Key.I, Key.A, Key.S, Key.D, Key.F, Key.G, Key.H, Key.J, Key.K];
        // The fifth and sixth entries differ from Menu order: D5 opens OptionPricingView and D6
        // opens JournalView. The 25 keys pair one to one with the nine menu views followed by the
        // sixteen strategies.
        string[] views = ["DashboardView", "PerformanceView", "RadarView", "IndianView", "OptionPricingView", "JournalView", "StrategiesView", "GurukulView", "SettingsView", .. Strategies];
        foreach (var (key, view) in keys.Zip(views))
        {
            main.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = KeyModifiers.Control | KeyModifiers.Shift });
            await Task.Delay(50);
            Assert.True(Shown(main) == view, $"{key} showed {Shown(main)}, not {view}");
        }
        main.Close();
    }
}
