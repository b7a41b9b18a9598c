/*
 * Loads the newest profile picture and the stored full name from SQLite into the greeting label
 * and image each time this panel becomes visible, and lets the user set a login and password. On
 * click, both boxes are validated and the password length is checked. A parent window and a host
 * are then required. Inside the wait helper, all LoginID rows are replaced by one row holding the
 * login and a password hash. After a successful commit the boxes show placeholder text and, one
 * second later, the host switches to its security view.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W030200CreateId : UserControl
{
    /// <summary>
    /// Assigned through SetHost; while it is null the click handler stops before any database work.
    /// </summary>
    private W030000Setup? _host;

    /// <summary>
    /// Compared with the raw text length, so "abc" (3) is rejected and "abcd" (4) passes.
    /// </summary>
    private const int MinPasswordLength = 4;

    public void SetHost(W030000Setup host)
    {
        _host = host;
    }

    public W030200CreateId()
    {
        InitializeComponent();

        // Subscribe to visibility changes —
        // fires every time this panel becomes visible
        this.GetObservable(IsVisibleProperty)
            .Where(visible => visible)
            .Subscribe(OnVisibleChanged);

        // The password is revealed only while its box has keyboard focus.
        TextBox02.GotFocus += (_, _) => TextBox02.RevealPassword = true;
        TextBox02.LostFocus += (_, _) => TextBox02.RevealPassword = false;
    }

    /// <summary>
    /// The Where filter lets only true values through; the returned task is discarded, so failures
    /// are handled inside the load method itself.
    /// </summary>
    private void OnVisibleChanged(bool isVisible)
    {
        // Runs every time panel appears
        // — picks up new photo instantly
        _ = LoadProfilePicAndNameAsync();
    }

    /// <summary>
    /// Both queries share one connection; the image is replaced only when non-empty bytes were
    /// read, so otherwise the previous picture stays.
    /// </summary>
    private async Task LoadProfilePicAndNameAsync()
    {
        try
        {
            byte[]? imageBytes = null;

            await using var connection =
                GlobalDatabase.GetSqLiteConnection();
            await connection.OpenAsync();

            /* ------------- PROFILE PIC -------------- */
            const string sql =
                "SELECT ProfilePic FROM Image ORDER BY Id DESC LIMIT 1";

            await using var command = new SqliteCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                if (reader["ProfilePic"] is byte[] data && data.Length > 0)
                {
                    imageBytes = data;
                }
            }

            // The picture reader is closed before the name command runs on the same connection.
            await reader.CloseAsync();

            /* ------------- FULL NAME -------------- */
            const string sqlName = "SELECT FullName FROM SetUp LIMIT 1;";

            await using var commandName = new SqliteCommand(sqlName, connection);
            await using var readerName = await commandName.ExecuteReaderAsync();

            if (await readerName.ReadAsync()
                && readerName["FullName"] is string name && name.Length > 0)
            {
                Label01.Content = $"Hello, {name}!";
                // The global name changes only when a non-empty name is found; otherwise it keeps
                // its earlier value.
                App.GlobalVariables.DbFullName = name;
            }
            else
            {
                Label01.Content = "Hello User!";
            }

            /* ------------- SWAP BITMAP -------------- */

            if (imageBytes != null && imageBytes.Length > 0)
            {
                using var ms = new MemoryStream(imageBytes);
                Image01.Source = new Bitmap(ms);
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error loading profile pic: ", ex);

            // Any failure in either query or in decoding resets the greeting and clears the image.
            MessageBoxHelper.Show("Error loading User Profile", false);
            Label01.Content = "Hello User!";
            Image01.Source = null;
        }
    }

    private void Button01_OnClick(object? sender, RoutedEventArgs e)
    {
        _ = HandleButtonClickAsync();
    }

    private async Task HandleButtonClickAsync()
    {
        // Checks run in order and stop at the first invalid box.
        if (!await ValidateControl.Validate(TextBox01)) return;
        if (!await ValidateControl.Validate(TextBox02)) return;

        // Password length policy check
        if ((TextBox02.Text?.Length ?? 0) < MinPasswordLength)
        {
            MessageBoxHelper.Show(
                $"Password must be at least {MinPasswordLength} characters long.",
                false);
            return;
        }

        // The window is needed as the target of the wait helper below.
        if (TopLevel.GetTopLevel(this) is not Window parentWindow)
        {
            AppLogger.Log("Parent window not found");
            MessageBoxHelper.Show("Navigation failed. Contact Admin.", false);
            return;
        }

        if (_host is null)
        {
            AppLogger.Log("Navigation failed: host is null");
            MessageBoxHelper.Show("Navigation failed. Contact Admin.", false);
            return;
        }

        await WindowWaitHelper.RunAsync(parentWindow, async () =>
        {
            var isDbSuccess = false;

            try
            {
                await using var connection =
                    GlobalDatabase.GetSqLiteConnection();
                await connection.OpenAsync();

                var login = TextBox01.Text ?? "";
                var password = TextBox02.Text ?? "";

                // Delete all rows
                await using (var transaction =
                             (SqliteTransaction)await connection.BeginTransactionAsync())
                {
                    try
                    {
                        const string deleteSql = "DELETE FROM LoginID";
                        await using (var deleteCmd = new SqliteCommand(
                                         deleteSql, connection, transaction))
                        {
                            await deleteCmd.ExecuteNonQueryAsync();
                        }

                        const string insertSql =
                            "INSERT INTO LoginID (Login, Password) VALUES (@Login, @Password)";

                        await using (var insertCmd = new SqliteCommand(
                                         insertSql, connection, transaction))
                        {
                            insertCmd.Parameters.AddWithValue("@Login", login);
                            // Only the hash of the password is stored, never the typed text.
                            insertCmd.Parameters.AddWithValue("@Password", PasswordHash.Hash(password));
                            await insertCmd.ExecuteNonQueryAsync();
                        }

                        await transaction.CommitAsync();
                        isDbSuccess = true;
                    }
                    catch
                    {
                        // Rolls back, then rethrows to the outer catch, which logs and shows a
                        // message while isDbSuccess stays false.
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("An error occurred: ", ex);
                MessageBoxHelper.Show("Error occurred. Contact Admin.", false);
            }

            // Runs outside the try, so navigation happens only after a committed write.
            if (isDbSuccess)
            {
                TextBox01.Text = "User ID is set";
                TextBox02.Text = "Password is set";

                // Keeps the placeholder text on screen for one second before the view changes.
                await Task.Delay(1000);

                // _host was checked for null before the wait helper started, which is what the
                // null-forgiving operator relies on.
                _host!.ShowOnly(_host.SecurityView);
            }
        });
    }
}
