/*
 * Runs an asynchronous operation while the window is disabled and shows a wait cursor, then puts
 * both back.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;

namespace QuaroDor._01_Classes;

public static class WindowWaitHelper
{
    public static async Task RunAsync(Window window, Func<Task> operation)
    {
        if (window == null) throw new ArgumentNullException(nameof(window));
        if (operation == null) throw new ArgumentNullException(nameof(operation));

        var originalCursor = window.Cursor;
        var originalIsEnabled = window.IsEnabled;

        try
        {
            window.IsEnabled = false; // Block interaction
            window.Cursor = new Cursor(StandardCursorType.Wait); // Show wait cursor

            await Task.Yield(); // <-- Forces UI to update cursor and disable interaction
            await operation();
        }
        finally
        {
            // This runs even when the operation throws, and the exception still reaches the
            // caller. A window that was already disabled stays disabled.
            window.Cursor = originalCursor; // Restore
            window.IsEnabled = originalIsEnabled;
        }
    }
}
