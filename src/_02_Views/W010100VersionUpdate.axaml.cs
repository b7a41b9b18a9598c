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
        Version? v = App.GlobalVariables.Version;
        DateTime lu = App.GlobalVariables.LastUpdate;

        Label02.Content = v is not null ? $"Version: {v.ToString(3)} | Updated On: {lu:dd-MMM-yy} | Release Info" : "Version: Unknown | Updated On: Unknown | Release Info";
    }
}
