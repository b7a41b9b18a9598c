/*
 * Reacts to the account picker on the dashboard by filling the grid through FetchAndPopulateData
 * and computing four summary figures from the AccountIND table in SQLite: carry forward, net
 * profit, latest capital and percentage growth. A nested helper picks a theme resource key for
 * each chart bar from its size relative to the largest profit or loss. GetThemePaint turns that
 * Avalonia brush resource into a SkiaSharp paint.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using LiveChartsCore.Kernel;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050100Dashboard : UserControl
{
	// An AccountIND date such as "05-Jan-24" as "240105", which sorts in date order as the text itself does not.
	private const string DateOrder = "substr({0}, 8, 2) || printf('%02d', instr('JanFebMarAprMayJunJulAugSepOctNovDec', substr({0}, 4, 3))) || substr({0}, 1, 2)";

	/// <summary>
	/// Only acts when the sender is a ComboBox whose selected item is a string. Any exception is
	/// logged here and not rethrown, so the labels may be left partly updated.
	/// </summary>
	private async Task ComboBox01_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		try
		{
			if (sender is ComboBox comboBox && comboBox.SelectedItem is string selectedAccount)
			{
				// The placeholder entry clears the grid and every summary label instead of
				// querying.
				if (selectedAccount == "Select Account")
				{
					DataGrid01.ItemsSource = null;
					Label204.Content = "Select Account";
					Label205.Content = string.Empty;
					Label206.Content = string.Empty;
					Label207.Content = string.Empty;
					Label208.Content = string.Empty;
				}
				else if (selectedAccount == "All Accounts")
				{
					string query = @"SELECT Date, Capital, NetProfit FROM AccountIND";
					// This query has no parameters, so empty strings are passed for the parameter
					// name and value.
					await FetchAndPopulateData(query, "", "");
					Label204.Content = "All Accounts";

					// The summary queries run on their own connection, opened after the grid has
					// been filled.
					await using SqliteConnection connection = GlobalDatabase.GetSqLiteConnection();
					connection.Open();

					// Carry Forward — capital of the records where NetProfit is 0
					var carryForwardCmd = new SqliteCommand(
						"SELECT SUM(Capital) FROM AccountIND WHERE CAST(NetProfit AS REAL) = 0",
						connection);
					// The cast makes stored text such as "0.00" match zero too. The sum covers
					// every account's zero-profit rows.
					var carryForwardResult = carryForwardCmd.ExecuteScalar();
					// SUM over no matching rows yields NULL, which becomes 0 here and in the later
					// reads.
					decimal carryForward = carryForwardResult != null && carryForwardResult != DBNull.Value
						? Convert.ToDecimal(carryForwardResult)
						: 0;

					// Capital = SUM of latest capital across all accounts (last record per account)
					var capitalCmd = new SqliteCommand(
						string.Format("SELECT SUM(Capital) FROM (SELECT Name, Capital FROM AccountIND WHERE {0} = (SELECT MAX({1}) FROM AccountIND ai WHERE ai.Name = AccountIND.Name) GROUP BY Name)",
							string.Format(DateOrder, "Date"), string.Format(DateOrder, "ai.Date")),
						connection);
					// The inner query keeps each account's rows whose reordered date equals that
					// account's maximum. GROUP BY Name then keeps one of them per account. For
					// example, rows 05-Jan-24 with capital 100 and 10-Feb-24 with capital 150
					// compare as 240105 and 240210, so 150 is summed.
					var capitalResult = capitalCmd.ExecuteScalar();
					decimal capital = capitalResult != null && capitalResult != DBNull.Value
						? Convert.ToDecimal(capitalResult)
						: 0;

					// Profit = total SUM(NetProfit) across all accounts
					var profitCmd = new SqliteCommand(
						"SELECT SUM(NetProfit) FROM AccountIND",
						connection);
					var profitResult = profitCmd.ExecuteScalar();
					decimal profitNet = profitResult != null && profitResult != DBNull.Value
						? Convert.ToDecimal(profitResult)
						: 0;

					// Growth is only computed when carry forward is positive, otherwise 0 is
					// shown. For example, carry forward 1000 and capital 1200 give 200 / 1000 *
					// 100 = 20, shown as "20.00%".
					decimal pctGrowth = carryForward > 0 ? (capital - carryForward) / carryForward * 100 : 0;

					// Invariant culture keeps '.' as the decimal separator in the text passed to
					// FormatCurrency, whatever the UI culture.
					Label205.Content = FormatCurrency(carryForward.ToString(CultureInfo.InvariantCulture));
					Label206.Content = FormatCurrency(profitNet.ToString(CultureInfo.InvariantCulture));
					Label207.Content = FormatCurrency(capital.ToString(CultureInfo.InvariantCulture));
					Label208.Content = $"{pctGrowth:F2}%";
				}
				else
				{
					string query = @"SELECT Date, Capital, NetProfit FROM AccountIND WHERE Name = @selectedAccount";
					await FetchAndPopulateData(query, "@selectedAccount", selectedAccount);
					Label204.Content = selectedAccount;

					await using SqliteConnection connection = GlobalDatabase.GetSqLiteConnection();
					connection.Open();

					// Carry Forward — capital of a record for this account where NetProfit is 0
					var carryForwardCmd = new SqliteCommand(
						"SELECT Capital FROM AccountIND WHERE Name = @selectedAccount AND CAST(NetProfit AS REAL) = 0 LIMIT 1",
						connection);
					carryForwardCmd.Parameters.AddWithValue("@selectedAccount", selectedAccount);
					// LIMIT 1 with no ORDER BY takes whichever matching row SQLite returns first.
					var carryForwardResult = carryForwardCmd.ExecuteScalar();
					decimal carryForward = carryForwardResult != null && carryForwardResult != DBNull.Value
						? Convert.ToDecimal(carryForwardResult)
						: 0;

					// Capital — latest capital value
					var capitalCmd = new SqliteCommand(
						$"SELECT Capital FROM AccountIND WHERE Name = @selectedAccount ORDER BY {string.Format(DateOrder, "Date")} DESC, ROWID DESC LIMIT 1",
						connection);
					capitalCmd.Parameters.AddWithValue("@selectedAccount", selectedAccount);
					// Rows on the same date are ordered by ROWID descending, so the most recently
					// inserted of them supplies the capital.
					var capitalResult = capitalCmd.ExecuteScalar();
					decimal capital = capitalResult != null && capitalResult != DBNull.Value
						? Convert.ToDecimal(capitalResult)
						: 0;

					// Profit — total SUM(NetProfit), kept separate from capital
					var profitCmd = new SqliteCommand(
						"SELECT SUM(NetProfit) FROM AccountIND WHERE Name = @selectedAccount",
						connection);
					profitCmd.Parameters.AddWithValue("@selectedAccount", selectedAccount);
					var profitResult = profitCmd.ExecuteScalar();
					decimal profitNet = profitResult != null && profitResult != DBNull.Value
						? Convert.ToDecimal(profitResult)
						: 0;

					decimal pctGrowth = carryForward > 0 ? (capital - carryForward) / carryForward * 100 : 0;

					Label205.Content = FormatCurrency(carryForward.ToString(CultureInfo.InvariantCulture));
					Label206.Content = FormatCurrency(profitNet.ToString(CultureInfo.InvariantCulture));
					Label207.Content = FormatCurrency(capital.ToString(CultureInfo.InvariantCulture));
					Label208.Content = $"{pctGrowth:F2}%";
				}
			}
		}
		catch (Exception ex)
		{
			AppLogger.LogError("Error: ", ex);
		}
	}

	/// <summary>
	/// The caller sets the two extremes. maxLoss is expected to be negative and maxProfit positive.
	/// </summary>
	private sealed class ProfitLossShading
	{
		public double maxProfit;

		public double maxLoss;

		/// <summary>
		/// Each side is split into thirds of its extreme. With maxProfit 300, a value of 150 gives
		/// ratio 0.5, which maps to "Harita". With maxLoss -300, a value of -250 gives ratio 0.83,
		/// which maps to "RaktaGhana". Zero, or an extreme not on the expected side, gives ratio 0
		/// and the lightest key.
		/// </summary>
		public string GetShadeKey(double value)
		{
			if (value == 0d)
			{
				return "HaritaManda";
			}
			double lossRatio;
			if (value > 0d)
			{
				double profitRatio = maxProfit > 0d ? value / maxProfit : 0d;
				if (profitRatio <= 0.3333333333333333)
				{
					return "HaritaManda";
				}
				if (profitRatio <= 0.6666666666666666)
				{
					return "Harita";
				}
				return "HaritaGhana";
			}
			lossRatio = maxLoss < 0d ? Math.Abs(value) / Math.Abs(maxLoss) : 0d;
			if (lossRatio <= 0.3333333333333333)
			{
				return "RaktaManda";
			}
			if (lossRatio <= 0.6666666666666666)
			{
				return "Rakta";
			}
			return "RaktaGhana";
		}

		public void ApplyShade(ChartPoint<double, RoundedRectangleGeometry, LabelGeometry> point)
		{
			// Points with no visual yet, or a NaN value (a gap), are left unpainted.
			if (point.Visual == null || double.IsNaN(point.Coordinate.PrimaryValue))
			{
				return;
			}
			double primaryValue = point.Coordinate.PrimaryValue;
			point.Visual.Fill = GetThemePaint(GetShadeKey(primaryValue));
		}
	}

	/// <summary>
	/// The resource is looked up on the running application. If it is missing, or is not a solid
	/// colour brush, the paint is transparent. A new paint is built on every call.
	/// </summary>
	private static Paint GetThemePaint(string key) =>
		new SolidColorPaint(Application.Current?.FindResource(key) is ISolidColorBrush brush
			? new SKColor(brush.Color.R, brush.Color.G, brush.Color.B, brush.Color.A)
			: SKColors.Transparent);
}
