/*
 * Shows a market-performance page with two parts: sector tiles coloured by each index's percentage
 * change, and a detail area listing the five largest rises and falls among the clicked sector's
 * stocks. Both parts read equityperformance.json from the user's application-data folder. Each
 * time App.OptionChainCycleCompleted fires, RefreshAllAsync runs on the UI thread. It stamps the
 * time, reloads the tiles, then reloads the selected sector's movers. That order matters because
 * the tile load rebuilds _sectorRanks, which PrabalEngine uses to score each mover. Images switch
 * views through the host passed to SetHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050200Performance : UserControl
{
    /// <summary>
    /// One clickable sector tile. Key is both the JSON root property and the label's Tag that
    /// clicks are matched on. The five index tiles leave Distribution at its default 0 and have no
    /// distribution button.
    /// </summary>
    private sealed class SectorSelection
    {
        public string Key { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public Label Label { get; init; } = null!;
        public int Distribution { get; init; }
        public bool HasDistributionImage { get; init; }
    }

    /// <summary>
    /// A per-load snapshot of one tile's change. It is matched back to a SectorSelection by
    /// DisplayName, not Key, so the names passed to GetSectorInfo must equal the constructor's
    /// DisplayName values.
    /// </summary>
    private sealed class SectorInfo
    {
        public string Name { get; init; } = string.Empty;
        public double PChange { get; init; }
        public Label Label { get; init; } = null!;
    }

    /// <summary>
    /// The seven labels that make up one gainer or loser row; PopulateRows writes all of them
    /// together.
    /// </summary>
    private sealed class TopMoverRow
    {
        public Label Symbol { get; init; } = null!;
        public Label Ltp { get; init; } = null!;
        public Label Change { get; init; } = null!;
        public Label Volume { get; init; } = null!;
        public Label DayHigh { get; init; } = null!;
        public Label DayLow { get; init; } = null!;
        public Label Prabal { get; init; } = null!;
    }

    /// <summary>
    /// Built once in the constructor; list order plays no part in ranking or colouring.
    /// </summary>
    private readonly List<SectorSelection> _sectorSelections;
    private readonly List<TopMoverRow> _gainerRows;
    private readonly List<TopMoverRow> _loserRows;
    /// <summary>
    /// Ticks once a second only between Loaded and Unloaded, driving the "Next update in"
    /// countdown.
    /// </summary>
    private readonly DispatcherTimer _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Maps a sector Key to rank 1..n, with rises first, then unchanged, then falls. It is rebuilt
    /// on each tile load, so it stays empty until the first successful load, and lookups then
    /// default to 0.
    /// </summary>
    private readonly Dictionary<string, int> _sectorRanks = new();
    /// <summary>
    /// Null until SetHost is called; image navigation does nothing while it is null.
    /// </summary>
    private W050000Main? _host;
    /// <summary>
    /// Remembered so that each refresh re-selects the same sector and reloads its movers.
    /// </summary>
    private SectorSelection? _selectedSector;

    public void SetHost(W050000Main host) => _host = host;

    public W050200Performance()
    {
        InitializeComponent();
        // Only these navigation images get the hover zoom; the arguments are passed to ZoomHelper
        // as they stand.
        ZoomHelper.AttachZoomEffect(Image01, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image03, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image04, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image05, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image06, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image07, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image08, 1.2, 150);
        ZoomHelper.AttachZoomEffect(Image09, 1.2, 150);

        // Each Key must equal the Tag of its label in the markup, because
        // SectorLabel_OnPointerPressed finds the tile through the Tag.
        _sectorSelections = new List<SectorSelection>
        {
            new() { Key = "NIFTY50",  DisplayName = "Nifty 50",  Label = Label02, HasDistributionImage = false },
            new() { Key = "NIFTYSMALLCAP50",  DisplayName = "Smallcap 50",  Label = Label03, HasDistributionImage = false },
            new() { Key = "NIFTYMIDCAP50",  DisplayName = "Midcap 50",  Label = Label04, HasDistributionImage = false },
            new() { Key = "NIFTYLARGECAP50",  DisplayName = "Largecap 50",  Label = Label05, HasDistributionImage = false },
            new() { Key = "NIFTYNEXT50",  DisplayName = "Next 50",  Label = Label06, HasDistributionImage = false },

            new() { Key = "AUTO",     DisplayName = "Auto",     Label = Label07, Distribution = 1,  HasDistributionImage = true },
            new() { Key = "BANK",     DisplayName = "Bank",     Label = Label08, Distribution = 2,  HasDistributionImage = true },
            new() { Key = "CEMENT",   DisplayName = "Cement",   Label = Label09, Distribution = 3,  HasDistributionImage = true },
            new() { Key = "CHEMICAL", DisplayName = "Chemical", Label = Label10, Distribution = 4,  HasDistributionImage = true },
            new() { Key = "CONSUMER", DisplayName = "Consumer", Label = Label11, Distribution = 5,  HasDistributionImage = true },
            new() { Key = "FINANCIAL",  DisplayName = "Financial",  Label = Label12, Distribution = 6,  HasDistributionImage = true },
            new() { Key = "FMCG",     DisplayName = "FMCG",     Label = Label13, Distribution = 7,  HasDistributionImage = true },
            new() { Key = "HEALTHCARE", DisplayName = "Healthcare", Label = Label14, Distribution = 8,  HasDistributionImage = true },
            new() { Key = "IT",       DisplayName = "IT",       Label = Label15, Distribution = 9,  HasDistributionImage = true },
            new() { Key = "MEDIA",    DisplayName = "Media",    Label = Label16, Distribution = 10, HasDistributionImage = true },
            new() { Key = "METAL",    DisplayName = "Metal",    Label = Label17, Distribution = 11, HasDistributionImage = true },
            new() { Key = "OILGAS",   DisplayName = "Oil / Gas",  Label = Label18, Distribution = 12, HasDistributionImage = true },
            new() { Key = "PHARMA",   DisplayName = "Pharma",   Label = Label19, Distribution = 13, HasDistributionImage = true },
            new() { Key = "PRIVATEBANK",  DisplayName = "Private",  Label = Label20, Distribution = 14, HasDistributionImage = true },
            new() { Key = "PSUBANK",  DisplayName = "PSU",  Label = Label21, Distribution = 15, HasDistributionImage = true },
            new() { Key = "REALTY",   DisplayName = "Realty",   Label = Label22, Distribution = 16, HasDistributionImage = true },
        };

        // Five rows per side, so PopulateRows shows at most five gainers and five losers.
        _gainerRows = new List<TopMoverRow>
        {
            new() { Symbol = Label30, Ltp = Label31, Change = Label32, Volume = Label33, DayHigh = Label34, DayLow = Label35, Prabal = Label36 },
            new() { Symbol = Label37, Ltp = Label38, Change = Label39, Volume = Label40, DayHigh = Label41, DayLow = Label42, Prabal = Label43 },
            new() { Symbol = Label44, Ltp = Label45, Change = Label46, Volume = Label47, DayHigh = Label48, DayLow = Label49, Prabal = Label50 },
            new() { Symbol = Label51, Ltp = Label52, Change = Label53, Volume = Label54, DayHigh = Label55, DayLow = Label56, Prabal = Label57 },
            new() { Symbol = Label58, Ltp = Label59, Change = Label60, Volume = Label61, DayHigh = Label62, DayLow = Label63, Prabal = Label64 },
        };

        _loserRows = new List<TopMoverRow>
        {
            new() { Symbol = Label72, Ltp = Label73, Change = Label74, Volume = Label75, DayHigh = Label76, DayLow = Label77, Prabal = Label78 },
            new() { Symbol = Label79, Ltp = Label80, Change = Label81, Volume = Label82, DayHigh = Label83, DayLow = Label84, Prabal = Label85 },
            new() { Symbol = Label86, Ltp = Label87, Change = Label88, Volume = Label89, DayHigh = Label90, DayLow = Label91, Prabal = Label92 },
            new() { Symbol = Label93, Ltp = Label94, Change = Label95, Volume = Label96, DayHigh = Label97, DayLow = Label98, Prabal = Label99 },
            new() { Symbol = Label100, Ltp = Label101, Change = Label102, Volume = Label103, DayHigh = Label104, DayLow = Label105, Prabal = Label106 },
        };
    }

    /// <summary>
    /// Uses Indian units: crore is 10,000,000 and lakh is 100,000. For example, 12,345,678 gives
    /// "12.35Cr"? No: 12,345,678 / 10,000,000 is 1.23, giving "1.23Cr"; 250,000 gives "2.50L";
    /// 4,500 gives "4.5K"; 999 stays "999". Zero and negative values fall through to a plain
    /// ToString.
    /// </summary>
    private static string FormatVolume(long volume)
    {
        if (volume >= 10000000) return $"{volume / 10000000.0:F2}Cr";
        if (volume >= 100000) return $"{volume / 100000.0:F2}L";
        if (volume >= 1000) return $"{volume / 1000.0:F1}K";
        return volume.ToString();
    }

    private void Control_OnLoaded(object? sender, RoutedEventArgs e)
    {
        // The format gives day, full month name and a two-digit year.
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        // Paired with the removals in Control_OnUnloaded, so the handler and the timer stay
        // attached only while the control is in the tree.
        App.OptionChainCycleCompleted += OnOptionChainCycleCompleted;
        _countdownTimer.Tick += CountdownTimer_OnTick;
        // Called once before Start so the label has text during the first second, before any Tick.
        UpdateCountdownLabel();
        _countdownTimer.Start();
    }

    /// <summary>
    /// Public entry point for the host. It hides the detail area and the label range 23 to 106 (the
    /// reverse of the call in SelectSectorAsync) and then refreshes. If a sector was already
    /// selected, RefreshAllAsync re-selects it, so the detail area is shown again at the end.
    /// </summary>
    public async Task TriggerDataLoadAsync()
    {
        Separator01.IsVisible = false;
        Separator02.IsVisible = false;
        Button01.IsVisible = false;
        VisibilityToggler.ToggleControlsVisibility(this, "Label", 23, 106, false);

        await RefreshAllAsync();
    }

    private void Control_OnUnloaded(object? sender, RoutedEventArgs e)
    {
        App.OptionChainCycleCompleted -= OnOptionChainCycleCompleted;
        _countdownTimer.Stop();
        _countdownTimer.Tick -= CountdownTimer_OnTick;
    }

    /// <summary>
    /// Rebuilds the tile colours and _sectorRanks from the file. If the file is absent, it returns
    /// without changing either, so earlier tiles and ranks remain. Any parse or UI error is logged,
    /// not thrown.
    /// </summary>
    private async Task LoadSectorPerformanceAsync()
    {
        try
        {
            string jsonPath = System.IO.Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
               "QuataVel",
               "Mimenex",
               "JSON",
               "equityperformance.json");

            if (!System.IO.File.Exists(jsonPath)) return;

            string json = await System.IO.File.ReadAllTextAsync(jsonPath);
            // The JsonDocument is disposed when the method ends; no element taken from it is kept
            // beyond that.
            using var doc = JsonDocument.Parse(json);

            // GetSectorInfo never throws. A sector whose data is missing or malformed comes back
            // with 0 and so falls into the unchanged group below.
            var sectorData = new List<SectorInfo>
            {
                GetSectorInfo(doc, "NIFTY50", Label02, "Nifty 50"),
                GetSectorInfo(doc, "NIFTYSMALLCAP50", Label03, "Smallcap 50"),
                GetSectorInfo(doc, "NIFTYMIDCAP50", Label04, "Midcap 50"),
                GetSectorInfo(doc, "NIFTYLARGECAP50", Label05, "Largecap 50"),
                GetSectorInfo(doc, "NIFTYNEXT50", Label06, "Next 50"),

                GetSectorInfo(doc, "AUTO", Label07, "Auto"),
                GetSectorInfo(doc, "BANK", Label08, "Bank"),
                GetSectorInfo(doc, "CEMENT", Label09, "Cement"),
                GetSectorInfo(doc, "CHEMICAL", Label10, "Chemical"),
                GetSectorInfo(doc, "CONSUMER", Label11, "Consumer"),
                GetSectorInfo(doc, "FINANCIAL", Label12, "Financial"),
                GetSectorInfo(doc, "FMCG", Label13, "FMCG"),
                GetSectorInfo(doc, "HEALTHCARE", Label14, "Healthcare"),
                GetSectorInfo(doc, "IT", Label15, "IT"),
                GetSectorInfo(doc, "MEDIA", Label16, "Media"),
                GetSectorInfo(doc, "METAL", Label17, "Metal"),
                GetSectorInfo(doc, "OILGAS", Label18, "Oil / Gas"),
                GetSectorInfo(doc, "PHARMA", Label19, "Pharma"),
                GetSectorInfo(doc, "PRIVATEBANK", Label20, "Private"),
                GetSectorInfo(doc, "PSUBANK", Label21, "PSU"),
                GetSectorInfo(doc, "REALTY", Label22, "Realty"),
            };

            // Rises are sorted largest first, so index 0 is the strongest tile; falls are sorted
            // most negative first, so index 0 is the deepest fall.
            var positiveSectors = sectorData
                .Where(x => x.PChange > 0)
                .OrderByDescending(x => x.PChange)
                .ToList();

            var negativeSectors = sectorData
                .Where(x => x.PChange < 0)
                .OrderBy(x => x.PChange)
                .ToList();

            var neutralSectors = sectorData
                .Where(x => x.PChange == 0)
                .ToList();

            // Cleared before re-ranking so that no rank from the previous load survives. Example
            // with changes +2, +1, 0, -3, -1: +2 gets 1, +1 gets 2, 0 gets 3, -3 gets 4 and -1
            // gets 5.
            _sectorRanks.Clear();

            int rank = 1;

            foreach (var sector in positiveSectors)
            {
                // A tile whose display name matches no SectorSelection gets no rank and so scores
                // its stocks with rank 0.
                var selection = _sectorSelections.FirstOrDefault(x => x.DisplayName == sector.Name);
                if (selection != null)
                {
                    _sectorRanks[selection.Key] = rank++;
                }
            }

            foreach (var sector in neutralSectors)
            {
                var selection = _sectorSelections.FirstOrDefault(x => x.DisplayName == sector.Name);
                if (selection != null)
                {
                    _sectorRanks[selection.Key] = rank++;
                }
            }

            foreach (var sector in negativeSectors)
            {
                var selection = _sectorSelections.FirstOrDefault(x => x.DisplayName == sector.Name);
                if (selection != null)
                {
                    _sectorRanks[selection.Key] = rank++;
                }
            }

            // Colours depend on the position i within the rises, not on the size of the change.
            for (int i = 0; i < positiveSectors.Count; i++)
            {
                var sector = positiveSectors[i];

                sector.Label.Content = $"{sector.Name} ▲ {sector.PChange:F2}%";
                sector.Label.Background = GetPositiveBackground(i, positiveSectors.Count);
                sector.Label.Foreground = GetPositiveForeground(i, positiveSectors.Count);
            }

            for (int i = 0; i < negativeSectors.Count; i++)
            {
                var sector = negativeSectors[i];

                // Math.Abs is applied because the ▼ arrow already shows the sign.
                sector.Label.Content = $"{sector.Name} ▼ {Math.Abs(sector.PChange):F2}%";
                sector.Label.Background = GetNegativeBackground(i, negativeSectors.Count);
                sector.Label.Foreground = GetNegativeForeground(i, negativeSectors.Count);
            }

            foreach (var sector in neutralSectors)
            {
                sector.Label.Content = $"{sector.Name} 0.00%";
                // Unchanged tiles, including those whose data failed to read, use fixed brushes
                // and no ranking colour.
                sector.Label.Background = (IBrush)Avalonia.Application.Current!.Resources["Samya"]!;
                sector.Label.Foreground = (IBrush)Avalonia.Application.Current!.Resources["HaritaGhana"]!;
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Unable to load Equity Performance.", ex);
        }
    }

    /// <summary>
    /// Reads root[jsonKey].data.data[0].pChange, the index's own entry. A missing property, an
    /// empty array or a non-numeric value throws inside the try, and that case returns 0.
    /// </summary>
    private SectorInfo GetSectorInfo(JsonDocument doc, string jsonKey, Label label, string displayName)
    {
        try
        {
            double pchange = doc.RootElement
                .GetProperty(jsonKey)
                .GetProperty("data")
                .GetProperty("data")[0]
                .GetProperty("pChange")
                .GetDouble();

            return new SectorInfo
            {
                Name = displayName,
                PChange = pchange,
                Label = label
            };
        }
        catch
        {
            return new SectorInfo
            {
                Name = displayName,
                PChange = 0,
                Label = label
            };
        }
    }

    /// <summary>
    /// Splits the rises into thirds by position. third is ceil(total/3) with a minimum of 1. With
    /// total 7, third is 3: positions 0 to 2 get HaritaGhana, 3 to 5 get Harita and 6 gets
    /// HaritaManda. With total 2, third is 1: position 0 gets HaritaGhana, position 1 gets Harita,
    /// and no tile is light.
    /// </summary>
    private IBrush GetPositiveBackground(int rank, int total)
    {
        int third = Math.Max(1, (int)Math.Ceiling(total / 3.0));

        if (rank < third) return (IBrush)Avalonia.Application.Current!.Resources["HaritaGhana"]!;
        if (rank < third * 2) return (IBrush)Avalonia.Application.Current!.Resources["Harita"]!;
        return (IBrush)Avalonia.Application.Current!.Resources["HaritaManda"]!;
    }

    /// <summary>
    /// Same thirds rule as GetPositiveBackground, applied to falls ordered deepest first.
    /// </summary>
    private IBrush GetNegativeBackground(int rank, int total)
    {
        int third = Math.Max(1, (int)Math.Ceiling(total / 3.0));

        if (rank < third) return (IBrush)Avalonia.Application.Current!.Resources["RaktaGhana"]!;
        if (rank < third * 2) return (IBrush)Avalonia.Application.Current!.Resources["Rakta"]!;
        return (IBrush)Avalonia.Application.Current!.Resources["RaktaManda"]!;
    }

    /// <summary>
    /// Uses the same thirds as the background. The top two thirds share Rajat text, and only the
    /// last third, on the lightest background, switches to HaritaGhana.
    /// </summary>
    private IBrush GetPositiveForeground(int rank, int total)
    {
        int third = Math.Max(1, (int)Math.Ceiling(total / 3.0));

        if (rank < third) return (IBrush)Avalonia.Application.Current!.Resources["Rajat"]!;
        if (rank < third * 2) return (IBrush)Avalonia.Application.Current!.Resources["Rajat"]!;
        return (IBrush)Avalonia.Application.Current!.Resources["HaritaGhana"]!;
    }

    /// <summary>
    /// Mirror of GetPositiveForeground: Rajat for the first two thirds, RaktaGhana for the last.
    /// </summary>
    private IBrush GetNegativeForeground(int rank, int total)
    {
        int third = Math.Max(1, (int)Math.Ceiling(total / 3.0));

        if (rank < third) return (IBrush)Avalonia.Application.Current!.Resources["Rajat"]!;
        if (rank < third * 2) return (IBrush)Avalonia.Application.Current!.Resources["Rajat"]!;
        return (IBrush)Avalonia.Application.Current!.Resources["RaktaGhana"]!;
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the refresh is moved to the dispatcher.
    /// Nothing awaits the returned operation, so errors are caught and logged inside the lambda.
    /// </summary>
    private void OnOptionChainCycleCompleted(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                await RefreshAllAsync();
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Error during auto-refresh", ex);
            }
        });
    }

    private void CountdownTimer_OnTick(object? sender, EventArgs e)
    {
        UpdateCountdownLabel();
    }

    /// <summary>
    /// Counts down to the next whole minute. At second 45 it shows "15s"; at second 0 it shows
    /// "60s", so the range is 1 to 60. When OptionChainScheduler reports the market closed, a fixed
    /// message replaces the count.
    /// </summary>
    private void UpdateCountdownLabel()
    {
        DateTime now = DateTime.Now;

        if (!OptionChainScheduler.IsMarketOpen(now))
        {
            Label108.Content = "Market closed. Next update at 09:10 am";
            return;
        }

        int secsUntilNextMinute = 60 - now.Second;

        Label108.Content = $"Next update in {secsUntilNextMinute}s";
    }

    /// <summary>
    /// The time is stamped before loading, so it marks when the refresh started even if the file is
    /// absent or loading fails. The tiles must load before SelectSectorAsync so that the movers are
    /// scored with the new ranks.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        App.GlobalVariables.EquityExecutionTime = DateTime.Now.ToString("HH:mm:ss");
        Label107.Content = "Data updated at : " + App.GlobalVariables.EquityExecutionTime;
        await LoadSectorPerformanceAsync();

        if (_selectedSector != null)
        {
            await SelectSectorAsync(_selectedSector);
        }
    }

    /// <summary>
    /// This is an async void event handler with no caller to observe failures, so every exception
    /// is logged here. A label without a Tag, or with a Tag that matches no Key, is ignored.
    /// </summary>
    private async void SectorLabel_OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        try
        {
            if (sender is not Label label) return;

            string key = label.Tag?.ToString() ?? "";
            var sector = _sectorSelections.FirstOrDefault(x => x.Key == key);
            if (sector == null) return;

            await SelectSectorAsync(sector);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error in Label pointer", ex);
        }
    }

    /// <summary>
    /// Shared by clicks and by refresh. It clears the border on every tile, then marks only the
    /// chosen one with a 1-pixel Svarna border, so exactly one tile is outlined.
    /// </summary>
    private async Task SelectSectorAsync(SectorSelection sector)
    {
        foreach (var item in _sectorSelections)
        {
            item.Label.BorderThickness = new Avalonia.Thickness(0);
        }

        sector.Label.BorderBrush = (IBrush)Avalonia.Application.Current!.Resources["Svarna"]!;
        sector.Label.BorderThickness = new Avalonia.Thickness(1);
        _selectedSector = sector;

        Separator01.IsVisible = true;
        Separator02.IsVisible = true;
        VisibilityToggler.ToggleControlsVisibility(this, "Label", 23, 106, true);
        // Only the sector tiles with a distribution image get the button; for the five index tiles
        // it stays hidden.
        Button01.IsVisible = sector.HasDistributionImage;
        Button01.Content = sector.DisplayName;

        // Set on every selection, including to 0 for the index tiles, before the button can open
        // the distribution window.
        App.GlobalVariables.Distribution = sector.Distribution;

        await LoadTopMoversAsync(sector);
    }

    /// <summary>
    /// The sector's constituents come from the same file the tiles read: root[key].data.data, whose
    /// first entry is the index itself (the tile's figure) and the rest its stocks. Each stock is
    /// scored by PrabalEngine with the sector's rank; the five largest rises and the five largest
    /// falls fill the rows.
    /// </summary>
    private async Task LoadTopMoversAsync(SectorSelection sector)
    {
        try
        {
            string jsonPath = System.IO.Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
               "QuataVel",
               "Mimenex",
               "JSON",
               "equityperformance.json");

            // If the file or the sector's key is absent, the list stays empty and PopulateRows
            // clears all ten rows.
            var stocks = new List<TopMover>();

            if (System.IO.File.Exists(jsonPath))
            {
                using var doc = JsonDocument.Parse(await System.IO.File.ReadAllTextAsync(jsonPath));

                if (doc.RootElement.TryGetProperty(sector.Key, out var body))
                {
                    // Skip(1) drops the index's own entry. A missing "data" property throws here
                    // and is caught below, leaving the rows as they were.
                    foreach (var item in body.GetProperty("data").GetProperty("data").EnumerateArray().Skip(1))
                    {
                        var stock = new TopMover
                        {
                            Symbol = item.TryGetProperty("symbol", out var symbol) ? symbol.ToString() : "",
                            Ltp = GetDecimal(item, "lastPrice"),
                            PChange = GetDecimal(item, "pChange"),
                            Volume = (long)GetDecimal(item, "totalTradedVolume"),
                            DayHigh = GetDecimal(item, "dayHigh"),
                            DayLow = GetDecimal(item, "dayLow"),
                            PreviousClose = GetDecimal(item, "previousClose"),
                            YearHigh = GetDecimal(item, "yearHigh"),
                            YearLow = GetDecimal(item, "yearLow"),
                            NearWkh = GetDecimal(item, "nearWKH"),
                            NearWkl = GetDecimal(item, "nearWKL"),
                            PerChange30D = GetDecimal(item, "perChange30d"),
                        };
                        // GetValueOrDefault passes rank 0 when the sector has not been ranked, for
                        // example before the first successful tile load.
                        stock.Prabal = PrabalEngine.Calculate(stock, _sectorRanks.GetValueOrDefault(sector.Key)).Score;
                        stocks.Add(stock);
                    }
                }
            }

            // A change of exactly 0 counts as a gainer, as in PrabalEngine and PopulateRows.
            PopulateRows(_gainerRows, stocks.Where(x => x.PChange >= 0).OrderByDescending(x => x.PChange).ToList());
            // The two filters split the list at zero with no overlap, so each stock appears in at
            // most one list; OrderBy puts the deepest fall in the first loser row.
            PopulateRows(_loserRows, stocks.Where(x => x.PChange < 0).OrderBy(x => x.PChange).ToList());
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Unable to load Top Movers.", ex);
        }
    }

    /// <summary>
    /// NSE sends figures as numbers, or as text such as "-" when there is none; those read as 0.
    /// </summary>
    private static decimal GetDecimal(JsonElement item, string name)
    {
        // A missing property reads as 0, the same as unparsable text.
        if (!item.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number) return value.GetDecimal();
        // NumberStyles.Any with the invariant culture accepts text such as "1,234.50", which reads
        // as 1234.50.
        return decimal.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>
    /// Fills the first min(rows, stocks) rows and blanks the rest, so nothing from an earlier
    /// sector remains. With three losers, rows 0 to 2 are filled and rows 3 and 4 are emptied.
    /// </summary>
    private void PopulateRows(List<TopMoverRow> rows, List<TopMover> stocks)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            if (i < stocks.Count)
            {
                var s = stocks[i];
                rows[i].Symbol.Content = s.Symbol;
                rows[i].Ltp.Content = $"₹{s.Ltp:N2}";

                // A change of 0 shows as a green "▲ 0.00%", matching its place among the gainers.
                string arrow = s.PChange >= 0 ? "▲" : "▼";
                rows[i].Change.Content = $"{arrow} {Math.Abs(s.PChange):F2}%";
                rows[i].Change.Foreground = s.PChange >= 0 ? Brushes.LightGreen : Brushes.Red;

                // The volume was cast to long when it was read, so any fractional part is already
                // gone.
                rows[i].Volume.Content = FormatVolume(s.Volume);
                rows[i].DayHigh.Content = $"₹{s.DayHigh:N2}";
                rows[i].DayLow.Content = $"₹{s.DayLow:N2}";
                rows[i].Prabal.Content = s.Prabal.ToString();
            }
            else
            {
                rows[i].Symbol.Content = "";
                rows[i].Ltp.Content = "";
                rows[i].Change.Content = "";
                rows[i].Volume.Content = "";
                rows[i].DayHigh.Content = "";
                rows[i].DayLow.Content = "";
                rows[i].Prabal.Content = "";
            }
        }
    }

    /// <summary>
    /// Opens a new window on each click; it is not reused.
    /// </summary>
    private void Button01_OnClick(object? sender, RoutedEventArgs e)
    {
        new W050201Distribution().Show();
    }

    /// <summary>
    /// Bolds any label whose name starts with "Label" while the pointer is over it.
    /// Control_OnPointerExited-style handler Label_OnPointerExited sets it back.
    /// </summary>
    private void Label_OnPointerEntered(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is Label eventLabel)
        {
            if (eventLabel.Name?.StartsWith("Label") == true)
            {
                eventLabel.FontWeight = Avalonia.Media.FontWeight.Bold;
            }
        }
    }

    /// <summary>
    /// Always restores Normal weight, whatever the weight was before the hover.
    /// </summary>
    private void Label_OnPointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is Label eventLabel)
        {
            if (eventLabel.Name?.StartsWith("Label") == true)
            {
                eventLabel.FontWeight = Avalonia.Media.FontWeight.Normal;
            }
        }
    }

    /// <summary>
    /// The returned task is discarded, so the handler returns at once and nothing awaits the
    /// navigation.
    /// </summary>
    private void Image_OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        _ = HandleImagePointerPressedAsync(sender);
    }

    /// <summary>
    /// Image names not listed in the switch do nothing. Each case awaits the host's ShowOnly with
    /// the matching view.
    /// </summary>
    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host == null) return;
        if (sender is not Image eventImage) return;

        switch (eventImage.Name)
        {
            case "Image01":
                await _host.ShowOnly(_host.DashboardView);
                break;
            case "Image03":
                await _host.ShowOnly(_host.RadarView);
                break;
            case "Image04":
                await _host.ShowOnly(_host.IndianView);
                break;
            case "Image05":
                await _host.ShowOnly(_host.JournalView);
                break;
            case "Image06":
                await _host.ShowOnly(_host.StrategiesView);
                break;
            case "Image07":
                await _host.ShowOnly(_host.OptionPricingView);
                break;
            case "Image08":
                await _host.ShowOnly(_host.GurukulView);
                break;
            case "Image09":
                await _host.ShowOnly(_host.SettingsView);
                break;
        }
    }
}
