/*
 * Shows a message in a window with one button, which closes the window and, when the constructor
 * asked for it, also shuts down a classic desktop application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;

namespace QuaroDor._02_Views;

public partial class W060000MessageBox : Window
{
    /// <summary>
    /// Readonly and set only by the message constructor, so a window made with the parameterless
    /// one never shuts the application down.
    /// </summary>
    private readonly bool _shutdownOnClose;
	public W060000MessageBox()
	{
		InitializeComponent();
	}

	public W060000MessageBox(string message, bool shutdownOnClose = false) : this()
	{
		TextBlock01.Text = message;
        _shutdownOnClose = shutdownOnClose;

        // Give the dialog keyboard focus so Enter/Esc immediately act and the
        // original host window doesn't react to them.
        Dispatcher.UIThread.Post(() =>
        {
            Activate();
            Button01.Focus();
        }, DispatcherPriority.Background);
	}

    private void Button01_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
        if (_shutdownOnClose)
        {
            ShutdownApplication();
        }
    }

    private void ShutdownApplication()
    {
        // With any other lifetime, or no current application, nothing happens and the application
        // keeps running.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
        }
    }
}
