/*
 * Shows a modal list of grouped choices and reports which one was clicked. The window is its own
 * data context, so the markup binds to its properties. An item click stores the item in Picked and
 * closes the window. Cancel closes it without a pick. PickAsync awaits the dialog and turns Picked
 * into an (ok, value) pair.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GeoConverterJP.Views.Dialogs;

public partial class ListPickerWindow : Window
{
    public ListPickerWindow()
        : this("", System.Array.Empty<PickerSection>())
    {
    }

    public ListPickerWindow(string heading, IReadOnlyList<PickerSection> sections, string cancelText = "キャンセル")
    {
        Heading = heading;
        Sections = sections;
        CancelText = cancelText;
        DataContext = this;
        InitializeComponent();
    }

    public string Heading { get; }
    public string CancelText { get; }
    public IReadOnlyList<PickerSection> Sections { get; }

    public PickerItem? Picked { get; private set; }

    /// <summary>複数セクションを出して選ばれた値 (Value)。キャンセル時は (false, default)。</summary>
    public static async Task<(bool ok, T? value)> PickAsync<T>(Window owner, string heading,
        IReadOnlyList<PickerSection> sections, string cancelText = "キャンセル")
    {
        var w = new ListPickerWindow(heading, sections, cancelText);
        await w.ShowDialog(owner);
        // If an item's Value is not a T, this cast throws.
        return w.Picked is { } p ? (true, (T)p.Value!) : (false, default);
    }

    /// <summary>単一セクションの簡易版。</summary>
    public static Task<(bool ok, T? value)> PickAsync<T>(Window owner, string heading,
        IReadOnlyList<PickerItem> items, string cancelText = "キャンセル")
        => PickAsync<T>(owner, heading, new[] { new PickerSection { Items = items } }, cancelText);

    private void OnItemClick(object? sender, RoutedEventArgs e)
    {
        // The item template makes each button's DataContext its PickerItem, so the clicked entry
        // is read from the sender.
        if (sender is Button { DataContext: PickerItem item })
        {
            Picked = item;
            Close();
        }
    }

    /// <summary>
    /// Picked stays null, so PickAsync returns (false, default).
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
