/*
 * Builds the Radar view in code: a side menu of images and labels, a title bar, a favorites row
 * and four expanders of radar cells. Each named control is created, assigned to its field and
 * registered in one NameScope, and that scope is attached to the control only after every
 * registration. Colours are bound to resource keys rather than set once, so they follow changes to
 * those resources. Every button shares one click handler and every checkbox shares one
 * checked-changed handler.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace QuaroDor._02_Views;

public partial class W050300Radar : UserControl
{
    private static readonly Uri ViewUri = new("avares://QuaroDor/02_Views/W050300Radar.axaml");

    /// <summary>
    /// These fields are set only inside InitializeComponent, so null! holds only once that method
    /// has run.
    /// </summary>
    private Image Image01 = null!, Image02 = null!, Image03 = null!, Image04 = null!, Image05 = null!,
        Image06 = null!, Image07 = null!, Image08 = null!, Image09 = null!;

    private Label Label01 = null!;
    private Grid GridFavorites = null!;
    private Grid GridRadarSection = null!;
    private Separator Separator01 = null!;

    private Button ButtonFav01 = null!, ButtonFav02 = null!, ButtonFav03 = null!, ButtonFav04 = null!;

    private Button Button02 = null!, Button03 = null!, Button04 = null!, Button05 = null!, Button06 = null!,
        Button07 = null!, Button08 = null!, Button09 = null!, Button10 = null!, Button11 = null!,
        Button12 = null!, Button13 = null!, Button14 = null!, Button15 = null!, Button16 = null!,
        Button17 = null!, Button18 = null!, Button19 = null!, Button20 = null!, Button21 = null!,
        Button22 = null!, Button23 = null!, Button24 = null!, Button25 = null!, Button26 = null!,
        Button27 = null!, Button28 = null!;

    private CheckBox CheckBoxBlockbuster = null!, CheckBoxExplosion = null!, CheckBoxRocket = null!,
        CheckBoxToTheMoon = null!, CheckBoxBreakout = null!, CheckBoxBreakdown = null!,
        CheckBoxInsideCandle = null!, CheckBoxAverageShadow = null!, CheckBoxBullFractal = null!,
        CheckBoxBearFractal = null!, CheckBoxNarrowRange = null!, CheckBoxDayBreaker = null!,
        CheckBoxOhol = null!, CheckBoxPulse = null!, CheckBoxImpulse = null!, CheckBoxDoji = null!,
        CheckBoxMorningStar = null!, CheckBoxEveningStar = null!, CheckBoxBullishHammer = null!,
        CheckBoxInvertedHammer = null!, CheckBoxHangingMan = null!, CheckBoxShootingStar = null!,
        CheckBoxRising3 = null!, CheckBoxBullEngulfing = null!, CheckBoxBearEngulfing = null!,
        CheckBoxBullHarami = null!, CheckBoxBearHarami = null!;

    /// <summary>
    /// The menu uses 18 rows, an image and a label for each of nine entries. Image07 sits in row 8,
    /// above Image05 and Image06, so the field numbers do not follow the on-screen order.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        BindResource(this, BackgroundProperty, "Vana");
        Loaded += Control_OnLoaded;

        var rootGrid = new Grid();
        Content = rootGrid;

        // Side navigation bar
        var menuScrollViewer = new ScrollViewer
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Width = 80
        };
        BindResource(menuScrollViewer, TemplatedControl.BackgroundProperty, "Vatika");
        rootGrid.Children.Add(menuScrollViewer);

        var menuGrid = new Grid { Margin = new Thickness(0, 50, 0, 0) };
        for (var i = 0; i < 18; i++)
            menuGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        menuScrollViewer.Content = menuGrid;

        Image01 = AddMenuImage(menuGrid, nameScope, "Image01", 0, "Img_08_Dashboard_S.png", true);
        AddMenuLabel(menuGrid, "Dashboard", 1, "Rajat");
        Image02 = AddMenuImage(menuGrid, nameScope, "Image02", 2, "Img_09_Performance_S.png", true);
        AddMenuLabel(menuGrid, "Performance", 3, "Rajat");
        Image03 = AddMenuImage(menuGrid, nameScope, "Image03", 4, "Img_10_Radar_G.png", false);
        AddMenuLabel(menuGrid, "Radar", 5, "Svarna");
        Image04 = AddMenuImage(menuGrid, nameScope, "Image04", 6, "Img_11_Indian_S.png", true);
        AddMenuLabel(menuGrid, "Indian", 7, "Rajat");
        Image07 = AddMenuImage(menuGrid, nameScope, "Image07", 8, "Img_14_OptionPricing_S.png", true);
        AddMenuLabel(menuGrid, "Op. Pricing", 9, "Rajat");
        Image05 = AddMenuImage(menuGrid, nameScope, "Image05", 10, "Img_12_Journal_S.png", true);
        AddMenuLabel(menuGrid, "Journal", 11, "Rajat");
        Image06 = AddMenuImage(menuGrid, nameScope, "Image06", 12, "Img_13_Strategies_S.png", true);
        AddMenuLabel(menuGrid, "Strategies", 13, "Rajat");
        Image08 = AddMenuImage(menuGrid, nameScope, "Image08", 14, "Img_15_Gurukul_S.png", true);
        AddMenuLabel(menuGrid, "Gurukul", 15, "Rajat");
        Image09 = AddMenuImage(menuGrid, nameScope, "Image09", 16, "Img_16_Settings_S.png", true);
        AddMenuLabel(menuGrid, "Settings", 17, "Rajat");

        // Title
        var titleLabel = new Label
        {
            Content = "Radar",
            FontFamily = new FontFamily("Georgia"),
            FontSize = 35,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(80, 5, 0, 0),
            Padding = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        BindResource(titleLabel, TemplatedControl.ForegroundProperty, "Svarna");
        rootGrid.Children.Add(titleLabel);

        Label01 = new Label
        {
            Name = "Label01",
            FontFamily = new FontFamily("Verdana"),
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 10, 0)
        };
        BindResource(Label01, TemplatedControl.ForegroundProperty, "Svarna");
        rootGrid.Children.Add(Label01);
        nameScope.Register("Label01", Label01);

        var titleSeparator = new Separator
        {
            Margin = new Thickness(80, 50, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        BindResource(titleSeparator, TemplatedControl.BackgroundProperty, "Dhumra");
        rootGrid.Children.Add(titleSeparator);

        // Main content
        var contentScrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(80, 50, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        rootGrid.Children.Add(contentScrollViewer);

        var contentPanel = new StackPanel();
        contentScrollViewer.Content = contentPanel;

        // Favorites
        GridFavorites = new Grid
        {
            Name = "GridFavorites",
            ColumnSpacing = 10,
            Margin = new Thickness(10),
            RowSpacing = 20
        };
        for (var i = 0; i < 4; i++)
            GridFavorites.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        GridFavorites.RowDefinitions.Add(new RowDefinition(30, GridUnitType.Pixel));
        GridFavorites.RowDefinitions.Add(new RowDefinition(100, GridUnitType.Pixel));
        contentPanel.Children.Add(GridFavorites);
        nameScope.Register("GridFavorites", GridFavorites);

        var favoritesLabel = new Label
        {
            Content = "FAVORITES",
            CornerRadius = new CornerRadius(5),
            FontFamily = new FontFamily("Verdana"),
            FontSize = 20,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        BindResource(favoritesLabel, TemplatedControl.BackgroundProperty, "Vatika");
        BindResource(favoritesLabel, TemplatedControl.ForegroundProperty, "Svarna");
        Grid.SetColumn(favoritesLabel, 0);
        Grid.SetColumnSpan(favoritesLabel, 4);
        Grid.SetRow(favoritesLabel, 0);
        GridFavorites.Children.Add(favoritesLabel);

        ButtonFav01 = AddFavoriteButton(nameScope, "ButtonFav01", 0);
        ButtonFav02 = AddFavoriteButton(nameScope, "ButtonFav02", 1);
        ButtonFav03 = AddFavoriteButton(nameScope, "ButtonFav03", 2);
        ButtonFav04 = AddFavoriteButton(nameScope, "ButtonFav04", 3);

        Separator01 = new Separator
        {
            Name = "Separator01",
            Margin = new Thickness(0, 10, 0, 0)
        };
        BindResource(Separator01, TemplatedControl.BackgroundProperty, "Dhumra");
        contentPanel.Children.Add(Separator01);
        nameScope.Register("Separator01", Separator01);

        // Radar sections
        GridRadarSection = new Grid
        {
            Name = "GridRadarSection",
            Margin = new Thickness(10, 0, 10, 0)
        };
        contentPanel.Children.Add(GridRadarSection);
        nameScope.Register("GridRadarSection", GridRadarSection);

        var investmentGrid = CreateRadarGrid(1, 0);
        AddRadarExpander(GridRadarSection, "🚀 Investment", 185, 310, investmentGrid).TabIndex = 1;
        (Button02, CheckBoxBlockbuster) = AddRadarCell(investmentGrid, nameScope, 0, 0, "Button02", "🎬 Blockbuster", "Blockbuster", "CheckBoxBlockbuster");
        (Button03, CheckBoxExplosion) = AddRadarCell(investmentGrid, nameScope, 1, 0, "Button03", "💥 Explosion", "Explosion", "CheckBoxExplosion");
        (Button04, CheckBoxRocket) = AddRadarCell(investmentGrid, nameScope, 2, 0, "Button04", "🚀 Rocket", "Rocket", "CheckBoxRocket");
        (Button05, CheckBoxToTheMoon) = AddRadarCell(investmentGrid, nameScope, 3, 0, "Button05", "🌕 To The Moon", "To The Moon", "CheckBoxToTheMoon");

        var swingGrid = CreateRadarGrid(2, 15);
        AddRadarExpander(GridRadarSection, "📈 Swing Trading", 305, 210, swingGrid).TabIndex = 1;
        (Button06, CheckBoxBreakout) = AddRadarCell(swingGrid, nameScope, 0, 0, "Button06", "⬆\uFE0F Breakout", "Breakout", "CheckBoxBreakout");
        (Button07, CheckBoxBreakdown) = AddRadarCell(swingGrid, nameScope, 1, 0, "Button07", "⬇\uFE0F Breakdown", "Breakdown", "CheckBoxBreakdown");
        (Button08, CheckBoxInsideCandle) = AddRadarCell(swingGrid, nameScope, 2, 0, "Button08", "🕯\uFE0F Inside Candle", "Inside Candle", "CheckBoxInsideCandle");
        (Button09, CheckBoxAverageShadow) = AddRadarCell(swingGrid, nameScope, 3, 0, "Button09", "🌗 Avg. Shadow", "Average Shadow", "CheckBoxAverageShadow");
        (Button10, CheckBoxBullFractal) = AddRadarCell(swingGrid, nameScope, 0, 1, "Button10", "🐂 Bull Fractal", "Bull Fractal", "CheckBoxBullFractal");
        (Button11, CheckBoxBearFractal) = AddRadarCell(swingGrid, nameScope, 1, 1, "Button11", "🐻 Bear Fractal", "Bear Fractal", "CheckBoxBearFractal");
        (Button12, CheckBoxNarrowRange) = AddRadarCell(swingGrid, nameScope, 2, 1, "Button12", "📏 Narrow Range", "Narrow Range", "CheckBoxNarrowRange");

        var intradayGrid = CreateRadarGrid(2, 15);
        AddRadarExpander(GridRadarSection, "⚡ Intraday Trading", 185, 110, intradayGrid).TabIndex = 1;
        (Button13, CheckBoxDayBreaker) = AddRadarCell(intradayGrid, nameScope, 0, 0, "Button13", "🌅 Day Breaker", "Day Breaker", "CheckBoxDayBreaker");
        (Button14, CheckBoxOhol) = AddRadarCell(intradayGrid, nameScope, 1, 0, "Button14", "⚖\uFE0F\uFE0F OH/OL", "OHOL", "CheckBoxOhol");
        (Button15, CheckBoxPulse) = AddRadarCell(intradayGrid, nameScope, 2, 0, "Button15", "⏱\uFE0F Pulse", "Pulse", "CheckBoxPulse");
        (Button16, CheckBoxImpulse) = AddRadarCell(intradayGrid, nameScope, 3, 0, "Button16", "⚡ Impulse", "Impulse", "CheckBoxImpulse");

        var candleGrid = CreateRadarGrid(3, 15);
        AddRadarExpander(GridRadarSection, "🕯 Candle Patterns", 420, 20, candleGrid);
        (Button17, CheckBoxDoji) = AddRadarCell(candleGrid, nameScope, 0, 0, "Button17", "✝\uFE0F Doji", "Doji", "CheckBoxDoji");
        (Button18, CheckBoxMorningStar) = AddRadarCell(candleGrid, nameScope, 1, 0, "Button18", "🌄 Morning Star", "Morning Star", "CheckBoxMorningStar");
        (Button19, CheckBoxEveningStar) = AddRadarCell(candleGrid, nameScope, 2, 0, "Button19", "🌆 Evening Star", "Evening Star", "CheckBoxEveningStar");
        (Button20, CheckBoxBullishHammer) = AddRadarCell(candleGrid, nameScope, 3, 0, "Button20", "🔨 Bull. Hammer", "Bullish Hammer", "CheckBoxBullishHammer");
        (Button21, CheckBoxInvertedHammer) = AddRadarCell(candleGrid, nameScope, 0, 1, "Button21", "🪓 Inv. Hammer", "Inverted Hammer", "CheckBoxInvertedHammer");
        (Button22, CheckBoxHangingMan) = AddRadarCell(candleGrid, nameScope, 1, 1, "Button22", "🪢 Hanging Man", "Hanging Man", "CheckBoxHangingMan");
        (Button23, CheckBoxShootingStar) = AddRadarCell(candleGrid, nameScope, 2, 1, "Button23", "🌠 Shooting Star", "Shooting Star", "CheckBoxShootingStar");
        (Button24, CheckBoxRising3) = AddRadarCell(candleGrid, nameScope, 3, 1, "Button24", "📈 Rising 3", "Rising3", "CheckBoxRising3");
        (Button25, CheckBoxBullEngulfing) = AddRadarCell(candleGrid, nameScope, 0, 2, "Button25", "🟢 Bull Engulfing", "BullEngulfing", "CheckBoxBullEngulfing");
        (Button26, CheckBoxBearEngulfing) = AddRadarCell(candleGrid, nameScope, 1, 2, "Button26", "🔴 Bear Engulfing", "BearEngulfing", "CheckBoxBearEngulfing");
        (Button27, CheckBoxBullHarami) = AddRadarCell(candleGrid, nameScope, 2, 2, "Button27", "🐃 Bull Harami", "BullHarami", "CheckBoxBullHarami");
        (Button28, CheckBoxBearHarami) = AddRadarCell(candleGrid, nameScope, 3, 2, "Button28", "🐺 Bear Harami", "BearHarami", "CheckBoxBearHarami");

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // The observable sends the current value of the key and sends again whenever that resource
        // changes. Lookup starts at the control and walks up through its parents.
        control.Bind(property, control.GetResourceObservable(key));
    }

    private Image AddMenuImage(Grid grid, NameScope nameScope, string name, int row, string fileName, bool clickable)
    {
        // A missing asset throws here and stops the whole layout build. The stream is disposed
        // when the method returns, after the Bitmap has been built from it.
        using var stream = AssetLoader.Open(new Uri(ViewUri, "../00_Assets/Images/" + fileName));
        var image = new Image
        {
            Name = name,
            Cursor = new Cursor(clickable ? StandardCursorType.Hand : StandardCursorType.No),
            Height = 40,
            Width = 40,
            Source = new Bitmap(stream)
        };
        Grid.SetRow(image, row);
        // Only clickable images get the handler. The Radar image is passed false, so it shows the
        // No cursor and ignores presses.
        if (clickable)
            image.PointerPressed += Image_OnPointerPressed;
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        grid.Children.Add(image);
        nameScope.Register(name, image);
        return image;
    }

    private static void AddMenuLabel(Grid grid, string text, int row, string foregroundKey)
    {
        var label = new Label
        {
            Content = text,
            FontFamily = new FontFamily("Verdana"),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            VerticalContentAlignment = VerticalAlignment.Center,
            Width = 80
        };
        BindResource(label, TemplatedControl.ForegroundProperty, foregroundKey);
        Grid.SetRow(label, row);
        grid.Children.Add(label);
    }

    private Button CreateRadarButton(NameScope nameScope, string name)
    {
        var button = new Button
        {
            Name = name,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Classes.Add("SSRadarButton");
        // Every favorite and radar cell button goes through Button_OnClick. Favorites get no Tag
        // here, while cell buttons get one from AddRadarCell.
        button.Click += Button_OnClick;
        nameScope.Register(name, button);
        return button;
    }

    private Button AddFavoriteButton(NameScope nameScope, string name, int column)
    {
        var button = CreateRadarButton(nameScope, name);
        Grid.SetColumn(button, column);
        // Row 1 is the 100-pixel row under the FAVORITES header, which spans all four columns of
        // row 0.
        Grid.SetRow(button, 1);
        GridFavorites.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Each radar grid has four equal star columns and rowCount fixed rows of 100 pixels. For
    /// example, the candle grid gets 3 rows, with 15 pixels between them.
    /// </summary>
    private static Grid CreateRadarGrid(int rowCount, double rowSpacing)
    {
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = rowSpacing };
        for (var i = 0; i < 4; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        for (var i = 0; i < rowCount; i++)
            grid.RowDefinitions.Add(new RowDefinition(100, GridUnitType.Pixel));
        return grid;
    }

    /// <summary>
    /// Every expander goes into the same GridRadarSection with no row set, so all of them share one
    /// cell. Their positions come only from the top-aligned margins and fixed heights, for example
    /// Investment at a top margin of 310 with a height of 185.
    /// </summary>
    private static Expander AddRadarExpander(Grid parent, string header, double height, double topMargin, Grid content)
    {
        var expander = new Expander
        {
            Header = header,
            Height = height,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, topMargin, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Content = content
        };
        expander.Classes.Add("SSExpander");
        parent.Children.Add(expander);
        return expander;
    }

    /// <summary>
    /// The button fills the cell, and the checkbox is top-right aligned in the same cell, so it
    /// sits over the button's corner. The Tag holds the plain name, for example "Average Shadow"
    /// for "🌗 Avg. Shadow". Both the button and the checkbox are registered under their names.
    /// </summary>
    private (Button, CheckBox) AddRadarCell(Grid grid, NameScope nameScope, int column, int row,
        string buttonName, string content, string tag, string checkBoxName)
    {
        var cell = new Grid();
        Grid.SetColumn(cell, column);
        Grid.SetRow(cell, row);

        var button = CreateRadarButton(nameScope, buttonName);
        button.Content = content;
        button.Tag = tag;
        cell.Children.Add(button);

        var checkBox = new CheckBox
        {
            Name = checkBoxName,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Every radar checkbox shares CheckBox_IsCheckedChanged, so the handler has to tell them
        // apart by sender.
        checkBox.IsCheckedChanged += CheckBox_IsCheckedChanged;
        cell.Children.Add(checkBox);
        nameScope.Register(checkBoxName, checkBox);

        grid.Children.Add(cell);
        return (button, checkBox);
    }
}
