/*
 * Builds the main window's entire visual tree in code rather than from a XAML loader: window size,
 * colours, styles, a fixed-width left column and a stretching right column. InitializeComponent
 * calls the Build* methods. Each one creates its controls through small factory helpers, stores
 * the interactive ones in the fields below, and returns a bordered container for its parent grid.
 * Every named control goes through Register, which writes to the shared _nameScope, so lookups by
 * name work once the scope is attached and completed at the end of InitializeComponent. Panel and
 * card colours come from dynamic resource keys that the shared styles and helpers bind to.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;

namespace FD2TestUtility;

public partial class MainWindow : Window
{
    /// <summary>
    /// Collects every control passed to Register; it is created first in InitializeComponent and
    /// completed last, so all registrations must happen while the Build* methods run.
    /// </summary>
    private NameScope _nameScope;

    /// <summary>
    /// The first six radios form the "Protocol" group and the last two the "Transport" group, so
    /// each group allows one checked button independently of the other.
    /// </summary>
    private RadioButton RbPcc;
    private RadioButton RbPam;
    private RadioButton RbHyper;
    private RadioButton RbIfsf;
    private RadioButton RbFd;
    private RadioButton RbOmegaJr;
    private RadioButton RbEth;
    private RadioButton RbSerial;

    /// <summary>
    /// Connection-row controls; the OmegaJr and serial sub-panels and the connected label start
    /// hidden, and nothing in this code makes them visible.
    /// </summary>
    private StackPanel EndpointPanel;
    private TextBox IpTextBox;
    private StackPanel PortPanel;
    private TextBox PortTextBox;
    private StackPanel OmegaJrDevicePanel;
    private ComboBox OmegaJrDeviceCombo;
    private Button RefreshOmegaJrDevicesButton;
    private StackPanel SerialPanel;
    private TextBox ParityTextBox;
    private TextBox DataBitsTextBox;
    private TextBox StopBitsTextBox;
    private Button ConnectButton;
    private Button DisconnectButton;
    private TextBlock ConnectedLabel;

    /// <summary>
    /// Decimal-place inputs, kept as free text with defaults 3, 2 and 3; no parsing or range check
    /// is done here.
    /// </summary>
    private TextBox PriceDecimalsTextBox;
    private TextBox AmountDecimalsTextBox;
    private TextBox VolumeDecimalsTextBox;

    /// <summary>
    /// Command buttons in the left column's command panel; BtnOmegaJrDiagnostics starts hidden.
    /// </summary>
    private Button BtnF1;
    private Button BtnFE;
    private Button BtnLic;
    private CheckBox ChkExtendedStatus;
    private Button BtnSysVer;
    private Button BtnCustom;
    private Button BtnPriceSign;
    private Button BtnReadFiles;
    private Button BtnIfsf;
    private Button BtnOmegaJrDiagnostics;
    private Button BtnHelp;

    /// <summary>
    /// Dispenser picker; the combo starts with no items and the label starts with the text
    /// "Selected: 01".
    /// </summary>
    private ComboBox DispenserCombo;
    private TextBlock CurrentDispenserLabel;

    /// <summary>
    /// Price row: a hose combo, which starts empty, and four buttons in one horizontal strip.
    /// </summary>
    private ComboBox PriceHoseCombo;
    private Button BtnSendPrice;
    private Button BtnPriceAll;
    private Button BtnCustomPrice;
    private Button BtnDisable;

    /// <summary>
    /// Fifteen fixed-size action buttons spread over four columns of the operations grid.
    /// </summary>
    private Button BtnAuthorize;
    private Button BtnDeauthorize;
    private Button BtnStop;
    private Button BtnResume;
    private Button BtnPayout;
    private Button BtnGetTotals;
    private Button BtnGetTransData;
    private Button BtnAssignGradeMap;
    private Button BtnReleaseReservation;
    private Button BtnReserve;
    private Button BtnReaderCommands;
    private Button BtnOtherDevices;
    private Button BtnReadTankCfg;
    private Button BtnWriteTankCfg;
    private Button BtnReadGradeUnitPrice;

    /// <summary>
    /// Multi-line, wrapping text boxes that fill the fixed-height log card at the bottom of the
    /// right column.
    /// </summary>
    private TextBox LastSentTextBox;
    private TextBox LastResponseTextBox;

    /// <summary>
    /// Order matters here: the name scope must exist before any Build* call registers a name, and
    /// it is attached to the window and completed only after both columns are built. The root grid
    /// gives the left column a fixed 420 pixels and the right column the rest, and Grid.SetColumn
    /// inside each builder places them. Window brushes are given as ARGB values through SolidBrush.
    /// </summary>
    private void InitializeComponent()
    {
        _nameScope = new NameScope();

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://FD2TestUtility/Assets/appicon.ico")));
        Width = 1250;
        Height = 750;
        MinWidth = 950;
        MinHeight = 600;
        Background = SolidBrush(0xFF0F172A);
        Title = "FD2 Test Utility v26.07.13";

        InitializeResources();
        InitializeStyles();

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("420,*") };
        Content = root;
        root.Children.Add(BuildLeftColumn());
        root.Children.Add(BuildRightColumn());

        NameScope.SetNameScope(this, _nameScope);
        _nameScope.Complete();
    }

    /// <summary>
    /// Type-wide styles are added to the window's Styles in order. For the same control, a later
    /// entry such as a ":pointerover" or ":pressed" variant overrides the base setters added before
    /// it. Some setters use fixed brushes, others use DynamicResourceExtension keys, which resolve
    /// against the window's resources and follow later changes to them.
    /// </summary>
    private void InitializeStyles()
    {
        // Text boxes and combo boxes share one fixed background, foreground and border trio.
        // LogTextBox sets the same values locally, and a local value takes precedence over these
        // setters.
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF0F172A)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(0xFF1F2937))
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF0F172A)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(0xFF1F2937))
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF111827)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF))
            }
        });
        // Hover state for drop-down items: only background changes, and foreground is restated so
        // it keeps the same value.
        Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF273146)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF))
            }
        });
        // Radio and check boxes take their text colour from the "TxtSecondary" key. Radio and the
        // extended-status check box also bind the same key locally, so the result is the same
        // either way.
        Styles.Add(new Style(x => x.OfType<RadioButton>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TxtSecondary"))
            }
        });
        Styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TxtSecondary"))
            }
        });
        // The "panel" class is applied by CreatePanel to every left-column section; padding 6 and
        // a 1-pixel border wrap each one.
        Styles.Add(new Style(x => x.OfType<Border>().Class("panel"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BgPanel")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(6)),
                new Setter(Border.BorderBrushProperty, SolidBrush(0xFF1F2937)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1))
            }
        });
        // The "card" class is applied by CreateCard. Its style background is replaced by the local
        // background CreateCard always sets, so only the corner, padding and border come from
        // here.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, SolidBrush(0xFF0F172A)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(8)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("StrokeLight")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1))
            }
        });
        // "primary" buttons use the accent key for background and centre their content.
        // NamedButton adds this class string when callers pass "primary".
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentBlue")),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(0xFF1D4ED8)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4, 6, 4)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Hover and pressed variants for "primary" only swap the background colour; the pressed
        // style is added after hover, so it wins when both states apply.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF1D4ED8)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF1E40AF))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("secondary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF1F2937)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(0xFF374151)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4, 6, 4))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("secondary").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF273146)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF))
            }
        });
        // ToggleButton gets its own "secondary" styles matching the Button ones, since these
        // selectors match by exact type.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("secondary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF1F2937)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(0xFF374151)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4, 6, 4))
            }
        });
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("secondary").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF273146)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF))
            }
        });
    }

    /// <summary>
    /// Stacks the protocol row, connection row, command panel and a help panel vertically with 8
    /// pixels between them, inside the fixed 420-pixel root column.
    /// </summary>
    private StackPanel BuildLeftColumn()
    {
        var column = new StackPanel { Margin = new Thickness(10), Spacing = 8 };
        // Column 0 of the root grid; without this the column would overlap the right column in the
        // default cell.
        Grid.SetColumn(column, 0);

        column.Children.Add(BuildProtocolRow());
        column.Children.Add(BuildConnectionRow());
        column.Children.Add(BuildCommandPanel());

        // The help button is registered like the others, so it can be found under the name
        // "BtnHelp".
        BtnHelp = NamedButton("BtnHelp", "Help / About", "secondary");
        var helpBorder = CreatePanel(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { BtnHelp }
        });
        // Top margin of 6 on top of the column's 8 spacing gives the help panel a wider gap above
        // it.
        helpBorder.Margin = new Thickness(0, 6, 0, 0);
        column.Children.Add(helpBorder);

        return column;
    }

    /// <summary>
    /// Builds two side-by-side 200-pixel panels: protocol choices on the left and transport choices
    /// on the right.
    /// </summary>
    private Grid BuildProtocolRow()
    {
        // PCC starts checked, so the Protocol group always has a selection when the window opens.
        RbPcc = Radio("RbPcc", "PCC", "Protocol");
        RbPcc.IsChecked = true;
        // Each protocol radio carries a string tag from "1" to "6" in the order the radios appear;
        // the tag is a string, not a number.
        RbPcc.Tag = "1";
        RbPam = Radio("RbPam", "PAM 5000", "Protocol");
        RbPam.Tag = "2";
        RbHyper = Radio("RbHyper", "Hyper PIB", "Protocol");
        RbHyper.Tag = "3";
        RbIfsf = Radio("RbIfsf", "IFSF", "Protocol");
        RbIfsf.Tag = "4";
        RbFd = Radio("RbFd", "FD Socket", "Protocol");
        RbFd.Tag = "5";

        // The firmware note under the OmegaJr label uses a 10-point muted caption, so this radio's
        // content is a two-line panel rather than a string.
        var omegaJrFirmware = Caption("Firmware 030.001.033 or newer", "TxtMuted");
        omegaJrFirmware.FontSize = 10;
        RbOmegaJr = Radio("RbOmegaJr", new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "OmegaJr DiagPort" },
                omegaJrFirmware
            }
        }, "Protocol");
        RbOmegaJr.Tag = "6";

        // The header is added first, so the radios appear below the section title in the order
        // they were created.
        var protocolBorder = CreatePanel(new StackPanel
        {
            Children = { Header("Protocol"), RbPcc, RbPam, RbHyper, RbIfsf, RbFd, RbOmegaJr }
        });
        Grid.SetColumn(protocolBorder, 0);

        // Ethernet starts checked in the separate "Transport" group, independent of the protocol
        // selection.
        RbEth = Radio("RbEth", "Ethernet", "Transport");
        RbEth.IsChecked = true;
        RbSerial = Radio("RbSerial", "Serial", "Transport");

        var transportBorder = CreatePanel(new StackPanel
        {
            Children = { Header("Com Type"), RbEth, RbSerial }
        });
        Grid.SetColumn(transportBorder, 1);

        // Both panels are placed with Grid.SetColumn before being added, giving columns 0 and 1 of
        // a 200,200 grid with an 8-pixel gap.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("200,200"),
            ColumnSpacing = 8,
            Children = { protocolBorder, transportBorder }
        };
    }

    /// <summary>
    /// Builds the connection panel (endpoint, port, optional device and serial sub-panels, connect
    /// buttons, status label) beside a decimals panel, in a 230,170 grid.
    /// </summary>
    private Grid BuildConnectionRow()
    {
        var ipLabel = FieldLabel("IP:", 55);
        ipLabel.VerticalAlignment = VerticalAlignment.Center;
        // The default endpoint text is a loopback address, and the port box defaults to "9200"
        // below; both are plain text with no validation here.
        IpTextBox = Register(new TextBox { Text = "127.0.0.1", Width = 120 }, "IpTextBox");
        EndpointPanel = Register(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 0),
            Children = { ipLabel, IpTextBox }
        }, "EndpointPanel");

        var portLabel = FieldLabel("Port:", 55);
        portLabel.VerticalAlignment = VerticalAlignment.Center;
        PortTextBox = Register(new TextBox { Text = "9200", Width = 80 }, "PortTextBox");
        PortPanel = Register(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 0),
            Children = { portLabel, PortTextBox }
        }, "PortPanel");

        var firmwareNote = Caption("Requires OmegaJr firmware 030.001.033 or newer.", "TxtMuted");
        firmwareNote.TextWrapping = TextWrapping.Wrap;
        firmwareNote.FontSize = 10;
        firmwareNote.Margin = new Thickness(0, 0, 0, 3);
        // The device combo starts without items; the refresh button next to it only has its name
        // and style here.
        OmegaJrDeviceCombo = Register(new ComboBox { Width = 120 }, "OmegaJrDeviceCombo");
        RefreshOmegaJrDevicesButton = NamedButton("RefreshOmegaJrDevicesButton", "Refresh", "secondary");
        // The device panel stacks the firmware note, a caption and the combo-plus-refresh row, and
        // starts hidden.
        OmegaJrDevicePanel = Register(new StackPanel
        {
            IsVisible = false,
            Margin = new Thickness(0, 2, 0, 0),
            Children =
            {
                firmwareNote,
                Caption("OmegaJr DiagPort devices:", "TxtSecondary"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { OmegaJrDeviceCombo, RefreshOmegaJrDevicesButton }
                }
            }
        }, "OmegaJrDevicePanel");

        // Serial settings default to "N", "8" and "1" as text; the stop-bits caption gets a left
        // margin of 6 so it does not touch the data-bits box.
        ParityTextBox = Register(new TextBox { Text = "N", Width = 40 }, "ParityTextBox");
        DataBitsTextBox = Register(new TextBox { Text = "8", Width = 40 }, "DataBitsTextBox");
        StopBitsTextBox = Register(new TextBox { Text = "1", Width = 40 }, "StopBitsTextBox");
        var stopLabel = Caption("Stop:", "TxtSecondary");
        stopLabel.Margin = new Thickness(6, 0, 0, 0);
        // The serial panel starts hidden and sits in the connection stack after the device panel,
        // so showing it does not move the controls above it.
        SerialPanel = Register(new StackPanel
        {
            IsVisible = false,
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { FieldLabel("Parity:", 55), ParityTextBox }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 2, 0, 0),
                    Children = { FieldLabel("Data:", 55), DataBitsTextBox, stopLabel, StopBitsTextBox }
                }
            }
        }, "SerialPanel");

        // Connect is 85 pixels wide and Disconnect 100; the width argument is fixed here, unlike
        // the auto width NamedButton gives by default.
        ConnectButton = NamedButton("ConnectButton", "Connect", "primary", 85);
        DisconnectButton = NamedButton("DisconnectButton", "Disconnect", "secondary", 100);

        // The green bold "CONNECTED" label starts hidden and is registered, so it can be found
        // under the name "ConnectedLabel".
        ConnectedLabel = Register(new TextBlock
        {
            Text = "CONNECTED",
            Foreground = SolidBrush(0xFF22C55E),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 6, 0, 0),
            IsVisible = false
        }, "ConnectedLabel");

        // Fixed order inside the connection panel: header, endpoint, port, device panel, serial
        // panel, button row, status label. Hidden panels take no space, so the rows close up.
        var connectionBorder = CreatePanel(new StackPanel
        {
            Children =
            {
                Header("Connection"),
                EndpointPanel,
                PortPanel,
                OmegaJrDevicePanel,
                SerialPanel,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 6, 0, 0),
                    Spacing = 6,
                    Children = { ConnectButton, DisconnectButton }
                },
                ConnectedLabel
            }
        });
        Grid.SetColumn(connectionBorder, 0);

        // Three text boxes, each 50 pixels wide, with labels 70 pixels wide so the inputs line up
        // in one column.
        PriceDecimalsTextBox = Register(new TextBox { Text = "3", Width = 50 }, "PriceDecimalsTextBox");
        AmountDecimalsTextBox = Register(new TextBox { Text = "2", Width = 50 }, "AmountDecimalsTextBox");
        VolumeDecimalsTextBox = Register(new TextBox { Text = "3", Width = 50 }, "VolumeDecimalsTextBox");

        var decimalsBorder = CreatePanel(new StackPanel
        {
            Children =
            {
                Header("Decimals"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { FieldLabel("Price:", 70), PriceDecimalsTextBox }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 2, 0, 0),
                    Children = { FieldLabel("Amount:", 70), AmountDecimalsTextBox }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 2, 0, 0),
                    Children = { FieldLabel("Volume:", 70), VolumeDecimalsTextBox }
                }
            }
        });
        Grid.SetColumn(decimalsBorder, 1);

        // The connection panel is in column 0 (230) and the decimals panel in column 1 (170), each
        // placed by Grid.SetColumn before being added.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("230,170"),
            ColumnSpacing = 8,
            Children = { connectionBorder, decimalsBorder }
        };
    }

    /// <summary>
    /// Builds three horizontal button rows in one panel: status commands with the Extended check
    /// box, utility commands, then file, IFSF and diagnostics commands.
    /// </summary>
    private Border BuildCommandPanel()
    {
        BtnF1 = NamedButton("BtnF1", "F1", "secondary", 55);
        BtnFE = NamedButton("BtnFE", "FE", "secondary", 55);
        BtnLic = NamedButton("BtnLic", "Lic", "secondary", 65);
        // The Extended check box is centred vertically so it lines up with the fixed-width buttons
        // in the same row.
        ChkExtendedStatus = Register(new CheckBox
        {
            Content = "Extended",
            VerticalAlignment = VerticalAlignment.Center
        }, "ChkExtendedStatus");
        // A local dynamic-resource binding with the same key as the CheckBox style; a local value
        // takes precedence over style setters.
        SetResource(ChkExtendedStatus, TemplatedControl.ForegroundProperty, "TxtSecondary");

        BtnSysVer = NamedButton("BtnSysVer", "System Versions", "secondary");
        BtnCustom = NamedButton("BtnCustom", "Custom Command", "secondary");
        BtnPriceSign = NamedButton("BtnPriceSign", "Price Sign Test", "secondary");

        BtnReadFiles = NamedButton("BtnReadFiles", "Read Files", "secondary");
        BtnIfsf = NamedButton("BtnIfsf", "IFSF Commands", "secondary");
        BtnOmegaJrDiagnostics = NamedButton("BtnOmegaJrDiagnostics", "OmegaJr Diagnostics", "secondary");
        // Hidden at start, so only two buttons show in the third row until something makes it
        // visible.
        BtnOmegaJrDiagnostics.IsVisible = false;

        // Each inner StackPanel is one row with 6-pixel spacing, and the rows are separated by
        // another 6 pixels.
        return CreatePanel(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { BtnF1, BtnFE, BtnLic, ChkExtendedStatus }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { BtnSysVer, BtnCustom, BtnPriceSign }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { BtnReadFiles, BtnIfsf, BtnOmegaJrDiagnostics }
                }
            }
        });
    }

    /// <summary>
    /// Builds the right column as three rows: an auto-height dispenser card, a stretching
    /// operations card and an auto-height log card.
    /// </summary>
    private Grid BuildRightColumn()
    {
        // "Auto,*,Auto" gives the operations card whatever height is left after the dispenser and
        // log cards, so a smaller window squeezes only the middle row.
        var column = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(10),
            RowSpacing = 10
        };
        // Column 1 of the root grid, which takes all width left after the 420-pixel left column.
        Grid.SetColumn(column, 1);

        var dispenserCaption = Caption("Dispenser:", "TxtPrimary");
        dispenserCaption.VerticalAlignment = VerticalAlignment.Center;
        DispenserCombo = Register(new ComboBox { Width = 90 }, "DispenserCombo");
        // Register accepts any StyledElement, so the caption helper's TextBlock can be named and
        // stored directly.
        CurrentDispenserLabel = Register(Caption("Selected: 01", "TxtSecondary"), "CurrentDispenserLabel");
        CurrentDispenserLabel.VerticalAlignment = VerticalAlignment.Center;

        // CreateCard always sets a local background, so the value passed here replaces the card
        // style's background.
        var dispenserCard = CreateCard(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { dispenserCaption, DispenserCombo, CurrentDispenserLabel }
        }, 0xFF0C1320);
        Grid.SetRow(dispenserCard, 0);
        column.Children.Add(dispenserCard);

        // The operations content is a ScrollViewer, so when row 1 is shorter than the buttons it
        // scrolls instead of clipping.
        var operationsCard = CreateCard(BuildOperations(), 0xFF0F172A);
        Grid.SetRow(operationsCard, 1);
        column.Children.Add(operationsCard);

        // Both log boxes are created and registered before being wrapped into the two-column log
        // grid.
        LastSentTextBox = LogTextBox("LastSentTextBox");
        LastResponseTextBox = LogTextBox("LastResponseTextBox");
        // The log grid has a fixed height of 160, so the bottom row keeps this size however tall
        // the window gets; the two log columns split the width evenly.
        var logCard = CreateCard(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10,
            Height = 160,
            Children =
            {
                LogColumn(0, "Last Sent / Transmit:", LastSentTextBox),
                LogColumn(1, "Last Response / Receive:", LastResponseTextBox)
            }
        }, 0xFF0C1320);
        Grid.SetRow(logCard, 2);
        column.Children.Add(logCard);

        return column;
    }

    /// <summary>
    /// Builds the scrollable middle section: the price strip on top and a four-column grid of
    /// action buttons below it.
    /// </summary>
    private ScrollViewer BuildOperations()
    {
        var hoseCaption = Caption("Selected Hose:", "TxtPrimary");
        hoseCaption.VerticalAlignment = VerticalAlignment.Center;
        PriceHoseCombo = Register(new ComboBox { Width = 100 }, "PriceHoseCombo");
        BtnSendPrice = NamedButton("BtnSendPrice", "Send Price", "primary", 110);
        BtnPriceAll = NamedButton("BtnPriceAll", "All Hoses", "secondary", 110);
        BtnCustomPrice = NamedButton("BtnCustomPrice", "Custom Price", "secondary", 130);
        BtnDisable = NamedButton("BtnDisable", "Remove/Disable", "secondary", 130);

        // The price strip is a plain Border rather than a card or panel, so its background,
        // padding and corner are all set locally here.
        var priceBorder = new Border
        {
            Background = SolidBrush(0xFF162137),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { hoseCaption, PriceHoseCombo, BtnSendPrice, BtnPriceAll, BtnCustomPrice, BtnDisable }
            }
        };
        // Only the border colour comes from a resource key, bound after construction because the
        // object initializer sets fixed values.
        SetResource(priceBorder, Border.BorderBrushProperty, "StrokeSoft");

        // ActionButton gives each of these a fixed 180 by 32 size, so they line up in the
        // 185-pixel columns below.
        BtnAuthorize = ActionButton("BtnAuthorize", "Authorize", "primary");
        BtnDeauthorize = ActionButton("BtnDeauthorize", "Deauthorize", "secondary");
        BtnStop = ActionButton("BtnStop", "Stop", "secondary");
        BtnResume = ActionButton("BtnResume", "Resume", "secondary");
        BtnPayout = ActionButton("BtnPayout", "Payout", "secondary");

        BtnGetTotals = ActionButton("BtnGetTotals", "Get Totals", "secondary");
        BtnGetTransData = ActionButton("BtnGetTransData", "Get Trans. Data", "secondary");
        BtnAssignGradeMap = ActionButton("BtnAssignGradeMap", "Assign Grade Map", "secondary");
        BtnReleaseReservation = ActionButton("BtnReleaseReservation", "Release Reservation", "secondary");
        BtnReserve = ActionButton("BtnReserve", "Reserve", "secondary");

        BtnReaderCommands = ActionButton("BtnReaderCommands", "Reader Commands", "secondary");
        BtnOtherDevices = ActionButton("BtnOtherDevices", "Other Devices", "secondary");

        BtnReadTankCfg = ActionButton("BtnReadTankCfg", "Read Tank Configuration", "secondary");
        BtnWriteTankCfg = ActionButton("BtnWriteTankCfg", "Write Tank Configuration", "secondary");
        BtnReadGradeUnitPrice = ActionButton("BtnReadGradeUnitPrice", "Read Grade Unit Price", "secondary");

        // Four fixed 185-pixel columns with 10-pixel gaps; each ActionColumn stacks its buttons
        // top to bottom, so the columns hold five, five, two and three buttons.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("185,185,185,185"),
            ColumnSpacing = 10,
            Children =
            {
                ActionColumn(0, BtnAuthorize, BtnDeauthorize, BtnStop, BtnResume, BtnPayout),
                ActionColumn(1, BtnGetTotals, BtnGetTransData, BtnAssignGradeMap, BtnReleaseReservation, BtnReserve),
                ActionColumn(2, BtnReaderCommands, BtnOtherDevices),
                ActionColumn(3, BtnReadTankCfg, BtnWriteTankCfg, BtnReadGradeUnitPrice)
            }
        };

        // Vertical scrollbar appears only when the content is taller than the viewport; there is
        // no horizontal scrolling, so width overflow is clipped.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Spacing = 10,
                Children = { priceBorder, actions }
            }
        };
    }

    /// <summary>
    /// Wraps the given buttons in an 8-pixel-spaced vertical stack and places it in the given grid
    /// column.
    /// </summary>
    private static StackPanel ActionColumn(int column, params Button[] buttons)
    {
        var panel = new StackPanel { Spacing = 8 };
        Grid.SetColumn(panel, column);
        // The order of the params array is the top-to-bottom order; an empty call gives an empty
        // stack.
        panel.Children.AddRange(buttons);
        return panel;
    }

    /// <summary>
    /// Builds one log column: the caption in row 0 by default and the text box moved to row 1,
    /// which takes the remaining height.
    /// </summary>
    private static Grid LogColumn(int column, string caption, TextBox textBox)
    {
        var label = Caption(caption, "TxtSecondary");
        label.Margin = new Thickness(0, 0, 0, 4);
        // The row is set on the passed text box itself, so the box is changed as a side effect
        // before it is placed in the new grid.
        Grid.SetRow(textBox, 1);
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { label, textBox }
        };
        Grid.SetColumn(grid, column);
        return grid;
    }

    /// <summary>
    /// Creates a multi-line wrapping text box with fixed local colours and registers it under the
    /// given name.
    /// </summary>
    private TextBox LogTextBox(string name)
    {
        return Register(new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Background = SolidBrush(0xFF0F172A),
            BorderBrush = SolidBrush(0xFF1F2937),
            Foreground = SolidBrush(0xFFFFFFFF)
        }, name);
    }

    /// <summary>
    /// Sets the element's Name and adds it to the shared scope, then returns it, so calls can be
    /// chained into field assignments. Registering the same name twice, or registering after the
    /// scope is completed, is not something this scope accepts.
    /// </summary>
    private T Register<T>(T element, string name) where T : StyledElement
    {
        element.Name = name;
        // Without this entry the element could not be found by name through the window's scope,
        // even though Name is set.
        _nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Creates a registered radio button in the given group. The content can be a string or a
    /// control, as the OmegaJr radio's two-line panel shows.
    /// </summary>
    private RadioButton Radio(string name, object content, string group)
    {
        var radio = Register(new RadioButton { Content = content, GroupName = group }, name);
        // Binds the text colour locally to "TxtSecondary", which takes precedence over the
        // RadioButton style setter.
        SetResource(radio, TemplatedControl.ForegroundProperty, "TxtSecondary");
        return radio;
    }

    /// <summary>
    /// Creates a registered button with one style class. The default width of NaN leaves the width
    /// unset, so the button sizes to its content.
    /// </summary>
    private Button NamedButton(string name, string content, string cssClass, double width = double.NaN)
    {
        // Width is always assigned, so callers passing NaN get auto sizing and callers passing a
        // number get a fixed width.
        var button = Register(new Button { Content = content, Width = width }, name);
        button.Classes.Add(cssClass);
        return button;
    }

    /// <summary>
    /// Fixes the button at 180 by 32, so every action button is the same size whatever its label
    /// length; long labels may not fit.
    /// </summary>
    private Button ActionButton(string name, string content, string cssClass)
    {
        var button = NamedButton(name, content, cssClass, 180);
        button.Height = 32;
        return button;
    }

    /// <summary>
    /// Wraps a control in a Border with the "panel" class; all its looks come from that style.
    /// </summary>
    private static Border CreatePanel(Control child)
    {
        var border = new Border { Child = child };
        border.Classes.Add("panel");
        return border;
    }

    /// <summary>
    /// Wraps a control in a "card" Border, setting the given ARGB background locally, which
    /// overrides the card style's background.
    /// </summary>
    private static Border CreateCard(Control child, uint background)
    {
        var border = new Border { Background = SolidBrush(background), Child = child };
        border.Classes.Add("card");
        return border;
    }

    /// <summary>
    /// Bold caption with a 4-pixel bottom margin, used as the first child of each left-column
    /// panel.
    /// </summary>
    private static TextBlock Header(string text)
    {
        var header = Caption(text, "TxtPrimary");
        header.FontWeight = FontWeight.Bold;
        header.Margin = new Thickness(0, 0, 0, 4);
        return header;
    }

    /// <summary>
    /// Caption with a fixed width, so labels in consecutive rows line up their inputs (55 pixels in
    /// connection rows, 70 in decimals rows).
    /// </summary>
    private static TextBlock FieldLabel(string text, double width)
    {
        var label = Caption(text, "TxtSecondary");
        label.Width = width;
        return label;
    }

    /// <summary>
    /// Creates a TextBlock whose foreground follows the named resource key, so a later change to
    /// that resource also recolours the caption.
    /// </summary>
    private static TextBlock Caption(string text, string brushKey)
    {
        var caption = new TextBlock { Text = text };
        SetResource(caption, TextBlock.ForegroundProperty, brushKey);
        return caption;
    }

    /// <summary>
    /// The ! operator turns the property into a binding descriptor, so the indexer binds it to the
    /// dynamic resource instead of storing a single value.
    /// </summary>
    private static void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target[!property] = new DynamicResourceExtension(key);
    }

    /// <summary>
    /// Wraps a 32-bit ARGB value, alpha in the top byte, in an immutable solid brush; every hex
    /// colour in this class goes through here.
    /// </summary>
    private static IBrush SolidBrush(uint argb)
    {
        return new ImmutableSolidColorBrush(argb);
    }
}
