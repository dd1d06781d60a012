/*
 * Init-only pick-list data: sections hold their items, and computed flags tell whether an item
 * detail or section heading exists.
 */
using System.Collections.Generic;

namespace GeoConverterJP.Views.Dialogs;

public sealed class PickerItem
{
    public required string Label { get; init; }
    public string?         Detail { get; init; }
    public object?         Value  { get; init; }
    public bool            IsSelected { get; init; }
    /// <summary>
    /// An empty detail counts as absent, the same as null.
    /// </summary>
    public bool            HasDetail => !string.IsNullOrEmpty(Detail);
}

public sealed class PickerSection
{
    public string?                 Title { get; init; }
    public required IReadOnlyList<PickerItem> Items { get; init; }
    public bool                    HasTitle => !string.IsNullOrEmpty(Title);
}
