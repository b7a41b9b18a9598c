using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using MongoStandIn;
using NseStandIn;
using QuaroDor;
using QuaroDor._01_Classes;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(QuaroDor.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// One Application and dispatcher for the run: rebuilding them before each test races the program's background work
// (hints listener, timers) posting to the dispatcher, which left later tests without fonts or a UI thread.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace QuaroDor.Tests;

/// <summary>
/// Starts the program's own App headless, with its SQLite file in a fresh folder and its settings
/// pointing at the MongoDB and NSE stand-ins, started here on free ports.
/// </summary>
public static class TestApp
{
    public static string Home { get; } = Directory.CreateTempSubdirectory("quarodor-tests").FullName;
    public static string MongoData { get; } = Path.Combine(Home, "mongo");
    public static string NseData { get; } = Path.Combine(Home, "nse");
    public static MongoStandInServer Mongo { get; private set; } = new(MongoData);
    public static int MongoPort { get; private set; }
    public static NseStandInServer Nse { get; } = new(NseData);

    /// <summary>Windows open now, newest last.</summary>
    public static List<Window> OpenWindows { get; } = new();

    /// <summary>Stops the MongoDB stand-in until the returned object is disposed.</summary>
    public static IDisposable MongoDown()
    {
        Mongo.Stop();
        return new Restart();
    }

    private sealed class Restart : IDisposable
    {
        public void Dispose()
        {
            Mongo = new MongoStandInServer(MongoData);
            Mongo.Start(MongoPort);
        }
    }

    /// <summary>Held: opening the main window starts no option-chain refresh, as if one already ran.</summary>
    public static void HoldOptionChainRefresh(bool held) =>
        typeof(App).GetField("_optionChainStart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, held ? Task.CompletedTask : null);

    public static AppBuilder BuildAvaloniaApp()
    {
        Directory.CreateDirectory(Path.Combine(NseData, "option-chain"));
        Directory.CreateDirectory(Path.Combine(NseData, "indices"));
        Environment.SetEnvironmentVariable("QUARODOR_HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "config")).FullName);
        MongoPort = Mongo.Start();
        Environment.SetEnvironmentVariable("QUARODOR_MONGO", $"mongodb://127.0.0.1:{MongoPort}/?serverSelectionTimeoutMS=2000");
        Environment.SetEnvironmentVariable("QUARODOR_NSE", $"http://127.0.0.1:{Nse.Start()}");
        // The program's own option-chain refresh (expiry dates, then the loaders at start and every market minute)
        // writes into the tables and files that tests fill; it runs only in the test that checks it.
        HoldOptionChainRefresh(true);
        // A test closes a window at once; the program never closes its windows while their views still have work
        // posted (Resurrect's cursor), so that work runs before the window goes.
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) =>
        {
            OpenWindows.Add((Window)s!);
            ((Window)s!).Closing += (_, _) => Dispatcher.UIThread.RunJobs();
        });
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (s, _) => OpenWindows.Remove((Window)s!));
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

/// <summary>
/// What a user does: click, wait for the program, read the database.
/// </summary>
public static class Ui
{
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Press(Control control) =>
        control.RaiseEvent(new PointerPressedEventArgs(control, new Pointer(0, PointerType.Mouse, true), control, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));

    public static async Task Until(Func<bool> condition, int timeoutMs = 8000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The program did not get there in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>The main window, once its Loaded handler has shown the Dashboard.</summary>
    public static async Task<QuaroDor._02_Views.W050000Main> OpenMainAsync()
    {
        var main = new QuaroDor._02_Views.W050000Main();
        main.Show();
        await Until(() => main.IsLoaded);
        await Task.Delay(200);
        return main;
    }

    public static T Open<T>() where T : Window => TestApp.OpenWindows.OfType<T>().Last();

    public static string? LastMessage() =>
        TestApp.OpenWindows.OfType<QuaroDor._02_Views.W060000MessageBox>().LastOrDefault()?.FindControl<TextBlock>("TextBlock01")?.Text;

    public static void CloseAll()
    {
        foreach (var window in TestApp.OpenWindows.ToList()) window.Close();
    }

    public static object? Sql(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = GlobalDatabase.GetSqLiteConnection();
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command.ExecuteScalar();
    }

    /// <summary>Empties every table the start windows use.</summary>
    public static void ClearUser()
    {
        foreach (var table in new[] { "SetUp", "Image", "LoginID", "Security", "RememberBiometrics", "RememberLogin", "BrokerIND", "AccountIND" })
            Sql($"DELETE FROM {table}");
    }

    /// <summary>A user as the setup wizard leaves one.</summary>
    public static void StoreUser(string fullName = "Asha Rao", string id = "MX1001", string login = "asha", string password = "pass1")
    {
        ClearUser();
        Sql("INSERT INTO SetUp (FullName, MimenexID) VALUES (@n, @i)", ("@n", fullName), ("@i", id));
        Sql("INSERT INTO LoginID (Login, Password) VALUES (@l, @p)", ("@l", login), ("@p", password));
        Sql("INSERT INTO Security (Question, Answer) VALUES ('Name of your First Pet?', 'Bruno')");
        Sql("INSERT INTO BrokerIND (Name, Capital) VALUES ('Zerodha', 100000)");
    }
}
