/*
 * Avalonia user control where the user sets a security question and answer and can opt in to Touch
 * ID. Each time the control becomes visible, it shows the newest profile picture from the SQLite
 * Image table. On the button click it validates the inputs and needs both a parent window and a
 * host given through SetHost. It then saves the Touch ID preference and replaces the Security row,
 * all under a wait spinner. Finally it shows the saved state, pauses for a second and navigates
 * the host to BrokerView.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using System.IO;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W030300Security : UserControl
{
    /// <summary>
    /// Stays null until SetHost is called; HandleButtonClickAsync stops with a message instead of
    /// navigating while it is null.
    /// </summary>
    private W030000Setup? _host;

    public void SetHost(W030000Setup host)
    {
        _host = host;
    }

    public W030300Security()
    {
        this.InitializeComponent();

        // === Dynamic Foreground for ComboBox (Dhumra ↔ Rajat) ===
        QuaroDor._01_Classes.ForegroundHandler.AttachDynamicForeground(
            ComboBox01, "Dhumra", "Rajat");

        // === Dynamic Foreground for CheckBox (Rajat ↔ Dhumra) ===
        QuaroDor._01_Classes.ForegroundHandler.AttachDynamicForeground(
            CheckBox01, "Rajat", "Dhumra");

        // Fires on every change of IsVisible to true, so the picture is reloaded each time the
        // control is shown again; changes to hidden are filtered out.
        this.GetObservable(IsVisibleProperty)
            .Where(visible => visible)
            .Subscribe(_ => LoadProfilePic());
    }
    
    private void LoadProfilePic()
    {
        try
        {
            byte[]? dbImage = null;

            using (var conn = GlobalDatabase.GetSqLiteConnection())
            {
                conn.Open();

                using var cmd = new SqliteCommand(
                    "SELECT ProfilePic FROM Image ORDER BY Id DESC LIMIT 1", conn);

                using var reader = cmd.ExecuteReader();

                // Only one row is read, and because of ORDER BY Id DESC LIMIT 1 it is the one with
                // the highest Id.
                if (reader.Read())
                {
                    // A NULL column or an empty blob fails this test, so dbImage stays null and
                    // Image01 keeps whatever it showed before.
                    if (reader["ProfilePic"] is byte[] bytes && bytes.Length > 0)
                    {
                        dbImage = bytes;
                    }
                }

                // ✅ Bind only if valid image found
                if (dbImage is { Length: > 0 })
                {
                    using var ms = new MemoryStream(dbImage);
                    Image01.Source = new Bitmap(ms);
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error loading user profile:", ex);
            MessageBoxHelper.Show("Error loading user profile: " + ex.Message, isOkOnly: false);

            // ✅ IMPORTANT: Clear image on failure
            Image01.Source = null;
        }
    }

    private void Button01_OnClick(object? sender, RoutedEventArgs e)
    {
        // The task is discarded so the click handler returns at once; failures inside the save are
        // caught and shown within HandleButtonClickAsync.
        _ = HandleButtonClickAsync();
    }

    private async Task HandleButtonClickAsync()
    {
        // The checks run in order, so TextBox01 is only validated once ComboBox01 passes.
        if (!await ValidateControl.Validate(ComboBox01)) return;
        if (!await ValidateControl.Validate(TextBox01)) return;

        var currentWindow = TopLevel.GetTopLevel(this) as Window;
        if (currentWindow == null)
        {
            AppLogger.Log("Parent window not found");
            MessageBoxHelper.Show("Parent window not found.", isOkOnly: false);
            return;
        }

        if (_host is null)
        {
            AppLogger.Log("Navigation failed: host is null");
            MessageBoxHelper.Show("Navigation failed: host is null.", isOkOnly: false);
            return;
        }

        // ✅ Optional: show wait spinner while saving + navigating
        await WindowWaitHelper.RunAsync(currentWindow, async () =>
        {
            try
            {
                // Touch ID
                if (CheckBox01.IsChecked == true)
                {
                    // Touch ID support is only checked on macOS; on other systems the preference
                    // is saved without a check. This return leaves the lambda before any database
                    // write or navigation, so the user stays on this page.
                    if (OperatingSystem.IsMacOS() && !TouchIdHelper.IsTouchIdSupported())
                    {
                        CheckBox01.Content = "Does not support Touch ID";
                        CheckBox01.IsChecked = false;
                        return;
                    }

                    // Uses its own connection outside the transaction below, so the preference is
                    // already stored even if the Security write then fails.
                    SaveTouchIdPreferenceToDatabase();
                }

                await using (var conn = GlobalDatabase.GetSqLiteConnection())
                {
                    await conn.OpenAsync();

                    // Delete and insert share one transaction, so after commit the Security table
                    // holds exactly one row; if an exception comes before commit, disposing the
                    // transaction rolls it back.
                    await using var transaction = (SqliteTransaction)await conn.BeginTransactionAsync();

                    // 🔴 Always clear first
                    await using (var deleteCommand = new SqliteCommand("DELETE FROM Security", conn, transaction))
                    {
                        await deleteCommand.ExecuteNonQueryAsync();
                    }

                    var selectedItem = ComboBox01.SelectedItem as ComboBoxItem;
                    // With no selection, question is null and the empty string is stored instead.
                    var question = selectedItem?.Content?.ToString();

                    await using (var command = new SqliteCommand(
                                     "INSERT INTO Security (Question, Answer) VALUES (@Question, @Answer)", conn, transaction))
                    {
                        command.Parameters.AddWithValue("@Question", question ?? string.Empty);
                        command.Parameters.AddWithValue("@Answer", TextBox01.Text);
                        await command.ExecuteNonQueryAsync();
                    }

                    await transaction.CommitAsync();

                    // After commit, the combo box is reduced to one placeholder item so the saved
                    // question is no longer shown.
                    ComboBox01.Items.Clear();
                    ComboBox01.Items.Add(new ComboBoxItem { Content = "Security Question is Set" });
                    ComboBox01.SelectedIndex = 0;

                    TextBox01.Foreground = (Avalonia.Media.IBrush)this.FindResource("Dhumra");
                    TextBox01.Text = "Answer is set";

                    // Optional: keep checkbox status if you want the saved status to persist here too.
                    CheckBox01.Content = CheckBox01.IsChecked == true ? "Touch ID Selected" : "Touch ID Not Selected";
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Error:", ex);
                MessageBoxHelper.Show("An error occurred: " + ex.Message, isOkOnly: false);
                // Skips the delay and navigation, leaving the user on this page after the error
                // message.
                return;
            }

            // showcase
            await Task.Delay(1000);

            _host.ShowOnly(_host.BrokerView);
        });
    }
    /// <summary>
    /// Upserts the row with ID 1: an UPDATE first, then an INSERT only if no row matched. It is
    /// called only when the checkbox is ticked and only ever writes 'Yes'.
    /// </summary>
    private void SaveTouchIdPreferenceToDatabase()
    {
        using (var conn = GlobalDatabase.GetSqLiteConnection())
        {
            conn.Open(); // Always call Open()

            // 🔹 Try UPDATE first
            using (var updateCmd = new SqliteCommand(
                       "UPDATE RememberBiometrics SET Status = 'Yes' WHERE ID = 1", conn))
            {
                int rowsAffected = updateCmd.ExecuteNonQuery();

                // 🔹 If no row exists, do INSERT
                if (rowsAffected == 0)
                {
                    using (var insertCmd = new SqliteCommand(
                               "INSERT INTO RememberBiometrics (ID, Status) VALUES (1, 'Yes')", conn))
                    {
                        insertCmd.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
