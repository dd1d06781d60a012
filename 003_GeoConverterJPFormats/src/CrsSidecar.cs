/*
 * Models the companion coordinate record as a mutable object tree in which a null member means
 * "absent", with value equality and copying for each block. Merging layers a parent record under
 * this one, working on a Clone so neither input is changed. The read-only properties then
 * interpret the merged result: CoordRef turns the CRS block into a datum and zone,
 * ResolvedCoordRef swaps in a correction variant recorded in the note, and the axis, height, geoid
 * and encoding properties normalise free-text labels. Going the other way, CrsFields, Epsg and
 * ForOutput build a new record from a CoordRef for writing beside an output file, while
 * WithVariantNote and VariantFromNote keep the note text and the variant datum in step.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GeoConverterJP.Formats;

/// <summary>
/// 座標参照系のサイドカー（*.crs.json）。
/// CRS / 軸順 / 高さ / エポック / 文字コード / 既知点 / 注記を持つ。
/// フィールドの欠落は不在扱いとする。
/// </summary>
public sealed class CrsSidecar : IEquatable<CrsSidecar>
{
    public string? File { get; set; }
    public CRS? Crs { get; set; }
    public Axis? AxisInfo { get; set; }
    public Height? HeightInfo { get; set; }
    public Epoch? EpochInfo { get; set; }
    public string? Encoding { get; set; }
    public List<KnownPoint>? KnownPoints { get; set; }
    public string? Note { get; set; }

    // 値比較。欠落同士は等しい。

    public sealed class CRS : IEquatable<CRS>
    {
        /// <summary>
        /// Datum is free text and is only interpreted through DatumFrom, so a spelling it does not
        /// know makes CoordRef and DatumOnly return null.
        /// </summary>
        public string Datum { get; set; } = "";
        public string? System { get; set; }    // "geographic" | "plane_rectangular" | "utm"
        public int? Zone { get; set; }
        public int? Epsg { get; set; }

        /// <summary>
        /// Every block is a flat set of strings and nullable numbers, so a memberwise copy is
        /// enough for Merging to edit the copy without touching the source.
        /// </summary>
        public CRS Clone() => new() { Datum = Datum, System = System, Zone = Zone, Epsg = Epsg };
        public bool Equals(CRS? o) => o is not null && Datum == o.Datum && System == o.System
                                      && Zone == o.Zone && Epsg == o.Epsg;
        public override bool Equals(object? obj) => Equals(obj as CRS);
        /// <summary>
        /// The hash uses the same four members as Equals, so equal CRS blocks always hash equally.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Datum, System, Zone, Epsg);
    }

    public sealed class Axis : IEquatable<Axis>
    {
        public string Order { get; set; } = "";              // "east,north" | "north,east" | "lat,lon" | "lon,lat"
        public string Unit { get; set; } = "";               // "m" | "deg"
        public string? Format { get; set; }                 // 度表記（例: dd）

        public bool Equals(Axis? o) => o is not null && Order == o.Order && Unit == o.Unit && Format == o.Format;
        public override bool Equals(object? obj) => Equals(obj as Axis);
        public override int GetHashCode() => HashCode.Combine(Order, Unit, Format);
    }

    public sealed class Height : IEquatable<Height>
    {
        public string? Datum { get; set; }                   // "TP" | "ellipsoidal" | "none"
        public string? Geoid { get; set; }                   // "2011" | "2024"
        public string? Column { get; set; }                  // 標高列の役割名
        public double? OffsetToTP { get; set; }              // 基準面→TP の加算量（m）

        public Height Clone() => new()
        {
            Datum = Datum, Geoid = Geoid, Column = Column, OffsetToTP = OffsetToTP
        };

        public bool Equals(Height? o) => o is not null && Datum == o.Datum && Geoid == o.Geoid
                                         && Column == o.Column && OffsetToTP == o.OffsetToTP;
        public override bool Equals(object? obj) => Equals(obj as Height);
        public override int GetHashCode() => HashCode.Combine(Datum, Geoid, Column, OffsetToTP);
    }

    public sealed class Epoch : IEquatable<Epoch>
    {
        public string? GeodeticResults { get; set; }
        public string? SurveyDate { get; set; }
        public string? HeightRev { get; set; }
        public string? Pos2Jgd { get; set; }

        public Epoch Clone() => new()
        {
            GeodeticResults = GeodeticResults, SurveyDate = SurveyDate,
            HeightRev = HeightRev, Pos2Jgd = Pos2Jgd
        };
        public bool Equals(Epoch? o) => o is not null && GeodeticResults == o.GeodeticResults
                                         && SurveyDate == o.SurveyDate
                                         && HeightRev == o.HeightRev && Pos2Jgd == o.Pos2Jgd;
        public override bool Equals(object? obj) => Equals(obj as Epoch);
        public override int GetHashCode() => HashCode.Combine(GeodeticResults, SurveyDate, HeightRev, Pos2Jgd);
    }

    public sealed class KnownPoint : IEquatable<KnownPoint>
    {
        public string? Name { get; set; }
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Lat { get; set; }
        public double? Lon { get; set; }
        public double? XPublic { get; set; }
        public double? YPublic { get; set; }

        public bool Equals(KnownPoint? o) => o is not null && Name == o.Name && X == o.X && Y == o.Y
                                              && Lat == o.Lat && Lon == o.Lon
                                              && XPublic == o.XPublic && YPublic == o.YPublic;
        public override bool Equals(object? obj) => Equals(obj as KnownPoint);
        public override int GetHashCode() => HashCode.Combine(Name, X, Y, Lat, Lon, XPublic, YPublic);
    }

    public CrsSidecar Clone()
    {
        // The Axis block is copied inline because it has no Clone. KnownPoints gets a new list,
        // but the KnownPoint objects in it are shared with the source.
        return new CrsSidecar
        {
            File = File,
            Crs = Crs?.Clone(),
            AxisInfo = AxisInfo is null ? null : new Axis
            {
                Order = AxisInfo.Order, Unit = AxisInfo.Unit, Format = AxisInfo.Format
            },
            HeightInfo = HeightInfo?.Clone(),
            EpochInfo = EpochInfo?.Clone(),
            Encoding = Encoding,
            KnownPoints = KnownPoints?.ToList(),
            Note = Note
        };
    }

    /// <summary>
    /// The two-argument Equals calls resolve to object.Equals, which treats two nulls as equal and
    /// otherwise defers to each block's own Equals. Known points are compared in order, element by
    /// element.
    /// </summary>
    public bool Equals(CrsSidecar? o) => o is not null && File == o.File && Equals(Crs, o.Crs)
        && Equals(AxisInfo, o.AxisInfo) && Equals(HeightInfo, o.HeightInfo)
        && Equals(EpochInfo, o.EpochInfo) && Encoding == o.Encoding && Note == o.Note
        && (KnownPoints is null && o.KnownPoints is null
            || KnownPoints is not null && o.KnownPoints is not null
                && KnownPoints.SequenceEqual(o.KnownPoints));
    public override bool Equals(object? obj) => Equals(obj as CrsSidecar);
    /// <summary>
    /// KnownPoints is left out of the hash. Equal records still hash equally, because every member
    /// that is hashed is also compared in Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(File, Crs, AxisInfo, HeightInfo, EpochInfo, Encoding, Note);

    /// <summary>全体マージ。無い側の部位は丸ごと補完し、ある部位の欠けた項目は f から継承する。</summary>
    public CrsSidecar Merging(CrsSidecar? f)
    {
        // With no parent, the same instance is returned, not a copy, so callers that mutate the
        // result also mutate this record.
        if (f is null) return this;

        // Members that are null here are filled from f. Members already set win, so this record
        // takes priority over the parent. The KnownPoints list taken from f is shared, not copied.
        var o = Clone();
        o.File ??= f.File;
        o.Encoding ??= f.Encoding;
        o.Note ??= f.Note;
        o.KnownPoints ??= f.KnownPoints;

        if (Crs is not null)
        {
            // A local CRS yields to any parent CRS whose system is not "local", including one
            // whose system is null, and the whole parent block replaces it.
            var c = Crs.Clone();
            // local の CRS は、f が local 以外の CRS を持てばそれに置き換える。
            if (c.System?.ToLowerInvariant() == "local" && f.Crs?.System?.ToLowerInvariant() != "local"
                && f.Crs is not null)
            {
                c = f.Crs.Clone();
            }
            else if (f.Crs is { } fc && fc.Datum == c.Datum)
            {
                // datum が一致するときだけ、欠けた system / zone / epsg を f から補う。
                if (c.System is null) c.System = fc.System;
                // Missing members are only borrowed when both datums match exactly, so a parent in
                // JGD2000 never lends its zone or EPSG to a JGD2011 block.
                if (c.Zone is null) c.Zone = fc.Zone;
                if (c.Epsg is null) c.Epsg = fc.Epsg;
            }
            // When the datums differ, the child block is kept as it is, with any gaps left empty.
            o.Crs = c;
        }
        else
        {
            o.Crs = f.Crs?.Clone();
        }

        // The axis block is taken whole from one side, never mixed member by member.
        o.AxisInfo = AxisInfo ?? f.AxisInfo;

        // 高さブロック：欠けた項目を f から継承する。
        if (HeightInfo is { } ch)
        {
            // Example: the child has Datum "TP" and the parent has Geoid "2024" and Datum
            // "ellipsoidal". The result is Datum "TP" with Geoid "2024".
            var h = ch.Clone();
            h.Datum ??= f.HeightInfo?.Datum;
            h.Geoid ??= f.HeightInfo?.Geoid;
            h.Column ??= f.HeightInfo?.Column;
            h.OffsetToTP ??= f.HeightInfo?.OffsetToTP;
            o.HeightInfo = h;
        }
        else
        {
            // With no height block here, the parent's block is copied so the result owns its own
            // instance.
            o.HeightInfo = f.HeightInfo?.Clone();
        }

        // エポックブロック：欠けた項目を f から継承する。
        if (EpochInfo is { } ce)
        {
            // Same member-by-member inheritance as the height block. A partly filled epoch keeps
            // its own values and borrows only the null ones.
            var e = ce.Clone();
            e.GeodeticResults ??= f.EpochInfo?.GeodeticResults;
            e.SurveyDate ??= f.EpochInfo?.SurveyDate;
            e.HeightRev ??= f.EpochInfo?.HeightRev;
            e.Pos2Jgd ??= f.EpochInfo?.Pos2Jgd;
            o.EpochInfo = e;
        }
        else
        {
            o.EpochInfo = f.EpochInfo?.Clone();
        }

        return o;
    }

    /// <summary>
    /// CRS から座標参照系への逆解決。CRS が不在、datum が未知、system が geographic／plane_rectangular／utm
    /// 以外、zone が系と合わないとき、組み合わせが無効なときは null。
    /// </summary>
    public CoordRef? CoordRef
    {
        get
        {
            // Reads only the CRS block. The note, axis and height blocks have no effect here.
            if (Crs is not { } crs || DatumFrom(crs.Datum) is not { } datum) return null;
            // The cast to ZoneKind? gives the conditional a nullable type, so a plane zone outside
            // 1 to 19, a UTM zone rejected by UtmProjection.IsValidZone, or an unknown or null
            // system all end up null.
            var kind = (crs.System ?? "").ToLowerInvariant() switch
            {
                "geographic" => ZoneKind.Geographic,
                "plane_rectangular" => crs.Zone is >= 1 and <= 19 ? ZoneKind.Jp : (ZoneKind?)null,
                "utm" => crs.Zone is { } z && UtmProjection.IsValidZone(z) ? ZoneKind.Utm : null,
                _ => null
            };
            // Because kind is only Jp or Utm after a zone check, the Zone!.Value reads below
            // cannot see a null.
            if (kind is not { } k) return null;
            var zone = k switch
            {
                ZoneKind.Geographic => Zone.Geographic,
                ZoneKind.Jp => Zone.Jp(crs.Zone!.Value),
                _ => Zone.Utm(crs.Zone!.Value)
            };
            var r = new CoordRef(datum, zone);
            // The datum and zone may each be valid alone yet invalid together, and then the whole
            // result is null rather than a partial reference.
            return r.IsValidCombination ? r : null;
        }
    }

    /// <summary>
    /// 実際に使う座標参照系。datum が JGD2024 で、note から補正系を取り戻せ、かつそれで有効なときは
    /// 補正系に戻す。無効なときは base のまま。
    /// </summary>
    public CoordRef? ResolvedCoordRef
    {
        get
        {
            // Builds on CoordRef, so every case where CoordRef is null also gives null here.
            if (CoordRef is not { } r) return null;
            // Only a base JGD2024 datum is upgraded. A note naming a variant beside a JGD2011 CRS
            // is ignored.
            if (r.Datum == Datum.Jgd2024 && VariantFromNote(Note) is { } v)
            {
                // The zone is carried over unchanged, so only the datum changes.
                var candidate = new CoordRef(v, r.Zone);
                if (candidate.IsValidCombination) return candidate;
            }
            return r;
        }
    }

    /// <summary>
    /// note の補正系の記述を更新する：既存の「補正系: …」（UwGCnv／JP-GeoConverter Pro 付きを含む）を除き、
    /// datum が JGD2024 以外の補正系なら「補正系: 値」を先頭に付ける。空になれば null。
    /// </summary>
    public static string? WithVariantNote(string? note, Datum datum)
    {
        // The match starts at the beginning of the text or right after a "。", allows an optional
        // tool-name prefix and either an ASCII or a full-width colon, and removes everything up to
        // and including the next "。". Example: "補正系: jgd2024c。現場A" becomes "現場A".
        var stripped = string.IsNullOrEmpty(note) ? "" : Regex.Replace(
            note, @"(?:^|(?<=。))\s*(?:(?:UwGCnv|JP-GeoConverter Pro)\s*)?補正系[:：]\s*jgd2024(?:bc|bd|b|c|d)[^。]*。?",
            "", RegexOptions.IgnoreCase).Trim();
        // Base JGD2024 and datums outside the JGD2024 family add no line, so the call then only
        // removes an old one.
        var variantLine = datum.IsJgd2024Family() && datum != Datum.Jgd2024
            ? "補正系: " + datum.DisplayName()
            : null;
        // The new variant line goes first, joined with "。", which is where VariantFromNote's
        // pattern can find it again on a later read.
        var combined = variantLine is null ? stripped : stripped.Length == 0 ? variantLine : variantLine + "。" + stripped;
        // An empty result becomes null so an empty note is not written.
        return combined.Length == 0 ? null : combined;
    }

    /// <summary>CRS の system が local かどうか。</summary>
    public bool IsLocalCRS => Crs?.System?.ToLowerInvariant() == "local";

    /// <summary>軸順が east,north または lon,lat かどうか。</summary>
    public bool AxisIsSwapped
    {
        get
        {
            if (AxisInfo?.Order is not { } o) return false;
            // Spaces are removed and case is ignored, so "East, North" counts as swapped. Any
            // other order, or none, gives false.
            var v = o.Replace(" ", "").ToLowerInvariant();
            return v is "east,north" or "lon,lat";
        }
    }

    /// <summary>
    /// 軸順の「北が最初か」（north,east／lat,lon → true、east,north／lon,lat → false）。非該当は null。
    /// </summary>
    public bool? AxisNorthFirst
    {
        get
        {
            if (AxisInfo?.Order is not { } o) return null;
            var v = o.Replace(" ", "").ToLowerInvariant();
            // Unlike AxisIsSwapped, this keeps three states, so callers can tell an unknown order
            // from a known north-first order.
            return v is "north,east" or "lat,lon" ? true : v is "east,north" or "lon,lat" ? false : null;
        }
    }

    /// <summary>
    /// 指定の軸順（北が最初か）と自身の軸順が異なるかどうか。どちらかが不明なら false。
    /// </summary>
    public bool AxisOrderDiffers(bool? nativeNorthFirst) => nativeNorthFirst is { } a && AxisNorthFirst is { } b && a != b;

    /// <summary>CRS の datum だけを解決する。CRS が不在、datum が未知なら null。</summary>
    public Datum? DatumOnly => Crs is { } crs ? DatumFrom(crs.Datum) : null;

    /// <summary>
    /// note から「補正系: 値」（UwGCnv／JP-GeoConverter Pro 付きを含む）の値を取り戻す。
    /// 見つからなければ null。
    /// </summary>
    public static Datum? VariantFromNote(string? note)
    {
        // Reads the same note form that WithVariantNote writes and that CrsFields builds with its
        // prefix.
        if (string.IsNullOrEmpty(note)) return null;
        // bc and bd are listed before b, c and d, so "jgd2024bc" is captured whole and not cut
        // short at "jgd2024b".
        var m = Regex.Match(note, @"(?:^|。)\s*(?:(?:UwGCnv|JP-GeoConverter Pro)\s*)?補正系[:：]\s*(jgd2024(?:bc|bd|b|c|d))",
            RegexOptions.IgnoreCase);
        // The captured text is lowercased before lookup, so "JGD2024C" and "jgd2024c" give the
        // same datum.
        return m.Success ? DatumExtensions.FromRawValue(m.Groups[1].Value.ToLowerInvariant()) : null;
    }

    /// <summary>高さブロックの基準面種別。不在・空・none なら null、ellipsoidal 以外は TP。</summary>
    public HeightDatum? HeightDatum =>
        HeightInfo?.Datum?.ToUpperInvariant() is { } d && d.Length != 0 && d != "NONE"
            ? d == "ELLIPSOIDAL" ? GeoConverterJP.Formats.HeightDatum.Ellipsoidal : GeoConverterJP.Formats.HeightDatum.Tp
            : null;

    /// <summary>
    /// 高さブロックの TP オフセット（m）。Datum が不在・"TP"・"ellipsoidal"・"none" なら 0。
    /// </summary>
    public double HeightOffsetToTP
    {
        get
        {
            // Only a datum label other than TP, ellipsoidal and none uses the stored offset.
            // Example: Datum "MSL" with OffsetToTP 1.2 gives 1.2, while Datum "TP" with the same
            // offset gives 0.
            var d = HeightInfo?.Datum?.ToUpperInvariant();
            if (d is null || d == "TP" || d == "ELLIPSOIDAL" || d == "NONE") return 0;
            // A custom datum with no offset also gives 0, so a missing value and a zero offset
            // look the same to callers.
            return HeightInfo?.OffsetToTP ?? 0;
        }
    }

    /// <summary>ジオイドモデルの手がかり（"2011" / "2024"）。</summary>
    public GeoidModel? GeoidModel => HeightInfo?.Geoid switch
    {
        "2011" => GeoConverterJP.Formats.GeoidModel.Geoid2011,
        "2024" => GeoConverterJP.Formats.GeoidModel.Geoid2024,
        _ => null
    };

    /// <summary>
    /// Case is ignored and hyphens become underscores before matching, so "utf-8" and "UTF_8" are
    /// the same. All UTF-8 spellings, with or without the BOM suffix, map to
    /// TextEncodings.Utf8NoBom. Any other label, including null, gives null.
    /// </summary>
    public Encoding? StringEncoding =>
        Encoding?.ToUpperInvariant().Replace("-", "_") switch
        {
            "SHIFT_JIS" or "SJIS" or "CP932" or "WINDOWS_31J" => TextEncodings.Cp932,
            "UTF_8_BOM" or "UTF8" or "UTF_8" or "UTF8_BOM" => TextEncodings.Utf8NoBom,
            _ => null
        };

    /// <summary>文字コードが Shift_JIS 系かどうか。</summary>
    public bool EncodingIsShiftJis =>
        Encoding?.ToUpperInvariant().Replace("-", "_") is "SHIFT_JIS" or "SJIS" or "CP932" or "WINDOWS_31J";

    /// <summary>
    /// Case and spaces are ignored, so "jgd 2011" matches JGD2011 and "Tokyo 97" matches Tokyo.
    /// Variant names such as jgd2024b are not accepted here and give null.
    /// </summary>
    public static Datum? DatumFrom(string text) =>
        text.ToUpperInvariant().Replace(" ", "") switch
        {
            "TOKYO" or "TOKYO97" or "旧日本測地系" => Datum.Tokyo,
            "JGD2000" => Datum.Jgd2000,
            "JGD2011" => Datum.Jgd2011,
            "JGD2024" => Datum.Jgd2024,
            "WGS84" or "WGS_1984" => Datum.Wgs84,
            _ => null
        };

    /// <summary>
    /// 座標参照系から CRS 部位の各値を作る。自動帯（JpAuto／UtmAuto）の zone には resolvedZone を入れる。
    /// 補正系の datum は JGD2024 に丸め、補正系を表す注記を返す（呼び出し側が note へ入れる）。
    /// </summary>
    public static (CRS Crs, string? VariantNote) CrsFields(CoordRef r, int? resolvedZone = null)
    {
        // Variant datums are written as plain JGD2024 in the CRS block, and the returned note
        // carries the variant so it can be read back by VariantFromNote.
        string datum;
        string? note = null;
        switch (r.Datum)
        {
            case Datum.Tokyo: datum = "Tokyo"; break;
            case Datum.Jgd2000: datum = "JGD2000"; break;
            case Datum.Jgd2011: datum = "JGD2011"; break;
            case Datum.Wgs84: datum = "WGS84"; break;
            case Datum.Jgd2024: datum = "JGD2024"; break;
            default:   // jgd2024 の補正系（base へ丸める）
                datum = "JGD2024";
                note = "UwGCnv 補正系: " + r.Datum.DisplayName();
                break;
        }
        // The "geographic" set here is what remains for any zone kind the switch below does not
        // handle.
        var crs = new CRS { Datum = datum, System = "geographic" };
        switch (r.Zone.Kind)
        {
            case ZoneKind.Geographic:
                crs.System = "geographic";
                break;
            case ZoneKind.Jp:
                crs.System = "plane_rectangular";
                crs.Zone = r.Zone.Number;
                break;
            // For the automatic kinds the zone comes only from resolvedZone. If that is null, the
            // plane or UTM system is written with no zone and Epsg then returns null.
            case ZoneKind.JpAuto:
                crs.System = "plane_rectangular";
                crs.Zone = resolvedZone;
                break;
            case ZoneKind.Utm:
                crs.System = "utm";
                crs.Zone = r.Zone.Number;
                break;
            case ZoneKind.UtmAuto:
                crs.System = "utm";
                crs.Zone = resolvedZone;
                break;
        }
        // Epsg matches system names case-sensitively. That works here because this method only
        // passes lowercase names. Traced examples: JGD2011 plane zone 9 gives 6668 + 9 = 6677,
        // WGS84 UTM 54 gives 32654, and JGD2000 UTM 53 gives 3097 + 2 = 3099. JGD2024 and its
        // variants always give null.
        crs.Epsg = Epsg(r.Datum, crs.System ?? "", crs.Zone);
        return (crs, note);
    }

    /// <summary>datum・系・帯から EPSG コードを返す（Tokyo/JGD2000/JGD2011/WGS84）。該当なしは null。</summary>
    public static int? Epsg(Datum datum, string system, int? number) => datum switch
    {
        Datum.Wgs84 => (system) switch
        {
            "geographic" => 4326,
            "utm" when number is >= 51 and <= 56 => 32600 + number.Value,
            _ => null
        },
        Datum.Jgd2011 => (system) switch
        {
            "geographic" => 6668,
            "plane_rectangular" when number is >= 1 and <= 19 => 6668 + number.Value,
            "utm" when number is >= 51 and <= 55 => 6688 + (number.Value - 51),
            _ => null
        },
        Datum.Jgd2000 => (system) switch
        {
            "geographic" => 4612,
            "plane_rectangular" when number is >= 1 and <= 19 => 2442 + number.Value,
            "utm" when number is >= 51 and <= 56 => 3097 + (number.Value - 51),
            _ => null
        },
        Datum.Tokyo => (system) switch
        {
            "geographic" => 4301,
            "plane_rectangular" when number is >= 1 and <= 19 => 30160 + number.Value,
            _ => null
        },
        _ => null
    };

    /// <summary>
    /// WGS 84 出力のときのジオイド。入力が WGS 84 なら入力の手がかり → 設定値の順、
    /// それ以外は 2024。
    /// </summary>
    public static GeoidModel Wgs84HeightGeoid(CoordRef inputRef, GeoidModel? inputGeoid,
        GeoidModel setting) => inputRef.Datum == Datum.Wgs84 ? inputGeoid ?? setting : GeoConverterJP.Formats.GeoidModel.Geoid2024;

    /// <summary>
    /// 出力のジオイド。WGS 84 以外は datum のジオイド、WGS 84 は指定のジオイド。
    /// </summary>
    public static GeoidModel OutputGeoidModel(CoordRef r, GeoidModel wgs84Geoid) =>
        r.Datum != Datum.Wgs84 ? r.Datum.GeoidModel() : wgs84Geoid;

    /// <summary>出力ジオイドの版名（2011／2024）。</summary>
    public static string OutputGeoidLabel(CoordRef r, GeoidModel wgs84Geoid) =>
        OutputGeoidModel(r, wgs84Geoid) == GeoConverterJP.Formats.GeoidModel.Geoid2024 ? "2024" : "2011";

    /// <summary>
    /// 出力ファイルに添えるサイドカーを作る。CRS・軸順・高さ・エポック・文字コード・注記を
    /// 形式に合わせて設定する。
    /// </summary>
    public static CrsSidecar? ForOutput(string fileName, GeoFileFormat format, CoordRef r,
        int? resolvedZone, HeightDatum? heightDatum, GeoidModel geoidModel,
        string? encodingLabel, string? note, bool dxfXAxisNorth = true)
    {
        // The variant note from CrsFields is kept aside and later added to the joined note.
        var (crs, variantNote) = CrsFields(r, resolvedZone);
        // The default order is north-first for both grid and angular output. The format rules
        // below may drop it or replace it.
        var axis = r.Zone.IsProjected
            ? new Axis { Order = "north,east", Unit = "m" }
            : new Axis { Order = "lat,lon", Unit = "deg", Format = "dd" };
        var outputGeoid = OutputGeoidModel(r, geoidModel);
        // Only TP heights record a geoid version. Any heightDatum other than TP or ellipsoidal,
        // including null, is written as "none".
        var height = heightDatum switch
        {
            GeoConverterJP.Formats.HeightDatum.Tp => new Height { Datum = "TP",
                Geoid = outputGeoid == GeoConverterJP.Formats.GeoidModel.Geoid2024 ? "2024" : "2011" },
            GeoConverterJP.Formats.HeightDatum.Ellipsoidal => new Height { Datum = "ellipsoidal" },
            _ => new Height { Datum = "none" }
        };
        // JGD2024 and its variants all get the epoch "2024", and Tokyo shares "2000" with JGD2000,
        // as the added note explains.
        var epochYear = r.Datum switch
        {
            Datum.Tokyo or Datum.Jgd2000 => "2000",
            Datum.Jgd2011 => "2011",
            _ => "2024"
        };
        var epoch = new Epoch { GeodeticResults = epochYear };
        string? encodingTag = null;
        if (!string.IsNullOrEmpty(encodingLabel))
        {
            // Matching is case-sensitive: a label starting with "UTF-8 (BOM" gives the BOM tag,
            // any other label starting with "UTF" gives plain UTF-8, and anything else, such as
            // "CP932", becomes Shift_JIS.
            encodingTag = encodingLabel.StartsWith("UTF-8 (BOM", StringComparison.Ordinal) ? "UTF-8-BOM"
                : encodingLabel.StartsWith("UTF", StringComparison.Ordinal) ? "UTF-8" : "Shift_JIS";
        }
        // A fixed export marker always comes first. The parts are joined with "。", matching the
        // separator that the variant-note patterns expect.
        var notes = new List<string> { "UwGCnv で書き出し" };
        if (r.Datum == Datum.Tokyo) notes.Add("旧日本測地系（Tokyo）の成果。epoch.geodetic_results は便宜上 2000");
        if (variantNote is not null) notes.Add(variantNote);
        if (!string.IsNullOrEmpty(note)) notes.Add(note);
        var sidecar = new CrsSidecar
        {
            File = fileName,
            Crs = crs,
            AxisInfo = axis,
            HeightInfo = height,
            EpochInfo = epoch,
            Encoding = encodingTag,
            KnownPoints = null,
            Note = string.Join("。", notes)
        };
        // WGS 84 固定の形式は CRS・軸順・エポック・文字コードを書かない。
        if (GeoFileFormatInfo.IsWgs84Fixed(format))
        {
            // The height block is the only one kept for these formats, besides the file name and
            // note.
            sidecar.Crs = null;
            sidecar.AxisInfo = null;
            sidecar.EpochInfo = null;
            sidecar.Encoding = null;
        }
        else if (format == GeoFileFormat.Sima)
        {
            // sima は軸順を書かず、文字コードが Shift_JIS なら文字コードも書かない。
            sidecar.AxisInfo = null;
            // Shift_JIS is written out only when it is not Shift_JIS, so any other tag is kept.
            if (encodingTag == "Shift_JIS") sidecar.Encoding = null;
        }
        else if (GeoFileFormatInfo.DeclaresCRS(format))
        {
            // The height and epoch blocks stay for formats that declare their own CRS.
            sidecar.Crs = null;
            sidecar.AxisInfo = null;
            sidecar.Encoding = null;
        }
        // DXF とワールドファイルは形式固有の軸順、CSV はそのまま、その他は軸順を書かない。
        switch (format)
        {
            // This switch runs after the chain above, so a DXF or world file gets its axis block
            // back even if an earlier branch removed it.
            case GeoFileFormat.Dxf:
                sidecar.AxisInfo = r.Zone.IsProjected
                    ? new Axis { Order = dxfXAxisNorth ? "north,east" : "east,north", Unit = "m" }
                    : new Axis { Order = "lon,lat", Unit = "deg", Format = "dd" };
                break;
            case GeoFileFormat.Worldfile:
                sidecar.AxisInfo = r.Zone.IsProjected
                    ? new Axis { Order = "east,north", Unit = "m" }
                    : new Axis { Order = "lon,lat", Unit = "deg", Format = "dd" };
                break;
            // CSV keeps whatever the branches above left, which is the default north-first block
            // unless one of them cleared it.
            case GeoFileFormat.Csv:
                break;
            // Every other format, including sima, ends with no axis block, so only DXF, world
            // files and CSV ever write one.
            default:
                sidecar.AxisInfo = null;
                break;
        }
        return sidecar;
    }

    /// <summary>
    /// 指定の要素がこのサイドカーと o とで等しいかを判定する。o が null なら false。
    /// </summary>
    public bool SameItem(CrsSidecar? o, AdditionalInfoItem item) => o is not null && item switch
    {
        AdditionalInfoItem.Crs => Equals(Crs, o.Crs),
        AdditionalInfoItem.Axis => Equals(AxisInfo, o.AxisInfo),
        AdditionalInfoItem.Height => Equals(HeightInfo, o.HeightInfo),
        AdditionalInfoItem.Epoch => Equals(EpochInfo, o.EpochInfo),
        AdditionalInfoItem.Encoding => Encoding == o.Encoding,
        _ => false
    };

    /// <summary>指定の要素をこのサイドカーが持つか（中身があるか）。</summary>
    public bool Holds(AdditionalInfoItem item) => item switch
    {
        AdditionalInfoItem.Crs => Crs is not null,
        AdditionalInfoItem.Axis => AxisInfo is not null,
        AdditionalInfoItem.Height => HeightInfo?.Datum is not null,
        AdditionalInfoItem.Epoch => EpochInfo?.GeodeticResults is not null,
        AdditionalInfoItem.Encoding => Encoding is not null,
        _ => false
    };
}
