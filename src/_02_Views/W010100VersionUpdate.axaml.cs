/*
 * Window code-behind that, once loaded, sets up shared app variables from the running assembly and
 * shows the version and last-update date in a label.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace QuaroDor._02_Views;

public partial class W010100VersionUpdate : Window
{
    public W010100VersionUpdate()
    {
        InitializeComponent();
    }

    private void Control_OnLoaded(object? sender, RoutedEventArgs e)
    {
        // For Setup
        App.GlobalVariables.InitializeVariables(System.Reflection.Assembly.GetExecutingAssembly());
        
        // AppVersion Display
        Version? version = App.GlobalVariables.Version;
        DateTime lastUpdate = App.GlobalVariables.LastUpdate;

        Label02.Content = version is not null ? $"Version: {version.ToString(3)} | Updated On: {lastUpdate:dd-MMM-yy} | Release Info" : "Version: Unknown | Updated On: Unknown | Release Info";
    }
}
