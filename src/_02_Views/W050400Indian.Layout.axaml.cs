/*
 * Builds the Indian-market view's visual tree in code: a side navigation column, a header, three
 * index tabs with value cells, a four-cell summary row, two chart tabs, a status line and two rows
 * of tool labels. Local helpers create each control, bind its brushes to theme resources by key,
 * and register named controls into one name scope, which is attached to the control only after
 * every control exists.
 */
#nullable enable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace QuaroDor._02_Views;

public partial class W050400Indian : UserControl
{
    /// <summary>
    /// Base URI for assets; file names are appended directly, so it must end with a slash.
    /// </summary>
    private const string ImageFolder = "avares://QuaroDor/00_Assets/Images/";

    /// <summary>
    /// Assigned in InitializeComponent; null! only suppresses nullable warnings until then.
    /// </summary>
    private Image Image01 = null!;
    private Image Image02 = null!;
    private Image Image03 = null!;
    private Image Image04 = null!;
    private Image Image05 = null!;
    private Image Image06 = null!;
    private Image Image07 = null!;
    private Image Image08 = null!;
    private Image Image09 = null!;

    private Label Label01 = null!;
    private Label Label02 = null!;
    private Label Label03 = null!;
    private Label Label04 = null!;
    private Label Label05 = null!;
    private Label Label06 = null!;
    private Label Label07 = null!;
    private Label Label08 = null!;
    private Label Label09 = null!;
    private Label Label10 = null!;
    private Label Label11 = null!;
    private Label Label12 = null!;
    private Label Label13 = null!;
    private Label Label14 = null!;
    private Label Label15 = null!;
    private Label Label16 = null!;
    private Label Label17 = null!;
    private Label Label18 = null!;
    private Label Label19 = null!;
    private Label Label20 = null!;
    private Label Label21 = null!;
    private Label Label22 = null!;
    private Label Label23 = null!;
    private Label Label24 = null!;
    private Label Label25 = null!;
    private Label Label26 = null!;
    private Label Label27 = null!;
    private Label Label28 = null!;
    private Label Label29 = null!;

    private TabItem TabItem01 = null!;
    private TabItem TabItem02 = null!;
    private LiveChartsCore.SkiaSharpView.Avalonia.CartesianChart BarChart = null!;
    private LiveChartsCore.SkiaSharpView.Avalonia.CartesianChart LineChart = null!;

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        BindResource(this, TemplatedControl.BackgroundProperty, "Vana");
        Loaded += Control_OnLoaded;
        Unloaded += Control_OnUnloaded;

        var rootGrid = new Grid();
        Content = rootGrid;

        // Side navigation
        var sideGrid = new Grid { Margin = new Thickness(0, 50, 0, 0) };
        for (var i = 0; i < 18; i++)
            sideGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

