/*
 * Records a new capital figure for a trading account as a reconciliation row in the AccountIND
 * table of the local SQLite database. Once the account, date and capital controls pass validation,
 * it reads the account's latest Capital value and subtracts it from the entered amount to get the
 * net profit. It then inserts a row holding both figures. On success the three inputs are cleared
 * and Label03 is flashed; any exception is logged and shown in a message box instead.
 */
using MongoDB.Bson;
using System;
using System.Net.Http;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Threading.Tasks;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;

namespace QuaroDor._02_Views
{
    public partial class W050600Journal : UserControl
    {
        private async Task HandleButton02ClickAsync()
        {
            if (!await ValidateControl.Validate(ComboBox05) || !await ValidateControl.Validate(CalendarDatePicker03) || !await ValidateControl.Validate(TextBox16)) return;
            try
            {
                await using var connection = GlobalDatabase.GetSqLiteConnection();
                connection.Open();
                string selectedAccountName = ComboBox05.SelectedItem as string;                
                decimal previousCapital;
                // The newest row for the account is the one with the highest ROWID, so insertion
                // order, not the Date column, decides which capital counts as previous.
                await using (var selectCommand = new SqliteCommand("SELECT Capital FROM AccountIND WHERE Name = @Name ORDER BY ROWID DESC LIMIT 1", connection))
                {
                    selectCommand.Parameters.AddWithValue("@Name", selectedAccountName);
                    var result = selectCommand.ExecuteScalar();
                    // If there is no row, ExecuteScalar returns null; a stored value that does not
                    // parse as a decimal fails the same way. Either case ends the save with a
                    // message, so an account needs an existing row before it can be reconciled.
                    if (result != null && decimal.TryParse(result.ToString(), out decimal parsedResult))
                        previousCapital = parsedResult;
                    else
                    {
                        MessageBoxHelper.Show("No previous entry found for the selected account.", false);
                        return;
                    }
                }
                decimal newCapital = ParseCurrency(TextBox16.Text);
                // Example: a previous capital of 50,000 and an entered 52,500 give a net profit of
                // 2,500. A lower entry gives a negative figure.
                decimal netProfit = newCapital - previousCapital;
                string insertQuery = "INSERT INTO AccountIND (Name, Date, Capital, NetProfit) VALUES (@Name, @Date, @Capital, @NetProfit)";
                await using (var insertCommand = new SqliteCommand(insertQuery, connection))
                {
                    insertCommand.Parameters.AddWithValue("@Name", selectedAccountName);
                    // The date is stored as text with the day, the abbreviated month and a
                    // two-digit year, using the invariant culture so month names do not follow the
                    // user's locale. No date gives a database NULL.
                    insertCommand.Parameters.AddWithValue("@Date", CalendarDatePicker03.SelectedDate?.ToString("dd-MMM-yy", CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
                    insertCommand.Parameters.AddWithValue("@Capital", newCapital);
                    insertCommand.Parameters.AddWithValue("@NetProfit", netProfit);
                    insertCommand.ExecuteNonQuery();
                    
                    // The inputs are cleared only after the insert has run; if it throws, the
                    // catch below leaves them filled.
                    ComboBox05.SelectedIndex = -1;
                    CalendarDatePicker03.SelectedDate = null;
                    TextBox16.Text = string.Empty;
                    
                    await FlashLabelAsync(Label03);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Error Reconciliation: ", ex);
                MessageBoxHelper.Show("An error occurred: " + ex.Message);
            }
        }
     }
}
