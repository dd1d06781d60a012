/*
 * Builds the whole settings screen in code: InitializeComponent adds local styles, then builds a
 * header bar and a vertical stack of sections, each made by its own Build method, and docks them
 * inside a scroll viewer. Nearly every control is tied to the view model through string-path
 * bindings resolved against the inherited DataContext. Two-way bindings (the !! indexer) write
 * edits straight back, so the view keeps no settings state of its own. Small static factories
 * (Section, LabeledRow, SegmentBox, Segment, NumberBox, Switch, Choice) give every section the
 * same layout. Register names the controls that other code reaches through fields or the name
 * scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using GeoConverterJP.ViewModels;
using Projektanker.Icons.Avalonia;

namespace GeoConverterJP.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Assigned once in InitializeComponent; the null! initialisers only hold until it has run, so
    /// none of these may be read before then.
    /// </summary>
    private Border headerBar = null!;
    private StackPanel sectionsPanel = null!;
    private StackPanel cliSection = null!;
    private Button CliPathButton = null!;
    private TextBlock CliPathStatus = null!;
    private StackPanel licenseSection = null!;
    private StackPanel coordSection = null!;
    private StackPanel digitsSection = null!;
    private StackPanel geoidSection = null!;
    private StackPanel pos2jgdSection = null!;
    private ComboBox pos2jgdCombo = null!;
    private StackPanel locationSection = null!;
    private StackPanel mapSection = null!;
    private StackPanel dxfSection = null!;
    private StackPanel outputSection = null!;

    /// <summary>
    /// The order of the Children.Add calls sets the order in which sections appear on screen.
    /// Section builders that register controls of their own receive the same scope, because every
    /// registration has to happen before scope.Complete at the end.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        AddStyles();

        headerBar = Register(scope, "headerBar", BuildHeaderBar());

        sectionsPanel = Register(scope, "sectionsPanel", new StackPanel
        {
            Margin = new Thickness(16, 4, 16, 16),
            Spacing = 18,
            MaxWidth = 680,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        });
        sectionsPanel.Children.Add(cliSection = Register(scope, "cliSection", BuildCliSection(scope)));
        sectionsPanel.Children.Add(licenseSection = Register(scope, "licenseSection", BuildLicenseSection()));
        sectionsPanel.Children.Add(coordSection = Register(scope, "coordSection", BuildCoordSection()));
        sectionsPanel.Children.Add(digitsSection = Register(scope, "digitsSection", BuildDigitsSection()));
        sectionsPanel.Children.Add(geoidSection = Register(scope, "geoidSection", BuildGeoidSection()));
        sectionsPanel.Children.Add(pos2jgdSection = Register(scope, "pos2jgdSection", BuildPos2JgdSection(scope)));
        sectionsPanel.Children.Add(locationSection = Register(scope, "locationSection", BuildLocationSection()));
        sectionsPanel.Children.Add(mapSection = Register(scope, "mapSection", BuildMapSection()));
        sectionsPanel.Children.Add(dxfSection = Register(scope, "dxfSection", BuildDxfSection()));
        sectionsPanel.Children.Add(outputSection = Register(scope, "outputSection", BuildOutputSection()));

        Content = new DockPanel
        {
            [!Panel.BackgroundProperty] = new DynamicResourceExtension("GcGroupedBackground"),
            Children =
            {
                headerBar,
                new ScrollViewer { Content = sectionsPanel },
            },
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// These styles define a two-option segmented control, plus row labels, footers and separators.
    /// They are added to this control's Styles, so they apply only inside this view.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("seg"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("GcGray5Brush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("GcTextBrush")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 6)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            },
        });

        // Hover colours go on the ContentPresenter inside the ToggleButton template rather than on
        // the button itself.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("seg").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("GcSoftHoverBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("GcTextBrush")),
            },
        });

        // The checked segment is filled blue with white text. The blue brush is looked up once,
        // when the style is created, instead of through a dynamic resource like the other brushes.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("seg").Class(":checked").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, StaticResource("GcBlueBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
            },
        });

        // A checked segment under the pointer keeps the blue checked colours instead of taking the
        // hover brush.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("seg").Class(":checked").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, StaticResource("GcBlueBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
            },
        });

        // ClipToBounds makes the square-cornered segments (corner radius 0 in the seg style)
        // follow the box's 8-pixel rounded outline.
        Styles.Add(new Style(x => x.OfType<Border>().Class("seg-box"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Visual.ClipToBoundsProperty, true),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("GcOutlineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("row-label"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("footer"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 4, 0, 0)),
            },
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("row-sep"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 1d),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("GcGray5Brush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 8)),
            },
        });
    }

    /// <summary>
    /// Header grid: the title fills the star column, the saved badge and the save button size to
    /// their content on the right. The badge shows only while IsSaveMessageVisible is true.
    /// </summary>
    private static Border BuildHeaderBar() => new Border
    {
        [DockPanel.DockProperty] = Dock.Top,
        Padding = new Thickness(16, 10),
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Children =
            {
                new TextBlock
                {
                    [Grid.ColumnProperty] = 0,
                    Classes = { "h1" },
                    Text = "設定",
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    Background = StaticBrush("GcGreenSoftBrush"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 6),
                    Margin = new Thickness(0, 0, 10, 0),
                    [!Visual.IsVisibleProperty] = new Binding("IsSaveMessageVisible"),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new Icon
                            {
                                Value = "mdi-check-circle",
                                FontSize = 14,
                                Foreground = StaticBrush("GcGreenBrush"),
                            },
                            new TextBlock
                            {
                                Classes = { "caption" },
                                Foreground = StaticBrush("GcGreenBrush"),
                                [!TextBlock.TextProperty] = new Binding("SaveMessage"),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        },
                    },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "btn", "btn-green" },
                    Padding = new Thickness(12, 6),
                    Content = "設定保存",
                    [!Button.CommandProperty] = new Binding("SaveCommand"),
                },
            },
        },
    };

    /// <summary>
    /// Both controls are registered by name and also kept in fields. CliPathStatus starts with no
    /// text and no binding, so anything it shows must be set through the field or its registered
    /// name.
    /// </summary>
    private StackPanel BuildCliSection(NameScope scope)
    {
        CliPathButton = Register(scope, "CliPathButton", new Button
        {
            [Grid.ColumnProperty] = 0,
            Content = "コマンドラインのパス設定…",
            VerticalAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "ターミナルで ugc と打つだけで使えるようにする・解除する（PATH に通す。ヘルプ→コマンドライン設定… と同じ）",
        });
        // Clicking runs OnCliPath, the handler for the path setup the tooltip describes.
        CliPathButton.Click += OnCliPath;

        CliPathStatus = Register(scope, "CliPathStatus", new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 250,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontWeight = FontWeight.Normal,
        });

        // The button sits in the Auto column and the status text wraps in the star column, capped
        // at 250 pixels wide. The thin border at the end acts as the section's own divider.
        var section = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { FontWeight = FontWeight.Bold, Text = "コマンドライン" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 10,
                    Children = { CliPathButton, CliPathStatus },
                },
                new Border
                {
                    Height = 1,
                    Margin = new Thickness(0, 4, 0, 0),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("GcGray5Brush"),
                },
            },
        };
        // Setting the inherited TextElement.FontFamily on the section makes every text inside it
        // use GcJaFont. If the resource is missing or is not a FontFamily, the default font stays.
        if (StaticResource("GcJaFont") is FontFamily font)
            section.SetValue(TextElement.FontFamilyProperty, font);
        return section;
    }

    /// <summary>
    /// The two status icons share one Panel cell, and their visibility comes from two separate
    /// bindings. Exactly one icon shows only if the view model keeps LicenseOk and
    /// LicenseNg opposite. The middle column of 10 is a fixed gap between icon and text.
    /// </summary>
    private static StackPanel BuildLicenseSection() => new StackPanel
    {
        Children =
        {
            SectionTitle("ライセンス"),
            Section(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,10,*"),
                Children =
                {
                    new Panel
                    {
                        [Grid.ColumnProperty] = 0,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Icon
                            {
                                Value = "mdi-check-decagram",
                                FontSize = 18,
                                Foreground = StaticBrush("GcGreenBrush"),
                                [!Visual.IsVisibleProperty] = new Binding("LicenseOk"),
                            },
                            new Icon
                            {
                                Value = "mdi-alert-circle",
                                FontSize = 18,
                                Foreground = StaticBrush("GcRedBrush"),
                                [!Visual.IsVisibleProperty] = new Binding("LicenseNg"),
                            },
                        },
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "row-label" },
                        [!TextBlock.TextProperty] = new Binding("LicenseLine"),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            }),
        },
    };

    /// <summary>
    /// The two segments bind to separate booleans, and a ToggleButton unchecks itself when clicked
    /// while checked. Only the view model keeps exactly one format selected.
    /// </summary>
    private static StackPanel BuildCoordSection() => new StackPanel
    {
        Children =
        {
            SectionTitle("座標表示形式"),
            Section(LabeledRow("表示モード", SegmentBox(
                Segment("度分秒 (DMS)", "IsDms", 0),
                Segment("度 (DD)", "IsDd", 1)))),
        },
    };

    /// <summary>
    /// Paths starting with Settings. go through a Settings object on the DataContext. The allowed
    /// ranges are 0–12 decimals for latitude and longitude and 0–6 for plane coordinates.
    /// </summary>
    private static StackPanel BuildDigitsSection() => new StackPanel
    {
        Children =
        {
            SectionTitle("表示の桁"),
            Section(new StackPanel
            {
                Children =
                {
                    LabeledRow("緯度経度の小数桁", NumberBox(0, 12, "Settings.LatLonDecimals")),
                    RowSeparator(),
                    LabeledRow("平面直角座標の小数桁", NumberBox(0, 6, "Settings.XyDecimals")),
                },
            }),
        },
    };

    /// <summary>
    /// Both segments get MinWidth 90, so the two year labels are equally wide.
    /// </summary>
    private static StackPanel BuildGeoidSection() => new StackPanel
    {
        Children =
        {
            SectionTitle("ジオイドモデル"),
            Section(LabeledRow("モデル", SegmentBox(
                Segment("2011", "IsGeoid2011", 0, 90),
                Segment("2024", "IsGeoid2024", 1, 90)))),
            Footer("現在地（SIM・GPS）の高さ（楕円体高→標高）に使うジオイドです。変換結果の各行は、測地系ごとに決まったジオイドを使います（東京測地系・JGD2000・JGD2011 は 2011、WGS84・JGD2024 系は 2024）。"),
        },
    };

    /// <summary>
    /// The combo is registered so it can be reached by name. Its items are Pos2JgdOption values
    /// from the view model.
    /// </summary>
    private StackPanel BuildPos2JgdSection(NameScope scope)
    {
        // FuncDataTemplate<Pos2JgdOption> matches only items of that type. Its builder ignores the
        // item and simply calls BuildPos2JgdOptionItem; the built control gets the option as its
        // DataContext, so the template's bindings resolve against the option.
        pos2jgdCombo = Register(scope, "pos2jgdCombo", new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Pos2JgdOptions"),
            [!!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPos2Jgd"),
            ItemTemplate = new FuncDataTemplate<SettingsViewModel.Pos2JgdOption>((_, _) => BuildPos2JgdOptionItem()),
        });

        return new StackPanel
        {
            Children =
            {
                SectionTitle("定常時地殻変動補正（jgd2024d）の版"),
                Section(new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Classes = { "row-label" }, Text = "POS2JGD の版" },
                        pos2jgdCombo,
                    },
                }),
                BoundFooter("Pos2JgdDefaultText"),
                Footer("自動では、ファイル変換は入力の補足ファイル（.acrs）に記録された版 → 観測日 → 今日 の順で、その日が適用期間に入る版を使います。1 点の変換は今日の版です。使った版は変換の記録と出力の .acrs（epoch.pos2jgd）に残ります。公共測量には使用できません。精度は保証されません。"),
            },
        };
    }

    /// <summary>
    /// The preset row is a plain button laid out as a row: label on the left, the current
    /// SimulationPresetName right-aligned in the middle, and a chevron at the end. Clicking it runs
    /// OnPickPreset.
    /// </summary>
    private StackPanel BuildLocationSection()
    {
        var presetButton = new Button
        {
            Classes = { "plain" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0, 4),
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    RowLabel("シミュレーション位置"),
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "row-label" },
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(12, 0, 8, 0),
                        [!TextBlock.TextProperty] = new Binding("SimulationPresetName"),
                    },
                    new Icon
                    {
                        [Grid.ColumnProperty] = 2,
                        Value = "mdi-chevron-right",
                        FontSize = 13,
                    },
                },
            },
        };
        presetButton.Click += OnPickPreset;

        return new StackPanel
        {
            Children =
            {
                SectionTitle("位置情報設定"),
                Section(new StackPanel
                {
                    Children =
                    {
                        LabeledRow("地図モード", SegmentBox(
                            Segment("SIM", "IsSimulation", 0, 90),
                            Segment("CNV", "IsConversion", 1, 90))),
                        new StackPanel
                        {
                            [!Visual.IsVisibleProperty] = new Binding("IsSimulation"),
                            Children = { RowSeparator(), presetButton },
                        },
                    },
                }),
                BoundFooter("LocationNote"),
            },
        };
    }

    /// <summary>
    /// Each ComboBox takes its items and selection from a pair of view-model properties; see
    /// Choice.
    /// </summary>
    private static StackPanel BuildMapSection() => new StackPanel
    {
        Children =
        {
            SectionTitle("地図画面の設定"),
            Section(new StackPanel
            {
                Children =
                {
                    LabeledRow("第2測地系", Choice("DatumOptions", "SelectedDatum")),
                    RowSeparator(),
                    LabeledRow("系（投影）", Choice("ZoneOptions", "SelectedZone")),
                },
            }),
        },
    };

    /// <summary>
    /// The switch writes Settings.DxfXAxisNorth two-way. The footer text comes from DxfFooter, so it
    /// can change with the setting.
    /// </summary>
    private static StackPanel BuildDxfSection() => new StackPanel
    {
        Children =
        {
            SectionTitle("DXF の X 方向（既定値）"),
            Section(LabeledRow("X 方向＝北（測量 CAD 流儀）", Switch("Settings.DxfXAxisNorth"))),
            BoundFooter("DxfFooter"),
        },
    };

    /// <summary>
    /// The zone number is limited to 1–19 by the NumberBox bounds.
    /// </summary>
    private static StackPanel BuildOutputSection() => new StackPanel
    {
        Children =
        {
            SectionTitle("出力"),
            Section(new StackPanel
            {
                Children =
                {
                    LabeledRow("既定の平面直角座標系（系番号）", NumberBox(1, 19, "Settings.DefaultZone")),
                    RowSeparator(),
                    LabeledRow("補足ファイル（.acrs）を出力する", Switch("Settings.WriteSidecar")),
                },
            }),
        },
    };

    /// <summary>
    /// Sets the control's Name and adds it to the scope under the same name, then returns it so it
    /// can be assigned and added in a single expression. NameScope rejects a second, different
    /// control under a name that is already taken.
    /// </summary>
    private static T Register<T>(NameScope scope, string name, T control) where T : StyledElement
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// Looks the key up in the application resources under the current theme variant. It returns
    /// null when there is no Application or the key is not found. The value is read once, so later
    /// theme switches do not update anything built from it.
    /// </summary>
    private static object? StaticResource(string key)
    {
        var app = Application.Current;
        return app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var value) ? value : null;
    }

    /// <summary>
    /// Returns null when the resource is missing or is not a brush.
    /// </summary>
    private static IBrush? StaticBrush(string key) => StaticResource(key) as IBrush;

    private static TextBlock SectionTitle(string text) => new TextBlock
    {
        Classes = { "section-title" },
        Text = text,
    };

    private static TextBlock RowLabel(string text) => new TextBlock
    {
        [Grid.ColumnProperty] = 0,
        Classes = { "row-label" },
        Text = text,
    };

    private static TextBlock Footer(string text) => new TextBlock
    {
        Classes = { "footer" },
        Text = text,
    };

    /// <summary>
    /// Like Footer, but the text comes from a binding path on the DataContext, so the view model
    /// can change it.
    /// </summary>
    private static TextBlock BoundFooter(string path) => new TextBlock
    {
        Classes = { "footer" },
        [!TextBlock.TextProperty] = new Binding(path),
    };

    private static Border Section(Control child) => new Border
    {
        Classes = { "section" },
        Child = child,
    };

    private static Border RowSeparator() => new Border { Classes = { "row-sep" } };

    /// <summary>
    /// This changes the editor passed in by setting its Grid column to 1. The label's star column
    /// takes the spare width and pushes the Auto-sized editor to the right edge.
    /// </summary>
    private static Grid LabeledRow(string label, Control editor)
    {
        editor[Grid.ColumnProperty] = 1;
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { RowLabel(label), editor },
        };
    }

    /// <summary>
    /// The segments are placed by the column each one carries from Segment, so callers must pass
    /// columns 0 and 1. The Auto columns size each segment to its content or its MinWidth.
    /// </summary>
    private static Border SegmentBox(ToggleButton first, ToggleButton second) => new Border
    {
        Classes = { "seg-box" },
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            Children = { first, second },
        },
    };

    /// <summary>
    /// A minWidth of 0 or less means no minimum is set. For example, the geoid segments pass 90 and
    /// the coordinate segments pass nothing.
    /// </summary>
    private static ToggleButton Segment(string content, string path, int column, double minWidth = 0)
    {
        var button = new ToggleButton
        {
            [Grid.ColumnProperty] = column,
            Classes = { "seg" },
            Content = content,
            [!!ToggleButton.IsCheckedProperty] = new Binding(path),
        };
        if (minWidth > 0)
            button.MinWidth = minWidth;
        return button;
    }

    /// <summary>
    /// Bounds and increment are decimals because NumericUpDown uses decimal values. FormatString
    /// "0" shows the value with no decimal places, and the spinner steps by 1.
    /// </summary>
    private static NumericUpDown NumberBox(decimal minimum, decimal maximum, string path) => new NumericUpDown
    {
        Width = 130,
        Minimum = minimum,
        Maximum = maximum,
        Increment = 1,
        FormatString = "0",
        [!!NumericUpDown.ValueProperty] = new Binding(path),
    };

    /// <summary>
    /// Empty OnContent and OffContent hide the switch's on/off caption, so only the row label
    /// describes it.
    /// </summary>
    private static ToggleSwitch Switch(string path) => new ToggleSwitch
    {
        OnContent = "",
        OffContent = "",
        [!!ToggleButton.IsCheckedProperty] = new Binding(path),
    };

    /// <summary>
    /// MinWidth 240 keeps the closed combo wide enough for longer datum and zone names even before
    /// anything is selected.
    /// </summary>
    private static ComboBox Choice(string itemsPath, string selectedPath) => new ComboBox
    {
        MinWidth = 240,
        [!ItemsControl.ItemsSourceProperty] = new Binding(itemsPath),
        [!!SelectingItemsControl.SelectedItemProperty] = new Binding(selectedPath),
    };
}