        var sideBar = new ScrollViewer
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Width = 80,
            Content = sideGrid
        };
        BindResource(sideBar, TemplatedControl.BackgroundProperty, "Vatika");
        rootGrid.Children.Add(sideBar);

        Image01 = AddNavImage("Image01", 0, "Img_08_Dashboard_S.png", true);
        AddNavLabel("Dashboard", 1, "Rajat");
        Image02 = AddNavImage("Image02", 2, "Img_09_Performance_S.png", true);
        AddNavLabel("Performance", 3, "Rajat");
        Image03 = AddNavImage("Image03", 4, "Img_10_Radar_S.png", true);
        AddNavLabel("Radar", 5, "Rajat");
        Image04 = AddNavImage("Image04", 6, "Img_11_Indian_G.png", false);
        AddNavLabel("Indian", 7, "Svarna");
        Image07 = AddNavImage("Image07", 8, "Img_14_OptionPricing_S.png", true);
        AddNavLabel("Op. Pricing", 9, "Rajat");
        Image05 = AddNavImage("Image05", 10, "Img_12_Journal_S.png", true);
        AddNavLabel("Journal", 11, "Rajat");
        Image06 = AddNavImage("Image06", 12, "Img_13_Strategies_S.png", true);
        AddNavLabel("Strategies", 13, "Rajat");
        Image08 = AddNavImage("Image08", 14, "Img_15_Gurukul_S.png", true);
        AddNavLabel("Gurukul", 15, "Rajat");
        Image09 = AddNavImage("Image09", 16, "Img_16_Settings_S.png", true);
        AddNavLabel("Settings", 17, "Rajat");

        // Header
        var title = new Label
        {
            Content = "Indian Market",
            FontFamily = new FontFamily("Georgia"),
            FontSize = 35,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(80, 5, 0, 0),
            Padding = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        BindResource(title, TemplatedControl.ForegroundProperty, "Svarna");
        rootGrid.Children.Add(title);

        Label01 = new Label
        {
            FontFamily = new FontFamily("Verdana"),
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 10, 0)
        };
        Register(Label01, "Label01");
        BindResource(Label01, TemplatedControl.ForegroundProperty, "Svarna");
        rootGrid.Children.Add(Label01);

        var headerSeparator = new Separator
        {
            Margin = new Thickness(80, 50, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        BindResource(headerSeparator, TemplatedControl.BackgroundProperty, "Dhumra");
        rootGrid.Children.Add(headerSeparator);

        // Index selection and summary
        var indexGrid = new Grid { Margin = new Thickness(80, 50, 0, 0) };
        rootGrid.Children.Add(indexGrid);

        var indexNames = new UniformGrid
        {
            Columns = 3,
            Height = 30,
            Margin = new Thickness(0, 10, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        indexGrid.Children.Add(indexNames);
        Label18 = CreateIndexLabel("Label18", "NIFTY 50", Nifty_OnPointerPressed);
        indexNames.Children.Add(Label18);
        Label19 = CreateIndexLabel("Label19", "BANKNIFTY", Banknifty_OnPointerPressed);
        indexNames.Children.Add(Label19);
        Label20 = CreateIndexLabel("Label20", "FINNIFTY", Finnifty_OnPointerPressed);
        indexNames.Children.Add(Label20);

        var indexValues = new UniformGrid
        {
            Columns = 3,
            Height = 30,
            Margin = new Thickness(0, 40, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        indexGrid.Children.Add(indexValues);
        Label21 = CreateIndexValueLabel("Label21", "1");
        indexValues.Children.Add(Label21);
        Label22 = CreateIndexValueLabel("Label22", "2");
        indexValues.Children.Add(Label22);
        Label23 = CreateIndexValueLabel("Label23", "3");
        indexValues.Children.Add(Label23);

        var summaryHeaders = new UniformGrid
        {
            Columns = 4,
            ColumnSpacing = 10,
            Height = 30,
            Margin = new Thickness(10, 90, 10, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        indexGrid.Children.Add(summaryHeaders);
        summaryHeaders.Children.Add(CreateSummaryHeader("Strong Support"));
        summaryHeaders.Children.Add(CreateSummaryHeader("Total PCR"));
        summaryHeaders.Children.Add(CreateSummaryHeader("Intraday PCR"));
        summaryHeaders.Children.Add(CreateSummaryHeader("Strong Resistance"));

        var summaryValues = new UniformGrid
        {
            Columns = 4,
            ColumnSpacing = 10,
            Height = 30,
            Margin = new Thickness(10, 120, 10, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        indexGrid.Children.Add(summaryValues);
        Label24 = CreateSummaryValue("Label24");
        summaryValues.Children.Add(Label24);
        Label25 = CreateSummaryValue("Label25");
        summaryValues.Children.Add(Label25);
        Label26 = CreateSummaryValue("Label26");
        summaryValues.Children.Add(Label26);
        Label27 = CreateSummaryValue("Label27");
        summaryValues.Children.Add(Label27);

        // Charts
        var tabControl = new TabControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(80, 220, 0, 140)
        };
        tabControl.Classes.Add("SSTabControl");
        rootGrid.Children.Add(tabControl);

        BarChart = new LiveChartsCore.SkiaSharpView.Avalonia.CartesianChart();
        Register(BarChart, "BarChart");
        BindResource(BarChart, TemplatedControl.BackgroundProperty, "Vana");
        TabItem01 = new TabItem { Header = "Open Interest", Content = BarChart };
        Register(TabItem01, "TabItem01");
        tabControl.Items.Add(TabItem01);

        LineChart = new LiveChartsCore.SkiaSharpView.Avalonia.CartesianChart();
        Register(LineChart, "LineChart");
        BindResource(LineChart, TemplatedControl.BackgroundProperty, "Vana");
        TabItem02 = new TabItem { Header = "Change in Open Interest", Content = LineChart };
        Register(TabItem02, "TabItem02");
        tabControl.Items.Add(TabItem02);

        // Status line
        var statusPanel = new StackPanel
        {
            Margin = new Thickness(80, 0, 0, 100),
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        rootGrid.Children.Add(statusPanel);

        Label28 = new Label
        {
            FontFamily = new FontFamily("Verdana"),
            FontSize = 11,
            Height = 30,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Register(Label28, "Label28");
        BindResource(Label28, TemplatedControl.ForegroundProperty, "Dhumra");
        statusPanel.Children.Add(Label28);

        Label29 = new Label
        {
            FontFamily = new FontFamily("Verdana"),
            FontSize = 11,
            Height = 30,
            Margin = new Thickness(15, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Register(Label29, "Label29");
        BindResource(Label29, TemplatedControl.ForegroundProperty, "Dhumra");
        statusPanel.Children.Add(Label29);

        // Tool strip
        var toolStack = new StackPanel { Orientation = Orientation.Vertical };
        var toolScroller = new ScrollViewer
        {
            Height = 100,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(80, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = toolStack
        };
        rootGrid.Children.Add(toolScroller);

        var toolSeparator = new Separator { Margin = new Thickness(0) };
        BindResource(toolSeparator, TemplatedControl.BackgroundProperty, "Dhumra");
        toolStack.Children.Add(toolSeparator);

        var toolGrid = new Grid { Height = 90 };
        toolGrid.RowDefinitions.Add(new RowDefinition(5, GridUnitType.Star));
        toolGrid.RowDefinitions.Add(new RowDefinition(5, GridUnitType.Star));
        toolStack.Children.Add(toolGrid);

        var firstToolRow = CreateToolRow(0);
        toolGrid.Children.Add(firstToolRow);
        Label02 = CreateToolLabel("Label02", "Hints");
        firstToolRow.Children.Add(Label02);
        Label03 = CreateToolLabel("Label03", "Purview");
        firstToolRow.Children.Add(Label03);
        Label04 = CreateToolLabel("Label04", "Highway");
        firstToolRow.Children.Add(Label04);
        Label05 = CreateToolLabel("Label05", "Perimeter");
        firstToolRow.Children.Add(Label05);
        Label06 = CreateToolLabel("Label06", "Boundary");
        firstToolRow.Children.Add(Label06);
        Label07 = CreateToolLabel("Label07", "Hindsight");
        firstToolRow.Children.Add(Label07);
        Label08 = CreateToolLabel("Label08", "Portal");
        firstToolRow.Children.Add(Label08);
        Label09 = CreateToolLabel("Label09", "Box");
        firstToolRow.Children.Add(Label09);

        var secondToolRow = CreateToolRow(1);
        toolGrid.Children.Add(secondToolRow);
        Label10 = CreateToolLabel("Label10", "Insider");
        secondToolRow.Children.Add(Label10);
        Label11 = CreateToolLabel("Label11", "Space");
        secondToolRow.Children.Add(Label11);
        Label12 = CreateToolLabel("Label12", "Gate");
        secondToolRow.Children.Add(Label12);
        Label13 = CreateToolLabel("Label13", "Border");
        secondToolRow.Children.Add(Label13);
        Label14 = CreateToolLabel("Label14", "Limit");
        secondToolRow.Children.Add(Label14);
        Label15 = CreateToolLabel("Label15", "Slope");
        secondToolRow.Children.Add(Label15);
        Label16 = CreateToolLabel("Label16", "Hereafter");
        secondToolRow.Children.Add(Label16);
        Label17 = CreateToolLabel("Label17", "Resurrect");
        secondToolRow.Children.Add(Label17);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();

        void Register(Control control, string name)
        {
            control.Name = name;
            nameScope.Register(name, control);
        }

        Image AddNavImage(string name, int row, string file, bool clickable)
        {
            var image = new Image
            {
                Cursor = new Cursor(clickable ? StandardCursorType.Hand : StandardCursorType.No),
                Height = 40,
                Width = 40,
                Source = LoadBitmap(file)
            };
            Register(image, name);
            Grid.SetRow(image, row);
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
            if (clickable)
                image.PointerPressed += Image_OnPointerPressed;
            sideGrid.Children.Add(image);
            return image;
        }

        void AddNavLabel(string text, int row, string foregroundKey)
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
            sideGrid.Children.Add(label);
        }

        Label CreateIndexLabel(string name, string text, EventHandler<PointerPressedEventArgs> onPressed)
        {
            var label = new Label
            {
                Content = text,
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                FontFamily = new FontFamily("Verdana"),
                FontSize = 20,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Width = 150
            };
            Register(label, name);
            BindResource(label, TemplatedControl.BackgroundProperty, "Vana");
            BindResource(label, TemplatedControl.BorderBrushProperty, "Svarna");
            BindResource(label, TemplatedControl.ForegroundProperty, "Svarna");
            label.PointerPressed += onPressed;
            return label;
        }

        Label CreateIndexValueLabel(string name, string tag)
        {
            var label = new Label
            {
                CornerRadius = new CornerRadius(0, 0, 10, 10),
                Cursor = new Cursor(StandardCursorType.Help),
                FontFamily = new FontFamily("Verdana"),
                FontSize = 20,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Width = 150,
                Tag = tag
            };
            Register(label, name);
            BindResource(label, TemplatedControl.BorderBrushProperty, "Svarna");
            label.PointerPressed += LabelValue_OnPointerPressed;
            return label;
        }

        Label CreateSummaryHeader(string text)
        {
            var label = new Label
            {
                BorderThickness = new Thickness(1),
                Content = text,
                CornerRadius = new CornerRadius(5, 5, 0, 0),
                FontFamily = new FontFamily("Verdana"),
                FontSize = 14,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            BindResource(label, TemplatedControl.BackgroundProperty, "Vatika");
            BindResource(label, TemplatedControl.BorderBrushProperty, "Dhumra");
            BindResource(label, TemplatedControl.ForegroundProperty, "Rajat");
            return label;
        }

        Label CreateSummaryValue(string name)
        {
            var label = new Label
            {
                BorderThickness = new Thickness(1, 0, 1, 1),
                CornerRadius = new CornerRadius(0, 0, 5, 5),
                FontFamily = new FontFamily("Verdana"),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Register(label, name);
            BindResource(label, TemplatedControl.BorderBrushProperty, "Dhumra");
            BindResource(label, TemplatedControl.ForegroundProperty, "Rajat");
            return label;
        }

        UniformGrid CreateToolRow(int row)
        {
            var toolRow = new UniformGrid
            {
                Columns = 8,
                ColumnSpacing = 10,
                Margin = new Thickness(10, 10, 10, 0)
            };
            Grid.SetRow(toolRow, row);
            return toolRow;
        }

        Label CreateToolLabel(string name, string text)
        {
            var label = new Label
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Content = text,
                CornerRadius = new CornerRadius(5),
                Cursor = new Cursor(StandardCursorType.Hand),
                FontFamily = new FontFamily("Georgia"),
                FontSize = 14,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Register(label, name);
            BindResource(label, TemplatedControl.BackgroundProperty, "Vana");
            BindResource(label, TemplatedControl.BorderBrushProperty, "Dhumra");
            BindResource(label, TemplatedControl.ForegroundProperty, "Rajat");
            label.PointerEntered += Label_OnPointerEntered;
            label.PointerExited += Label_OnPointerExited;
            label.PointerPressed += Label_OnPointerPressed;
            return label;
        }
    }

    private static void BindResource(Control target, StyledProperty<IBrush?> property, string key)
    {
        // Binding to the resource observable makes the brush follow later changes to that resource
        // instead of reading it once.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static Bitmap LoadBitmap(string file)
    {
        // The stream is closed on return, after the Bitmap constructor has read it.
        using var stream = AssetLoader.Open(new Uri(ImageFolder + file));
        return new Bitmap(stream);
    }
}
