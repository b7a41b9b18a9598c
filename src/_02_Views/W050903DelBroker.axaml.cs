/*
 * Deletes a broker record chosen by name. On load, the window shows the newest stored profile
 * picture and fills the combo box with the names in BrokerIND. On button click, it removes the
 * selected broker. Each database step opens and disposes its own SQLite connection from
 * GlobalDatabase and logs errors instead of rethrowing them.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;


namespace QuaroDor._02_Views;

public partial class W050903DelBroker : Window
{

    public W050903DelBroker()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each loader catches its own errors, so a failed picture load still lets the broker list
    /// fill.
    /// </summary>
    private void Control_OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadProfilePic();
        PopulateComboBox();
    }

    private void LoadProfilePic()
    {
        try {
            byte[]? pic = null;
            using var connection = GlobalDatabase.GetSqLiteConnection();
            connection.Open();
            using var command = new SqliteCommand("SELECT ProfilePic FROM Image ORDER BY Id DESC LIMIT 1", connection);
            using var reader = command.ExecuteReader();
            // Only the row with the highest Id is read. An empty table or a null or empty blob
            // leaves the image as it was, because the as-cast yields null for a database null.
            if (reader.Read()) {
                var pp = reader["ProfilePic"] as byte[];
                if (pp != null && pp.Length > 0) {
                    pic = pp;
                }
            }
            if (pic != null && pic.Length > 0) {
                using var ms = new MemoryStream(pic);
                Image01.Source = new Bitmap(ms);
            }
        } catch (Exception ex) {
            AppLogger.LogError("Error loading user profile", ex);
            // Clears the image when the query fails or the bytes can't be decoded as a bitmap.
            Image01.Source = null;
        }
    }

    private void PopulateComboBox()
    {
        try {
            using var connection = GlobalDatabase.GetSqLiteConnection();
            connection.Open();
            using var command = new SqliteCommand("SELECT Name FROM BrokerIND", connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ComboBox01.Items.Add(reader["Name"].ToString());
            }
        }
        catch (Exception ex) {
            AppLogger.LogError("Error: ", ex);
        }
    }

    private void Button01_OnClick(object sender, RoutedEventArgs e)
    {
        // Starts the delete without awaiting it, so this handler returns at once.
        HandleButtonClickAsync(); 
    }

    private async Task HandleButtonClickAsync()
    {
        // The text "Select Account" counts as no selection.
        if (ComboBox01.SelectedItem == null || ComboBox01.SelectedItem.ToString() == "Select Account")
        {
            MessageBoxHelper.Show("Please select a broker to delete.");
            return;
        }

        string selectedItem = ComboBox01.SelectedItem.ToString();

        try
        {
            await using var connection = GlobalDatabase.GetSqLiteConnection();
            connection.Open();


            string countQuery = "SELECT COUNT(*) FROM BrokerIND";
            await using var countCommand = new SqliteCommand(countQuery, connection);
            int recordCount = Convert.ToInt32(countCommand.ExecuteScalar());
            
            // The count covers the whole table, not the chosen name. With two rows either name can
            // go, leaving one. With one row, the delete is refused.
            if (recordCount <= 1)
            {
                Label01.Opacity = 1;
                Label01.Content = "You cannot delete master account";
            }
            else
            {
                string deleteQuery = "DELETE FROM BrokerIND WHERE Name = @Name";
                await using var command = new SqliteCommand(deleteQuery, connection);
                // Every row whose Name matches is deleted, so duplicate names go together and rows
                // may exceed one.
                command.Parameters.AddWithValue("@Name", selectedItem);

                int rows = command.ExecuteNonQuery();

                // A result of zero means no row had that name.
                if (rows > 0)
                {
                    Label01.Opacity = 1;
                    Label01.Content = selectedItem + " has been deleted successfully.";
                    ComboBox01.Items.Remove(selectedItem);
                    // Moves the selection to the first remaining item after the name is removed
                    // from the list.
                    ComboBox01.SelectedIndex = 0;
                }
                else
                {
                    MessageBoxHelper.Show("Deletion failed. Please try again.");
                }
            }
        }
        catch (Exception ex) {
            AppLogger.LogError("Error: ", ex);
        }
    }
}
