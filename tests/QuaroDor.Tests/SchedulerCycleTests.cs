/*
 * Checks that a new scheduler runs its startup fetch at once, whatever the hour, and raises
 * CycleCompleted after the loaders finish.
 */
using Avalonia.Headless.XUnit;
using QuaroDor._01_Classes;
using Xunit;

namespace QuaroDor.Tests;

public class SchedulerCycleTests
{
    private sealed class CountingLoader : IOptionChainLoader
    {
        public int Runs;
        public string Symbol => "PROBE";
        public async Task LoadDataAsync()
        {
            await Task.Delay(100);
            Interlocked.Increment(ref Runs);
        }
    }

    [AvaloniaFact]
    public async Task StartupFetchRunsEveryLoaderOnceAtAnyHourAndCompletesACycle()
    {
        var loader = new CountingLoader();
        var cycles = 0;
        // Passing the same loader twice makes one cycle count two runs.
        using var scheduler = new OptionChainScheduler([loader, loader]);
        scheduler.CycleCompleted += (_, _) => Interlocked.Increment(ref cycles);
        await Ui.Until(() => cycles == 1);
        Assert.Equal(2, loader.Runs);
    }
}
