using Avalonia.Headless.XUnit;
using QuaroDor._01_Classes;
using Xunit;

namespace QuaroDor.Tests;

public class AppStartTests
{
    [AvaloniaFact]
    public void StartCreatesTheDatabaseWithEveryTableTheProgramUses()
    {
        using var connection = GlobalDatabase.GetSqLiteConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('SetUp', 'Image', 'LoginID', " +
            "'Security', 'RememberBiometrics', 'RememberLogin', 'BrokerIND', 'AccountIND', 'Journal', 'Disclaimer', 'Underlying', " +
            "'NiftyChangeOI', 'BankniftyChangeOI', 'FinniftyChangeOI', 'NiftyOptionChain', 'BankniftyOptionChain', " +
            "'FinniftyOptionChain', 'NiftyBarChart', 'BankniftyBarChart', 'FinniftyBarChart')";
        Assert.Equal(20L, command.ExecuteScalar());
        Assert.StartsWith(TestApp.Home, GlobalDatabase.SqLitePath);
    }
}
