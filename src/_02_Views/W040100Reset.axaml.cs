/*
 * Resets the login in two steps driven by one button, with the visibility of TextBox02 telling
 * which step is active. On load it reads the newest profile picture, the full name and the
 * security question from the SQLite database into the window. In the first step the typed answer
 * is checked against the Security table, and a match swaps the answer box for new User ID and
 * password boxes. In the second step, one transaction marks remembered logins 'NA', replaces every
 * LoginID row with the new login and hashed password, and then the login window opens and this one
 * closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W040100Reset : Window
{
    /// <summary>
    /// Counted in characters of TextBox03.Text, so a null text counts as 0 and fails the check.
    /// </summary>
    private const int MinPasswordLength = 4;

    public W040100Reset()
    {
        InitializeComponent();

        // Show password while focused
        TextBox03.GotFocus += (_, _) => TextBox03.RevealPassword = true;
        TextBox03.LostFocus += (_, _) => TextBox03.RevealPassword = false;
    }

    private void Control_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Both reset boxes start hidden, which puts HandleButtonClickAsync in the answer-checking
        // step.
        TextBox02.IsVisible = false;
        TextBox03.IsVisible = false;

        using var connection = GlobalDatabase.GetSqLiteConnection();
        connection.Open();

        // Load image
        byte[] imageBytes = Array.Empty<byte>();
        // Ordering by Id descending picks the newest picture; a NULL or non-blob value leaves the
        // array empty.
        using (var cmd = new SqliteCommand("SELECT ProfilePic FROM Image ORDER BY Id DESC LIMIT 1", connection))
        using (var reader = cmd.ExecuteReader())
        {
            if (reader.Read())
            {
                if (reader["ProfilePic"] is byte[] blob)
                {
                    imageBytes = blob;
                }
            }
        }

        // An empty array skips building a Bitmap, so Image01 keeps whatever source the markup gave
        // it.
        if (imageBytes.Length > 0)
        {
            using var ms = new System.IO.MemoryStream(imageBytes);
            Image01.Source = new Bitmap(ms);
        }

        // Get full name
        string userName = "Unknown";
        using (var cmd = new SqliteCommand("SELECT FullName FROM SetUp LIMIT 1;", connection))
        using (var reader = cmd.ExecuteReader())
        {
            if (reader.Read())
            {
                // DBNull.ToString() returns an empty string, so a NULL name shows as empty rather
                // than "Unknown".
                userName = reader["FullName"].ToString() ?? "Unknown";
            }
        }
        Label01.Content = $"{userName}, Please answer the below question";

        // Get security question
        using (var cmd = new SqliteCommand("SELECT Question FROM Security LIMIT 1;", connection))
        using (var reader = cmd.ExecuteReader())
        {
            if (reader.Read())
            {
                string question = reader["Question"].ToString() ?? "Security Question Not SetUp!";
                Label02.Content = question;
            }
            else
            {
                // With no Security row the label says so, and the answer check then finds no
                // match.
                Label02.Content = "Security Question Not SetUp!";
            }
        }
    }

    private void Button01_OnClick(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the handler returns at once while validation and database work
        // continue.
        _ = HandleButtonClickAsync();
    }

    private async Task HandleButtonClickAsync()
    {
        bool isValidControl;

        // In step one only TextBox01 is validated; the next two checks short-circuit to true while
        // TextBox02 is hidden, and in step two the roles swap.
        isValidControl = TextBox02.IsVisible || await ValidateControl.Validate(TextBox01);
        if (!isValidControl)
        {
            return;
        }

        isValidControl = !TextBox02.IsVisible || await ValidateControl.Validate(TextBox02);
        if (!isValidControl)
        {
            return;
        }

        isValidControl = !TextBox02.IsVisible || await ValidateControl.Validate(TextBox03);
        if (!isValidControl)
        {
            return;
        }

        if (!TextBox02.IsVisible)
        {
            // Step 1: Validate security answer
            try
            {
                string enteredAnswer = TextBox01.Text!;

                await using var connection = GlobalDatabase.GetSqLiteConnection();
                await connection.OpenAsync();

                await using var command = connection.CreateCommand();
                // Any row whose Answer equals the entered text exactly counts as a match.
                command.CommandText = "SELECT 1 FROM Security WHERE Answer = @Answer";
                command.Parameters.AddWithValue("@Answer", enteredAnswer);

                await using var reader = await command.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                {
                    // Success
                    Label01.Content = "Enter new User ID & Password";
                    // From here on TextBox02 is visible, so the next click takes the reset branch.
                    Label02.IsVisible = false;
                    TextBox01.IsVisible = false;
                    TextBox02.IsVisible = true;
                    TextBox03.IsVisible = true;

                    // Relabels the button "Reset" with an underlined R to match the new Alt+R
                    // hotkey.
                    var secondLine = new TextBlock();
                    // For Hotkey Identification
                    secondLine.Inlines?.Add(new Avalonia.Controls.Documents.Run("R") { TextDecorations = TextDecorations.Underline });
                    secondLine.Inlines?.Add(new Avalonia.Controls.Documents.Run("eset"));
                    Button01.Content = secondLine;
                    Button01.HotKey = KeyGesture.Parse("Alt+R");
                    ToolTip.SetTip(Button01, "ALT+R");
                }
                else
                {
                    // Fail
                    MessageBoxHelper.Show("Reset failed. Please enter the correct answer.");
                    // Clears the answer for another try; the window stays in step one.
                    TextBox01.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Error Occured: ", ex);
                MessageBoxHelper.Show($"An error occurred. Contact Admin.");
            }
        }
        else
        {
            // Checked before opening the connection, so a short password changes nothing in the
            // database.
            if ((TextBox03.Text?.Length ?? 0) < MinPasswordLength)
            {
                MessageBoxHelper.Show($"Password must be at least {MinPasswordLength} characters long.");
                return;
            }

            try
            {
                await using var connection = GlobalDatabase.GetSqLiteConnection();
                await connection.OpenAsync();

                // Every command below joins this transaction, so an error before the commit leaves
                // all three tables unchanged when the transaction is disposed.
                await using var transaction = await connection.BeginTransactionAsync() as SqliteTransaction;

                // 1. Mark all RememberLogin.Status as NA
                {
                    var sql = "UPDATE RememberLogin SET Status = 'NA'";
                    await using var command = new SqliteCommand(sql, connection, transaction);
                    await command.ExecuteNonQueryAsync();
                }

                // 2. Delete old LoginID
                {
                    // Deleting every row leaves the new entry as the only login.
                    var sql = "DELETE FROM LoginID";
                    await using var command = new SqliteCommand(sql, connection, transaction);
                    await command.ExecuteNonQueryAsync();
                }

                // 3. Insert new LoginID
                {
                    var sql = "INSERT INTO LoginID (Login, Password) VALUES (@Login, @Password)";
                    await using var command = new SqliteCommand(sql, connection, transaction);

                    var login = TextBox02.Text;
                    var password = TextBox03.Text;

                    command.Parameters.AddWithValue("@Login", login);
                    // Only the password is hashed; the login is stored as typed.
                    command.Parameters.AddWithValue("@Password", PasswordHash.Hash(password));

                    await command.ExecuteNonQueryAsync();
                }

                // 4. Commit
                await transaction!.CommitAsync();

                // If success
                TextBox02.Text = "User ID is set";
                TextBox03.Text = "Password is set";
                await Task.Delay(1000);

                new W040000Login().Show();

                // Closing comes after showing the login window.
                Close();
            } 
            catch (Exception ex)
            {
                // The error is logged and the window stays in step two, so the user can retry.
                AppLogger.LogError("Error Occured: ", ex);
                MessageBoxHelper.Show($"An error occurred. Contact Admin.");            
            }
        }
    }
}
