/*
 * Handles the info screen's clicks. Each handler first finds the hosting Window and does nothing
 * if the control is not inside one. File browsing picks one local file, reads its tail on a
 * background task and shows it in a text sheet. Heatmap rows and the licence button open their own
 * windows shown with that host as owner.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using GeoConverterJP.Views.Dialogs;
using GeoConverterJP.ViewModels;

namespace GeoConverterJP.Views;

public partial class InfoView : UserControl
{
    public InfoView()
    {
        InitializeComponent();
    }

    private Window? OwnerWindow => TopLevel.GetTopLevel(this) as Window;

    private async void OnBrowseFile(object? sender, RoutedEventArgs e)
    {
        var window = OwnerWindow;
        if (window is null) return;

        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "ファイルを見る",
            AllowMultiple = false
        });

        // A cancelled picker or a file with no local path ends here without showing anything.
        var path = files?.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;

        // Read the tail off the UI thread so the window always opens fast.
        var content = await System.Threading.Tasks.Task.Run(() => InfoViewModel.ReadFileTail(path));
        TextSheetWindow.Show(window, System.IO.Path.GetFileName(path), content, false, "text", true);
    }

    private void OnHeatmapClick(object? sender, RoutedEventArgs e)
    {
        var window = OwnerWindow;
        if (window is null) return;

        // The button's DataContext comes from the HeatmapItem row template, so the clicked row
        // identifies its own item.
        if (sender is not Button { DataContext: HeatmapItem item }) return;

        new HeatmapWindow(item).Show(window);
    }

    private void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        var window = OwnerWindow;
        if (window is null) return;

        if (DataContext is not InfoViewModel vm) return;

        new LicenseWindow(vm).Show(window);
    }
}
