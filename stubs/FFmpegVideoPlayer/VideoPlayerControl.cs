// Stand-in for VideoPlayerControl of the Avalonia.FFmpegVideoPlayer package, which is not served here.
// It renders no video: it shows which file or address it was asked to play, and whether it would play it now.
using Avalonia.Controls;
using Avalonia.Layout;

namespace Avalonia.FFmpegVideoPlayer;

public class VideoPlayerControl : UserControl
{
    private readonly TextBlock _status = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = Media.TextWrapping.Wrap
    };

    private string? _source;

    public VideoPlayerControl()
    {
        Content = _status;
        Show();
    }

    public bool AutoPlay { get; set; }

    public bool ShowControls { get; set; }

    public string? OpenFile
    {
        get => _source;
        set => Open(value);
    }

    public void Open(string? source)
    {
        _source = source;
        Show();
    }

    private void Show() =>
        _status.Text = _source is null ? "No video" : $"{(AutoPlay ? "Playing" : "Ready")}: {_source}";
}
