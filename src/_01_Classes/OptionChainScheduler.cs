using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace QuaroDor._01_Classes;

/// <summary>
/// Coordinates automatic refreshes for every <see cref="IOptionChainLoader"/>
/// to fetch new data as soon as each new one-minute candle completes,
/// restricted to NSE market hours and to days not marked as a holiday or special-session day in
/// <see cref="HolidayList"/>. During the first minute of the regular session the ChangeOI tables
/// are cleared before the loaders run.
/// </summary>
/// <remarks>
/// Why this exists rather than a per-loader timer: every loader needs the API
/// refreshed on the same cadence, and doing that once centrally means the
/// option-chain API call is made once per cycle instead of once per symbol.
/// The loaders still do their own computation - this
/// type only decides *when* they run and skips inactive ticks entirely.
/// The session-open reset targets the ChangeOI tables in the database
/// (BankniftyChangeOI/FinniftyChangeOI/NiftyChangeOI).
/// </remarks>
public sealed class OptionChainScheduler : IDisposable
{
    /// <summary>
    /// Raised at the end of one scheduler cycle - after the session-open database cleanup and all loaders for that cycle have finished refreshing.
    /// </summary>
    public event EventHandler? CycleCompleted;

    /// <summary>
    /// NSE regular session opening time.
    /// </summary>
    private static readonly TimeSpan RegularStart = new TimeSpan(9, 10, 0);
    /// <summary>
    /// NSE regular session closing time.
    /// </summary>
    private static readonly TimeSpan RegularEnd = new TimeSpan(15, 30, 0);

    /// <summary>
    /// ChangeOI tables that get cleared at the session open (fresh pull).
    /// </summary>
    private static readonly string[] ChangeOiTables =
    [
        "BankniftyChangeOI",
        "FinniftyChangeOI",
        "NiftyChangeOI",
    ];

    /// <summary>
    /// Snapshot taken once; loaders added to the source sequence later are never run.
    /// </summary>
    private readonly List<IOptionChainLoader> _loaders;
    private readonly Timer _timer;
    private bool _disposed;
    // Overlap guard: OnTimerFired can fire again before OnTickAsync finishes.
    private readonly SemaphoreSlim _tickLock = new SemaphoreSlim(1, 1);

    public OptionChainScheduler(IEnumerable<IOptionChainLoader> loaders)
    {
        _loaders = loaders.ToList();
        // One-shot timer (infinite period): it fires once, and OnTickAsync re-arms it, so ticks
        // cannot pile up while a cycle runs.
        _timer = new Timer(OnTimerFired, null, TimeUntilNextMinuteBoundary(), Timeout.InfiniteTimeSpan);
        // Fire once immediately on startup, independent of market hours/holiday checks.
        _ = RunStartupFetchAsync();
    }

    /// <summary>
    /// One-time fetch at application start, intentionally ignoring market hours
    /// and <see cref="HolidayList"/> so the window doesn't come up empty.
    /// </summary>
    private async Task RunStartupFetchAsync()
    {
        // Zero-timeout try-acquire; if the first timer tick already holds the lock, the startup
        // fetch is dropped rather than queued.
        if (!await _tickLock.WaitAsync(0))
        {
            AppLogger.Log("OptionChainScheduler: startup fetch skipped - a tick was already running.");
            return;
        }

        try
        {
            AppLogger.Log("OptionChainScheduler: startup fetch - running once regardless of schedule.");
            // Loaders run concurrently; RunLoaderSafelyAsync swallows per-loader failures so one
            // bad symbol never faults WhenAll.
            await Task.WhenAll(_loaders.Select(RunLoaderSafelyAsync));
            if (!_disposed) CycleCompleted?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // Dispose may have run while the loaders did; the disposed lock is not released.
            if (!_disposed) _tickLock.Release();
        }
    }

    private void OnTimerFired(object? state)
    {
        // Fire and forget; OnTickAsync owns all error handling internally.
        _ = OnTickAsync();
    }

