/*
 * Runs the login window against a local SQLite store and a MongoDB membership collection. When the
 * window opens, it shows the stored picture and name, fills the credentials if Remember Me is set,
 * and logs in through Touch ID when both the remember and biometric flags read "Yes". A manual
 * login checks connectivity, runs the membership check, and verifies the password against the
 * LoginID table. It then rewrites an unhashed password as a hash and records the Remember Me
 * choice. Both paths pass through ConnectToMongoDb, which caches a successful membership check for
 * the life of the window.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Microsoft.Data.Sqlite;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Control = Avalonia.Controls.Control;

namespace QuaroDor._02_Views;

public partial class W040000Login : Window
{
    /// <summary>
    /// Set only when the membership check succeeds, so later logins skip both the SQLite read and
    /// the MongoDB query; a failed check leaves it false and is retried.
    /// </summary>
    private bool _isMembershipChecked = false;
    // The stored password that Remember Me put into the password box, which logs in as it is.
    private string? _rememberedPassword;

    public W040000Login()
    {
        this.InitializeComponent();
        ForegroundHandler.AttachDynamicForeground(CheckBox01, "Rajat", "Dhumra");
    

        // Any exception escaping the start-up sequence is shown in a message box instead of being
        // lost in the async handler.
        this.Opened += async (_, _) =>
        {
            try
            {
                await InitialiseLoginSession();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.Show($"Login initialization error: {ex.Message}");
            }
        };
    }

    private async Task InitialiseLoginSession()
    {
        await HandleInitialiseLoginAsync();
    }

    private async Task HandleInitialiseLoginAsync()
    {
        try
        {
            await using var connection = GlobalDatabase.GetSqLiteConnection();
            connection.Open();

            await LoadProfilePicAsync(connection);
            LoadFullName(connection);
            string rememberMe = LoadRememberMe(connection);

            // Unlike the Remember Me checkbox, this comparison is case-sensitive, so "yes" in
            // either table does not trigger biometric login.
            string biometricStatus = ExecuteScalarQuery(connection, "SELECT Status FROM RememberBiometrics LIMIT 1;", "No");

            if (biometricStatus == "Yes" && rememberMe == "Yes")
            {

                 // Waits 300 ms, then activates the window and toggles Topmost to raise it above
                 // other windows without leaving it pinned there, before the Touch ID prompt
                 // appears.
                 await Task.Delay(300);
                this.Activate();
                this.Topmost = true;
                this.Topmost = false;
                
                bool isAuthorized = TouchIdHelper.Authenticate();

                if (!isAuthorized)
                {
                    MessageBoxHelper.Show("Authentication failed or cancelled.");
                    return;
                }

                // Passes the open connection so the membership check reuses it; an expired
                // membership closes this window inside that call.
                if (!ConnectToMongoDb(connection))
                {
                    return;
                }

                await App.OpenMainWindowAsync();
                Close();
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Unexpected error in login session.", ex);
            MessageBoxHelper.Show("Unexpected error in login session: " + ex.Message);
        }
    }

    private static string ExecuteScalarQuery(SqliteConnection conn, string sql, string defaultValue = "No")
    {
        using var cmd = new SqliteCommand(sql, conn);
        using var reader = cmd.ExecuteReader();
        // Returns the first column of the first row, or the default when there is no row. A NULL
        // column gives an empty string rather than the default, because DBNull converts to "".
        return reader.Read() ? reader[0].ToString() ?? defaultValue : defaultValue;
    }

    private async Task LoadProfilePicAsync(SqliteConnection connection)
    {
        // Ordering by Id descending picks the most recently inserted picture.
        const string imageQuery = "SELECT ProfilePic FROM Image ORDER BY Id DESC LIMIT 1";
        await using var commandPic = new SqliteCommand(imageQuery, connection);

        {
            {
                await using var reader = await commandPic.ExecuteReaderAsync();
                if (reader.Read())
                {
                    // A NULL column arrives as DBNull, so the cast yields null and the image
                    // control keeps its current source.
                    var imageBytes = reader["ProfilePic"] as byte[];
                    if (imageBytes != null)
                    {
                        using var ms = new MemoryStream(imageBytes);
                        Image01.Source = new Bitmap(ms);
                    }
                }
            }
        }
    }

    private void LoadFullName(SqliteConnection connection)
    {
        string fullName = ExecuteScalarQuery(connection, "SELECT FullName FROM SetUp LIMIT 1;", "Unknown");
        // This value is read again and overwritten when ConnectToMongoDb runs.
        App.GlobalVariables.Dbmimenexid = ExecuteScalarQuery(connection, "SELECT MimenexID FROM SetUp LIMIT 1;", "Unknown");
        Label01.Content = $"Hello, {fullName}!";
    }

    private string LoadRememberMe(SqliteConnection connection)
    {
        string rememberMe = ExecuteScalarQuery(connection, "SELECT Status FROM RememberLogin LIMIT 1;", "No");
        CheckBox01.IsChecked = rememberMe.Equals("Yes", StringComparison.OrdinalIgnoreCase);

        if (CheckBox01.IsChecked.GetValueOrDefault())
        {
            using var cmd = new SqliteCommand("SELECT Login, Password FROM LoginID LIMIT 1;", connection);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                TextBox01.Text = reader["Login"].ToString() ?? string.Empty;
                // The chained assignment also keeps the loaded value in _rememberedPassword, so
                // the login check can accept it when it comes back unchanged from the password
                // box.
                TextBox02.Text = _rememberedPassword = reader["Password"].ToString() ?? string.Empty;
            }
        }

        return rememberMe;
    }

    private void Label03_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        new W040100Reset().Show();
        Close();
    }

    private bool ConnectToMongoDb(SqliteConnection? existingConnection = null)
    {
        if (_isMembershipChecked) return true;

        try
        {
            var connection = existingConnection ?? GlobalDatabase.GetSqLiteConnection();
            // A connection passed in is assumed to be open already and is left for the caller to
            // dispose.
            if (existingConnection == null) connection.Open();

            using var command = new SqliteCommand("SELECT FullName, MimenexID FROM SetUp", connection);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                App.GlobalVariables.DbFullName = reader["FullName"].ToString();
                App.GlobalVariables.Dbmimenexid = reader["MimenexID"].ToString();

                if (App.GlobalVariables.DbFullName != null)
                {
                    // Split always returns at least one element, so a two-word full name yields
                    // its first word, and a name without spaces yields the whole name.
                    var nameParts = App.GlobalVariables.DbFullName.Split(' ');
                    App.GlobalVariables.FirstName = nameParts.Length > 0 ? nameParts[0] : string.Empty;
                    // The MongoDB collection name is the MimenexID value, and it is set only when
                    // FullName is not null.
                    GlobalDatabase.MongoCollectionName = App.GlobalVariables.Dbmimenexid;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("SQLite Error: ", ex);
            MessageBoxHelper.Show("An error occured. Please contact Admin.");
            return false;
        }

        // The assignment caches a true result, so a successful check is never repeated.
        return _isMembershipChecked = CheckMongoMembership();
    }

    private bool CheckMongoMembership()
    {
        try
        {
            // When any of these values is missing, the check only logs and still returns true, so
            // login proceeds.
            if (GlobalDatabase.MongoDatabase1 != null &&
                !string.IsNullOrEmpty(App.GlobalVariables.DbFullName) &&
                !string.IsNullOrEmpty(GlobalDatabase.MongoCollectionName))
            {
                var collection = GlobalDatabase.GetCollection(GlobalDatabase.MongoCollectionName);
                var filter = Builders<BsonDocument>.Filter.Eq("name", App.GlobalVariables.DbFullName);
                var document = collection.Find(filter).FirstOrDefault();

                if (document != null)
                {
                    // The "active" field must be a BSON string that DateTime.Parse accepts;
                    // otherwise the exception is caught below and the login is refused.
                    var expiryDate = DateTime.Parse(document.GetValue("active").AsString);
                    App.GlobalVariables.MembershipDate = expiryDate;

                    // The expiry day itself still counts as active. With an expiry of yesterday,
                    // this window is replaced by the expiry window and the caller gets false.
                    if (DateTime.Today > expiryDate.Date)
                    {   
                        new W060200Expire().Show();
                        Close();
                        return false;
                    }

                    // For example, an expiry three days away gives 3 and shows the warning, but
                    // login continues; an expiry today gives 0 and also warns.
                    var daysLeft = (expiryDate.Date - DateTime.Today).Days;
                    if (daysLeft is >= 0 and <= 5)
                        new W060100Warning().Show();
                }
                else
                {
                    AppLogger.Log("Document not found");
                }
            }
            else
            {
                AppLogger.Log("MongoDatabase or collection name is null.");
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("MongoDB Error: ", ex);
            MessageBoxHelper.Show("An error occured. Please contact Admin.");
            return false;
        }

        return true;
    }
    private void Button01_OnClick(object? sender, RoutedEventArgs e)
    {
        // The returned task is not awaited, so the click handler returns at once while validation
        // and login run on.
        HandleButtonClickAsync();
    }

    private async Task HandleButtonClickAsync()
    {
        if (!await ValidateControl.Validate(TextBox01)) return;
        if (!await ValidateControl.Validate(TextBox02)) return;

        // For a Window, GetTopLevel returns the window itself, which the wait helper then wraps.
        var parentWindow = TopLevel.GetTopLevel(this) as Window;
        if (parentWindow == null)
        {
            AppLogger.Log("Parent window not found");
            MessageBoxHelper.Show("Parent window not found.");
            return;
        }

        await WindowWaitHelper.RunAsync(parentWindow, async () =>
        {
            try
            {
                // Label03 also serves as the reset link, and this status text replaces its
                // content.
                Label03.Text = "Checking Connectivity...";

                bool isConnected = await NetworkCheck.IsInternetAvailableAsync();
                if (!isConnected)
                {
                    MessageBoxHelper.Show("No Internet Connectivity. Please check your network connection.");
                    return;
                }

                await using var connection = GlobalDatabase.GetSqLiteConnection();
                connection.Open();

                // Check MongoDB connection
                if (!ConnectToMongoDb(connection)) return;

                // Validate credentials
                var loginId = TextBox01.Text ?? "";
                var password = TextBox02.Text ?? "";

                await using var cmd = connection.CreateCommand();
                // An unknown login, or a NULL password, makes ExecuteScalarAsync return a value
                // that is not a string, so the else branch shows the error.
                cmd.CommandText = "SELECT Password FROM LoginID WHERE Login = @login";
                cmd.Parameters.AddWithValue("@login", loginId);

                // Because && binds tighter than ||, a plain match passes only when the typed text
                // also equals the password loaded by Remember Me. Every other attempt must pass
                // PasswordHash.Verify.
                if (await cmd.ExecuteScalarAsync() is string stored &&
                    (password == stored && password == _rememberedPassword || PasswordHash.Verify(password, stored)))
                {
                    // A password stored before passwords were hashed is kept hashed from now on.
                    if (!PasswordHash.IsHashed(stored))
                    {
                        // The typed password either equals the stored value or passed
                        // verification, so hashing it here keeps the same password.
                        await using var rehash = connection.CreateCommand();
                        rehash.CommandText = "UPDATE LoginID SET Password = @password WHERE Login = @login";
                        rehash.Parameters.AddWithValue("@password", PasswordHash.Hash(password));
                        rehash.Parameters.AddWithValue("@login", loginId);
                        await rehash.ExecuteNonQueryAsync();
                    }

                    string rememberMeStatus = CheckBox01.IsChecked == true ? "Yes" : "No";

                    // Upsert Remember Login
                    await using var rememberLogin = connection.CreateCommand();
                    // Deleting before inserting leaves exactly one row, which is the row the LIMIT
                    // 1 read in LoadRememberMe expects.
                    rememberLogin.CommandText = "DELETE FROM RememberLogin;";
                    await rememberLogin.ExecuteNonQueryAsync();

                    await using var insertCmd = connection.CreateCommand();
                    insertCmd.CommandText = "INSERT INTO RememberLogin (Status) VALUES (@status);";
                    insertCmd.Parameters.AddWithValue("@status", rememberMeStatus);
                    await insertCmd.ExecuteNonQueryAsync();
                    
                    // The login window closes only after the main window has been opened.
                    await App.OpenMainWindowAsync();
                    Close();
                }
                else
                {
                    MessageBoxHelper.Show("Please enter correct UserID / Password");
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Login Error: ", ex);
                MessageBoxHelper.Show($"Login Error: {ex.Message}");
            }
        });
    }
}
