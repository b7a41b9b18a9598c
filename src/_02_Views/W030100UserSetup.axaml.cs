/*
 * Collects the user's full name and ID and an optional profile picture, then saves them to the
 * local SQLite file. The picture button reads the chosen file into memory, shows it as a preview
 * and keeps its bytes. Saving uses those bytes, or the bundled placeholder image when none was
 * chosen. SetHost must be called before saving, since the save step switches the host to its next
 * view.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W030100UserSetup : UserControl
{
    private const string PlaceholderPicUri = "avares://QuaroDor/00_Assets/Images/Img_07_TempProfile.png";

    private W030000Setup? _host;
    private byte[]? _profilePic;

    public void SetHost(W030000Setup host)
    {
        _host = host;
    }

    public W030100UserSetup()
    {
        InitializeComponent();
    }

    private void Button01_OnClick(object? sender, RoutedEventArgs e)
    {
        // The task is discarded, but the method catches its own errors, so none of them goes
        // unobserved.
        _ = HandlePictureButtonClickAsync();
    }

    private async Task HandlePictureButtonClickAsync()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose Profile Picture",
                AllowMultiple = false,
                FileTypeFilter = [FilePickerFileTypes.ImageAll]
            });
            // Cancelling the picker gives an empty list and leaves both the preview and the stored
            // bytes unchanged.
            if (files.Count == 0) return;

            await using var stream = await files[0].OpenReadAsync();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // Copying into a byte array lets the same data feed both the preview and the later
            // database write, after the file stream is closed at the end of the method.
            var bytes = ms.ToArray();

            using var preview = new MemoryStream(bytes);
            Image01.Source = new Bitmap(preview);
            // Set only after the Bitmap is built, so a file that fails to decode leaves the
            // previous bytes in place.
            _profilePic = bytes;
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error loading profile picture: ", ex);
            MessageBoxHelper.Show("Could not load the picture. Please choose another.", false);
        }
    }

    private void Button02_OnClick(object? sender, RoutedEventArgs e)
    {
        _ = HandleButtonClickAsync();
    }

    private async Task HandleButtonClickAsync()
    {
        // The fields are checked in turn, and the first failure stops the save.
        if (!await ValidateControl.Validate(TextBox01)) return;
        if (!await ValidateControl.Validate(TextBox02)) return;

        if (TopLevel.GetTopLevel(this) is not Window parentWindow || _host is null)
        {
            AppLogger.Log("Navigation failed: host or parent window not found");
            MessageBoxHelper.Show("Navigation failed. Contact Admin.", false);
            return;
        }

        await WindowWaitHelper.RunAsync(parentWindow, async () =>
        {
            try
            {
                // Values are trimmed, so leading and trailing spaces never reach the database.
                var fullName = TextBox01.Text!.Trim();
                var mimenexId = TextBox02.Text!.Trim();
                var profilePic = _profilePic ?? ReadPlaceholderPic();

                await using var connection = GlobalDatabase.GetSqLiteConnection();
                await connection.OpenAsync();

                await using (var transaction = (SqliteTransaction)await connection.BeginTransactionAsync())
                {
                    try
                    {
                        // Clearing SetUp first leaves it with a single row after each save.
                        await using (var cmd = new SqliteCommand("DELETE FROM SetUp", connection, transaction))
                        {
                            await cmd.ExecuteNonQueryAsync();
                        }

                        await using (var cmd = new SqliteCommand(
                                         "INSERT INTO SetUp (FullName, MimenexID) VALUES (@FullName, @MimenexID)",
                                         connection, transaction))
                        {
                            cmd.Parameters.AddWithValue("@FullName", fullName);
                            cmd.Parameters.AddWithValue("@MimenexID", mimenexId);
                            await cmd.ExecuteNonQueryAsync();
                        }

                        // Image is only appended to: earlier pictures stay, and each new one gets
                        // a new autoincremented Id.
                        await using (var cmd = new SqliteCommand(
                                         "INSERT INTO Image (ProfilePic) VALUES (@ProfilePic)", connection, transaction))
                        {
                            cmd.Parameters.AddWithValue("@ProfilePic", profilePic);
                            await cmd.ExecuteNonQueryAsync();
                        }

                        // Nothing is kept until this commit, so an error in any earlier step lets
                        // the catch below undo the delete as well.
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        // Rethrown so the outer catch logs it and shows the message, leaving the
                        // global name and the current view unchanged.
                        throw;
                    }
                }

                // Set only after the commit, so the name held in memory matches the stored one.
                App.GlobalVariables.DbFullName = fullName;
                _host.ShowOnly(_host.CreateIdView);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Error saving user setup: ", ex);
                MessageBoxHelper.Show("Error occurred. Contact Admin.", false);
            }
        });
    }

    /// <summary>
    /// Reads the bundled placeholder asset whole, for saves where the user chose no picture.
    /// </summary>
    private static byte[] ReadPlaceholderPic()
    {
        using var stream = AssetLoader.Open(new Uri(PlaceholderPicUri));
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
