/*
 * Builds the map screen's control tree in code. A root Panel puts the Mapsui map control at the
 * bottom and layers floating cards and buttons over it. Almost every overlay gets its text,
 * visibility and some brushes by binding to the DataContext, and its theme colours from resource
 * lookups, so the view holds little state of its own. User actions go to Click and
 * SelectionChanged handlers on this class, or to a bound command. Four controls are kept in fields
 * and registered by name, so InitializeComponent must run before anything uses those fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Mapsui.UI.Avalonia;
using GeoConverterJP.ViewModels;
using Projektanker.Icons.Avalonia;

namespace GeoConverterJP.Views;

public partial class MapView : UserControl
{
    /// <summary>
    /// Only InitializeComponent and its Build helpers set these fields. The null! initializer
    /// leaves them null until then, so code that reaches them earlier gets null.
    /// </summary>
    internal MapControl mapControl = null!;
    internal Border callout = null!;
    internal SelectableTextBlock calloutText = null!;
    internal ListBox ugcList = null!;

    /// <summary>
    /// Children are added in a fixed order because a Panel draws later children over earlier ones.
    /// The map is at the bottom and the toast is on top, so reordering these calls changes which
    /// overlay covers another and takes clicks where they overlap. Each Build method registers its
    /// names in the fresh NameScope. The scope is attached to this control and completed only after
    /// all of them have run, so a name lookup sees the full set.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();
        var root = new Panel();
        Content = root;

        mapControl = new MapControl { Name = "mapControl" };
        scope.Register("mapControl", mapControl);
        root.Children.Add(mapControl);

        root.Children.Add(BuildCalloutCanvas(scope));
        root.Children.Add(BuildPointPanel());
        root.Children.Add(BuildFilePanel());
        root.Children.Add(BuildResultPanel());
        root.Children.Add(BuildUgcPanel(scope));
        root.Children.Add(BuildPickModeButton());
        root.Children.Add(BuildSideButtons());
        root.Children.Add(BuildSaveButton());
        root.Children.Add(BuildAttributionBar());
        root.Children.Add(BuildToast());

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Shorthand for a binding on a view-model property path. Default mode leaves the direction to
    /// the target property, so callers pass a mode only where they need OneWay or TwoWay.
    /// </summary>
    private static Binding Path(string path, BindingMode mode = BindingMode.Default) =>
        new(path) { Mode = mode };

    /// <summary>ugc の結果一覧の一行（Text をそのまま折り返して出す）</summary>
    private static Control BuildUgcListItem(UgcListItem? item) => new TextBlock
    {
        Text = item?.Text,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Binds the property to the resource found under the key, looked up from the target control.
    /// Because it is bound rather than read once, the value updates when the resources visible to
    /// the control change.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Creates a Projektanker icon from an icon key; the font size sets how large the glyph is
    /// drawn.
    /// </summary>
    private static Icon MakeIcon(string value, double size) =>
        new() { Value = value, FontSize = size };

    /// <summary>
    /// Returns a Canvas that holds the callout card. A Canvas places children by Canvas.Left and
    /// Canvas.Top rather than by alignment, so the card can be set at any point over the map. The
    /// card starts hidden, and other code reaches it through the callout and calloutText fields.
    /// </summary>
    private Canvas BuildCalloutCanvas(NameScope scope)
    {
        // The star column gives the text all the width left after the close button takes its
        // natural width. Long text therefore wraps inside the 360-pixel MaxWidth instead of
        // pushing the button out of the card.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        // SelectableTextBlock lets the user select and copy the text shown in the card, which a
        // plain TextBlock would not.
        calloutText = new SelectableTextBlock
        {
            Name = "calloutText",
            Classes = { "caption", "mono" },
            TextWrapping = TextWrapping.Wrap,
        };
        scope.Register("calloutText", calloutText);
        Grid.SetColumn(calloutText, 0);
        grid.Children.Add(calloutText);

        var close = new Button
        {
            Classes = { "plain" },
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6, 0, 0, 0),
            Content = MakeIcon("mdi-close", 12),
        };
        Grid.SetColumn(close, 1);
        // The close button only raises OnCalloutClose; nothing in this method hides the card on
        // its own.
        close.Click += OnCalloutClose;
        grid.Children.Add(close);

        callout = new Border
        {
            Name = "callout",
            IsVisible = false,
            Classes = { "panel" },
            Padding = new Thickness(10, 8, 10, 8),
            MaxWidth = 360,
            BorderBrush = new ImmutableSolidColorBrush(0x66506A8C),
            BorderThickness = new Thickness(1),
            Child = grid,
        };
        scope.Register("callout", callout);
        // The background comes from the GcMapCardBrush resource, while the border brush is fixed.
        // Only the background follows resource changes.
        BindResource(callout, Border.BackgroundProperty, "GcMapCardBrush");

        var canvas = new Canvas();
        canvas.Children.Add(callout);
        return canvas;
    }

    /// <summary>
    /// Builds the card for a single point. It has a clickable geoid section on top, a thin rule,
    /// then the datum and zone section. The whole geoid section is the content of one plain button,
    /// so a click anywhere on it calls OnToggleGeoid; the tooltip says this switches the geoid
    /// model between 2011 and 2024. The card is visible only while IsPanelVisible is true.
    /// </summary>
    private Border BuildPointPanel()
    {
        // ジオイド
        var geoidRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto") };

        var gpsIcon = new Icon { Value = "mdi-crosshairs-gps", FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(gpsIcon, 0);
        BindResource(gpsIcon, TemplatedControl.ForegroundProperty, "GcBlueBrush");
        geoidRow.Children.Add(gpsIcon);

        var geoidTitle = new TextBlock
        {
            Classes = { "h2" },
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(geoidTitle, 1);
        geoidTitle.Bind(TextBlock.TextProperty, Path("Row1Title"));
        geoidRow.Children.Add(geoidTitle);

        var geoidModel = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(geoidModel, 3);
        geoidModel.Bind(TextBlock.TextProperty, Path("GeoidName"));
        geoidRow.Children.Add(geoidModel);

        var swapIcon = new Icon
        {
            Value = "mdi-swap-horizontal-circle-outline",
            FontSize = 16,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(swapIcon, 4);
        BindResource(swapIcon, TemplatedControl.ForegroundProperty, "GcBlueBrush");
        geoidRow.Children.Add(swapIcon);

        // The position text and the height value sit side by side under the title row. The height
        // is bold and uses the blue brush so it stands out from the position.
        var geoidValues = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var geoidPosition = new TextBlock { Classes = { "mono" }, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        geoidPosition.Bind(TextBlock.TextProperty, Path("Wgs84PositionText"));
        geoidValues.Children.Add(geoidPosition);
        var geoidHeight = new TextBlock
        {
            Classes = { "mono" },
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(geoidHeight, TextBlock.ForegroundProperty, "GcBlueBrush");
        geoidHeight.Bind(TextBlock.TextProperty, Path("Wgs84HeightText"));
        geoidValues.Children.Add(geoidHeight);

        var geoidContent = new StackPanel { Spacing = 4 };
        geoidContent.Children.Add(geoidRow);
        geoidContent.Children.Add(geoidValues);

        var geoidButton = new Button
        {
            Classes = { "plain" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(4),
            Content = geoidContent,
        };
        geoidButton.Click += OnToggleGeoid;
        ToolTip.SetTip(geoidButton, "ジオイドモデルを切り替え（2011／2024）");

        // A one-pixel-high Border with a resource background draws the divider between the geoid
        // and datum sections.
        var rule = new Border { Height = 1 };
        BindResource(rule, Border.BackgroundProperty, "GcRuleBrush");

        // 測地系・系
        var datumRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto") };

        // In the datum row, column 3 is the star spacer. The marker, datum button and zone chip
        // stay at the left, and the chevron sits at the right edge.
        var markerIcon = new Icon { Value = "mdi-map-marker", FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(markerIcon, 0);
        BindResource(markerIcon, TemplatedControl.ForegroundProperty, "GcRedBrush");
        datumRow.Children.Add(markerIcon);

        var datumText = new TextBlock { Classes = { "h2" } };
        datumText.Bind(TextBlock.TextProperty, Path("Row2Title"));
        var datumButton = new Button
        {
            Classes = { "plain" },
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Content = datumText,
        };
        Grid.SetColumn(datumButton, 1);
        datumButton.Click += OnPickDatum;
        ToolTip.SetTip(datumButton, "測地系を選択");
        datumRow.Children.Add(datumButton);

        var zoneButton = new Button { Classes = { "chip-zone" }, Margin = new Thickness(4, 0, 0, 0) };
        Grid.SetColumn(zoneButton, 2);
        zoneButton.Bind(ContentControl.ContentProperty, Path("ZoneChipText"));
        // The zone chip shows ZoneChipText and calls its own handler, OnPickZone, which is separate
        // from the datum picker.
        zoneButton.Click += OnPickZone;
        ToolTip.SetTip(zoneButton, "系（投影）を選択");
        datumRow.Children.Add(zoneButton);

        var chevronButton = new Button
        {
            Classes = { "plain" },
            Padding = new Thickness(4),
            Content = MakeIcon("mdi-chevron-right", 16),
        };
        Grid.SetColumn(chevronButton, 4);
        // The chevron calls the same OnPickDatum as the datum name button, so the row has two
        // click targets for the datum picker.
        chevronButton.Click += OnPickDatum;
        datumRow.Children.Add(chevronButton);

        var datumValues = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(8, 0, 0, 0),
        };
        var datumPosition = new TextBlock { Classes = { "mono" }, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        datumPosition.Bind(TextBlock.TextProperty, Path("TargetPositionText"));
        datumValues.Children.Add(datumPosition);
        var datumHeight = new TextBlock
        {
            Classes = { "mono" },
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(datumHeight, TextBlock.ForegroundProperty, "GcRedBrush");
        datumHeight.Bind(TextBlock.TextProperty, Path("TargetHeightText"));
        datumValues.Children.Add(datumHeight);

        var datumSection = new StackPanel { Spacing = 4, Margin = new Thickness(4, 0, 4, 0) };
        datumSection.Children.Add(datumRow);
        datumSection.Children.Add(datumValues);

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(geoidButton);
        content.Children.Add(rule);
        content.Children.Add(datumSection);

        // The right margin of 88 keeps the card clear of the pick-mode button. That button is 60
        // wide with a right margin of 16, so it covers the rightmost 76 pixels, and 88 leaves a
        // 12-pixel gap. The point, file and result cards share this top-left slot, so their
        // visibility flags decide which one shows there.
        var panel = new Border
        {
            Classes = { "panel" },
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 12, 88, 0),
            Child = content,
        };
        panel.Bind(Visual.IsVisibleProperty, Path("IsPanelVisible"));
        return panel;
    }

    /// <summary>
    /// Builds the card used when files are on the map. It holds a side selector (input, output or
    /// both), layer check boxes with a feature count and action buttons, a colour legend and a
    /// note. The whole card follows IsShowingFileConversion.
    /// </summary>
    private Border BuildFilePanel()
    {
        var sideRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // The side selector shows only while FileHasOutputs is true. The red legend entry further
        // down uses the same flag.
        sideRow.Bind(Visual.IsVisibleProperty, Path("FileHasOutputs"));

        // The three radios share a group, so only one is checked at a time. Their IsChecked
        // bindings are OneWay, so a click never writes back to FileSideIsInput or the other two flags.
        // The Click handlers must report the choice, and the checked state then follows whatever
        // the view model says.
        var inputSide = new RadioButton { GroupName = "fileSide", Content = "入力" };
        inputSide.Bind(ToggleButton.IsCheckedProperty, Path("FileSideIsInput", BindingMode.OneWay));
        inputSide.Click += OnFileSideInput;
        sideRow.Children.Add(inputSide);

        var outputSide = new RadioButton { GroupName = "fileSide", Content = "出力" };
        outputSide.Bind(ToggleButton.IsCheckedProperty, Path("FileSideIsOutput", BindingMode.OneWay));
        outputSide.Click += OnFileSideOutput;
        sideRow.Children.Add(outputSide);

        var bothSides = new RadioButton { GroupName = "fileSide", Content = "両方" };
        bothSides.Bind(ToggleButton.IsCheckedProperty, Path("FileSideIsBoth", BindingMode.OneWay));
        bothSides.Click += OnFileSideBoth;
        sideRow.Children.Add(bothSides);

        // Column 3 is the star spacer. It separates the three layer check boxes on the left from
        // the feature count and action buttons on the right.
        var layerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto") };

        var points = new CheckBox();
        Grid.SetColumn(points, 0);
        points.Bind(ContentControl.ContentProperty, Path("FilePointLabel"));
        // The layer check boxes bind TwoWay. Ticking one writes ShowPoints, ShowLines or
        // ShowPolygons directly, with no handler involved.
        points.Bind(ToggleButton.IsCheckedProperty, Path("ShowPoints", BindingMode.TwoWay));
        layerRow.Children.Add(points);

        var lines = new CheckBox { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(lines, 1);
        lines.Bind(ContentControl.ContentProperty, Path("FileLineLabel"));
        lines.Bind(ToggleButton.IsCheckedProperty, Path("ShowLines", BindingMode.TwoWay));
        layerRow.Children.Add(lines);

        var polygons = new CheckBox { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(polygons, 2);
        polygons.Bind(ContentControl.ContentProperty, Path("FilePolygonLabel"));
        polygons.Bind(ToggleButton.IsCheckedProperty, Path("ShowPolygons", BindingMode.TwoWay));
        layerRow.Children.Add(polygons);

        var featureCount = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(featureCount, 4);
        featureCount.Bind(TextBlock.TextProperty, Path("FileCountText"));
        layerRow.Children.Add(featureCount);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(actions, 5);

        var conversionContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        conversionContent.Children.Add(MakeIcon("mdi-file-multiple-outline", 14));
        conversionContent.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Text = "ファイル変換",
            VerticalAlignment = VerticalAlignment.Center,
        });
        var conversionButton = new Button
        {
            Classes = { "btn", "btn-soft" },
            Padding = new Thickness(10, 4, 10, 4),
            Content = conversionContent,
        };
        // The tooltip says this brings the file conversion window to the front; the click itself
        // only calls OnOpenFileConversion.
        conversionButton.Click += OnOpenFileConversion;
        ToolTip.SetTip(conversionButton, "ファイル変換のウインドウを前に出す");
        actions.Children.Add(conversionButton);

        var maxItemsContent = new StackPanel
        {
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        maxItemsContent.Children.Add(new Icon
        {
            Value = "mdi-tune-variant",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        var maxItemsText = new TextBlock
        {
            FontSize = 8,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        maxItemsText.Bind(TextBlock.TextProperty, Path("MaxItemsLabel"));
        maxItemsContent.Children.Add(maxItemsText);
        // The button shows a small icon above the MaxItemsLabel text, and each click calls
        // OnCycleMaxItems. The tooltip lists the feature-limit steps 512, 1024, 2048, 4096 and
        // 8192. The label comes from the view model, so it shows whatever value that model
        // reports.
        var maxItemsButton = new Button
        {
            Classes = { "side-round" },
            Width = 44,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Content = maxItemsContent,
        };
        maxItemsButton.Click += OnCycleMaxItems;
        ToolTip.SetTip(maxItemsButton, "表示する地物の最大数（512→1024→2048→4096→8192）");
        actions.Children.Add(maxItemsButton);

        var fitButton = new Button
        {
            Classes = { "side-round" },
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Content = MakeIcon("mdi-fit-to-screen-outline", 18),
        };
        // Calls OnFit; the tooltip says this shows the whole extent.
        fitButton.Click += OnFit;
        ToolTip.SetTip(fitButton, "全体を表示");
        actions.Children.Add(fitButton);

        layerRow.Children.Add(actions);

        var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };

        // The primary legend entry can show a filled green dot, a green ring or both, each with
        // its own view-model flag. The ring has a stroke but no fill, so it reads as an outline.
        var primaryLegend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var solidDot = new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
        BindResource(solidDot, Shape.FillProperty, "GcGreenBrush");
        solidDot.Bind(Visual.IsVisibleProperty, Path("FileInputSolid"));
        primaryLegend.Children.Add(solidDot);
        var ringDot = new Ellipse
        {
            Width = 10,
            Height = 10,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(ringDot, Shape.StrokeProperty, "GcGreenBrush");
        ringDot.Bind(Visual.IsVisibleProperty, Path("FileOverlaid"));
        primaryLegend.Children.Add(ringDot);
        var primaryText = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center };
        primaryText.Bind(TextBlock.TextProperty, Path("FileInputLegend"));
        primaryLegend.Children.Add(primaryText);
        legend.Children.Add(primaryLegend);

        // The red entry for the second file appears only under FileHasOutputs, the same flag as the
        // side selector.
        var secondaryLegend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        secondaryLegend.Bind(Visual.IsVisibleProperty, Path("FileHasOutputs"));
        var redDot = new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
        BindResource(redDot, Shape.FillProperty, "GcRedBrush");
        secondaryLegend.Children.Add(redDot);
        var secondaryText = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center };
        secondaryText.Bind(TextBlock.TextProperty, Path("FileOutputLegend"));
        secondaryLegend.Children.Add(secondaryText);
        legend.Children.Add(secondaryLegend);

        // The note says the output is drawn on top and the input is shown as outlines and rings.
        // It follows FileOverlaid, the same flag as the ring dot it explains.
        var note = new TextBlock { Classes = { "caption" }, Text = "出力を上に描き、入力は枠と輪で示します。" };
        note.Bind(Visual.IsVisibleProperty, Path("FileOverlaid"));

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(sideRow);
        content.Children.Add(layerRow);
        content.Children.Add(legend);
        content.Children.Add(note);

        var panel = new Border
        {
            Classes = { "panel" },
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 12, 88, 0),
            Child = content,
        };
        panel.Bind(Visual.IsVisibleProperty, Path("IsShowingFileConversion"));
        return panel;
    }

    /// <summary>
    /// Builds the card that shows a result title and detail text, with an arrow-scale picker and a
    /// close button. It is visible while IsShowingUgcHeader is true.
    /// </summary>
    private Border BuildResultPanel()
    {
        // The text column takes all spare width and wraps. The picker and close button keep their
        // natural sizes at the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

        var texts = new StackPanel { Spacing = 4 };
        Grid.SetColumn(texts, 0);
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, Path("UgcTitle"));
        texts.Children.Add(title);
        var detail = new TextBlock { Classes = { "mono" }, TextWrapping = TextWrapping.Wrap };
        detail.Bind(TextBlock.TextProperty, Path("UgcSummary"));
        texts.Children.Add(detail);
        grid.Children.Add(texts);

        // The picker takes its items from UgcArrowScales and binds SelectedIndex TwoWay to
        // UgcArrowScaleIndex, so a choice goes straight to the view model. It is hidden unless
        // UgcHasArrows is true. The tooltip says displacements are small, so arrows are drawn
        // lengthened while the points stay at their old positions.
        var scale = new ComboBox
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(scale, 1);
        scale.Bind(Visual.IsVisibleProperty, Path("UgcHasArrows"));
        scale.Bind(ItemsControl.ItemsSourceProperty, Path("UgcArrowScales"));
        scale.Bind(SelectingItemsControl.SelectedIndexProperty, Path("UgcArrowScaleIndex", BindingMode.TwoWay));
        ToolTip.SetTip(scale, "変位は小さいので、矢印を伸ばして描きます（点の位置は旧のまま）");
        grid.Children.Add(scale);

        var close = new Button
        {
            Classes = { "plain" },
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Content = MakeIcon("mdi-close", 16),
        };
        Grid.SetColumn(close, 2);
        // Close runs CloseUgcCommand through a command binding rather than a Click handler. The
        // command's can-execute state therefore also enables or disables the button.
        close.Bind(Button.CommandProperty, Path("CloseUgcCommand"));
        ToolTip.SetTip(close, "結果の表示を閉じる");
        grid.Children.Add(close);

        var panel = new Border
        {
            Classes = { "panel" },
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 12, 88, 0),
            Child = grid,
        };
        panel.Bind(Visual.IsVisibleProperty, Path("IsShowingUgcHeader"));
        return panel;
    }

    /// <summary>
    /// Builds a right-hand panel that lists UgcListItem rows. Its header shows the same UgcTitle
    /// as the result card, and its close button is bound to the same CloseUgcCommand. The panel
    /// shows only while IsShowingUgc is true.
    /// </summary>
    private Border BuildUgcPanel(NameScope scope)
    {
        // The header is docked to the top. The list is added last, so it fills the remaining
        // height, because a DockPanel's last child takes the leftover space by default.
        var dock = new DockPanel();

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4, 2, 2, 6),
        };
        DockPanel.SetDock(header, Dock.Top);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, Path("UgcTitle"));
        header.Children.Add(title);

        var closeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        closeContent.Children.Add(new Icon
        {
            Value = "mdi-close-circle-outline",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
        });
        closeContent.Children.Add(new TextBlock { Text = "閉じる", VerticalAlignment = VerticalAlignment.Center });
        var close = new Button
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(10, 4, 10, 4),
            Content = closeContent,
        };
        Grid.SetColumn(close, 1);
        close.Bind(Button.CommandProperty, Path("CloseUgcCommand"));
        ToolTip.SetTip(close, "結果の表示を消す");
        header.Children.Add(close);

        dock.Children.Add(header);

        // Each row is drawn by BuildUgcListItem through a typed template, which matches only
        // UgcListItem objects. Selecting a row raises OnUgcItemSelected.
        ugcList = new ListBox
        {
            Name = "ugcList",
            Background = Brushes.Transparent,
            ItemTemplate = new FuncDataTemplate<UgcListItem>((item, _) => BuildUgcListItem(item)),
        };
        ugcList.Bind(ItemsControl.ItemsSourceProperty, Path("UgcItems"));
        scope.Register("ugcList", ugcList);
        ugcList.SelectionChanged += OnUgcItemSelected;
        dock.Children.Add(ugcList);

        // The margins hold the panel between 120 pixels from the top and 60 from the bottom, so it
        // stretches with the window height. Its right margin of 76 equals the pick-mode button's
        // footprint (16 margin plus 60 width), so the panel ends where that button begins.
        var panel = new Border
        {
            Classes = { "panel" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Width = 300,
            Margin = new Thickness(0, 120, 76, 60),
            Padding = new Thickness(6),
            Child = dock,
        };
        panel.Bind(Visual.IsVisibleProperty, Path("IsShowingUgc"));
        return panel;
    }

    /// <summary>
    /// Builds the top-right button. Its icon and label both come from the view model (PickModeIcon
    /// and PickModeLabel), so they change as that state changes. Clicks call OnPickMode.
    /// </summary>
    private Button BuildPickModeButton()
    {
        var content = new StackPanel
        {
            Spacing = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var icon = new Icon { FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center };
        icon.Bind(Icon.ValueProperty, Path("ModeIcon"));
        BindResource(icon, TemplatedControl.ForegroundProperty, "GcTextBrush");
        content.Children.Add(icon);
        var label = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, Path("ModeLabel"));
        content.Children.Add(label);

        // The button is 60 by 52 and sits 16 pixels from the right edge. The cards' right margins
        // of 88 and the list panel's 76 are measured against this footprint, so changing its size
        // or margin means updating those too.
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 12, 16, 0),
            Width = 60,
            Height = 52,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(0.5),
            Content = content,
        };
        BindResource(button, TemplatedControl.BackgroundProperty, "GcPanelBrush");
        BindResource(button, TemplatedControl.BorderBrushProperty, "GcHairlineBrush");
        button.Click += OnPickMode;
        ToolTip.SetTip(button, "位置を選択（CNV／SIM）");
        return button;
    }

    /// <summary>
    /// Builds the right-edge column of round buttons: tracking, zoom in, zoom out and map style.
    /// Each button raises its own Click handler.
    /// </summary>
    private StackPanel BuildSideButtons()
    {
        // The column is centred vertically, but the bottom margin of 60 shrinks the area it is
        // centred in. As a result, the column sits 30 pixels above the true middle.
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 60),
            Spacing = 8,
        };

        // Unlike the other icons, the tracking icon takes its colour from the TrackingBrush
        // view-model property rather than from a resource, so the view model can recolour it.
        var trackingIcon = MakeIcon("mdi-crosshairs-gps", 20);
        trackingIcon.Bind(TemplatedControl.ForegroundProperty, Path("TrackingBrush"));
        var tracking = new Button { Classes = { "side-round" }, Content = trackingIcon };
        tracking.Click += OnToggleTracking;
        ToolTip.SetTip(tracking, "現在地（WGS84 点）へ戻す／追従");
        stack.Children.Add(tracking);

        var zoomIn = new Button { Classes = { "side-round" }, Content = MakeIcon("mdi-plus", 20) };
        zoomIn.Click += OnZoomIn;
        ToolTip.SetTip(zoomIn, "拡大");
        stack.Children.Add(zoomIn);

        var zoomOut = new Button { Classes = { "side-round" }, Content = MakeIcon("mdi-minus", 20) };
        zoomOut.Click += OnZoomOut;
        ToolTip.SetTip(zoomOut, "縮小");
        stack.Children.Add(zoomOut);

        var styleContent = new StackPanel
        {
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        styleContent.Children.Add(new Icon
        {
            Value = "mdi-layers-triple",
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        var styleLabel = new TextBlock
        {
            FontSize = 8,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        styleLabel.Bind(TextBlock.TextProperty, Path("MapStyleName"));
        styleContent.Children.Add(styleLabel);
        // The style button shows the MapStyleName text under a layers icon. The tooltip lists the
        // map types on offer, and clicks call PromptMapStyleMenu.
        var mapStyle = new Button { Classes = { "side-round" }, Content = styleContent };
        mapStyle.Click += (_, _) => PromptMapStyleMenu();
        ToolTip.SetTip(mapStyle, "地図タイプを選ぶ（国土地理院／OpenStreetMap／Google）");
        stack.Children.Add(mapStyle);

        return stack;
    }

    /// <summary>
    /// Builds the bottom-left camera button, which calls OnSaveMap; the tooltip says it saves the
    /// map as a PNG with coordinate information. Its bottom margin of 60 matches the side column
    /// and lifts it clear of the attribution bar, which sits 8 pixels from the bottom.
    /// </summary>
    private Button BuildSaveButton()
    {
        var icon = MakeIcon("mdi-camera", 20);
        BindResource(icon, TemplatedControl.ForegroundProperty, "GcGreenBrush");

        var button = new Button
        {
            Classes = { "side-round" },
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 0, 60),
            BorderBrush = new ImmutableSolidColorBrush(0x661E963C),
            Content = icon,
        };
        button.Click += OnSaveMap;
        ToolTip.SetTip(button, "地図を保存（PNG と座標情報）");
        return button;
    }

    /// <summary>
    /// Builds the bottom-centre attribution strip. It shows Attribution on the GcPanelBrush resource
    /// background and is always visible.
    /// </summary>
    private Border BuildAttributionBar()
    {
        var text = new TextBlock { Classes = { "caption" } };
        text.Bind(TextBlock.TextProperty, Path("Attribution"));

        var bar = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(10, 3, 10, 3),
            CornerRadius = new CornerRadius(10),
            Child = text,
        };
        BindResource(bar, Border.BackgroundProperty, "GcPanelBrush");
        return bar;
    }

    /// <summary>
    /// Builds the toast banner near the top centre. Its text, background brush and visibility all
    /// bind to the view model, so showing, colouring and hiding it happen there. The text colour is
    /// fixed white whatever background is bound. The shadow is parsed from a CSS-style string of
    /// offset, blur, spread and colour.
    /// </summary>
    private Border BuildToast()
    {
        var text = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
        };
        text.Bind(TextBlock.TextProperty, Path("Message"));

        var toast = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 150, 0, 0),
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(10),
            BoxShadow = BoxShadows.Parse("0 2 8 0 #40000000"),
            Child = text,
        };
        toast.Bind(Border.BackgroundProperty, Path("MessageBrush"));
        toast.Bind(Visual.IsVisibleProperty, Path("HasMessage"));
        return toast;
    }
}
