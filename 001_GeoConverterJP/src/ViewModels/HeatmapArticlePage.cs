/*
 * Holds heatmap gallery items, reference links and approval lines, plus a group of items whose
 * expanded state the view can toggle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GeoConverterJP.ViewModels;

public sealed record HeatmapItem(string Title, string ImageName, string Description, string ArticleUrl) {
    public Uri ImageUri => new("avares://GeoConverterJP/Assets/heatmaps/" + ImageName);
}

public sealed partial class HeatmapGroup : ObservableObject {
    public HeatmapGroup(string title, string icon, IReadOnlyList<HeatmapItem> items) {
        Title = title;
        Icon = icon;
        Items = items;
    }

    public string Title { get; }
    public string Icon { get; }
    public IReadOnlyList<HeatmapItem> Items { get; }
    /// <summary>
    /// With 3 items the text is "3枚".
    /// </summary>
    public string CountText => $"{Items.Count}枚";

    /// <summary>
    /// The generated property raises change notifications, so bound views update when Toggle flips
    /// it.
    /// </summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    [RelayCommand]
    private void Toggle() => IsExpanded = !IsExpanded;
}

public sealed record ReferenceLink(string Title, string Url);

public sealed record ApprovalLine(string Title, string Citation);
