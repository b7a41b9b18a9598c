using Avalonia;
using Avalonia.Headless;
using QuaroDor;

[assembly: AvaloniaTestApplication(typeof(QuaroDor.Tests.TestApp))]

namespace QuaroDor.Tests;

/// <summary>
/// Starts the program's own App headless, with its SQLite file in a fresh folder.
/// </summary>
public static class TestApp
{
    public static string Home { get; } = Directory.CreateTempSubdirectory("quarodor-tests").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("QUARODOR_HOME", Home);
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
