/*
 * Turns the window's pointer into a wait cursor while one of two labels shows a loading text, and
 * restores the default cursor afterwards.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Input;

namespace QuaroDor._02_Views;

public partial class W050415HereafterStrategy : UserControl
{

    private void ShowLoading()
    {
        TopLevel.GetTopLevel(this).Cursor =
            new Cursor(StandardCursorType.Wait);
        Label32.Content = "Loading...";
    }

    private void HideLoading()
    {
        // Only the cursor is reset; the label keeps whatever text was set last.
        TopLevel.GetTopLevel(this).Cursor = null;

    }

    private void ShowLoadingBanknifty()
    {
        TopLevel.GetTopLevel(this).Cursor =
            new Cursor(StandardCursorType.Wait);
        Label33.Content = "Loading...";
    }

    private void HideLoadingBanknifty()
    {
        TopLevel.GetTopLevel(this).Cursor = null;

    }

}
