/*
 * Hosts a video player window that opens a given URL, with AutoPlay enabled when the window is
 * built.
 */
using Avalonia.Controls;

namespace QuaroDor._02_Views;

public partial class W050701VideoPlayer : Window
{
    public W050701VideoPlayer()
    {
        InitializeComponent();
        VideoPlayer.AutoPlay = true;
    }

    public void LoadVideo(string? url)
    {
        // Null or blank URLs return early, so Open is never called.
        if (string.IsNullOrWhiteSpace(url))
            return;

        VideoPlayer.Open(url);
    }
}
