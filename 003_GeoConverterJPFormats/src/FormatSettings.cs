/*
 * Holds export settings that each thread keeps separately, plus process-wide hooks the user
 * interface can set to supply read notes, write notes and a passthrough conversion. The Take
 * methods return an empty sequence when their hook is unset.
 */
namespace GeoConverterJP.Formats;

public static class FormatSettings{
    // 書き出し設定（ThreadStatic: スレッドごとに別の値を持つ）
    [ThreadStatic]
    public static bool DxfXAxisNorth;
    /// <summary>
    /// This stays null on any thread that has not assigned it, just as the flag above stays false.
    /// </summary>
    [ThreadStatic]
    public static List<string>? FgdSelectedTypes;

    public static Func<GeoFileFormat, IEnumerable<string>>? ReadNotes;
    public static Func<GeoFileFormat, bool, IReadOnlyList<CoordRef>, int, bool, IEnumerable<string>>? WriteNotes;
    public static Func<FileConversionSession, GeoFileFormat, byte[], CoordRef, Func<IReadOnlyList<(double, double, double?)>, CoordRef, List<(double, double, double?)?>>, Action<string>, byte[]>? Passthrough;

    public static IEnumerable<string> TakeReadNotes(GeoFileFormat f) => ReadNotes?.Invoke(f) ?? [];
    public static IEnumerable<string> TakeWriteNotes(GeoFileFormat f, bool passthrough, IReadOnlyList<CoordRef> refs, int targetIndex, bool dxfXAxisNorth) => WriteNotes?.Invoke(f, passthrough, refs, targetIndex, dxfXAxisNorth) ?? [];
}
