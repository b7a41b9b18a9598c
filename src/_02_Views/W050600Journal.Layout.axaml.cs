/*
 * Builds the journal view's whole visual tree in code: an 80-pixel side navigation column, a
 * header with a title and an unnamed-content label, and a scrollable form in three sections.
 * InitializeComponent creates each control through small factory helpers that set the shared
 * layout, add a style class, register the control under its name in one NameScope, and bind
 * colours to resource keys. Event handlers are attached as the controls are built. The scope is
 * attached to the control and completed only after every control has been registered.
 */
using System;
using System.Text.Json;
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

public partial class W050600Journal : UserControl
{
    /// <summary>
    /// LoadBitmap appends a bare file name to this prefix, so the prefix must keep its trailing
    /// slash.
    /// </summary>
    private const string ImageFolder = "avares://QuaroDor/00_Assets/Images/";

    /// <summary>
    /// Image07 is placed between Image04 and Image05 in the column, so field numbers do not follow
    /// the visual order.
    /// </summary>
    private Image Image01;
    private Image Image02;
    private Image Image03;
    private Image Image04;
    private Image Image05;
    private Image Image06;
    private Image Image07;
    private Image Image08;
    private Image Image09;

    private Label Label01;
    private Label Label02;
    private Label Label03;

    private ComboBox ComboBox01;
    private ComboBox ComboBox02;
    private ComboBox ComboBox03;
    private ComboBox ComboBox04;
    private ComboBox ComboBox05;

    private CalendarDatePicker CalendarDatePicker01;
    private CalendarDatePicker CalendarDatePicker02;
    private CalendarDatePicker CalendarDatePicker03;

    private TextBox TextBox01;
    private TextBox TextBox02;
    private TextBox TextBox03;
    private TextBox TextBox04;
    private TextBox TextBox05;
    private TextBox TextBox06;
    private TextBox TextBox07;
    private TextBox TextBox08;
    private TextBox TextBox09;
    private TextBox TextBox10;
    private TextBox TextBox11;
    private TextBox TextBox12;
    private TextBox TextBox13;
    private TextBox TextBox14;
    private TextBox TextBox15;
    private TextBox TextBox16;

    private Button Button01;
    private Button Button02;

    /// <summary>
    /// The navigation grid has 18 equal rows, with each icon in an even row and its caption in the
    /// row below it. Journal is the only icon that is not navigable, and its caption uses "Svarna"
    /// instead of "Rajat". The form starts 80 pixels from the left so it clears the navigation
    /// column. TextBox06 shares the strike TextChanged handler. All controls must be registered
    /// before nameScope.Complete() is called.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        BindResource(this, BackgroundProperty, "Vana");
        Loaded += Control_OnLoaded;

        var rootGrid = new Grid();
        Content = rootGrid;

