/*
 * Checks OptionChainScheduler.IsMarketOpen against weekday trading hours and its holiday list;
 * both 09:10:00 and 15:30:00 count as open.
 */
using QuaroDor._01_Classes;
using Xunit;

namespace QuaroDor.Tests;

public class OptionChainSchedulerTests
{
    [Fact]
    public void RegularDaysTradeFrom0910To1530OnWeekdaysOnly()
    {
        Assert.True(OptionChainScheduler.IsMarketOpen(new DateTime(2026, 12, 17, 9, 10, 0)));
        Assert.True(OptionChainScheduler.IsMarketOpen(new DateTime(2026, 12, 17, 15, 30, 0)));
        Assert.False(OptionChainScheduler.IsMarketOpen(new DateTime(2026, 12, 17, 9, 9, 59)));
        Assert.False(OptionChainScheduler.IsMarketOpen(new DateTime(2026, 12, 17, 15, 30, 1)));
        // This date falls on a Saturday, so it is closed even at 11:00.
        Assert.False(OptionChainScheduler.IsMarketOpen(new DateTime(2026, 12, 19, 11, 0, 0)));
    }

    [Fact]
    public void HolidayListClosesAHolidayAndOpensASpecialSessionOnItsWindow()
    {
        // This Friday is closed at 11:00 inside weekday hours, so only the holiday list can close
        // it. The next date is a Sunday that opens for a special session, which has ended by
        // 16:00.
        Assert.False(OptionChainScheduler.IsMarketOpen(new DateTime(2026, 12, 25, 11, 0, 0)));
        Assert.True(OptionChainScheduler.IsMarketOpen(new DateTime(2026, 2, 1, 11, 0, 0)));
        Assert.False(OptionChainScheduler.IsMarketOpen(new DateTime(2026, 2, 1, 16, 0, 0)));
    }
}
