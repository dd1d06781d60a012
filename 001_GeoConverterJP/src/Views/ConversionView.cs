/*
 * Builds one card for an extra reference entry in code and returns it. Every binding is a plain
 * path with no explicit source, so values come from the card's data context, while the three
 * buttons send their clicks to handlers on the ConversionView found through the service provider.
 * The header is a five-column grid. Below it, a details panel bound to IsCustom and a hint bound
 * to its negation take turns being visible. Two brushes are resolved as static resources through
 * the same service provider while the card is being built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using IconControl = Projektanker.Icons.Avalonia.Icon;

namespace GeoConverterJP.Views;

public partial class ConversionView : UserControl
{
    private partial class AdditionalSystemCard
    {
        public static object Build(System.IServiceProvider serviceProvider)
        {
            // The owning view is read from the root-object provider so that the click handlers
            // below attach to that instance. If the provider has no IRootObjectProvider,
            // GetService yields null and reading RootObject throws.
            var view = (ConversionView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            var card = new Border();
            card.Classes.Add("card");

            var body = new StackPanel { Spacing = 8.0 };
            card.Child = body;

            // Header row: badge, datum button, zone chip, spacer, OFF button
            var header = new Grid();
            // Columns 0, 1, 2 and 4 size to their content, while the star column 3 takes all
            // remaining width. This pushes the OFF button in column 4 to the right edge however
            // long the datum header is. Capacity only preallocates room for the five entries.
            var columns = new ColumnDefinitions { Capacity = 5 };
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            header.ColumnDefinitions = columns;
            body.Children.Add(header);

            // A Panel stacks its children in the same cell. The icon and the letter ring are bound
            // to ShowPickIcon and !ShowPickIcon, so the badge shows one or the other in the same
            // spot.
            var badge = new Panel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            };
            Grid.SetColumn(badge, 0);
            header.Children.Add(badge);

            // Font size 24 matches the 24 by 24 ring below, so the badge keeps its size when it
            // switches between icon and letter.
            var pickIcon = new IconControl { FontSize = 24.0 };
            pickIcon.Bind(IconControl.ValueProperty, new Binding("Value"));
            pickIcon.Bind(IconControl.ForegroundProperty, new Binding("IconForeground"));
            pickIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowPickIcon"));
            badge.Children.Add(pickIcon);

            // A corner radius of 12, half of the 24 width and height, turns the border into a
            // circle.
            var letterRing = new Border
            {
                Width = 24.0,
                Height = 24.0,
                CornerRadius = new CornerRadius(12.0, 12.0, 12.0, 12.0),
                BorderThickness = new Thickness(2.0, 2.0, 2.0, 2.0)
            };
            letterRing.Bind(Border.BorderBrushProperty, new Binding("IconForeground"));
            // The leading "!" in the path negates the bound value, which makes this ring the exact
            // counterpart of the pick icon.
            letterRing.Bind(Visual.IsVisibleProperty, new Binding("!ShowPickIcon"));
            badge.Children.Add(letterRing);

            var letter = new TextBlock
            {
                FontSize = 11.0,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            letter.Bind(TextBlock.TextProperty, new Binding("Letter"));
            letter.Bind(TextBlock.ForegroundProperty, new Binding("IconForeground"));
            letterRing.Child = letter;

            var datumButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            };
            Grid.SetColumn(datumButton, 1);
            datumButton.Classes.Add("plain");
            // The handler is attached on every card built, so one view method serves all cards.
            // The handler has to work out from the sender which entry was clicked.
            datumButton.Click += view.OnAdditionalDatumClick;
            header.Children.Add(datumButton);

            var datumContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4.0
            };
            datumButton.Content = datumContent;

            var datumHeader = new TextBlock();
            datumHeader.Classes.Add("h2");
            datumHeader.Bind(TextBlock.TextProperty, new Binding("HeaderJA"));
            datumContent.Children.Add(datumHeader);

            var chevron = new IconControl
            {
                Value = "mdi-chevron-down",
                FontSize = 14.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            // ProvideValue looks up the brush once while the card is built. The as cast leaves
            // Foreground null if the resource is missing or is not a brush.
            chevron.Foreground = new StaticResourceExtension("GcBlueBrush").ProvideValue(serviceProvider) as IBrush;
            datumContent.Children.Add(chevron);

            var zoneButton = new Button
            {
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            };
            Grid.SetColumn(zoneButton, 2);
            zoneButton.Classes.Add("chip-zone");
            zoneButton.Bind(ContentControl.ContentProperty, new Binding("ZoneDisplay"));
            zoneButton.Click += view.OnAdditionalZoneClick;
            header.Children.Add(zoneButton);

            // This is column 4, the one after the star column, so OFF always sits at the far right
            // of the header.
            var removeButton = new Button();
            Grid.SetColumn(removeButton, 4);
            removeButton.Classes.Add("chip-off");
            removeButton.Content = "OFF";
            removeButton.Click += view.OnRemoveClick;
            header.Children.Add(removeButton);

            // Details of the selected reference system
            var details = new StackPanel { Spacing = 4.0 };
            // The whole details block (definition, names and Latin difference) appears only for
            // entries whose IsCustom is true.
            details.Bind(Visual.IsVisibleProperty, new Binding("IsCustom"));
            body.Children.Add(details);

            var definition = new SelectableTextBlock { FontSize = 15.0 };
            definition.Classes.Add("mono");
            definition.Bind(TextBlock.TextProperty, new Binding("DefinitionText"));
            details.Children.Add(definition);

            var namesPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12.0
            };
            // When HasNames is false, the three name captions are hidden together, even if some of
            // them hold text.
            namesPanel.Bind(Visual.IsVisibleProperty, new Binding("HasNames"));
            details.Children.Add(namesPanel);

            var nameJP = new TextBlock();
            nameJP.Classes.Add("caption");
            nameJP.Bind(TextBlock.TextProperty, new Binding("NameJP"));
            namesPanel.Children.Add(nameJP);

            var nameEN = new TextBlock();
            nameEN.Classes.Add("caption");
            nameEN.Bind(TextBlock.TextProperty, new Binding("NameEN"));
            namesPanel.Children.Add(nameEN);

            var nameLatin = new TextBlock();
            nameLatin.Classes.Add("caption");
            nameLatin.Bind(TextBlock.TextProperty, new Binding("NameLatin"));
            // The Latin name uses the same IconForeground as the badge, which ties it visually to
            // the entry's colour.
            nameLatin.Bind(TextBlock.ForegroundProperty, new Binding("IconForeground"));
            namesPanel.Children.Add(nameLatin);

            var latinDifference = new SelectableTextBlock
            {
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap
            };
            latinDifference.Bind(TextBlock.TextProperty, new Binding("NameLatinDif"));
            // The red brush is fixed. Visibility depends only on HasNameLatinDif and not on
            // whether NameLatinDif is empty.
            latinDifference.Foreground = new StaticResourceExtension("GcRedBrush").ProvideValue(serviceProvider) as IBrush;
            latinDifference.Bind(Visual.IsVisibleProperty, new Binding("HasNameLatinDif"));
            details.Children.Add(latinDifference);

            var noRefHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
            noRefHint.Classes.Add("caption");
            noRefHint.Bind(TextBlock.TextProperty, new Binding("HintText"));
            // Bound to !IsCustom, so the hint shows exactly when the details block above is
            // hidden.
            noRefHint.Bind(Visual.IsVisibleProperty, new Binding("!IsCustom"));
            body.Children.Add(noRefHint);

            // The finished card is returned for its caller to place. Nothing here adds it to a
            // parent.
            return card;
        }
    }
}
