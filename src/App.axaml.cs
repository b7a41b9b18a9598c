using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;

namespace QuaroDor;

public partial class App : Application
{
    /// <summary>
    /// Raised after each option-chain refresh cycle, on a thread-pool thread.
    /// </summary>
    public static event EventHandler? OptionChainCycleCompleted;

    public static NotificationService NotificationService { get; } = new();

    private static Task? _optionChainStart;
    private static OptionChainScheduler? _optionChainScheduler;

    /// <summary>
    /// For a user who is in: loads this week's expiry dates, which the strategy views read as they load,
    /// then opens the main window.
    /// </summary>
    public static async Task OpenMainWindowAsync()
    {
        await ExpiryFetch.InitializeExpiryDatesAsync();
        new W050000Main().Show();
    }

    /// <summary>
    /// Starts the option-chain refresh from the main window, once the expiry dates are loaded (once per run).
    /// </summary>
    public static Task StartOptionChainRefreshAsync() => _optionChainStart ??= StartOptionChainSchedulerAsync();

    private static Task StartOptionChainSchedulerAsync()
    {
        _optionChainScheduler = new OptionChainScheduler(
            [new NiftyOptionChain(), new BankniftyOptionChain(), new FinniftyOptionChain(), new EquityPerformance()]);
        _optionChainScheduler.CycleCompleted += (sender, e) => OptionChainCycleCompleted?.Invoke(sender, e);
        return Task.CompletedTask;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Styles.Add(AppStyles.Load());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        GlobalVariables.InitializeVariables(Assembly.GetExecutingAssembly());
        GlobalDatabase.EnsureSchema();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = OpenFirstWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The setup wizard, with the version window over it, until the wizard has stored what the login needs
    /// (the user ID and the security question); the login after that.
    /// </summary>
    public static Window OpenFirstWindow()
    {
        using var connection = GlobalDatabase.GetSqLiteConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT EXISTS (SELECT 1 FROM LoginID) AND EXISTS (SELECT 1 FROM Security)";
        if ((long)command.ExecuteScalar()! > 0)
        {
            var login = new W040000Login();
            login.Show();
            return login;
        }

        var setup = new W030000Setup();
        setup.Show();
        new W010100VersionUpdate().Show(setup);
        return setup;
    }

    public static class GlobalVariables
    {
        // Identity and membership
        public static string? DbFullName, Dbmimenexid;
        public static string FirstName = string.Empty;
        public static DateTime? MembershipDate;
        // App version
        public static DateTime LastUpdate;
        public static Version? Version;
        // Calendar, market state, configuration
        public static string ApiUrl = string.Empty, HintsCollectionName = string.Empty, Market = string.Empty;
        public static DateTime Todaydate, Yesterdaydate;
        // Expiries (set by ExpiryFetch)
        public static string Bankniftyexpiry = string.Empty, Bankniftyexpirytext = string.Empty, Finniftyexpiry = string.Empty, Finniftyexpirytext = string.Empty, Niftyexpiry = string.Empty, Niftyexpirytext = string.Empty;
        // Option-chain and market data
        public static string BankNiftyOptionsDataPath = string.Empty, BankNiftyOptionsDatabase = string.Empty, BankniftySentiment = string.Empty, EquityExecutionTime = string.Empty, FinniftySentiment = string.Empty, Hereafterpts = string.Empty, NiftyOptionsDataPath = string.Empty, NiftyOptionsDatabase = string.Empty, NiftySentiment = string.Empty;
        public static int BankniftyLowerBound, BankniftyUpperBound, Distribution, FinniftyLowerBound, FinniftyUpperBound, NiftyLowerBound, NiftyUpperBound, OiTable;
        public static decimal LatestBankNiftyUnderlyingValue, LatestNiftyUnderlyingValue;
        // Journal
        public static double Brokerage, EntryPrice, ExitPrice, NetProfit, Quantity, TotalProfit;
        public static decimal Gross;
        public static DateTime WeekCommencingDate;
        // Highway strategy
        public static double HighwayCeEntry, HighwayCeHigh, HighwayCeSl, HighwayCeTarget, HighwayPeEntry, HighwayPeHigh, HighwayPeSl, HighwayPeTarget;
        // Perimeter strategy
        public static string PerimeterDirection = string.Empty, PerimeterTrade = string.Empty;
        public static double PerimeterStrike, PerimeterYesClose, PerimeterYesHigh, PerimeterYesLow, PerimeterYesOpen;
        // Boundary strategy
        public static double BoundaryCeEntry, BoundaryCeStrike, BoundaryCeTarget1, BoundaryPeEntry, BoundaryPeStrike, BoundaryPeTarget1, BoundaryStopLoss, BoundaryYesClose, BoundaryYesHigh, BoundaryYesLow, BoundaryYesOpen;
        // Hindsight strategy
        public static double Hindsight1515Close, Hindsight1515High, Hindsight1515Low, Hindsight1515Open, Hindsight915Close, Hindsight915High, Hindsight915Low, Hindsight915Open, Hindsight930Close, Hindsight930High, Hindsight930Low, Hindsight930Open, HindsightCeStrike, HindsightPeStrike, HindsightTodayHigh, HindsightTodayLow;
        public static string HindsightTrade = string.Empty;
        // Portal strategy
        public static double PortalCe, PortalCond1, PortalCond2, PortalPe, PortalPreOpen, PortalYesClose, PortalYesHigh, PortalYesLow, PortalYesOpen;
        public static string PortalStatus = string.Empty;
        // Insider strategy
        public static double Insider915Close, Insider915High, Insider915Low, Insider920Close, Insider920High, Insider920Low, Insider920Open, Insider925Close, Insider925High, Insider925Low, Insider925Open, Insider930Close, Insider930High, Insider930Low, Insider930Open, InsiderCe, InsiderPe;
        public static double? Insider915Open;
        public static int InsiderCond1, InsiderCond2, InsiderCond3, InsiderScore;
        public static string InsiderTrade = string.Empty;
        // Space strategy
        public static double SpaceCe, SpaceMark, SpacePe;
        // Gate strategy
        public static double GateClose, GateHigh, GateIr, GateIrClose, GateIrHigh, GateIrLow, GateIrOpen, GateLow, GateOpen;
        public static bool GateCondition;
        public static string GateDirection = string.Empty;
        public static int GateStrikePrice;
        // Border strategy
        public static double Border3CeStrike, Border3PeStrike, Border9158Ema, Border915Close, Border915High, Border915Low, Border915Open, Border9308Ema, Border930Close, Border930High, Border930Low, Border930Open, BorderStrike, BorderTrade;
        public static string BorderCondition = string.Empty;
        // Slope strategy
        public static double LowestLow, Slope100, SlopeEntry, SlopeHigh, SlopeStrike, SlopeTarget1, SlopeTarget2;
        // Hereafter strategy
        public static string? HereafterDirection, HereafterOi, HereafterPcr, HereafterSignal;
        public static double HereafterHa, HereafterNormal;
        public static string HereafterTrade = string.Empty;

        /// <summary>
        /// Sets what nothing else sets: version and build date, today and the previous trading day,
        /// whether the market trades today, and the MongoDB collection of strategy hints.
        /// </summary>
        public static void InitializeVariables(Assembly assembly)
        {
            Version = assembly.GetName().Version;
            LastUpdate = File.Exists(assembly.Location) ? File.GetLastWriteTime(assembly.Location) : DateTime.Today;
            Todaydate = DateTime.Today;
            Yesterdaydate = Todaydate.AddDays(-1);
            while (!IsTradingDay(Yesterdaydate))
                Yesterdaydate = Yesterdaydate.AddDays(-1);
            Market = IsTradingDay(Todaydate) ? "Open" : "Closed";
            HintsCollectionName = "Hints";
        }

        /// <summary>
        /// A HolidayList entry decides the day (a full holiday or a special session); otherwise
        /// weekdays trade and weekends don't.
        /// </summary>
        private static bool IsTradingDay(DateTime day) =>
            HolidayList.Entries.TryGetValue(DateOnly.FromDateTime(day), out var window)
                ? window.Start is not null && window.End is not null
                : day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
    }
}
