namespace GeoConverterJP.Formats;

/// <summary>ステータス欄の 1 項目（項目・値・出どころ・欠けているか）</summary>
public sealed record SidecarStatusRow(string Item, string Value, string Source, bool IsMissing);
