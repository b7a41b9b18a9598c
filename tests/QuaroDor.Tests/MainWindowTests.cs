using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task MainWindowHoldsTheTwentyFiveViewsAndShowsOneAtATime()
    {
        var main = await Ui.OpenMainAsync();
        var views = main.FindControl<Border>("StrategyToast")!.Parent is Grid grid
            ? grid.Children.OfType<UserControl>().ToList()
            : [];
        Assert.Equal(25, views.Count);
        foreach (var view in views)
        {
            await main.ShowOnly(view);
            Assert.Equal([view], views.Where(v => v.IsVisible));
        }
        main.Close();
    }

    [AvaloniaFact]
    public async Task MessageBoxShowsItsMessageAndClosesOnOkay()
    {
        MessageBoxHelper.Show("Broker is set");
        await Ui.Until(() => Ui.LastMessage() == "Broker is set");
        var box = Ui.Open<W060000MessageBox>();
        Ui.Click(box.FindControl<Button>("Button01")!);
        Assert.DoesNotContain(box, TestApp.OpenWindows);
    }
}
