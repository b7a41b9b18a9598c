/*
 * Builds the settings page entirely in code. It has a side column of navigation icons, a profile
 * block, a form for broker entries and other actions, a help topic list that drives a video
 * player, and a footer of social and contact entries. InitializeComponent creates every control,
 * registers the named ones in a NameScope and wires the handlers; the static helpers build styled
 * controls whose colours are bound to theme resources by key. SetHost must be called before the
 * navigation icons respond, and TriggerDataLoadAsync fills the profile labels from the SetUp
 * table. Broker entries live in a plain text file, one per line, which the List and Action buttons
 * read and rewrite.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.FFmpegVideoPlayer;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Input;
using Avalonia.Media.Immutable;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050900Settings : UserControl
{
    private static readonly Uri AssetBase = new("avares://QuaroDor/02_Views/W050900Settings.axaml");

    /// <summary>
    /// Assigned once in the constructor, to a path under the user's Documents folder.
    /// </summary>
    private readonly string _profilePicFile ;
    /// <summary>
    /// Relative path, so it resolves against the process working directory rather than the
    /// Documents folder used for the profile picture.
    /// </summary>
    private readonly string _brokerListFile = Path.Combine("_Log", "02_Misc", "List_Brokers.txt");

    /// <summary>
    /// Image01 to Image09 are the navigation icons, Image10 is the profile picture and Image11 to
    /// Image17 are the footer social icons.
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
    private Image Image10;
    private Image Image11;
    private Image Image12;
    private Image Image13;
    private Image Image14;
    private Image Image15;
    private Image Image16;
    private Image Image17;
    /// <summary>
    /// Label01 shows today's date, Label02 to Label04 show the profile and Label08 shows the
    /// version.
    /// </summary>
    private Label Label01;
    private Label Label02;
    private Label Label03;
    private Label Label04;
    private Label Label05;
    private Label Label06;
    private Label Label07;
    private Label Label08;
    private Border ImageBorder;
    private Button Button01;
    private Button Button02;
    private Button Button03;
    private Button Button04;
    private Separator Separator01;
    private Grid Grid01;
    private ToggleSwitch Switch01;
    private ComboBox ComboBox01;
    private ListBox ListBox01;
    private VideoPlayerControl FaqVideoView;
    private TextBox TextBox_LoginCode;
    private TextBox TextBox_RedeemDhanpatra;
    private TextBox TxtB_MongoBrokers;
    private ListBox ListBox_Brokers;
    /// <summary>
    /// Stays null until SetHost runs; navigation clicks are ignored while it is null.
    /// </summary>
    private W050000Main? _host;

    public void SetHost(W050000Main host) => _host = host;

    // The profile beside the picture, as the wizard stored it and the login found it, and the version.
    public async Task TriggerDataLoadAsync()
    {
        // Each call opens its own connection, and await using disposes it when the method ends.
        await using var connection = GlobalDatabase.GetSqLiteConnection();
        await connection.OpenAsync();
        await using var command = new Microsoft.Data.Sqlite.SqliteCommand("SELECT FullName, MimenexID FROM SetUp LIMIT 1", connection);
        await using var reader = await command.ExecuteReaderAsync();
        // LIMIT 1 means only the first row is read; on an empty table the two labels keep their
        // previous content.
        if (await reader.ReadAsync())
        {
            Label02.Content = reader["FullName"].ToString();
            Label03.Content = reader["MimenexID"].ToString();
        }

        // Format is a two-digit day, the full month name and a four-digit year; a null date leaves
        // the label content null.
        Label04.Content = App.GlobalVariables.MembershipDate?.ToString("dd-MMMM-yyyy");
        // ToString(3) keeps only the first three version components.
        Label08.Content = $"Version: {App.GlobalVariables.Version?.ToString(3)}";
    }
    
    public W050900Settings()
    {
        InitializeComponent();
        
        string quaroDorFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuaroDor");
        _profilePicFile = Path.Combine(quaroDorFolder, "_Log", "01_Img", "ProfilePic.png");
        // Creates the _Log/02_Misc folder up front, because File.AppendAllText in the Add action
        // throws if the directory is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(_brokerListFile)!);
    }

    /// <summary>
    /// Stands in for XAML loading. Elements in one grid are stacked by their top margins, so moving
    /// one block means adjusting the margins of the blocks below it. The side grid has 18 equal
    /// rows, one icon row and one label row per page; only the Settings icon is built
    /// non-clickable. FaqVideoView is created before ListBox01.SelectedIndex is set to 0, which
    /// fires the selection handler and opens the first video at once. The NameScope is attached and
    /// completed only after every Named call.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            names.Register(name, element);
            return element;
        }

        Dyn(this, TemplatedControl.BackgroundProperty, "Vana");
        Loaded += Control_OnLoaded;

        var sideGrid = new Grid { Margin = new Thickness(0, 50, 0, 0) };
        for (var row = 0; row < 18; row++)
            sideGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

        sideGrid.Children.Add(Image01 = Named(NavImage(0, "../00_Assets/Images/Img_08_Dashboard_S.png", true), "Image01"));
        sideGrid.Children.Add(NavLabel("Dashboard", 1, "Rajat"));
        sideGrid.Children.Add(Image02 = Named(NavImage(2, "../00_Assets/Images/Img_09_Performance_S.png", true), "Image02"));
        sideGrid.Children.Add(NavLabel("Performance", 3, "Rajat"));
        sideGrid.Children.Add(Image03 = Named(NavImage(4, "../00_Assets/Images/Img_10_Radar_S.png", true), "Image03"));
        sideGrid.Children.Add(NavLabel("Radar", 5, "Rajat"));
        sideGrid.Children.Add(Image04 = Named(NavImage(6, "../00_Assets/Images/Img_11_Indian_S.png", true), "Image04"));
        sideGrid.Children.Add(NavLabel("Indian", 7, "Rajat"));
        sideGrid.Children.Add(Image07 = Named(NavImage(8, "../00_Assets/Images/Img_14_OptionPricing_S.png", true), "Image07"));
        sideGrid.Children.Add(NavLabel("Op. Pricing", 9, "Rajat"));
        sideGrid.Children.Add(Image05 = Named(NavImage(10, "../00_Assets/Images/Img_12_Journal_S.png", true), "Image05"));
        sideGrid.Children.Add(NavLabel("Journal", 11, "Rajat"));
        sideGrid.Children.Add(Image06 = Named(NavImage(12, "../00_Assets/Images/Img_13_Strategies_S.png", true), "Image06"));
        sideGrid.Children.Add(NavLabel("Strategies", 13, "Rajat"));
        sideGrid.Children.Add(Image08 = Named(NavImage(14, "../00_Assets/Images/Img_15_Gurukul_S.png", true), "Image08"));
        sideGrid.Children.Add(NavLabel("Gurukul", 15, "Rajat"));
        sideGrid.Children.Add(Image09 = Named(NavImage(16, "../00_Assets/Images/Img_16_Settings_G.png", false), "Image09"));
        sideGrid.Children.Add(NavLabel("Settings", 17, "Svarna"));

        var sideBar = Dyn(new ScrollViewer
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Width = 80,
            Content = sideGrid
        }, TemplatedControl.BackgroundProperty, "Vatika");

        var title = Text("Settings", 35, "Svarna", "Georgia");
        title.HorizontalAlignment = HorizontalAlignment.Left;
        title.Margin = new Thickness(80, 5, 0, 0);
        title.Padding = new Thickness(5, 0, 0, 0);
        title.VerticalAlignment = VerticalAlignment.Top;

        Label01 = Named(Text(null, 20, "Svarna"), "Label01");
        Label01.HorizontalAlignment = HorizontalAlignment.Right;
        Label01.Margin = new Thickness(0, 14, 10, 0);

        var headerRule = Rule();
        headerRule.Margin = new Thickness(80, 50, 0, 0);
        headerRule.VerticalAlignment = VerticalAlignment.Top;

        Image10 = Named(new Image
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 100,
            Width = 100,
            Source = Asset("../00_Assets/Images/Img_07_TempProfile.png")
        }, "Image10");
        Image10.PointerPressed += ProfilePic_OnPointerPressed;
        RenderOptions.SetBitmapInterpolationMode(Image10, BitmapInterpolationMode.HighQuality);

        ImageBorder = Named(Dyn(new Border
        {
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            CornerRadius = new CornerRadius(15),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(10, 10, 0, 0),
            Padding = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Border { CornerRadius = new CornerRadius(15), ClipToBounds = true, Child = Image10 }
        }, Border.BorderBrushProperty, "Svarna"), "ImageBorder");

        var profileGrid = new Grid
        {
            Height = 104,
            Margin = new Thickness(120, 10, 410, 0),
            VerticalAlignment = VerticalAlignment.Top,
            RowDefinitions = new RowDefinitions("*,*,*")
        };
        profileGrid.Children.Add(Label02 = Named(InfoLabel(null, 20, "Rajat", 0, 0), "Label02"));
        profileGrid.Children.Add(Label03 = Named(InfoLabel(null, 14, "Rajat", 1, 10), "Label03"));
        profileGrid.Children.Add(Label04 = Named(InfoLabel(null, 14, "Svarna", 2, 16), "Label04"));

        var referralGrid = new Grid
        {
            Height = 104,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 50, 0),
            VerticalAlignment = VerticalAlignment.Top,
            RowDefinitions = new RowDefinitions("*,*,*")
        };
        referralGrid.Children.Add(InfoLabel("Referral Details", 20, "Rajat", 0, 0));
        referralGrid.Children.Add(Label05 = Named(InfoLabel(null, 14, "Rajat", 1, 10), "Label05"));
        referralGrid.Children.Add(Label06 = Named(InfoLabel(null, 14, "Svarna", 2, 16), "Label06"));

        Label07 = Named(Text(null, 14, "Rajat"), "Label07");
        Label07.HorizontalAlignment = HorizontalAlignment.Stretch;
        Label07.HorizontalContentAlignment = HorizontalAlignment.Center;
        Label07.Margin = new Thickness(0, 130, 0, 0);

        Button01 = Named(ActionButton("_Renew", "ALT+R", Button01_OnClick), "Button01");
        Button01.HorizontalAlignment = HorizontalAlignment.Center;
        Button01.Margin = new Thickness(0, 160, 0, 0);
        Button01.VerticalAlignment = VerticalAlignment.Top;

        Separator01 = Named(Rule(), "Separator01");
        Separator01.Margin = new Thickness(0, 160, 0, 0);
        Separator01.VerticalAlignment = VerticalAlignment.Top;

        Grid01 = Named(new Grid
        {
            Margin = new Thickness(0, 190, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("2*,*,*,*"),
            RowDefinitions = new RowDefinitions("30,30,30,30,30,30,30,30")
        }, "Grid01");

        Grid01.Children.Add(FormLabel("Use Windows Hello", 0));

        Switch01 = Named(Dyn(new ToggleSwitch
        {
            FontFamily = new FontFamily("Verdana"),
            HorizontalAlignment = HorizontalAlignment.Center,
            OnContent = "Yes",
            OffContent = "No",
            TabIndex = 1,
            VerticalAlignment = VerticalAlignment.Center
        }, TemplatedControl.ForegroundProperty, "Rajat"), "Switch01");
        Grid01.Children.Add(Place(Switch01, 3, 0));

        Grid01.Children.Add(RowRule(1));
        Grid01.Children.Add(FormLabel("Redeem Dhanpatra", 2));

        Button02 = Named(ActionButton("R_edeem", "ALT+E", Button02_OnClick), "Button02");
        Button02.HorizontalAlignment = HorizontalAlignment.Center;
        Button02.TabIndex = 2;
        Button02.VerticalAlignment = VerticalAlignment.Top;
        Grid01.Children.Add(Place(Button02, 3, 2));

        TextBox_RedeemDhanpatra = Named(new TextBox { PasswordChar = '●' }, "TextBox_RedeemDhanpatra");
        TextBox_RedeemDhanpatra.Classes.Add("SSTextBox");
        Grid.SetColumnSpan(TextBox_RedeemDhanpatra, 2);
        Grid01.Children.Add(Place(TextBox_RedeemDhanpatra, 1, 2));

        Grid01.Children.Add(RowRule(3));
        Grid01.Children.Add(FormLabel("Add or Delete Broker", 4));

        Button03 = Named(ActionButton("_List", "ALT+L", Button03_OnClick), "Button03");
        Button03.HorizontalAlignment = HorizontalAlignment.Center;
        Button03.TabIndex = 3;
        Button03.VerticalAlignment = VerticalAlignment.Center;
        Grid01.Children.Add(Place(Button03, 1, 4));

        ComboBox01 = Named(Dyn(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            PlaceholderText = "Select Action",
            SelectedIndex = -1,
            TabIndex = 4
        }, ComboBox.PlaceholderForegroundProperty, "Dhumra"), "ComboBox01");
        ComboBox01.Classes.Add("SSComboBox");
        ComboBox01.Items.Add(new ComboBoxItem { Content = "Add" });
        ComboBox01.Items.Add(new ComboBoxItem { Content = "Delete" });
        Grid01.Children.Add(Place(ComboBox01, 2, 4));

        Button04 = Named(ActionButton("_Action", "ALT+A", Button04_OnClick), "Button04");
        Button04.HorizontalAlignment = HorizontalAlignment.Center;
        Button04.TabIndex = 5;
        Button04.VerticalAlignment = VerticalAlignment.Center;
        Grid01.Children.Add(Place(Button04, 3, 4));

        Grid01.Children.Add(RowRule(5));

        TxtB_MongoBrokers = Named(new TextBox(), "TxtB_MongoBrokers");
        TxtB_MongoBrokers.Classes.Add("SSTextBox");
        Grid01.Children.Add(Place(TxtB_MongoBrokers, 1, 6));

        ListBox_Brokers = Named(new ListBox { FontFamily = new FontFamily("Verdana") }, "ListBox_Brokers");
        ListBox_Brokers.Classes.Add("SSListBox");
        Grid.SetColumnSpan(ListBox_Brokers, 2);
        Grid.SetRowSpan(ListBox_Brokers, 2);
        Grid01.Children.Add(Place(ListBox_Brokers, 2, 6));

        TextBox_LoginCode = Named(new TextBox
        {
            Height = 70,
            IsReadOnly = true,
            Margin = new Thickness(10, 440, 10, 0),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Top
        }, "TextBox_LoginCode");
        TextBox_LoginCode.Classes.Add("SSTextBox");

        var infoGrid = new Grid
        {
            ColumnSpacing = 10,
            Margin = new Thickness(0, 520, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,*,1.6*")
        };

        var infoRule = Rule();
        Grid.SetColumn(infoRule, 0);
        Grid.SetColumnSpan(infoRule, 3);
        infoRule.HorizontalAlignment = HorizontalAlignment.Stretch;
        infoRule.Margin = new Thickness(0, 0, 0, 300);
        infoRule.VerticalAlignment = VerticalAlignment.Bottom;
        infoGrid.Children.Add(infoRule);

        var aboutPanel = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 80),
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(aboutPanel, 0);
        aboutPanel.Children.Add(Text("MIMENEX", 25, "Svarna"));
        aboutPanel.Children.Add(new Image
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Source = Asset("../00_Assets/Images/Img_20_Bharat.png"),
            Width = 60
        });
        aboutPanel.Children.Add(new TextBlock
        {
            Inlines = new InlineCollection
            {
                TextRun("Made with ", 14),
                " ",
                new Run("❤\uFE0F") { Foreground = Brushes.Red, FontSize = 18 },
                " ",
                TextRun(" in ", 14),
                " ",
                TextRun("BHARAT", 16)
            }
        });
        aboutPanel.Children.Add(Label08 = Named(Text(null, 12, "Rajat"), "Label08"));
        aboutPanel.Children.Add(Text("Example Labs", 12, "Rajat"));
        aboutPanel.Children.Add(Text("Alex Morgan", 12, "Rajat"));
        infoGrid.Children.Add(aboutPanel);

        FaqVideoView = Named(new VideoPlayerControl { AutoPlay = true, ShowControls = false }, "FaqVideoView");

        ListBox01 = Named(new ListBox
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Cursor = new Cursor(StandardCursorType.Hand),
            FontFamily = new FontFamily("Verdana"),
            Height = 200,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 80),
            VerticalAlignment = VerticalAlignment.Bottom
        }, "ListBox01");
        Dyn(ListBox01, TemplatedControl.BackgroundProperty, "Vana");
        Dyn(ListBox01, TemplatedControl.BorderBrushProperty, "Rajat");
        Dyn(ListBox01, TemplatedControl.ForegroundProperty, "Rajat");
        ListBox01.Classes.Add("SSListBox");
        Grid.SetColumn(ListBox01, 1);
        foreach (var topic in new[]
                 {
                     "Frequently Asked Questions", "Keyboard Shortcuts", "Update Profile Picture",
                     "Redeem Dhanapatra", "Add or Delete Broker", "Renew Subscription"
                 })
            ListBox01.Items.Add(new ListBoxItem { Content = topic });
        ListBox01.SelectionChanged += ListBox01_OnSelectionChanged;
        ListBox01.SelectedIndex = 0;
        infoGrid.Children.Add(ListBox01);

        var videoFrame = Dyn(new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFFFDE59),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Height = 200,
            Margin = new Thickness(0, 0, 10, 80),
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Bottom,
            Width = 335,
            Child = Dyn(new Border
            {
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Child = FaqVideoView
            }, Border.BackgroundProperty, "Vana")
        }, Border.BackgroundProperty, "Vana");
        Grid.SetColumn(videoFrame, 2);
        infoGrid.Children.Add(videoFrame);

        var footerRuleUpper = Rule();
        footerRuleUpper.HorizontalAlignment = HorizontalAlignment.Stretch;
        footerRuleUpper.Margin = new Thickness(10, 0, 10, 65);
        footerRuleUpper.VerticalAlignment = VerticalAlignment.Bottom;

        var footerRuleLower = Rule();
        footerRuleLower.HorizontalAlignment = HorizontalAlignment.Stretch;
        footerRuleLower.Margin = new Thickness(10, 0, 10, 60);
        footerRuleLower.VerticalAlignment = VerticalAlignment.Bottom;

        var socialGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*") };
        Grid.SetColumn(socialGrid, 0);
        socialGrid.Children.Add(Image11 = Named(SocialImage(0, "../00_Assets/Images/Img_22_Arattai.png", "11", ImageLink_OnPointerPressed), "Image11"));
        socialGrid.Children.Add(Image12 = Named(SocialImage(1, "/00_Assets/Images/Img_23_WhatsApp.png", "12", ImageLink_OnPointerPressed), "Image12"));
        socialGrid.Children.Add(Image13 = Named(SocialImage(2, "/00_Assets/Images/Img_24_Telegram.png", "13", ImageLink_OnPointerPressed), "Image13"));
        socialGrid.Children.Add(Image14 = Named(SocialImage(3, "../00_Assets/Images/Img_25_Facebook.png", "14", ImageLink_OnPointerPressed), "Image14"));
        socialGrid.Children.Add(Image15 = Named(SocialImage(4, "/00_Assets/Images/Img_26_Instagram.png", "15", ImageLink_OnPointerPressed), "Image15"));
        socialGrid.Children.Add(Image16 = Named(SocialImage(5, "/00_Assets/Images/Img_27_LinkedIn.png", "16", ImageLink_OnPointerPressed), "Image16"));
        socialGrid.Children.Add(Image17 = Named(SocialImage(6, "/00_Assets/Images/Img_28_YouTube.png", "17", ImageLink_OnPointerPressed), "Image17"));

        var footerGrid = new Grid
        {
            Margin = new Thickness(0, 0, 10, 10),
            VerticalAlignment = VerticalAlignment.Bottom,
            ColumnDefinitions = new ColumnDefinitions("*,*,*")
        };
        footerGrid.Children.Add(socialGrid);
        footerGrid.Children.Add(ContactGrid(1, "/00_Assets/Images/Img_30_Phone.png", "+91-5550100200"));
        footerGrid.Children.Add(ContactGrid(2, "../00_Assets/Images/Img_29_E-Mail.png", "support@company.example"));

        var contentGrid = new Grid();
        contentGrid.Children.Add(ImageBorder);
        contentGrid.Children.Add(profileGrid);
        contentGrid.Children.Add(referralGrid);
        contentGrid.Children.Add(Label07);
        contentGrid.Children.Add(Button01);
        contentGrid.Children.Add(Separator01);
        contentGrid.Children.Add(Grid01);
        contentGrid.Children.Add(TextBox_LoginCode);
        contentGrid.Children.Add(infoGrid);
        contentGrid.Children.Add(footerRuleUpper);
        contentGrid.Children.Add(footerRuleLower);
        contentGrid.Children.Add(footerGrid);

        var contentScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(80, 50, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = contentGrid
        };

        var rootGrid = new Grid();
        rootGrid.Children.Add(sideBar);
        rootGrid.Children.Add(title);
        rootGrid.Children.Add(Label01);
        rootGrid.Children.Add(headerRule);
        rootGrid.Children.Add(contentScroll);

        Content = rootGrid;

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Binds the property to a resource observable, so the value follows later changes to that
    /// resource, for example a theme switch. It returns the element so calls can be chained.
    /// </summary>
    private static T Dyn<T>(T element, AvaloniaProperty property, string resourceKey) where T : StyledElement
    {
        element.Bind(property, element.GetResourceObservable(resourceKey));
        return element;
    }

    /// <summary>
    /// Sets both grid coordinates and returns the control, so placement fits inside an Add call.
    /// </summary>
    private static T Place<T>(T control, int column, int row) where T : Control
    {
        Grid.SetColumn(control, column);
        Grid.SetRow(control, row);
        return control;
    }

    /// <summary>
    /// Opens the embedded asset through AssetBase and decodes it into a Bitmap.
    /// </summary>
    private static Bitmap Asset(string path) => new(AssetLoader.Open(new Uri(AssetBase, path)));

    /// <summary>
    /// A null content leaves Content unset so a handler or data load can fill it later. The
    /// foreground colour comes from the resource key through Dyn.
    /// </summary>
    private static Label Text(string? content, double fontSize, string foregroundKey, string fontFamily = "Verdana")
    {
        var label = new Label { FontFamily = new FontFamily(fontFamily), FontSize = fontSize };
        if (content != null) label.Content = content;
        return Dyn(label, TemplatedControl.ForegroundProperty, foregroundKey);
    }

    /// <summary>
    /// Inline run for the "Made with … in BHARAT" line, coloured by the "Rajat" resource.
    /// </summary>
    private static Run TextRun(string text, double fontSize) =>
        Dyn(new Run(text) { FontFamily = new FontFamily("Verdana"), FontSize = fontSize },
            TextElement.ForegroundProperty, "Rajat");

    /// <summary>
    /// Horizontal divider whose background follows the "Dhumra" resource.
    /// </summary>
    private static Separator Rule() => Dyn(new Separator(), TemplatedControl.BackgroundProperty, "Dhumra");

    /// <summary>
    /// Spans all four columns of Grid01 to divide its form rows.
    /// </summary>
    private static Separator RowRule(int row)
    {
        var separator = Place(Rule(), 0, row);
        Grid.SetColumnSpan(separator, 4);
        separator.HorizontalAlignment = HorizontalAlignment.Stretch;
        return separator;
    }

    /// <summary>
    /// An instance method because clickable icons get the instance navigation handler.
    /// Non-clickable icons show the "No" cursor and get no handler.
    /// </summary>
    private Image NavImage(int row, string path, bool clickable)
    {
        var image = new Image
        {
            Cursor = new Cursor(clickable ? StandardCursorType.Hand : StandardCursorType.No),
            Height = 40,
            Width = 40,
            Source = Asset(path)
        };
        Grid.SetRow(image, row);
        if (clickable) image.PointerPressed += Image_OnPointerPressed;
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return image;
    }

    /// <summary>
    /// Width 80 matches the side bar width, so the caption is centred under its icon.
    /// </summary>
    private static Label NavLabel(string content, int row, string foregroundKey)
    {
        var label = Text(content, 11, foregroundKey);
        Grid.SetRow(label, row);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.HorizontalContentAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Top;
        label.VerticalContentAlignment = VerticalAlignment.Center;
        label.Width = 80;
        return label;
    }

    /// <summary>
    /// The top padding per row (0, 10, 16) shifts the smaller second and third lines down within
    /// their rows.
    /// </summary>
    private static Label InfoLabel(string? content, double fontSize, string foregroundKey, int row, double topPadding)
    {
        var label = Text(content, fontSize, foregroundKey);
        Grid.SetRow(label, row);
        label.HorizontalContentAlignment = HorizontalAlignment.Left;
        label.Padding = new Thickness(5, topPadding, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Top;
        label.VerticalContentAlignment = VerticalAlignment.Center;
        return label;
    }

    /// <summary>
    /// Always placed in column 0, the label column of Grid01.
    /// </summary>
    private static Label FormLabel(string content, int row)
    {
        var label = Place(Text(content, 15, "Rajat"), 0, row);
        label.Padding = new Thickness(10, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    /// <summary>
    /// An underscore in the text marks the access key through AccessText. The hotKey string, such
    /// as "ALT+R", is parsed into the button's HotKey and also shown as its tooltip.
    /// </summary>
    private static Button ActionButton(string text, string hotKey, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button
        {
            HotKey = KeyGesture.Parse(hotKey),
            Content = new AccessText { Text = text }
        };
        button.Classes.Add("SSButton");
        button.Click += onClick;
        ToolTip.SetTip(button, hotKey);
        return button;
    }

    /// <summary>
    /// The tag string is the key that ImageLink_OnPointerPressed switches on to pick a link.
    /// </summary>
    private static Image SocialImage(int column, string path, string tag, EventHandler<PointerPressedEventArgs> onPressed)
    {
        var image = new Image
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Source = Asset(path),
            Tag = tag
        };
        Grid.SetColumn(image, column);
        image.PointerPressed += onPressed;
        return image;
    }

    /// <summary>
    /// Two equal columns: the icon is right-aligned in the first and the text sits in the second.
    /// </summary>
    private static Grid ContactGrid(int column, string iconPath, string text)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        Grid.SetColumn(grid, column);

        var icon = new Image { HorizontalAlignment = HorizontalAlignment.Right, Source = Asset(iconPath) };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var label = Text(text, 12, "Rajat");
        Grid.SetColumn(label, 1);
        label.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(label);

        return grid;
    }
    
    /// <summary>
    /// Runs when the control is loaded; the date uses a two-digit year, unlike the membership date.
    /// An empty image type sends ShowProfilePic to its file-based branch.
    /// </summary>
    private void Control_OnLoaded(object? sender, RoutedEventArgs e)
    {
        Label01.Content = App.GlobalVariables.Todaydate.ToString("dd-MMMM-yy");
        ShowProfilePic("");
    }
    
    /// <summary>
    /// Shows W0101ProfilePic in a fixed-size modal window. After it closes, a non-empty Tag on that
    /// control is taken as the chosen image type; otherwise the picture stays as it is.
    /// </summary>
    private async void ProfilePic_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        W0101ProfilePic profilePic = new W0101ProfilePic();
 
        var window = new Window
        {
            Width = 1125,
            Height = 791,
            CanResize = false,
            SystemDecorations = SystemDecorations.Full,
            Content = profilePic
        };

        // Casts VisualRoot to Window, so this only works while the control is hosted in a Window.
        await window.ShowDialog((Window)this.VisualRoot!);

        if (profilePic.Tag != null && !string.IsNullOrEmpty(profilePic.Tag.ToString()))
        {
            string imageType = profilePic.Tag.ToString() ?? "";
            ShowProfilePic(imageType);
        }
    }
    
    /// <summary>
    /// Picks a target address from the Tag of the clicked footer image and hands it to the shell.
    /// </summary>
    private async void ImageLink_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var image = sender as Image;

        const string youtubeLink   = "https://youtube.com/@example_channel";
        const string telegramLink  = "https://t.me/example_channel";
        const string facebookLink  = "https://www.facebook.com/example-page/";
        const string instagramLink = "https://bit.ly/example-insta";
        const string linkedInLink  = "https://www.linkedin.com/in/example-profile";
        
        string whatsappLink ="whatsapp://send?phone=915550100100" +
                             "&text=/_Login%20Code%20=%20" +
                             "Dear%20Mimenex%20Pro,%0aI%20have%20a%20question%20about%20your%20high-frequency%20algo%20trading%20software.%0a_/";

        string arattaiLink  = "arattai://sendMessage?receiver=example_user&text=_/Login%20Code%20=%20Dear%20Mimenex%20Pro,%0aI%20have%20a%20question/_%20about%20your%20high-frequency%20algo%20trading%20software.";
        
        // Appended to the base addresses for tags 13 to 17; tags 11 and 12 use their own full
        // addresses instead.
        string chatMessage  = "/I%20Have%20a%20Question%20About%20Your%20High-Frequency%20Algo-Trading%20Software";
        
        // A missing or unknown tag matches no case, so nothing opens.
        switch (image?.Tag?.ToString())
        {
            case "11" :
                OpenLink(arattaiLink);
                break;
            
            case "12":
                OpenLink(whatsappLink);
                break;
            
            case "13":
                OpenLink(telegramLink + chatMessage);
                break;
            
            case "14":
                OpenLink(facebookLink + chatMessage);
                break;
            
            case "15":
                OpenLink(instagramLink + chatMessage);
                break;
            
            case "16":
                OpenLink(linkedInLink + chatMessage);
                break;
            
            case "17":
                OpenLink(youtubeLink + chatMessage);
                break;
        }
    }
    
    /// <summary>
    /// UseShellExecute lets the operating system choose the handler, so both https addresses and
    /// app-specific schemes can be opened.
    /// </summary>
    private static void OpenLink(string link)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = link,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// The three named types map to bundled images. Any other value uses the saved file: a missing
    /// file gives the placeholder, and a file whose creation time is a year or more old gives the
    /// placeholder and is deleted. For example, a file created 400 days ago is deleted and replaced
    /// by the placeholder on the next call.
    /// </summary>
    private void ShowProfilePic(string imageType)
    {
        DateTime createdDate = File.GetCreationTime(_profilePicFile);

        string imageFile;
        
        switch (imageType)
        {
            case "Male":
                imageFile = "../00_Assets/Images/Img_17_Male.png";
                break;
            
            case "Female":
                imageFile = "../00_Assets/Images/Img_18_Female.png";
                break;
            
            case "Transgender":
                imageFile = "../00_Assets/Images/Img_19_Transgender.png";
                break;
            
            default:
                
                if (!File.Exists(_profilePicFile))
                {
                    imageFile = "../00_Assets/Images/Img_07_TempProfile.png";
                }

                else if (DateTime.Now >= createdDate.AddYears(1))
                {
                    imageFile = "../00_Assets/Images/Img_07_TempProfile.png";
                    
                    File.Delete(_profilePicFile);
                }

                else
                {
                    // FileShare.ReadWrite lets the file open even if another handle has it open
                    // for writing. The early return skips the asset load at the end of the method.
                    using var stream = new FileStream(_profilePicFile, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    Image10.Source = new Bitmap(stream);
                    stream.Close();
                    
                    return;
                }

                break;
        }
        
        // Reached for the three named types and both placeholder cases, with imageFile set by the
        // matching branch.
        Image10.Source = new Bitmap(AssetLoader.Open(new Uri(AssetBase, imageFile)));
    }
     
    /// <summary>
    /// Writes a renewal message containing the TraderCode into the read-only text box. Each row
    /// overwrites the text, so the last row read wins, and an empty table leaves the box unchanged.
    /// </summary>
    private async void Button01_OnClick(object? sender, RoutedEventArgs e)
    {
        await using var connection = GlobalDatabase.GetSqLiteConnection();
        await connection.OpenAsync();
        
        string queryLicense = $"SELECT * FROM Tbl_16_License";
                        
        await using var commandLicense = new Microsoft.Data.Sqlite.SqliteCommand(queryLicense, connection);
        await using var readerLicense = await commandLicense.ExecuteReaderAsync();

        while (await readerLicense.ReadAsync())
        {
            TextBox_LoginCode.Text = $"Dear QuaroDor team,\n\nPlease kindly accept the My Login Code to renew my license.\n\nMy Login Code is\n\n{readerLicense["TraderCode"]}";
        }
    }
    
    /// <summary>
    /// Shows the typed text in plain form when Switch01 is on, because '\0' disables masking;
    /// otherwise it keeps the text masked with '●'.
    /// </summary>
    private void Button02_OnClick(object? sender, RoutedEventArgs e)
    {
        if (Switch01.IsChecked == true) TextBox_RedeemDhanpatra.PasswordChar = '\0';
        if (Switch01.IsChecked != true) TextBox_RedeemDhanpatra.PasswordChar = '●';
    }

    /// <summary>
    /// Loads the broker file into the list, or an empty array if the file is absent. The first
    /// entry goes into the text box, which becomes null when the list is empty.
    /// </summary>
    private void Button03_OnClick(object? sender, RoutedEventArgs e)
    {
        ListBox_Brokers.ItemsSource = File.Exists(_brokerListFile) ? File.ReadAllLines(_brokerListFile) : [];

        TxtB_MongoBrokers.Text = ((string[])ListBox_Brokers.ItemsSource!).FirstOrDefault();
    }
    
    /// <summary>
    /// ComboBox01 index 0 is Add and index 1 is Delete; with no selection (-1) nothing happens. Any
    /// exception in either branch is logged and shown to the user instead of propagating.
    /// </summary>
    private void Button04_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            switch (ComboBox01.SelectedIndex)
            {
                case 0 :
                    
                    // Appends the text box value as a new line, then rereads the file so the list
                    // matches it.
                    File.AppendAllText(_brokerListFile, TxtB_MongoBrokers.Text + Environment.NewLine);
                    ListBox_Brokers.ItemsSource = File.ReadAllLines(_brokerListFile);
                    break;
                
                case 1 :
                    
                    // The brokers the user trades with (BrokerIND) are deleted in their own window.
                    new W050903DelBroker().Show();

                    // Removes every line equal to the selected entry, so duplicates go together.
                    // For example, lines A, B, A with the first A selected leave only B.
                    File.WriteAllLines(_brokerListFile,
                        ((string[])ListBox_Brokers.ItemsSource!).Where(line => line != ((string[])ListBox_Brokers.ItemsSource!)[ListBox_Brokers.SelectedIndex]));

                    ListBox_Brokers.ItemsSource = File.ReadAllLines(_brokerListFile);
                    
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Error Broker List: ", ex);
            MessageBoxHelper.Show("An error occurred: " + ex.Message);
        }
    }

    /// <summary>
    /// Indices 0 to 4 each open a video from Documents/QuaroDor/_Data/Faq; index 5 and above clear
    /// the player.
    /// </summary>
    private void ListBox01_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        switch ((sender as ListBox)?.SelectedIndex)
        {
            case 0 :
                ConfigureFaqPlayer();
                FaqVideoView.OpenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuaroDor", "_Data", "Faq", "Add Broker.mp4");
                break;
            
            case 1 :
                ConfigureFaqPlayer();
                FaqVideoView.OpenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuaroDor", "_Data", "Faq", "Dashboard_Tradings.mp4");
                break;
            
            case 2 :
                ConfigureFaqPlayer();
                FaqVideoView.OpenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuaroDor", "_Data", "Faq", "Faq_1.mp4");
                break;
            
            case 3 :
                ConfigureFaqPlayer();
                FaqVideoView.OpenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuaroDor", "_Data", "Faq", "Faq_2.mp4");
                break;
            
            case 4 :
                ConfigureFaqPlayer();
                FaqVideoView.OpenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuaroDor", "_Data", "Faq", "Option Pricing.mp4");
                break;
            
            case >= 5 :
                FaqVideoView.OpenFile = null;
                break;
        }
    }
    
    /// <summary>
    /// Pointer handlers cannot be awaited, so the task is started and discarded.
    /// </summary>
    private void Image_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _ = HandleImagePointerPressedAsync(sender);
    }

    /// <summary>
    /// Matches on the names assigned through Named. Image09 (Settings) has no handler, so it never
    /// reaches this method.
    /// </summary>
    private async Task HandleImagePointerPressedAsync(object? sender)
    {
        if (_host is null || sender is not Image image) return;

        switch (image.Name)
        {
            case "Image01":
                await _host.ShowOnly(_host.DashboardView);
                break;
            case "Image02":
                await _host.ShowOnly(_host.PerformanceView);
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
        }
    }

    /// <summary>
    /// Reapplies the player options before each new file is assigned.
    /// </summary>
    private void ConfigureFaqPlayer()
    {
        FaqVideoView.AutoPlay = true;
        FaqVideoView.ShowControls = false;
    }

}
