using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaroDor._01_Classes;

/// <summary>
/// NSE trading holidays (equity and equity-derivatives segments) for 2026 and 2027. An entry with
/// no window is a full holiday; an entry with a window is a special session on that date, which
/// also opens a weekend day.
/// </summary>
public static class HolidayList
{
    private static readonly (TimeSpan? Start, TimeSpan? End) Holiday = (null, null);

    public static IReadOnlyDictionary<DateOnly, (TimeSpan? Start, TimeSpan? End)> Entries { get; } =
        new Dictionary<DateOnly, (TimeSpan? Start, TimeSpan? End)>
        {
            [new DateOnly(2026, 1, 26)] = Holiday,   // Republic Day
            [new DateOnly(2026, 2, 1)] = (new TimeSpan(9, 10, 0), new TimeSpan(15, 30, 0)), // Union Budget, Sunday session
            [new DateOnly(2026, 3, 3)] = Holiday,    // Holi
            [new DateOnly(2026, 3, 26)] = Holiday,   // Shri Ram Navami
            [new DateOnly(2026, 3, 31)] = Holiday,   // Shri Mahavir Jayanti
            [new DateOnly(2026, 4, 3)] = Holiday,    // Good Friday
            [new DateOnly(2026, 4, 14)] = Holiday,   // Dr. Baba Saheb Ambedkar Jayanti
            [new DateOnly(2026, 5, 1)] = Holiday,    // Maharashtra Day
            [new DateOnly(2026, 5, 28)] = Holiday,   // Bakri Id
            [new DateOnly(2026, 6, 26)] = Holiday,   // Muharram
            [new DateOnly(2026, 9, 14)] = Holiday,   // Ganesh Chaturthi
            [new DateOnly(2026, 10, 2)] = Holiday,   // Mahatma Gandhi Jayanti
            [new DateOnly(2026, 10, 20)] = Holiday,  // Dussehra
            [new DateOnly(2026, 11, 10)] = Holiday,  // Diwali Balipratipada
            [new DateOnly(2026, 11, 24)] = Holiday,  // Prakash Gurpurb Sri Guru Nanak Dev
            [new DateOnly(2026, 12, 25)] = Holiday,  // Christmas
            [new DateOnly(2027, 1, 26)] = Holiday,   // Republic Day
            [new DateOnly(2027, 3, 22)] = Holiday,   // Holi
            [new DateOnly(2027, 3, 26)] = Holiday,   // Good Friday
            [new DateOnly(2027, 4, 14)] = Holiday,   // Dr. Baba Saheb Ambedkar Jayanti
            [new DateOnly(2027, 4, 15)] = Holiday,   // Shri Ram Navami
            [new DateOnly(2027, 4, 19)] = Holiday,   // Shri Mahavir Jayanti
            [new DateOnly(2027, 5, 17)] = Holiday,   // Bakri Id
            [new DateOnly(2027, 6, 15)] = Holiday,   // Muharram
            [new DateOnly(2027, 10, 29)] = Holiday,  // Diwali Laxmi Pujan
        };

    /// <summary>
    /// The full holidays of one month, as dates at midnight.
    /// </summary>
    public static HashSet<DateTime> ForMonth(int year, int month) =>
        Entries.Where(e => e.Key.Year == year && e.Key.Month == month && (e.Value.Start is null || e.Value.End is null))
               .Select(e => e.Key.ToDateTime(TimeOnly.MinValue))
               .ToHashSet();
}
