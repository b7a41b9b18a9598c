/*
 * Builds the whole option-pricing screen in code: an 80-pixel navigation column, a title and info
 * label, and a scrollable form split into an input section and a results section by a one-pixel
 * divider. PopulateLayout drives the build and passes one NameScope to every helper. Each named
 * control goes through Register, and the scope is attached to the root and completed only after
 * the last control is added, so name lookups see the full set. Event handlers come from the root
 * instance, and colours are bound to resources through BindResource so they follow later resource
 * changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace QuaroDor._02_Views;

public partial class W050500OptionPricing : UserControl
{
    /// <summary>
    /// Asset URI prefix; LoadImage appends a file name such as Img_08_Dashboard_S.png to it.
    /// </summary>
    private const string ImageFolder = "avares://QuaroDor/00_Assets/Images/";

    /// <summary>
    /// Replaces root.Content with a new grid, so every control this screen uses is created here.
    /// </summary>
    private static void PopulateLayout(W050500OptionPricing root)
    {
        var nameScope = new NameScope();

        BindResource(root, TemplatedControl.BackgroundProperty, "Vana");
        // Control_OnLoaded is attached before any children exist; it runs later, when the control
        // is loaded into the visual tree.
        root.Loaded += root.Control_OnLoaded;

        // The root grid has no rows or columns, so its children share one cell and are kept apart
        // by margins: the 80-pixel left margin clears the navigation column and the 50-pixel top
        // margin clears the title band.
        var rootGrid = new Grid();
        root.Content = rootGrid;

        rootGrid.Children.Add(CreateNavigation(root, nameScope));

        var titleLabel = new Label
        {
            Content = "Projected Option Pricing",
            FontFamily = new FontFamily("Georgia"),
            FontSize = 35,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(80, 5, 0, 0),
            Padding = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        BindResource(titleLabel, TemplatedControl.ForegroundProperty, "Svarna");
        rootGrid.Children.Add(titleLabel);

        var infoLabel = new Label
        {
            FontFamily = new FontFamily("Verdana"),
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 10, 0)
        };
        // Right-aligned in the same cell as the title; it gets no content here.
        Register(nameScope, infoLabel, "Label01");
        BindResource(infoLabel, TemplatedControl.ForegroundProperty, "Svarna");
        rootGrid.Children.Add(infoLabel);

        var separator = new Separator
        {
            Margin = new Thickness(80, 50, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        BindResource(separator, TemplatedControl.BackgroundProperty, "Dhumra");
        rootGrid.Children.Add(separator);

        var formScrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(80, 50, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        rootGrid.Children.Add(formScrollViewer);

        var formGrid = new Grid();
        formScrollViewer.Content = formGrid;
        // Star, one pixel, star: the input and result sections split the width evenly with the
        // divider in the middle column, so at 1001 pixels each section gets 500.
        formGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        formGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Pixel));
        formGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        formGrid.Children.Add(CreateInputGrid(root, nameScope));

        var divider = new Border
        {
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        BindResource(divider, Border.BackgroundProperty, "Dhumra");
        Grid.SetColumn(divider, 1);
        formGrid.Children.Add(divider);

        // CreateSectionGrid already sets the column on both section grids, so only the divider
        // needs SetColumn here.
        formGrid.Children.Add(CreateResultGrid(nameScope));

        // SetNameScope attaches the scope to root, which is where lookups by name for Label01,
        // ComboBox01 and the rest resolve.
        NameScope.SetNameScope(root, nameScope);
        nameScope.Complete();
    }

    private static ScrollViewer CreateNavigation(W050500OptionPricing root, INameScope nameScope)
    {
        var scrollViewer = new ScrollViewer
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Width = 80
        };
        BindResource(scrollViewer, TemplatedControl.BackgroundProperty, "Vatika");

        var grid = new Grid { Margin = new Thickness(0, 50, 0, 0) };
        scrollViewer.Content = grid;
        // Eighteen equal rows hold nine items, each taking one row for its icon and the next for
        // its caption: rows 0 and 1, then 2 and 3, up to 16 and 17.
        for (var i = 0; i < 18; i++)
            grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

        AddNavigationItem(grid, nameScope, "Image01", "Img_08_Dashboard_S.png", "Dashboard", 0, root.Image_OnPointerPressed);
        AddNavigationItem(grid, nameScope, "Image02", "Img_09_Performance_S.png", "Performance", 2, root.Image_OnPointerPressed);
        AddNavigationItem(grid, nameScope, "Image03", "Img_10_Radar_S.png", "Radar", 4, root.Image_OnPointerPressed);
        AddNavigationItem(grid, nameScope, "Image04", "Img_11_Indian_S.png", "Indian", 6, root.Image_OnPointerPressed);
        // The current screen's entry: having no press handler, a No cursor and the Svarna caption
        // brush sets it apart from the others, which use Hand and Rajat. Its name Image07 is out
        // of row order, so names here cannot be derived from position.
        AddNavigationItem(grid, nameScope, "Image07", "Img_14_OptionPricing_G.png", "Op. Pricing", 8, null, StandardCursorType.No, "Svarna");
        AddNavigationItem(grid, nameScope, "Image05", "Img_12_Journal_S.png", "Journal", 10, root.Image_OnPointerPressed);
        AddNavigationItem(grid, nameScope, "Image06", "Img_13_Strategies_S.png", "Strategies", 12, root.Image_OnPointerPressed);
        AddNavigationItem(grid, nameScope, "Image08", "Img_15_Gurukul_S.png", "Gurukul", 14, root.Image_OnPointerPressed);
        AddNavigationItem(grid, nameScope, "Image09", "Img_16_Settings_S.png", "Settings", 16, root.Image_OnPointerPressed);

        return scrollViewer;
    }

    /// <summary>
    /// With the optional handler and cursor defaults, a clickable item needs no extra arguments; a
    /// null handler leaves the icon with no PointerPressed subscription.
    /// </summary>
    private static void AddNavigationItem(Grid grid, INameScope nameScope, string imageName, string imageFile, string caption, int row,
        EventHandler<PointerPressedEventArgs>? onPressed, StandardCursorType cursor = StandardCursorType.Hand, string captionBrushKey = "Rajat")
    {
        var image = new Image
        {
            Cursor = new Cursor(cursor),
            Height = 40,
            Width = 40,
            Source = LoadImage(imageFile)
        };
        Register(nameScope, image, imageName);
        Grid.SetRow(image, row);
        // Sets high-quality interpolation for drawing the bitmap at the fixed 40 by 40 size.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        if (onPressed != null)
            image.PointerPressed += onPressed;
        grid.Children.Add(image);

        var label = new Label
        {
            Content = caption,
            FontFamily = new FontFamily("Verdana"),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            VerticalContentAlignment = VerticalAlignment.Center,
            Width = 80
        };
        BindResource(label, TemplatedControl.ForegroundProperty, captionBrushKey);
        // The caption sits in the row after its icon, and its Width of 80 matches the navigation
        // column.
        Grid.SetRow(label, row + 1);
        grid.Children.Add(label);
    }

    private static Grid CreateInputGrid(W050500OptionPricing root, INameScope nameScope)
    {
        // Sixteen 30-pixel rows and no star rows; rows 0 to 15 are all used, with the button in
        // the last one.
        var grid = CreateSectionGrid(0, 16, 0);

        // Section headers span all five columns: the 100-pixel caption column plus the four star
        // columns.
        AddCaption(grid, nameScope, null, "Strategy & Index Selection", 0, 0, 5);
        AddCaption(grid, nameScope, null, "Strategy", 0, 1);
        // Spans columns 1 to 4, to the right of the caption; the items are added as plain strings.
        AddComboBox(grid, nameScope, "ComboBox01", "Select Strategy", 1, 4, 1, root.ComboBox01_OnSelectionChanged,
            "Perimeter", "Boundary", "Hindsight", "Gate", "Border", "Limit", "Slope", "Other");

        AddCaption(grid, nameScope, "Label02", "Index", 0, 2);
        // Label03 and ComboBox02 occupy the same cell, columns 1 to 4 of row 2; the combo box is
        // added later and is drawn on top.
        AddValueLabel(grid, nameScope, "Label03", 1, 2, 4);
        AddComboBox(grid, nameScope, "ComboBox02", "Select Index", 1, 4, 2, root.ComboBox02_OnSelectionChanged,
            "NIFTY", "BANKNIFTY", "FINNIFTY");

        AddCaption(grid, nameScope, "Label04", "Expiry", 0, 3);
        AddValueLabel(grid, nameScope, "Label05", 1, 3, 4);

        AddCaption(grid, nameScope, "Label06", "Strike & Option Selection", 0, 4, 5);
        AddCaption(grid, nameScope, "Label07", "Strike", 0, 5);
        // ComboBox03 gets no items and no selection handler here.
        AddComboBox(grid, nameScope, "ComboBox03", "Select Strike", 1, 2, 5, null);
        AddComboBox(grid, nameScope, "ComboBox04", "Select Option", 3, 2, 5, root.ComboBox04_OnSelectionChanged,
            "CALL", "PUT");

        AddCaption(grid, nameScope, "Label08", "LTP", 0, 6);
        // Rows 6 and 7 form a five-column strip, with each Greek's caption above its value in the
        // same column.
        AddValueLabel(grid, nameScope, "Label09", 0, 7);
        AddCaption(grid, nameScope, "Label10", "IV", 1, 6);
        AddValueLabel(grid, nameScope, "Label11", 1, 7);
        AddCaption(grid, nameScope, "Label12", "Delta", 2, 6);
        AddValueLabel(grid, nameScope, "Label13", 2, 7);
        AddCaption(grid, nameScope, "Label14", "Theta", 3, 6);
        AddValueLabel(grid, nameScope, "Label15", 3, 7);
        AddCaption(grid, nameScope, "Label16", "Vega", 4, 6);
        AddValueLabel(grid, nameScope, "Label17", 4, 7);

        AddCaption(grid, nameScope, "Label18", "Index & Entry Details", 0, 8, 5);

        AddCaption(grid, nameScope, "Label19", "Index Entry", 0, 9);
        AddValueLabel(grid, nameScope, "Label20", 1, 9, 4);
        // Each of the four entry rows puts a value label and a text box in the same cell, and all
        // four boxes share one TextChanged handler.
        var indexEntryTextBox = AddTextBox(grid, nameScope, "TextBox01", "Enter Index Entry Price", 9);
        indexEntryTextBox.TextChanged += root.TextBoxStrike_OnTextChanged;

        AddCaption(grid, nameScope, "Label21", "Target 1", 0, 10);
        AddValueLabel(grid, nameScope, "Label22", 1, 10, 4);
        var target1TextBox = AddTextBox(grid, nameScope, "TextBox02", "Enter Target 1 Value", 10);
        target1TextBox.TextChanged += root.TextBoxStrike_OnTextChanged;

        AddCaption(grid, nameScope, "Label23", "Target 2", 0, 11);
        AddValueLabel(grid, nameScope, "Label24", 1, 11, 4);
        var target2TextBox = AddTextBox(grid, nameScope, "TextBox03", "Enter Target 2 Value", 11);
        target2TextBox.TextChanged += root.TextBoxStrike_OnTextChanged;

        AddCaption(grid, nameScope, "Label25", "Stop Loss", 0, 12);
        AddValueLabel(grid, nameScope, "Label26", 1, 12, 4);
        var stopLossTextBox = AddTextBox(grid, nameScope, "TextBox04", "Enter Stop Loss Value", 12);
        stopLossTextBox.TextChanged += root.TextBoxStrike_OnTextChanged;

        AddCaption(grid, nameScope, "Label27", "Price", 0, 13);
        var priceTextBox = AddTextBox(grid, nameScope, "TextBox05", "Enter Entry Price", 13);
        // Tunnel routing runs TextBoxAmount_OnTextInput before the text box's own input handling,
        // so marking the event handled there can stop a character from being entered.
        priceTextBox.AddHandler(InputElement.TextInputEvent, root.TextBoxAmount_OnTextInput, RoutingStrategies.Tunnel);
        priceTextBox.TextChanged += root.TextBoxAmount_OnTextChanged;

        var calculateButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            HotKey = KeyGesture.Parse("ALT+C"),
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Bottom,
            Content = new AccessText { Text = "_Calculate" }
        };
        Register(nameScope, calculateButton, "Button01");
        calculateButton.Classes.Add("SSButton");
        calculateButton.Click += root.Button01_OnClick;
        Grid.SetColumn(calculateButton, 1);
        Grid.SetColumnSpan(calculateButton, 3);
        Grid.SetRow(calculateButton, 15);
        ToolTip.SetTip(calculateButton, "ALT+C");
        grid.Children.Add(calculateButton);

        return grid;
    }

    private static Grid CreateResultGrid(INameScope nameScope)
    {
        // Nine 30-pixel rows then seven star rows: captions and values use rows 0 to 4, and the
        // notes in rows 9 to 14 fall in the star rows, which share the leftover height.
        var grid = CreateSectionGrid(2, 9, 7);

        AddCaption(grid, nameScope, "Label28", "Projected Option Values", 0, 0, 5);

        AddCaption(grid, nameScope, "Label29", "Entry", 0, 1);
        AddValueLabel(grid, nameScope, "Label30", 1, 1, 4);
        AddCaption(grid, nameScope, "Label31", "Target 1", 0, 2);
        AddValueLabel(grid, nameScope, "Label32", 1, 2, 4);
        AddCaption(grid, nameScope, "Label33", "Target 2", 0, 3);
        AddValueLabel(grid, nameScope, "Label34", 1, 3, 4);
        AddCaption(grid, nameScope, "Label35", "Stop Loss", 0, 4);
        AddValueLabel(grid, nameScope, "Label36", 1, 4, 4);

        // Notes span all five columns; the heading is centred at size 14 and the lines below it
        // are left-aligned at 12.
        AddNote(grid, nameScope, "Label37", "Disclaimer", 14, 9, HorizontalAlignment.Center);
        AddNote(grid, nameScope, "Label38", "Projected pricing is theoretical estimate on Black–Scholes model.", 12, 10, HorizontalAlignment.Left);
        AddNote(grid, nameScope, "Label39", "The standard CDF uses the Abramowitz–Stegun approximation.", 12, 11, HorizontalAlignment.Left);
        AddNote(grid, nameScope, "Label40", "Actual premiums may vary due to market conditions.", 12, 12, HorizontalAlignment.Left);
        AddNote(grid, nameScope, "Label41", "These estimates are for informational and educational purposes only.", 12, 13, HorizontalAlignment.Left);
        AddNote(grid, nameScope, "Label42", "Trading involves substantial risk. Trade wisely.", 12, 14, HorizontalAlignment.Left);

        return grid;
    }

    /// <summary>
    /// Builds the five-column form layout shared by both sections; column places the section in the
    /// form grid, and the row counts are 16 and 0 for input and 9 and 7 for results.
    /// </summary>
    private static Grid CreateSectionGrid(int column, int pixelRows, int starRows)
    {
        var grid = new Grid
        {
            ColumnSpacing = 10,
            Margin = new Thickness(10, 10, 10, 0),
            RowSpacing = 20,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Sets the attached column on the new grid, so the caller only has to add it to the form
        // grid.
        Grid.SetColumn(grid, column);

        grid.ColumnDefinitions.Add(new ColumnDefinition(100, GridUnitType.Pixel));
        for (var i = 0; i < 4; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        for (var i = 0; i < pixelRows; i++)
            grid.RowDefinitions.Add(new RowDefinition(30, GridUnitType.Pixel));
        for (var i = 0; i < starRows; i++)
            grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

        return grid;
    }

    private static void AddCaption(Grid grid, INameScope nameScope, string? name, string text, int column, int row, int columnSpan = 1)
    {
        var label = new Label
        {
            Content = text,
            CornerRadius = new CornerRadius(5),
            FontFamily = new FontFamily("Verdana"),
            FontSize = 14,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Captions without a name stay anonymous and cannot be found by name later.
        if (name != null)
            Register(nameScope, label, name);
        BindResource(label, TemplatedControl.BackgroundProperty, "Vatika");
        BindResource(label, TemplatedControl.ForegroundProperty, "Rajat");
        Grid.SetColumn(label, column);
        Grid.SetColumnSpan(label, columnSpan);
        Grid.SetRow(label, row);
        grid.Children.Add(label);
    }

    private static void AddValueLabel(Grid grid, INameScope nameScope, string name, int column, int row, int columnSpan = 1)
    {
        var label = new Label();
        Register(nameScope, label, name);
        // The SSLabel style class gives the value labels their look; no content is set here.
        label.Classes.Add("SSLabel");
        Grid.SetColumn(label, column);
        Grid.SetColumnSpan(label, columnSpan);
        Grid.SetRow(label, row);
        grid.Children.Add(label);
    }

    private static void AddComboBox(Grid grid, INameScope nameScope, string name, string placeholder, int column, int columnSpan, int row,
        EventHandler<SelectionChangedEventArgs>? onSelectionChanged, params string[] items)
    {
        var comboBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = placeholder
        };
        Register(nameScope, comboBox, name);
        comboBox.Classes.Add("SSComboBox");
        Grid.SetColumn(comboBox, column);
        Grid.SetColumnSpan(comboBox, columnSpan);
        Grid.SetRow(comboBox, row);
        BindResource(comboBox, ComboBox.PlaceholderForegroundProperty, "Dhumra");
        if (onSelectionChanged != null)
            comboBox.SelectionChanged += onSelectionChanged;
        // Items are added in the given order, so index 0 is the first string passed, for example
        // NIFTY for ComboBox02.
        foreach (var item in items)
            comboBox.Items.Add(item);
        grid.Children.Add(comboBox);
    }

    private static TextBox AddTextBox(Grid grid, INameScope nameScope, string name, string placeholder, int row)
    {
        var textBox = new TextBox { Watermark = placeholder };
        Register(nameScope, textBox, name);
        textBox.Classes.Add("SSTextBox");
        // Text boxes always take columns 1 to 4 of their row, leaving column 0 for the caption.
        Grid.SetColumn(textBox, 1);
        Grid.SetColumnSpan(textBox, 4);
        Grid.SetRow(textBox, row);
        grid.Children.Add(textBox);
        return textBox;
    }

    private static void AddNote(Grid grid, INameScope nameScope, string name, string text, double fontSize, int row, HorizontalAlignment contentAlignment)
    {
        var label = new Label
        {
            Content = text,
            FontFamily = new FontFamily("Georgia"),
            FontSize = fontSize,
            HorizontalContentAlignment = contentAlignment
        };
        Register(nameScope, label, name);
        BindResource(label, TemplatedControl.ForegroundProperty, "Dhumra");
        Grid.SetColumn(label, 0);
        Grid.SetColumnSpan(label, 5);
        Grid.SetRow(label, row);
        grid.Children.Add(label);
    }

    private static void Register(INameScope nameScope, StyledElement element, string name)
    {
        // Setting Name as well as registering keeps the control's Name property in step with its
        // key in the scope.
        element.Name = name;
        nameScope.Register(name, element);
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // GetResourceObservable emits again when the resource changes, so the bound property
        // follows it without rebuilding the layout.
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static Bitmap LoadImage(string fileName)
    {
        // The stream from AssetLoader.Open goes into the Bitmap constructor; a file name not
        // present under ImageFolder makes this throw while the layout is being built.
        return new Bitmap(AssetLoader.Open(new Uri(ImageFolder + fileName)));
    }
}
