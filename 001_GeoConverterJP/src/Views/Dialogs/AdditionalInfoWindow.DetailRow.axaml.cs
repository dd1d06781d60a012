/*
 * Builds in code one row for a detail: a label, a wrapping value and a bracketed unit, each bound
 * by name to the row's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GeoConverterJP.Views.Dialogs;

public partial class AdditionalInfoWindow : Window
{
    private static Control BuildInfoRow()
    {
        // The label width is fixed and the unit width fits its text, so the star column gets the
        // rest and the value wraps within it.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("130,*,Auto"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var labelText = new TextBlock { FontSize = 11 };
        Grid.SetColumn(labelText, 0);
        labelText.Bind(TextBlock.TextProperty, new Binding("Label") { StringFormat = "{0}:" });
        grid.Children.Add(labelText);

        var valueText = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(valueText, 1);
        valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(valueText);

        var unitText = new TextBlock { FontSize = 11 };
        Grid.SetColumn(unitText, 2);
        // For a unit of m this shows [m].
        unitText.Bind(TextBlock.TextProperty, new Binding("Unit") { StringFormat = "[{0}]" });
        grid.Children.Add(unitText);

        return grid;
    }

    public enum Mode { Input, Output }
}
