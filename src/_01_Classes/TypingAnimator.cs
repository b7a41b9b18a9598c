/*
 * Each label has at most one DispatcherTimer, because Animate stops any earlier one first. The
 * timers are kept in a ConditionalWeakTable, so the table holds no strong reference to a label.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Threading;

namespace QuaroDor._01_Classes;

/// <summary>
/// Types a text into a label one character at a time, for "Waiting.." placeholders.
/// </summary>
public static class TypingAnimator
{
    private static readonly ConditionalWeakTable<Label, DispatcherTimer> Timers = new();

    public static void Animate(Label label, string text, int intervalMs = 150, bool loop = true, int pauseMs = 700, int startDelayMs = 0)
    {
        Stop(label);
        int shown = 0;
        // The first tick waits startDelayMs, at least 1 ms, and then the interval switches to
        // intervalMs.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(1, startDelayMs)) };
        timer.Tick += (_, _) =>
        {
            timer.Interval = TimeSpan.FromMilliseconds(intervalMs);
            if (shown > text.Length)
            {
                if (!loop) { timer.Stop(); return; }
                shown = 0;
            }
            label.Content = text[..shown];
            // For the text "Ab" the ticks show "", "A" and "Ab". With loop on, "Ab" stays for
            // pauseMs and the next tick starts again at "". Without loop, that next tick stops the
            // timer instead.
            if (shown++ == text.Length && loop)
                timer.Interval = TimeSpan.FromMilliseconds(pauseMs);
        };
        Timers.AddOrUpdate(label, timer);
        timer.Start();
    }

    public static void Stop(Label label)
    {
        if (Timers.TryGetValue(label, out var timer))
        {
            timer.Stop();
            Timers.Remove(label);
        }
    }
}
