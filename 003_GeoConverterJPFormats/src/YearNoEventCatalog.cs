/*
 * Holds one dataset's numbered yearly events as immutable records and serves them in display
 * order. The catalogue sorts the entries once at construction, and Event looks an entry up by year
 * number in that sorted list.
 */
using System.Collections.Generic;
using System.Linq;

namespace GeoConverterJP.Formats;

public sealed record YearNoEventCatalogEntry(
    string DatasetKey,
    int YearNo,
    string EventName,
    string? ShortLabel = null,
    string? FileName = null,
    int? RecordCount = null,
    string? EventDateText = null,
    string? EventPeriodText = null,
    YearNoEventType EventType = YearNoEventType.Earthquake,
    int? DisplayOrder = null,
    string? Description = null,
    string? SourceDocumentName = null,
    string? SourceDocumentVersion = null,
    string? SourceNote = null,
    bool IsVerified = false,
    string? ValidFrom = null,
    string? ValidTo = null)
{
    /// <summary>
    /// Two entries with the same dataset key and year number share this Id.
    /// </summary>
    public string Id => $"{DatasetKey}-{YearNo}";
    /// <summary>
    /// An entry without DisplayOrder sorts by its year number, so YearNo 5 ranks with any entry
    /// given DisplayOrder 5.
    /// </summary>
    public int EffectiveDisplayOrder => DisplayOrder ?? YearNo;
}

public sealed class YearNoEventCatalog
{
    public string DatasetKey { get; }
    public string DatasetDisplayName { get; }
    public bool SupportsYearNo { get; }
    public IReadOnlyList<YearNoEventCatalogEntry> Entries { get; }
    public string SourceAuthority { get; }

    public YearNoEventCatalog(
        string datasetKey,
        string datasetDisplayName,
        IEnumerable<YearNoEventCatalogEntry> entries,
        bool supportsYearNo = true,
        string sourceAuthority = "国土地理院")
    {
        DatasetKey = datasetKey;
        DatasetDisplayName = datasetDisplayName;
        SupportsYearNo = supportsYearNo;
        // Ties on display order fall back to year number, and the sorted list is built once and
        // never changes.
        Entries = entries.OrderBy(e => e.EffectiveDisplayOrder).ThenBy(e => e.YearNo).ToList();
        SourceAuthority = sourceAuthority;
    }

    /// <summary>
    /// Returns null when the year is absent, and with duplicate year numbers the first entry in
    /// display order wins.
    /// </summary>
    public YearNoEventCatalogEntry? Event(int yearNo) => Entries.FirstOrDefault(e => e.YearNo == yearNo);
}
