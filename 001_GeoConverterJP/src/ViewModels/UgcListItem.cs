/*
 * Immutable entry whose Text doubles as its display string and whose Box may be null.
 */
namespace GeoConverterJP.ViewModels;

public sealed record UgcListItem(string Text, Formats.GeoBox? Box)
{
    public override string ToString() => Text;
}
