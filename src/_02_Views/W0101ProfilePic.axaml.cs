/*
 * Lets the user pick an image: a click copies the image's Tag to this control and closes the
 * window that hosts it.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace QuaroDor._02_Views;

public partial class W0101ProfilePic : UserControl
{
    public W0101ProfilePic()
    {
        InitializeComponent();
    }

    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Image image) return;

        Tag = image.Tag;
        (TopLevel.GetTopLevel(this) as Window)?.Close();
    }
}