    private async Task OnTickAsync()
    {
        // This outer finally must stay outermost: every path, including the skips below, re-arms
        // the timer, otherwise the schedule would stop permanently.
        try
        {
            if (!await _tickLock.WaitAsync(0))
            {
                AppLogger.Log("OptionChainScheduler: tick skipped - previous tick still running.");
                return;
            }

            try
            {
                // Skipped ticks still re-arm, so the timer keeps waking every minute through
                // nights, weekends and holidays.
                if (TryGetSkipReason(DateTime.Now, out string reason))
                {
                    AppLogger.Log($"OptionChainScheduler: tick skipped - {reason}");
                    return;
                }

                // Fresh pull window: clear the previous session's ChangeOI rows first.
                if (IsFreshPullWindow(DateTime.Now))
                {
                    // Runs synchronously under the lock and before the loaders, so they write into
                    // emptied tables.
                    ClearChangeOiTables();
                }

                await Task.WhenAll(_loaders.Select(RunLoaderSafelyAsync));

                // On timer ticks this is raised on a thread-pool thread, not the UI thread.
                if (!_disposed) CycleCompleted?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                if (!_disposed) _tickLock.Release();
            }
        }
        finally
        {
            if (!_disposed)
            {
                // Re-align the timer to the next minute boundary so periodic
                // drift doesn't accumulate across a long-running session.
                _timer.Change(TimeUntilNextMinuteBoundary(), Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>
    /// Failures are logged and dropped; the cycle still completes and CycleCompleted still fires.
    /// </summary>
    private static async Task RunLoaderSafelyAsync(IOptionChainLoader loader)
    {
        try
        {
            await loader.LoadDataAsync();
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"OptionChainScheduler: {loader.Symbol} refresh failed", ex);
        }
    }

    /// <summary>
    /// True for the first minute after the regular session opens.
    /// </summary>
    private static bool IsFreshPullWindow(DateTime now) =>
        now.TimeOfDay >= RegularStart && now.TimeOfDay < RegularStart.Add(TimeSpan.FromMinutes(1));

    private static void ClearChangeOiTables()
    {
        try
        {
            using SqliteConnection conn = GlobalDatabase.GetSqLiteConnection();
            conn.Open();
            // All three deletes commit together; if any throws, the transaction is disposed
            // uncommitted and rolled back, leaving every table intact.
            using (SqliteTransaction tx = conn.BeginTransaction())
            {
                foreach (string tableName in ChangeOiTables)
                {
                    // Table name placed in FROM - sqlite can't parameterize identifiers.
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    // Names come only from the constant ChangeOiTables array and are quoted as
                    // identifiers.
                    cmd.CommandText = $"DELETE FROM \"{tableName}\";";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                AppLogger.Log("OptionChainScheduler: cleared ChangeOI tables ahead of 09:15 fresh pull.");
            }
        }
        catch (Exception ex)
        {
            // Logged only; the loaders still run afterwards on uncleared tables.
            AppLogger.LogError("OptionChainScheduler: failed to clear ChangeOI tables", ex);
        }
    }

    /// <summary>
    /// Returns whether <paramref name="now"/> falls inside a live NSE session:
    /// not a weekend, not a holiday in <see cref="HolidayList"/>, not outside a
    /// special-session window, and inside regular market hours.
    /// </summary>
    public static bool IsMarketOpen(DateTime now) => !TryGetSkipReason(now, out _);

    /// <summary>
    /// A HolidayList entry overrides everything, including the weekend rule, so a dated entry with
    /// a window allows a Saturday or Sunday session. An entry with a null Start or End means a full
    /// holiday. Both bounds are inclusive.
    /// </summary>
    private static bool TryGetSkipReason(DateTime now, out string reason)
    {
        // Dates and session times are compared in the machine's local time zone.
        DateOnly today = DateOnly.FromDateTime(now);

        if (HolidayList.Entries.TryGetValue(today, out (TimeSpan? Start, TimeSpan? End) window))
        {
            if (window.Start is null || window.End is null)
            {
                reason = $"{today:yyyy-MM-dd} is a market holiday.";
                return true;
            }

            if (now.TimeOfDay < window.Start || now.TimeOfDay > window.End)
            {
                reason = $"{today:yyyy-MM-dd} is a special session (window {window.Start}-{window.End}), " +
                         $"current time {now.TimeOfDay:hh\\:mm} is outside it.";
                return true;
            }

            reason = string.Empty;
            return false;
        }

        if (now.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            reason = $"{now.DayOfWeek} is a weekend.";
            return true;
        }

        // Compared to the exact TimeSpan: 15:30:00.000 is inside, 15:30:00.001 is outside.
        if (now.TimeOfDay < RegularStart || now.TimeOfDay > RegularEnd)
        {
            reason = $"current time {now.TimeOfDay:hh\\:mm} is outside regular market hours " +
                     $"({RegularStart}-{RegularEnd}).";
            return true;
        }

        reason = string.Empty;
        return false;
    }

    // Aligns ticks to wall-clock minute boundaries (e.g. 09:16:00.000) instead of
    // "60 seconds from whenever startup happened" - otherwise the whole cycle
    // drifts by the loaders' own computation time and
    // the UI shows a new candle ~1 min later every cycle.
    private static TimeSpan TimeUntilNextMinuteBoundary()
    {
        DateTime now = DateTime.Now;
        // Example: 09:15:42.300 becomes 09:16:00.300, then 09:16:00.000, giving due 17.7 s; at
        // exactly 09:15:00.000 due is a full 60 s.
        DateTime next = now.AddSeconds(60 - now.Second).AddMilliseconds(-now.Millisecond);
        TimeSpan due = next - now;
        return due > TimeSpan.Zero ? due : TimeSpan.FromMinutes(1);
    }

    public void Dispose()
    {
        // Set first so a tick finishing afterwards does not re-arm the timer.
        _disposed = true;
        _timer.Dispose();
        _tickLock.Dispose();
    }
}
