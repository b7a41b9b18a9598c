/*
 * Shows a membership-expiry warning. On load, it fills two labels from the shared nullable
 * membership date in App.GlobalVariables. Its button records the acknowledgement as a Disclaimer
 * row, then closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W060100Warning : Window
{
    public W060100Warning()
    {
        InitializeComponent();
    }

    private void Control_OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (App.GlobalVariables.MembershipDate is not null)
        {
            DateTime membershipDate = (DateTime)App.GlobalVariables.MembershipDate;
            // Using Today and the expiry's Date drops the time of day, so the difference counts
            // whole calendar days.
            DateTime currentDate = DateTime.Today;

            // Calculate the difference
            int daysUntilMembershipExpires = (membershipDate.Date - currentDate).Days;

            // A past expiry gives a negative count, so both labels keep their current content. For
            // example, 5 days left reads "5 days" and 1 reads "1 day".
            if (daysUntilMembershipExpires >= 0)
            {
                Label01.Content = $"Your membership expires on {App.GlobalVariables.MembershipDate:dd-MMMM-yyyy}.";
                Label02.Content = $"You have {daysUntilMembershipExpires} day{(daysUntilMembershipExpires != 1 ? "s" : "")} left. Please renew now!";
            }
        }
        else
        {
            Label01.Content = "Membership date not found. Check with Admin!";
            Label02.Content = string.Empty;
        }
    }

    private void Button01_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Save to Disclaimer Table
            var strUserName = System.Environment.MachineName;
            // The machine name fills the Name column, and local time marks when the warning was
            // acknowledged.
            DateTime logInDateTime = DateTime.Now;
            var strPage = "Subscription Expiry Warning";

            using SqliteConnection connection = GlobalDatabase.GetSqLiteConnection();
            connection.Open();
            
            // INSERT QUERY
            var insrtQ =
                                "INSERT INTO Disclaimer (" +
                                "Name, DateTime, Page" +
                                ")" +
                                "VALUES (" +
                                "@Name, @DateTime, @Page" +
                                ")";
            using var cmd = new SqliteCommand(insrtQ, connection);
            cmd.Parameters.AddWithValue("@Name", strUserName);
            // The timestamp is stored as text in "dd-MMM-yyyy HH:mm:ss" form, not as a date value.
            cmd.Parameters.AddWithValue("@DateTime", logInDateTime.ToString("dd-MMM-yyyy HH:mm:ss"));
            cmd.Parameters.AddWithValue("@Page", strPage);

            cmd.ExecuteNonQuery();
            
            connection.Close();

            // Closes the window
            this.Close();

        }
        catch (Exception exception)
        {
            AppLogger.LogError($"SQLite Error: ", exception);
            MessageBoxHelper.Show("An error occured. Please contact Admin.", false);
            // After logging and showing the message, the exception is rethrown, so the window only
            // closes after a successful insert.
            throw;
        }
    }
}
