/*
 * A window that, once loaded, reads a fixed list of Journal columns for every row and binds the
 * rows to its grid, one dictionary per row keyed by column name. A database error is logged and
 * shown in a message box, and the grid is left unset.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Data.Sqlite;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050101AllTrades : Window
{
    public W050101AllTrades()
    {
        InitializeComponent();
    }

    private void Control_OnLoaded(object? sender, RoutedEventArgs e)
    {
        LoadTrades();
    }

    private void LoadTrades()
    {
        try
        {
            using var connection = GlobalDatabase.GetSqLiteConnection();
            connection.Open();
            // No WHERE or ORDER BY is used, so every row is shown in the order SQLite returns
            // them.
            using var command = new SqliteCommand("SELECT WCDate, Type, Style, Account, MonthYear, Strategy, EntryDate, ExitDate, EntryTime, ExitTime, Symbol, Strike, Option, Trade, Quantity, Leverage, EntryPrice, ExitPrice, Brokerage, PnL, Gross, Candle, Chart, Indicator, Logic, Emotions, Comments FROM Journal", connection);
            using var reader = command.ExecuteReader();

            var trades = new List<Dictionary<string, object?>>();
            while (reader.Read())
            {
                var trade = new Dictionary<string, object?>();
                for (var i = 0; i < reader.FieldCount; i++)
                    trade[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                trades.Add(trade);
            }

            DataGrid01.ItemsSource = trades;
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error loading trades: ", ex);
            MessageBoxHelper.Show($"Error loading trades: {ex.Message}", false);
        }
    }
}