        // Side navigation
        var navigationViewer = new ScrollViewer
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Width = 80
        };
        BindResource(navigationViewer, BackgroundProperty, "Vatika");
        rootGrid.Children.Add(navigationViewer);

        var navigationGrid = new Grid { Margin = new Thickness(0, 50, 0, 0) };
        for (var row = 0; row < 18; row++)
            navigationGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        navigationViewer.Content = navigationGrid;

        Image01 = AddNavigationImage(navigationGrid, nameScope, "Image01", 0, "Img_08_Dashboard_S.png", true);
        AddNavigationLabel(navigationGrid, "Dashboard", 1, "Rajat");
        Image02 = AddNavigationImage(navigationGrid, nameScope, "Image02", 2, "Img_09_Performance_S.png", true);
        AddNavigationLabel(navigationGrid, "Performance", 3, "Rajat");
        Image03 = AddNavigationImage(navigationGrid, nameScope, "Image03", 4, "Img_10_Radar_S.png", true);
        AddNavigationLabel(navigationGrid, "Radar", 5, "Rajat");
        Image04 = AddNavigationImage(navigationGrid, nameScope, "Image04", 6, "Img_11_Indian_S.png", true);
        AddNavigationLabel(navigationGrid, "Indian", 7, "Rajat");
        Image07 = AddNavigationImage(navigationGrid, nameScope, "Image07", 8, "Img_14_OptionPricing_S.png", true);
        AddNavigationLabel(navigationGrid, "Op. Pricing", 9, "Rajat");
        Image05 = AddNavigationImage(navigationGrid, nameScope, "Image05", 10, "Img_12_Journal_G.png", false);
        AddNavigationLabel(navigationGrid, "Journal", 11, "Svarna");
        Image06 = AddNavigationImage(navigationGrid, nameScope, "Image06", 12, "Img_13_Strategies_S.png", true);
        AddNavigationLabel(navigationGrid, "Strategies", 13, "Rajat");
        Image08 = AddNavigationImage(navigationGrid, nameScope, "Image08", 14, "Img_15_Gurukul_S.png", true);
        AddNavigationLabel(navigationGrid, "Gurukul", 15, "Rajat");
        Image09 = AddNavigationImage(navigationGrid, nameScope, "Image09", 16, "Img_16_Settings_S.png", true);
        AddNavigationLabel(navigationGrid, "Settings", 17, "Rajat");

        // Header
        var titleLabel = new Label
        {
            Content = "Journal",
            FontFamily = new FontFamily("Georgia"),
            FontSize = 35,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(80, 5, 0, 0),
            Padding = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        BindResource(titleLabel, ForegroundProperty, "Svarna");
        rootGrid.Children.Add(titleLabel);

        Label01 = new Label
        {
            Name = "Label01",
            FontFamily = new FontFamily("Verdana"),
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 10, 0)
        };
        BindResource(Label01, ForegroundProperty, "Svarna");
        nameScope.Register("Label01", Label01);
        rootGrid.Children.Add(Label01);

        var headerSeparator = new Separator
        {
            Margin = new Thickness(80, 50, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        BindResource(headerSeparator, BackgroundProperty, "Dhumra");
        rootGrid.Children.Add(headerSeparator);

        // Form
        var formViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(80, 50, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        rootGrid.Children.Add(formViewer);

        var formPanel = new StackPanel { Orientation = Orientation.Vertical };
        formViewer.Content = formPanel;

        formPanel.Children.Add(CreateSectionLabel("TRADE & RISK MANAGEMENT", new Thickness(10, 10, 10, 0)));

        var datesRow = CreateFieldRow(new Thickness(10, 10, 10, 0));
        ComboBox01 = CreateComboBox(nameScope, "ComboBox01", new Thickness(0, 0, 10, 0), "Select Account");
        CalendarDatePicker01 = CreateDatePicker(nameScope, "CalendarDatePicker01", new Thickness(10, 0, 10, 0), "Select Entry Date");
        CalendarDatePicker02 = CreateDatePicker(nameScope, "CalendarDatePicker02", new Thickness(10, 0, 0, 0), "Select Exit Date");
        CalendarDatePicker02.SelectedDateFormat = CalendarDatePickerFormat.Long;
        CalendarDatePicker02.VerticalAlignment = VerticalAlignment.Center;
        datesRow.Children.Add(ComboBox01);
        datesRow.Children.Add(CalendarDatePicker01);
        datesRow.Children.Add(CalendarDatePicker02);
        formPanel.Children.Add(datesRow);

        var timesRow = CreateFieldRow(new Thickness(10, 30, 10, 0));
        TextBox01 = CreateTextBox(nameScope, "TextBox01", new Thickness(0, 0, 10, 0), "Enter Strategy Name");
        TextBox02 = CreateTextBox(nameScope, "TextBox02", new Thickness(10, 0, 10, 0), "Entry Time (HHMMSS)");
        TextBox02.LostFocus += TextBoxTime_OnLostFocus;
        TextBox03 = CreateTextBox(nameScope, "TextBox03", new Thickness(10, 0, 0, 0), "Exit Time (HHMMSS)");
        TextBox03.LostFocus += TextBoxTime_OnLostFocus;
        timesRow.Children.Add(TextBox01);
        timesRow.Children.Add(TextBox02);
        timesRow.Children.Add(TextBox03);
        formPanel.Children.Add(timesRow);

        var instrumentRow = CreateFieldRow(new Thickness(10, 30, 10, 0));
        TextBox04 = CreateTextBox(nameScope, "TextBox04", new Thickness(0, 0, 10, 0), "Enter Asset");
        TextBox05 = CreateTextBox(nameScope, "TextBox05", new Thickness(10, 0, 10, 0), "Enter Strike");
        TextBox05.TextChanged += TextBoxStrike_OnTextChanged;
        ComboBox02 = CreateComboBox(nameScope, "ComboBox02", new Thickness(10, 0, 0, 0), "Select Option");
        ComboBox02.Items.Add("Equity");
        ComboBox02.Items.Add("Call Option (CE)");
        ComboBox02.Items.Add("Put Option (PE)");
        instrumentRow.Children.Add(TextBox04);
        instrumentRow.Children.Add(TextBox05);
        instrumentRow.Children.Add(ComboBox02);
        formPanel.Children.Add(instrumentRow);

        var tradeRow = CreateFieldRow(new Thickness(10, 30, 10, 0));
        ComboBox03 = CreateComboBox(nameScope, "ComboBox03", new Thickness(0, 0, 10, 0), "Select Trade");
        ComboBox03.Items.Add("Long (Buy)");
        ComboBox03.Items.Add("Short (Sell)");
        TextBox06 = CreateTextBox(nameScope, "TextBox06", new Thickness(10, 0, 10, 0), "Quantity Traded");
        TextBox06.TextChanged += TextBoxStrike_OnTextChanged;
        ComboBox04 = CreateComboBox(nameScope, "ComboBox04", new Thickness(10, 0, 0, 0), "Leverage Used");
        ComboBox04.Items.Add(new ComboBoxItem { Content = "Yes" });
        ComboBox04.Items.Add(new ComboBoxItem { Content = "No" });
        tradeRow.Children.Add(ComboBox03);
        tradeRow.Children.Add(TextBox06);
        tradeRow.Children.Add(ComboBox04);
        formPanel.Children.Add(tradeRow);

        var pricesRow = CreateFieldRow(new Thickness(10, 30, 10, 0));
        TextBox07 = CreateAmountTextBox(nameScope, "TextBox07", new Thickness(0, 0, 10, 0), "Entry Price");
        TextBox08 = CreateAmountTextBox(nameScope, "TextBox08", new Thickness(10, 0, 10, 0), "Exit Price");
        TextBox09 = CreateAmountTextBox(nameScope, "TextBox09", new Thickness(10, 0, 0, 0), "Brokerage");
        pricesRow.Children.Add(TextBox07);
        pricesRow.Children.Add(TextBox08);
        pricesRow.Children.Add(TextBox09);
        formPanel.Children.Add(pricesRow);

        formPanel.Children.Add(CreateSectionLabel("TRADE ANALYSIS & MY PSYCHOLOGY", new Thickness(10, 15, 10, 0)));

        var analysisRow = CreateFieldRow(new Thickness(10, 10, 10, 0));
        analysisRow.Height = 60;
        TextBox10 = CreateTextBox(nameScope, "TextBox10", new Thickness(0, 0, 10, 0), "Candle Analysis", true);
        TextBox11 = CreateTextBox(nameScope, "TextBox11", new Thickness(10, 0, 10, 0), "Chart Analysis", true);
        TextBox12 = CreateTextBox(nameScope, "TextBox12", new Thickness(10, 0, 0, 0), "Indicator Used", true);
        analysisRow.Children.Add(TextBox10);
        analysisRow.Children.Add(TextBox11);
        analysisRow.Children.Add(TextBox12);
        formPanel.Children.Add(analysisRow);

        var psychologyRow = CreateFieldRow(new Thickness(10, 15, 10, 0));
        psychologyRow.Height = 60;
        TextBox13 = CreateTextBox(nameScope, "TextBox13", new Thickness(0, 0, 10, 0), "Any Logic", true);
        TextBox14 = CreateTextBox(nameScope, "TextBox14", new Thickness(10, 0, 10, 0), "My Emotions", true);
        TextBox15 = CreateTextBox(nameScope, "TextBox15", new Thickness(10, 0, 0, 0), "Comments", true);
        TextBox15.KeyDown += TextBox15_OnKeyDown;
        psychologyRow.Children.Add(TextBox13);
        psychologyRow.Children.Add(TextBox14);
        psychologyRow.Children.Add(TextBox15);
        formPanel.Children.Add(psychologyRow);

        Button01 = CreateButton(nameScope, "Button01", "_Save", "ALT+S");
        Button01.Click += Button01_OnClick;
        formPanel.Children.Add(Button01);

        Label02 = CreateStatusLabel(nameScope, "Label02", "Trade saved");
        formPanel.Children.Add(Label02);

        var sectionSeparator = new Separator { Margin = new Thickness(0, 10, 0, 0) };
        BindResource(sectionSeparator, BackgroundProperty, "Dhumra");
        formPanel.Children.Add(sectionSeparator);

        formPanel.Children.Add(CreateSectionLabel("ACCOUNT RECONCILIATION", new Thickness(10, 10, 10, 0)));

        var reconciliationRow = CreateFieldRow(new Thickness(10, 20, 10, 0));
        ComboBox05 = CreateComboBox(nameScope, "ComboBox05", new Thickness(0, 0, 10, 0), "Select Account");
        CalendarDatePicker03 = CreateDatePicker(nameScope, "CalendarDatePicker03", new Thickness(10, 0, 10, 0), "Select Date");
        TextBox16 = CreateAmountTextBox(nameScope, "TextBox16", new Thickness(10, 0, 0, 0), "Enter Amount");
        TextBox16.KeyDown += TextBox16_OnKeyDown;
        reconciliationRow.Children.Add(ComboBox05);
        reconciliationRow.Children.Add(CalendarDatePicker03);
        reconciliationRow.Children.Add(TextBox16);
        formPanel.Children.Add(reconciliationRow);

        Button02 = CreateButton(nameScope, "Button02", "_Reconcile", "ALT+R");
        Button02.Click += Button02_OnClick;
        formPanel.Children.Add(Button02);

        Label03 = CreateStatusLabel(nameScope, "Label03", "Account Reconciled");
        formPanel.Children.Add(Label03);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable updates the property whenever the resource under that
        // key changes. The key is looked up from the target upward, so it resolves only once the
        // element sits under a holder of that key.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static Bitmap LoadBitmap(string fileName)
    {
        // The Bitmap is built from the stream inside this method, and the stream is disposed when
        // the method returns.
        using var stream = AssetLoader.Open(new Uri(ImageFolder + fileName));
        return new Bitmap(stream);
    }

    /// <summary>
    /// Only navigable icons get a hand cursor and the click handler. The current page's icon shows
    /// the "No" cursor and does not respond to presses.
    /// </summary>
    private Image AddNavigationImage(Grid grid, INameScope nameScope, string name, int row, string fileName, bool isNavigable)
    {
        var image = new Image
        {
            Name = name,
            Cursor = new Cursor(isNavigable ? StandardCursorType.Hand : StandardCursorType.No),
            Height = 40,
            Width = 40,
            Source = LoadBitmap(fileName)
        };
        Grid.SetRow(image, row);
        // Each bitmap is scaled into a 40x40 box, and high-quality interpolation smooths that
        // resize.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        if (isNavigable)
            image.PointerPressed += Image_OnPointerPressed;
        nameScope.Register(name, image);
        grid.Children.Add(image);
        return image;
    }

    /// <summary>
    /// The caption is 80 wide, the same as the navigation column, so centring it lines it up under
    /// its icon.
    /// </summary>
    private static void AddNavigationLabel(Grid grid, string text, int row, string foregroundKey)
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
        BindResource(label, ForegroundProperty, foregroundKey);
        Grid.SetRow(label, row);
        grid.Children.Add(label);
    }

    private static Label CreateSectionLabel(string text, Thickness margin)
    {
        var label = new Label
        {
            Content = text,
            CornerRadius = new CornerRadius(5),
            FontFamily = new FontFamily("Verdana"),
            FontSize = 20,
            Height = 30,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = margin,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        BindResource(label, BackgroundProperty, "Vatika");
        BindResource(label, ForegroundProperty, "Svarna");
        return label;
    }

    /// <summary>
    /// Three equal columns split each form row into thirds. The child margins (0/10, 10/10, 10/0)
    /// leave 20-pixel gaps between fields and flush outer edges.
    /// </summary>
    private static UniformGrid CreateFieldRow(Thickness margin)
    {
        return new UniformGrid
        {
            Columns = 3,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = margin
        };
    }

    private static ComboBox CreateComboBox(INameScope nameScope, string name, Thickness margin, string placeholder)
    {
        var comboBox = new ComboBox
        {
            Name = name,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = margin,
            PlaceholderText = placeholder
        };
        // The style class lets style selectors in the resources restyle every combo box the same
        // way.
        comboBox.Classes.Add("SSComboBox");
        BindResource(comboBox, ComboBox.PlaceholderForegroundProperty, "Dhumra");
        nameScope.Register(name, comboBox);
        return comboBox;
    }

    private static CalendarDatePicker CreateDatePicker(INameScope nameScope, string name, Thickness margin, string placeholder)
    {
        var datePicker = new CalendarDatePicker
        {
            Name = name,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsTodayHighlighted = true,
            Margin = margin,
            Watermark = placeholder
        };
        datePicker.Classes.Add("SSDatePicker");
        nameScope.Register(name, datePicker);
        return datePicker;
    }

    private static TextBox CreateTextBox(INameScope nameScope, string name, Thickness margin, string placeholder, bool isMultiLine = false)
    {
        var textBox = new TextBox
        {
            Name = name,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = margin,
            Watermark = placeholder
        };
        textBox.Classes.Add("SSTextBox");
        // Multi-line boxes treat Enter as a newline and wrap their text. The rows that hold them
        // are set to a height of 60.
        if (isMultiLine)
        {
            textBox.AcceptsReturn = true;
            textBox.TextWrapping = TextWrapping.WrapWithOverflow;
        }
        nameScope.Register(name, textBox);
        return textBox;
    }

    private TextBox CreateAmountTextBox(INameScope nameScope, string name, Thickness margin, string placeholder)
    {
        var textBox = CreateTextBox(nameScope, name, margin, placeholder);
        // Tunnel routing runs TextBoxAmount_OnTextInput before the TextBox inserts the typed text.
        // TextChanged fires after any change, including pasted text.
        textBox.AddHandler(TextInputEvent, TextBoxAmount_OnTextInput, RoutingStrategies.Tunnel);
        textBox.TextChanged += TextBoxAmount_OnTextChanged;
        return textBox;
    }

    /// <summary>
    /// The hotKey string, such as "ALT+S", is parsed into the key gesture and also shown as the
    /// tooltip. The underscore in "_Save" marks S as the access key in AccessText.
    /// </summary>
    private static Button CreateButton(INameScope nameScope, string name, string text, string hotKey)
    {
        var button = new Button
        {
            Name = name,
            HorizontalAlignment = HorizontalAlignment.Center,
            HotKey = KeyGesture.Parse(hotKey),
            Margin = new Thickness(0, 30, 0, 0),
            Content = new AccessText { Text = text }
        };
        button.Classes.Add("SSButton");
        ToolTip.SetTip(button, hotKey);
        nameScope.Register(name, button);
        return button;
    }

    private static Label CreateStatusLabel(INameScope nameScope, string name, string text)
    {
        // An opacity of 0 keeps the label in the layout, with its space reserved, while it stays
        // invisible until its opacity is raised.
        var label = new Label
        {
            Name = name,
            Content = text,
            FontFamily = new FontFamily("Verdana"),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
            Opacity = 0
        };
        BindResource(label, ForegroundProperty, "Svarna");
        nameScope.Register(name, label);
        return label;
    }
}
