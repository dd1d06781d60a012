/*
 * Describes each geospatial file format as a small table of pure switch lookups: its option value,
 * labels, output extension, axis order, height type, which dialog items it needs, whether it
 * declares its own coordinate system and whether it can be written. Detect first picks a format
 * from the file extension and then, for ZIP, .xml and .gml inputs, looks at the content through
 * MiniZip.Unzip and RootElementKind to refine it. OutputEncodingChoiceExtensions.Resolve turns the
 * encoding choice and the detected input encoding into an Encoding and a label.
 * FileWriteOptions.WritesBom later reads that label back to decide on a byte-order mark. The only
 * shared mutable state is the global OutputTimestamp.Fixed switch.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
namespace GeoConverterJP.Formats;

/// <summary>
/// GeoFileFormat の各性質を「形式ごとの表」にまとめた拡張メソッド（Swift の
/// GeoFileFormat の extension に対応）。
/// </summary>
public static class GeoFileFormatInfo {
    /// <summary>GeoFeatureSet の出力ファイル名の拡張子。</summary>
    public const string GfsFileExtension = "gfs.json";

    // MARK: - 基本情報

    /// <summary>設定 JSON（options_json）に埋め込む生値。</summary>
    public static string RawValue(this GeoFileFormat f) {
        // Any value outside the listed members, such as a cast integer, throws instead of
        // producing an empty option value, and DisplayName and FileExtension below do the same.
        return f switch {
            GeoFileFormat.Csv=>"csv",
            GeoFileFormat.Sima=>"sima",
            GeoFileFormat.Kml=>"kml",
            GeoFileFormat.Kmz=>"kmz",
            GeoFileFormat.Geojson=>"geojson",
            GeoFileFormat.Gpx=>"gpx",
            GeoFileFormat.Gpkg=>"gpkg",
            GeoFileFormat.Gfs=>"gfs",
            GeoFileFormat.Shapefile=>"shapefile",
            GeoFileFormat.Landxml=>"landxml",
            GeoFileFormat.Dxf=>"dxf",
            GeoFileFormat.Fgd=>"fgd",
            GeoFileFormat.ChizuXml=>"chizuXML",
            GeoFileFormat.Worldfile=>"worldfile",
            GeoFileFormat.Geotiff=>"geotiff",
            GeoFileFormat.Las=>"las",
            GeoFileFormat.Citygml=>"citygml",
            GeoFileFormat.Dm=>"dm",
            _ => throw new ArgumentOutOfRangeException(nameof(f)),
        };
    }

    /// <summary>セレクトボックスの表示名。</summary>
    public static string DisplayName(this GeoFileFormat f) {
        return f switch {
            GeoFileFormat.Csv=>"CSV",
            GeoFileFormat.Sima=>"SIMA",
            GeoFileFormat.Kml=>"KML",
            GeoFileFormat.Kmz=>"KMZ",
            GeoFileFormat.Geojson=>"GeoJSON",
            GeoFileFormat.Gpx=>"GPX",
            GeoFileFormat.Gpkg=>"GeoPackage",
            GeoFileFormat.Gfs=>"GeoFeatureSet",
            GeoFileFormat.Shapefile=>"Shapefile (ZIP)",
            GeoFileFormat.Landxml=>"J-LandXML",
            GeoFileFormat.Dxf=>"DXF",
            GeoFileFormat.Fgd=>"基盤地図情報 GML",
            GeoFileFormat.ChizuXml=>"地図XML（法務省）",
            GeoFileFormat.Worldfile=>"ワールドファイル",
            GeoFileFormat.Geotiff=>"GeoTIFF/COG（座標のみ）",
            GeoFileFormat.Las=>"LAS（点群）",
            GeoFileFormat.Citygml=>"PLATEAU CityGML",
            GeoFileFormat.Dm=>"DM（暫定）",
            _ => throw new ArgumentOutOfRangeException(nameof(f)),
        };
    }

    /// <summary>出力先ファイル名の拡張子（Swift の fileExtension）。</summary>
    public static string FileExtension(this GeoFileFormat f) {
        // Several formats share "xml", so the extension alone cannot tell them apart when reading;
        // Detect(path, data) resolves them from the content. Gfs uses the shared constant so that
        // a written "x.gfs.json" is recognised again by the ".gfs.json" check in Detect(path).
        return f switch {
            GeoFileFormat.Csv=>"csv",
            GeoFileFormat.Sima=>"sim",
            GeoFileFormat.Kml=>"kml",
            GeoFileFormat.Kmz=>"kmz",
            GeoFileFormat.Geojson=>"geojson",
            GeoFileFormat.Gpx=>"gpx",
            GeoFileFormat.Gpkg=>"gpkg",
            GeoFileFormat.Gfs=>GfsFileExtension,
            GeoFileFormat.Shapefile=>"zip",
            GeoFileFormat.Landxml=>"xml",
            GeoFileFormat.Dxf=>"dxf",
            GeoFileFormat.Fgd=>"xml",
            GeoFileFormat.ChizuXml=>"xml",
            GeoFileFormat.Worldfile=>"wld",
            GeoFileFormat.Geotiff=>"tif",
            GeoFileFormat.Las=>"las",
            GeoFileFormat.Citygml=>"gml",
            GeoFileFormat.Dm=>"dm",
            _ => throw new ArgumentOutOfRangeException(nameof(f)),
        };
    }

    // MARK: - 座標系の由来・軸順・高さ

    /// <summary>座標系が WGS84 に固定された形式か。</summary>
    public static bool IsWgs84Fixed(this GeoFileFormat f) {
        // These four formats are the only ones for which true is returned; every other format has
        // its coordinate system either given in the file or chosen by the user.
        return f is GeoFileFormat.Kml or GeoFileFormat.Kmz or GeoFileFormat.Geojson or GeoFileFormat.Gpx;
    }

    /// <summary>軸順の扱い方。</summary>
    public static AxisPolicy AxisPolicy(this GeoFileFormat f) {
        // Required covers CSV, DXF and world files, Overridable covers SIMA, GeoJSON and LAS, and
        // every other format falls to Ignored; InputOptionalItems relies on the Overridable group.
        return f switch {
            GeoFileFormat.Csv or GeoFileFormat.Dxf or GeoFileFormat.Worldfile => GeoConverterJP.Formats.AxisPolicy.Required,
            GeoFileFormat.Sima or GeoFileFormat.Geojson or GeoFileFormat.Las => GeoConverterJP.Formats.AxisPolicy.Overridable,
            _ => GeoConverterJP.Formats.AxisPolicy.Ignored,
        };
    }

    /// <summary>形式ごとの規定軸順（北が先か）。規定のない形式は null。</summary>
    public static bool? NativeAxisNorthFirst(this GeoFileFormat f) {
        // Formats with no fixed axis order, including CSV and DXF, return null, so callers must
        // handle the missing value rather than assume east first.
        return f switch {
            GeoFileFormat.Sima=>true,                // X＝北が原則
            GeoFileFormat.Geojson=>false,            // lon,lat（RFC 7946）
            GeoFileFormat.Worldfile=>false,          // X＝東,Y＝北
            GeoFileFormat.Las=>false,                // x＝東,y＝北
            _ => null,
        };
    }

    /// <summary>軸順表示の文言。</summary>
    public static string NativeAxisLabel(this GeoFileFormat f) {
        // Only the formats with a value in NativeAxisNorthFirst get a real label; all others show
        // a dash.
        return f switch {
            GeoFileFormat.Sima=>"north,east（X＝北・Y＝東）",
            GeoFileFormat.Geojson=>"lon,lat（RFC 7946）",
            GeoFileFormat.Worldfile or GeoFileFormat.Las=>"east,north（X＝東・Y＝北）",
            _ => "—",
        };
    }

    /// <summary>対応形式の表記。読みのみの形式も区別して示す。</summary>
    public static string SupportedInputSummary {
        get {
            // Both lists follow AllCases order, and the summary is rebuilt on every access; for
            // example, writable formats yield "CSV・SIMA・…（読み書き）" followed by the read-only short
            // names.
            var nativeOutputs = AllCases.Where(f => f.SupportsOutput()).Select(f => f.ShortName());
            var inputOnly = AllCases.Where(f => !f.SupportsOutput()).Select(f => f.ShortName());
            return "対応形式: " + string.Join("・", nativeOutputs) + "（読み書き）／"
                + string.Join("・", inputOnly) + "（読みのみ）";
        }
    }

    /// <summary>短い形式名。</summary>
    public static string ShortName(this GeoFileFormat f) {
        // Only formats whose display name carries extra wording get a shorter name; for example
        // Csv falls through to DisplayName and gives "CSV", while Shapefile drops the "(ZIP)"
        // suffix.
        return f switch {
            GeoFileFormat.Shapefile=>"Shapefile",
            GeoFileFormat.Geotiff=>"GeoTIFF",
            GeoFileFormat.Las=>"LAS",
            GeoFileFormat.Fgd=>"基盤地図情報",
            GeoFileFormat.ChizuXml=>"地図XML",
            GeoFileFormat.Dm=>"DM",
            _ => f.DisplayName(),
        };
    }

    /// <summary>このアプリが書き出しまで対応している形式か（FGD・地図XML・GeoTIFF・CityGML・DM の 5 つは読みのみ）。</summary>
    public static bool SupportsOutput(this GeoFileFormat f) {
        // This list decides both OutputCases and the read/write split in SupportedInputSummary, so
        // adding a read-only format here changes both.
        switch (f) {
            case GeoFileFormat.Fgd:
            case GeoFileFormat.ChizuXml:
            case GeoFileFormat.Geotiff:
            case GeoFileFormat.Citygml:
            case GeoFileFormat.Dm:
                return false;
            default:
                return true;
        }
    }

    /// <summary>「線・面」座標列の書き出しに対応しているか（CSV・ワールドファイル・GeoTIFF・LAS は非対応）。</summary>
    public static bool WritesLinesAndPolygons(this GeoFileFormat f) {
        switch (f) {
            case GeoFileFormat.Csv:
            case GeoFileFormat.Worldfile:
            case GeoFileFormat.Geotiff:
            case GeoFileFormat.Las:
                return false;
            default:
                return true;
        }
    }

    /// <summary>高さの種別。CSV と GeoJSON は楕円体高、それ以外は標高。</summary>
    public static HeightDatum HeightDatum(this GeoFileFormat f) {
        // Only CSV and GeoJSON give Ellipsoidal; every other format, including ones added later,
        // defaults to Orthometric.
        return (f == GeoConverterJP.Formats.GeoFileFormat.Csv || f == GeoConverterJP.Formats.GeoFileFormat.Geojson)
            ? GeoConverterJP.Formats.HeightDatum.Ellipsoidal : GeoConverterJP.Formats.HeightDatum.Orthometric;
    }

    /// <summary>書き出しエンコーディングの選択を出す形式か。</summary>
    public static bool AllowsEncodingChoice(this GeoFileFormat f) {
        // Resolve checks this first, so for any format not listed here the chosen encoding and the
        // detected input encoding are both ignored and UTF-8 is used.
        return f is GeoFileFormat.Csv or GeoFileFormat.Sima or GeoFileFormat.Shapefile or GeoFileFormat.Dxf or GeoFileFormat.Dm;
    }

    /// <summary>座標系の情報をファイル自体が持つ形式か。</summary>
    public static bool DeclaresCRS(this GeoFileFormat f) {
        // Formats left out here get no coordinate system from the file itself; for those,
        // InputItemsNeedingInfo asks the user for Crs, except for the WGS84-fixed KML, KMZ and
        // GPX.
        switch (f) {
            case GeoFileFormat.Gpkg:
            case GeoFileFormat.Gfs:
            case GeoFileFormat.Shapefile:
            case GeoFileFormat.Landxml:
            case GeoFileFormat.Dxf:
            case GeoFileFormat.Fgd:
            case GeoFileFormat.ChizuXml:
            case GeoFileFormat.Geotiff:
            case GeoFileFormat.Las:
            case GeoFileFormat.Citygml:
                return true;
            default:
                return false;
        }
    }

    /// <summary>CaseIterable の代わり（Swift の allCases）。</summary>
    public static readonly IReadOnlyList<GeoFileFormat> AllCases =
        (GeoFileFormat[])Enum.GetValues(typeof(GeoFileFormat));

    /// <summary>書き出し対応形式（出力先セレクト用・AllCases から算出）。</summary>
    public static IReadOnlyList<GeoFileFormat> OutputCases {
        get {
            // A new list is built on every access, so a caller may keep the result without it
            // changing later.
            return AllCases.Where(f => f.SupportsOutput()).ToList();
        }
    }

    /// <summary>この形式を「入力」として処理する際に、ダイアログへ確認を求める項目（Swift の
    /// inputItemsNeedingInfo に対応）。</summary>
    public static ISet<AdditionalInfoItem> InputItemsNeedingInfo(this GeoFileFormat f) {
        // A new set is returned on every call, so callers can add or remove items without
        // affecting other callers or formats.
        switch (f) {
            case GeoFileFormat.Csv:
                return new HashSet<AdditionalInfoItem> {
                    AdditionalInfoItem.Crs, AdditionalInfoItem.Axis, AdditionalInfoItem.Height, AdditionalInfoItem.Epoch,
                    AdditionalInfoItem.Encoding
                };
            case GeoFileFormat.Sima:
                return new HashSet<AdditionalInfoItem> { AdditionalInfoItem.Crs, AdditionalInfoItem.Height, AdditionalInfoItem.Epoch };
            case GeoFileFormat.Kml:
            case GeoFileFormat.Kmz:
            case GeoFileFormat.Gpx:
                return new HashSet<AdditionalInfoItem> { AdditionalInfoItem.Height };
            case GeoFileFormat.Geojson:
                return new HashSet<AdditionalInfoItem> { AdditionalInfoItem.Crs, AdditionalInfoItem.Height };
            case GeoFileFormat.Gpkg:
            case GeoFileFormat.Gfs:
            case GeoFileFormat.Shapefile:
            case GeoFileFormat.Landxml:
            case GeoFileFormat.Las:
                return new HashSet<AdditionalInfoItem> { AdditionalInfoItem.Height, AdditionalInfoItem.Epoch };
            case GeoFileFormat.Dxf:
                return new HashSet<AdditionalInfoItem> { AdditionalInfoItem.Crs, AdditionalInfoItem.Height, AdditionalInfoItem.Epoch };
            case GeoFileFormat.Fgd:
            case GeoFileFormat.Geotiff:
            case GeoFileFormat.Citygml:
                return new HashSet<AdditionalInfoItem> { AdditionalInfoItem.Epoch };   // CRS はファイルから取る
            case GeoFileFormat.ChizuXml:
            case GeoFileFormat.Dm:
                return new HashSet<AdditionalInfoItem> { AdditionalInfoItem.Crs, AdditionalInfoItem.Epoch };
            case GeoFileFormat.Worldfile:
                return new HashSet<AdditionalInfoItem> { AdditionalInfoItem.Crs, AdditionalInfoItem.Axis, AdditionalInfoItem.Epoch };
            default:
                // Values outside the listed members get an empty set, meaning no dialog items are
                // required.
                return new HashSet<AdditionalInfoItem>();
        }
    }

    /// <summary>この形式を「入力」として処理する際に、任意で確認できる項目（軸順を変えられる形式と DXF）。</summary>
    public static ISet<AdditionalInfoItem> InputOptionalItems(this GeoFileFormat f) {
        // DXF has a Required axis policy, yet its axis is offered here as optional rather than in
        // InputItemsNeedingInfo, whereas CSV and world files ask for the axis there.
        if (f.AxisPolicy() == GeoConverterJP.Formats.AxisPolicy.Overridable || f == GeoFileFormat.Dxf) {
            return new HashSet<AdditionalInfoItem> { AdditionalInfoItem.Axis };
        }
        return new HashSet<AdditionalInfoItem>();
    }

    /// <summary>先頭 6000 バイトのルート要素名などから XML 系の形式を判別する。判別できなければ null。</summary>
    internal static GeoFileFormat? RootElementKind(byte[] d)
    {
        string? markup;
        // At most the first 6000 bytes are read, and they are always decoded as UTF-8; ASCII
        // markers such as "<kml" still match in other encodings, but the Japanese "<地図" marker
        // matches only when the bytes are UTF-8. An empty array decodes to an empty string and
        // gives null.
        markup = System.Text.Encoding.UTF8.GetString(d, 0, Math.Min(6000, d.Length));
        // The order of the checks matters: a base-map GML needs both the "<Dataset" root and the
        // fgd.gsi.go.jp namespace, and "CityModel" is tested before the generic XML roots because
        // it can appear anywhere in the first part.
        if (markup.Contains("<Dataset") && markup.Contains("fgd.gsi.go.jp")) return GeoFileFormat.Fgd;
        if (markup.Contains("CityModel")) return GeoFileFormat.Citygml;
        if (markup.Contains("<地図")) return GeoFileFormat.ChizuXml;
        if (markup.Contains("<LandXML")) return GeoFileFormat.Landxml;
        if (markup.Contains("<kml")) return GeoFileFormat.Kml;
        if (markup.Contains("<gpx")) return GeoFileFormat.Gpx;
        return null;
    }
    /// <summary>入力ファイルの形式を拡張子と中身から判別する（Swift の detectFormat に対応）。判別できなければ null。</summary>
    public static GeoFileFormat? Detect(string path, byte[] data) {
        // The extension decides whether the content is inspected at all, so an unknown extension
        // returns null even when the bytes are recognisable.
        if (Detect(path) is not { } byExt) {
            return null;
        }
        switch (byExt) {
            case GeoFileFormat.Shapefile:
                // Only data starting with the ZIP signature is opened; a bare .shp file fails this
                // test, reaches the break and stays Shapefile.
                if (data.Length >= 2 && data[0] == 0x50 && data[1] == 0x4B) {   // "PK"（DOCX/xlsx 等も ZIP）
                    List<MiniZip.Entry> entries;
                    try {
                        entries = MiniZip.Unzip(data);
                    } catch (GeoFileException) {
                        // An archive that cannot be read still reports Shapefile, so the reader
                        // that runs later produces the real error.
                        return byExt;
                    }
                    // A .shp entry anywhere in the archive wins over a .kml entry; for example an
                    // archive holding both a.shp and b.kml is treated as Shapefile.
                    if (entries.Any(e => e.Name.ToLowerInvariant().EndsWith(".shp"))) {
                        return GeoFileFormat.Shapefile;
                    }
                    if (entries.Any(e => e.Name.ToLowerInvariant().EndsWith(".kml"))) {
                        return GeoFileFormat.Kmz;
                    }
                    // 大容量 GML（J-LandXML・基盤地図情報等）は .zip 拡張子で配布されることがある
                    foreach (var entry in entries.Where(e => {
                                     string n = e.Name.ToLowerInvariant();
                                     return n.EndsWith(".xml") || n.EndsWith(".gml");
                                 })) {
                        // XML and GML entries are tried in archive order and the first one with a
                        // recognised root decides the format, which may be Kml or Gpx as well as a
                        // GML format.
                        if (RootElementKind(entry.Data) is { } kind) {
                            return kind;
                        }
                    }
                    // A ZIP with no recognisable entry keeps the extension's guess.
                    return byExt;
                }

                break;
            // When no known root is found, the .xml guess of Landxml is kept; for example a ".xml"
            // file whose root is "<gpx" becomes Gpx.
            case GeoFileFormat.Landxml: {
                          // .xml は J-LandXML・地図XML・基盤地図情報・KML・GPX のいずれもあり得る → ルート要素で判別する
                          return RootElementKind(data) ?? byExt;
                      }
            case GeoFileFormat.Fgd:
            case GeoFileFormat.ChizuXml:
            case GeoFileFormat.Citygml: {
                          // .gml は CityGML と基盤地図情報 GML がある → ルート要素で判別する
                          return RootElementKind(data) ?? byExt;
                      }
        }
        return byExt;
    }

    /// <summary>拡張子から形式を判別する（中身の検査は行わない）。</summary>
    public static GeoFileFormat? Detect(string path) {
        string name = Path.GetFileName(path).ToLowerInvariant();
        // This must come before the extension switch, because Path.GetExtension would give "json"
        // and the file would be taken as GeoJSON.
        if (name.EndsWith(".gfs.json")) {
            return GeoFileFormat.Gfs;
        }
        // The name has already been lowercased, so "POINTS.SIM" and "points.sim" both map to Sima,
        // and a name without a dot gives an empty extension and null.
        string ext = Path.GetExtension(name).TrimStart('.');
        switch (ext) {
            case "csv":
            case "txt":
                return GeoFileFormat.Csv;
            case "sim":
            case "sima":
                return GeoFileFormat.Sima;
            case "kml":
                return GeoFileFormat.Kml;
            case "kmz":
                return GeoFileFormat.Kmz;
            case "json":
            case "geojson":
                return GeoFileFormat.Geojson;
            case "gpx":
                return GeoFileFormat.Gpx;
            case "gpkg":
                return GeoFileFormat.Gpkg;
            case "shp":
            case "zip":
                return GeoFileFormat.Shapefile;
            case "xml":
                return GeoFileFormat.Landxml;
            case "dxf":
                return GeoFileFormat.Dxf;
            case "gml":
                return GeoFileFormat.Fgd;
            case "tfw":
            case "gfw":
            case "jgw":
            case "pgw":
            case "wld":
            case "bpw":
                return GeoFileFormat.Worldfile;
            case "tif":
            case "tiff":
                return GeoFileFormat.Geotiff;
            case "las":
                return GeoFileFormat.Las;
            case "dm":
                return GeoFileFormat.Dm;
            default:
                return null;
        }
    }
}

/// <summary>出力エンコーディング選択の拡張（ラベル解決のロジック）。</summary>
public static class OutputEncodingChoiceExtensions {
    /// <summary>BOM 付き UTF-8 のラベル。</summary>
    public const string Utf8BomLabel = "UTF-8 (BOM 付き)";

    /// <summary>設定 JSON（options_json）に埋め込む生値。</summary>
    public static string RawValue(this OutputEncodingChoice c) {
        // Every value other than the three listed, including undefined ones, maps to the Shift_JIS
        // option value.
        return c switch {
            OutputEncodingChoice.Auto=>"auto",
            OutputEncodingChoice.Utf8=>"utf8",
            OutputEncodingChoice.Utf8Bom=>"utf8BOM",
            _ => "shiftJIS",
        };
    }

    /// <summary>ピッカーの表示名。</summary>
    public static string DisplayName(this OutputEncodingChoice c) {
        return c switch {
            OutputEncodingChoice.Auto=>"入力と同じ",
            OutputEncodingChoice.Utf8=>"UTF-8",
            OutputEncodingChoice.Utf8Bom=>"UTF-8 BOM",
            _ => "Shift_JIS",
        };
    }

    /// <summary>
    /// 書き出しエンコーディングとラベルを、行った選択と検出結果から決める。
    /// エンコーディングを選べない形式は常に UTF-8。
    /// </summary>
    public static (Encoding Encoding, string Label) Resolve(this OutputEncodingChoice c, string detected, GeoFileFormat format) {
        // A format that allows no encoding choice always gets UTF-8 without a BOM label, whatever
        // the user chose.
        if (!format.AllowsEncodingChoice()) {
            return (TextEncodings.Utf8NoBom, "UTF-8");
        }

        switch (c) {
            case OutputEncodingChoice.Utf8:
                return (TextEncodings.Utf8NoBom, "UTF-8");
            case OutputEncodingChoice.Utf8Bom:
                // The returned Encoding is the same in both cases; the BOM is chosen only through
                // the label, because FileWriteOptions.WritesBom compares EncodingLabel with this
                // exact text. Only CSV gets the BOM label, so SIMA, Shapefile, DXF and DM get no
                // BOM.
                return (TextEncodings.Utf8NoBom, format == GeoFileFormat.Csv ? Utf8BomLabel : "UTF-8");
            case OutputEncodingChoice.ShiftJis:
                return (TextEncodings.Cp932, "Shift_JIS");
            default:   // auto
                // The detected text must match these labels exactly, and the order of the cases
                // matters. For example, a CSV detected as "UTF-8 (BOM あり)" resolves to
                // Utf8BomLabel and so writes a BOM, while a SIMA with the same detection skips
                // that case and reaches the SIMA case.
                switch (detected) {
                    case "UTF-8 (BOM あり)" when format == GeoFileFormat.Csv:
                        return (TextEncodings.Utf8NoBom, Utf8BomLabel);
                    case "Shift-JIS":
                        return (TextEncodings.Cp932, "Shift_JIS");
                    case "CP932 (Windows Shift-JIS)":
                        return (TextEncodings.Cp932, "CP932 (Windows Shift-JIS)");
                    // This is placed after the two Shift-JIS cases so that a SIMA input detected
                    // as CP932 keeps its CP932 label; any other detection, for example UTF-8,
                    // gives Shift_JIS for SIMA.
                    case var _ when format == GeoFileFormat.Sima:
                        // SIMA はそれ以外の検出結果でも Shift_JIS で書き出す
                        return (TextEncodings.Cp932, "Shift_JIS");
                    case "":
                        return (TextEncodings.Utf8NoBom, "UTF-8");
                    default:
                        return (TextEncodings.Utf8NoBom, "UTF-8");
                }
        }
    }
}

/// <summary>CSV の書き出し方式（FileOptionsDialog の Picker・直接書き換え注記に対応）。</summary>
public static class CsvWriteModeExtensions {
    /// <summary>設定 JSON（options_json）に埋め込む生値。</summary>
    public static string RawValue(this CsvWriteMode m) {
        // Every value other than Append, including undefined ones, is treated as direct, and
        // DisplayName and Detail follow the same rule.
        return m == CsvWriteMode.Append ? "append" : "direct";
    }

    /// <summary>ピッカーの表示名。</summary>
    public static string DisplayName(this CsvWriteMode m) {
        return m == CsvWriteMode.Append ? "列を追加" : "直接書き換え";
    }

    /// <summary>選択時の説明文。</summary>
    public static string Detail(this CsvWriteMode m) {
        return m == CsvWriteMode.Append
            ? "元の列はそのまま、右側に各座標系の結果とCCQ列を追加します"
            : "元の座標列を変換後の値で置き換えます（座標系は1つ・CCQは別ファイル）";
    }
}

/// <summary>
/// 出力時に決まる情報（Swift の FileWriteOptions に対応）。ダイアログで選んだエンコーディング・
/// 緯度経度の列・CSV の出力方式・メッシュコードの桁など。
/// </summary>
public sealed class FileWriteOptions {
    /// <summary>出力テキストのエンコーディング。</summary>
    public Encoding Encoding { get; set; } = TextEncodings.Utf8NoBom;

    /// <summary>ファイル情報枠に表示するエンコーディング名。</summary>
    public string EncodingLabel { get; set; } = "UTF-8";

    /// <summary>出力ファイルの BOM の有無（選択したラベルから導く）。</summary>
    public bool WritesBom => EncodingLabel == OutputEncodingChoiceExtensions.Utf8BomLabel;

    /// <summary>出力の対象とする座標系の番号。</summary>
    public int TargetRefIndex { get; set; }

    /// <summary>CSV の書き出し方式。</summary>
    public CsvWriteMode CsvMode { get; set; }

    /// <summary>入力の緯度列の番号。</summary>
    public int? LatColumnIndex { get; set; }

    /// <summary>入力の経度列の番号。</summary>
    public int? LonColumnIndex { get; set; }

    /// <summary>入力の高さ列の番号。</summary>
    public int? HeightColumnIndex { get; set; }

    /// <summary>メッシュコードの桁。</summary>
    public int MeshCodeDigits { get; set; }

    /// <summary>入力ファイル名。</summary>
    public string SourceFileName { get; set; } = "";

    /// <summary>出力ファイル名。</summary>
    public string OutputFileName { get; set; } = "";

    /// <summary>DXF の X 軸が北か。</summary>
    public bool DxfXAxisNorth { get; set; } = true;
}

/// <summary>
/// 時刻依存の情報（作成日時）を「差し替え可能な時計」にまとめる口（試験の決定性のため）。
/// 通常は現在時刻を返す。Fixed = true のときは固定の日時を返す。
/// </summary>
public static class OutputTimestamp {
    /// <summary>true のときは Now を固定値にする（試験の決定性のため）。</summary>
    public static bool Fixed { get; set; }

    /// <summary>出力へ書き出す作成日時。</summary>
    public static DateTime Now => Fixed
        ? DateTime.UnixEpoch.AddSeconds(1_767_268_788)
        : DateTime.UtcNow;
}
