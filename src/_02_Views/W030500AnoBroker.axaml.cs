using System;
using System.Data.Common;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W030500AnoBroker : UserControl
{
    /// <summary>
    /// Owning setup window used for navigation and closing; it stays null until SetHost is called,
    /// and both buttons handle the null case.
    /// </summary>
    private W030000Setup? _host;
    
    public void SetHost(W030000Setup host)
    {
        _host = host;
    }

    public W030500AnoBroker()
    {
        InitializeComponent();
        
        // Subscribe to visibility changes
        this.GetObservable(IsVisibleProperty)
            .Where(visible => visible)
            .Subscribe(OnVisibleChanged);
    }

    /// <summary>
    /// The filter lets only true values through, so this runs each time the control becomes visible
    /// and the picture is reloaded on every show.
    /// </summary>
    private void OnVisibleChanged(bool isVisible)
    {
        // The task is not awaited here; failures are caught and reported inside the method itself.
        LoadProfilePicAsync();
    }
    
    private async Task LoadProfilePicAsync() 
    {
        try
        {
            byte[]? imageBytes = null;
            await using var connection = GlobalDatabase.GetSqLiteConnection();
            await connection.OpenAsync();
            // Picks only the row with the highest Id, which is the most recently inserted picture.
            const string query = "SELECT ProfilePic FROM Image ORDER BY Id DESC LIMIT 1";
            await using var command = new SqliteCommand(query, connection);
            await using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                // A null column or a zero-length blob leaves imageBytes null, so the current
                // Source is kept unchanged.
                if (reader["ProfilePic"] is byte[] data && data.Length > 0)
                {
                    imageBytes = data;
                }
            }
            await reader.CloseAsync();

            if (imageBytes != null && imageBytes.Length > 0)
            {
                await using var ms = new MemoryStream(imageBytes); 
                Image01.Source = new Bitmap(ms); 
            }
        }
        catch (Exception ex)
        {
            // Any database or image-decoding error is logged, the user is told, and the image is
            // cleared.
            AppLogger.LogError("Error loading profile pic: ", ex);
            MessageBoxHelper.Show("Error loading User Profile");
            Image01.Source = null;
        }
    }

    private void Button01_OnClick(object? sender, RoutedEventArgs e)
    {
        // Without a host from SetHost there is nothing to navigate with, so the user is told and
        // the failure is logged.
        if (_host != null)
            _host.ShowOnly(_host.BrokerView);
        else
        {
            MessageBoxHelper.Show("Unable to load page. Contact Admin.");
            AppLogger.Log("Navigation failed");
        }
    }
    
    private async void Button02_OnClick(object? sender, RoutedEventArgs e)
    {
        // Opens the main window first, then closes the host if one was set.
        await App.OpenMainWindowAsync();
        _host?.Close();
    }
}
