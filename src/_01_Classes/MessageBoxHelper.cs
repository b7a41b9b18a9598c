using Avalonia.Threading;
using QuaroDor._02_Views;

namespace QuaroDor._01_Classes;

public static class MessageBoxHelper
{
    /// <summary>
    /// Shows the message in <see cref="W060000MessageBox"/>, whose only button is Okay.
    /// </summary>
    public static void Show(string message, bool isOkOnly = false) =>
        Dispatcher.UIThread.Post(() => new W060000MessageBox(message).Show());
}
