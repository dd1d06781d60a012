/*
 * Wraps the IxbeVo library so that every datum conversion goes through WGS84: input is first
 * converted from its own reference to WGS84, and from there to the target reference.
 * Plane-rectangular and UTM input is turned back into latitude and longitude first, and output is
 * projected into its zone afterwards. Heights travel alongside the coordinates. For the C, D, BC
 * and BD directions, and only when a geoid is available, they are passed into IxbeVo. In every
 * other case the None sentinel is passed instead, and the caller's height is re-derived against a
 * geoid model through Reapply. Pos2JgdVersion is shared mutable state read by the D and BD
 * conversions, so it must be set before those calls. ComputeCcq reruns both conversion legs
 * without heights while CornerStepRecorder is running, to collect the calculation steps.
 */
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using IxbeVo.Converter;
using IxbeVo.Desktop;

namespace GeoConverterJP.Engine;

// ICoordinateTransformer の具象実装。IxbeVo の各 API はここ一箇所からのみ呼ぶ。
public sealed class IxbeVoTransformer : ICoordinateTransformer
{
    /// <summary>
    /// Passed to IxbeVo in place of a height or geoid height when heights are not corrected; Opt
    /// turns it back into null on the way out.
    /// </summary>
    private const double None = -9999.0; // IxbeVo の「高さなし」定数

    public Pos2JgdChoice ResolvePos2Jgd(string? explicitVersion, string? recordedVersion, string? surveyDate)
        => Pos2JgdChooser.Resolve(explicitVersion, recordedVersion, surveyDate);

    /// <summary>選択できる pos2jgd バージョンの一覧</summary>
    public IReadOnlyList<Pos2JgdChoice> Pos2JgdVersions()
        => IxbeVo.Converter.Pos2JgdCatalog.All.Select(v => new Pos2JgdChoice(v.Id, v.Label, v.PeriodText, "", null)).ToList();

    public int ReadFailureCount => 0;
    public string? FirstReadFailure => null;
    public (bool Satisfied, IReadOnlyList<string> Missing) DatabaseReadiness()
    {
        // Success is reported only when EngineService.Initialize returns no errors, and the same
        // list is handed back so the caller can show it.
        var errors = EngineService.Initialize();
        return (errors.Count == 0, errors);
    }

    public bool HasGeoid
        => IxbeVoDesktop.Capabilities.Geoid;

    /// <summary>使用中の pos2jgd バージョン（型 D/BD）</summary>
    public string? Pos2JgdVersion { get; set; }

    /// <summary>ジオイド高が妥当な値なら返す（ジオイド未導入・範囲外・欠測は null）</summary>
    public double? ValidGeoid(GeoidModel model, double lat, double lon)
    {
        // Returns null before any lookup when the geoid capability is absent or the position is
        // out of range.
        if (!IxbeVoDesktop.Capabilities.Geoid) return null;
        if (!GeoMath.IsValidGeographic(lat, lon)) return null;
        // Geoid2011 selects the 2011 model, and any other model value falls through to the 2024 one.
        double value = model == GeoidModel.Geoid2011
            ? GeoidCorrection.CalculateGeoid2011(lat, lon)
            : GeoidCorrection.CalculateGeoid2024(lat, lon);
        // For example, 36.7 is returned as is, while NaN, 0 or 999 all become null.
        if (!double.IsFinite(value) || value == 0 || value >= 998.99) return null; // 0 は範囲外を示すセンチネル
        return value;
    }

    // 高さ補正対応のパラメータファイル（型 C/D/BC/BD）の方向だけ、高さとジオイド高を IxbeVo に渡す。
    private static bool UsesCorrectionHeight(Datum d)
        => IxbeVoDesktop.Capabilities.Geoid && d is Datum.Jgd2024C or Datum.Jgd2024D or Datum.Jgd2024BC or Datum.Jgd2024BD;

    // 高さ = 入力高 + 入力ジオイド高 − 指定モデルのジオイド高。高さ・ジオイド高が無い、またはジオイド高が引けないならそのまま返す。
    private (double? height, double? geoidHeight) Reapply(double? h, double? gh, GeoidModel model, double lat, double lon)
    {
        // The correction needs both values; if either one is null, the pair is returned untouched.
        if (h is not { } hv || gh is not { } gv) return (h, gh);
        if (ValidGeoid(model, lat, lon) is not { } corr) return (h, gh);
        // Worked example: h=50, gh=36.0, model geoid 36.5 gives (50+36.0−36.5, 36.5) = (49.5,
        // 36.5).
        return (hv + gv - corr, corr);
    }

    // 旧日本測地系 → JGD2000 の経緯度。平面直角・UTM は経緯度に戻してから変換する。
    public (double Lat, double Lon)? TokyoToJgd2000(double first, double second, CoordRef r)
    {
        double lat = first, lon = second;
        switch (r.Zone.Kind)
        {
            case ZoneKind.Jp:
                // Projected input is unprojected with r's zone number and ellipsoid, and a failed
                // unprojection yields null. The goto then reuses the Geographic branch for the
                // range check and the correction.
                if (GaussKrugerProjection.ToGeodetic(first, second, r.Zone.Number, r.Ellipsoid) is not { } pr) return null;
                (lat, lon) = pr;
                goto case ZoneKind.Geographic;
            case ZoneKind.Utm:
                if (UtmProjection.ToGeodetic(first, second, r.Zone.Number, r.Ellipsoid) is not { } uu) return null;
                (lat, lon) = uu;
                goto case ZoneKind.Geographic;
            case ZoneKind.Geographic:
                if (!GeoMath.IsValidGeographic(lat, lon)) return null;
                // Both heights are passed as None, and only the latitude and longitude of the
                // result are used.
                var t = TokyoJGDCorrection.TokyoToJGD2000(lat, lon, None, None);
                return (t.Item1, t.Item2);
            default:
                // ゾーン未指定の平面直角・UTM は呼び出し側で投影ゾーンを解決してから渡す。
                return null;
        }
    }

    // 入力から出力への経路上にある地震補正の空白を、表示ラベルと除外の有無で返す。
    public IReadOnlyList<(string Area, bool BothPass)> QuakeGaps(double wgs84Lat, double wgs84Lon,
        CoordRef inputRef, CoordRef targetRef)
    {
        if (!GeoMath.IsValidGeographic(wgs84Lat, wgs84Lon)) return Array.Empty<(string, bool)>();
        var gaps = QuakeLookup.GapsOnPathWgs84(inputRef.Datum, targetRef.Datum, wgs84Lat, wgs84Lon);
        // An invalid position and an empty gap list both return the same shared empty array.
        if (gaps.Count == 0) return Array.Empty<(string, bool)>();
        // Each label is built as "Name（Period・Id。HoleLabel）" from the gap's event and hole.
        return gaps.Select(g => ($"{g.Hole.Event.Name}（{g.Hole.Event.Period}・{g.Hole.Event.Id}。{g.Hole.Label}）", g.Excluded)).ToList();
    }

    // ── Datum → WGS84 ──
    // 高さ補正対応の方向では高さ・ジオイド高を IxbeVo に渡し、戻った値を GSIGEO2024 のジオイド高で引き直す。
    // それ以外の方向では入力の高さをそのまま引き直す。
    public (double Lat, double Lon, double? Height, double? GeoidHeight)? ToWgs84(
        double first, double second, double? height, double? geoidHeight, CoordRef r)
    {
        if (!r.IsValidCombination) return null;
        double lat, lon;
        switch (r.Zone.Kind)
        {
            case ZoneKind.Jp:
                if (GaussKrugerProjection.ToGeodetic(first, second, r.Zone.Number, r.Ellipsoid) is not { } pr) return null;
                (lat, lon) = pr;
                break;
            case ZoneKind.Utm:
                if (UtmProjection.ToGeodetic(first, second, r.Zone.Number, r.Ellipsoid) is not { } uu) return null;
                (lat, lon) = uu;
                break;
            case ZoneKind.Geographic:
                lat = first;
                lon = second;
                break;
            default:
                return null;
        }
        // The range check comes after unprojection, because projected input can resolve to an
        // out-of-range latitude or longitude.
        if (!GeoMath.IsValidGeographic(lat, lon)) return null;

        bool hasGeoid = height is not null && geoidHeight is not null;
        // Correction needs both heights and a C/D/BC/BD datum with a geoid; otherwise both values
        // sent to IxbeVo are None.
        bool correct = hasGeoid && UsesCorrectionHeight(r.Datum);
        double ch = correct ? height!.Value : None;
        double cgh = correct ? geoidHeight!.Value : None;
        (double Latitude, double Longitude, double Height, double GeoidHeight) p = r.Datum switch
        {
            Datum.Wgs84 => (lat, lon, ch, cgh),
            Datum.Jgd2024 => CoordinateConverter.JGD2024ToWGS84(lat, lon, ch, cgh),
            Datum.Jgd2024B => CoordinateConverter.JGD2024BToWGS84(lat, lon, ch, cgh),
            Datum.Jgd2024C => KonkiToGenki.C(lat, lon, ch, cgh),
            Datum.Jgd2024D => KonkiToGenki.D(lat, lon, ch, cgh, Pos2JgdVersion),
            Datum.Jgd2024BC => KonkiToGenki.BC(lat, lon, ch, cgh),
            Datum.Jgd2024BD => KonkiToGenki.BD(lat, lon, ch, cgh, Pos2JgdVersion),
            Datum.Jgd2011 => CoordinateConverter.JGD2011ToWGS84(lat, lon, ch, cgh),
            Datum.Jgd2000 => CoordinateConverter.JGD2000ToWGS84(lat, lon, ch, cgh),
            Datum.Tokyo => CoordinateConverter.TokyoToWGS84(lat, lon, ch, cgh),
            _ => throw new ArgumentOutOfRangeException(nameof(r))
        };
        // A non-finite latitude or longitude from IxbeVo rejects the whole point.
        if (!double.IsFinite(p.Latitude) || !double.IsFinite(p.Longitude)) return null;
        // If either height is missing, the caller's values come back unchanged, with no geoid
        // re-derivation.
        if (!hasGeoid) return (p.Latitude, p.Longitude, height, geoidHeight);
        if (r.Datum == Datum.Wgs84) return (p.Latitude, p.Longitude, height, geoidHeight);
        // In corrected directions IxbeVo's heights are used, with None or non-finite values
        // mapped to null; Reapply then passes a null pair through unchanged.
        double? h2 = correct ? Opt(p.Height) : height;
        double? gh2 = correct ? Opt(p.GeoidHeight) : geoidHeight;
        // Re-derivation uses the 2024 geoid at the output WGS84 position.
        var (outH, outGh) = Reapply(h2, gh2, GeoidModel.Geoid2024, p.Latitude, p.Longitude);
        return (p.Latitude, p.Longitude, outH, outGh);
    }

    private static double? Opt(double v) => v != None && double.IsFinite(v) ? v : null;

    // ── WGS84 → Datum ──
    // 高さ補正対応の方向では高さ・ジオイド高を IxbeVo に渡し、戻った値を引き直す。
    // JGD2011・JGD2000 は GSIGEO2011 で、旧日本測地系は JGD2000 の経緯度で引き直した後に Bessel 楕円体高へ換算する。
    public CoordinateValue? ConvertFromWgs84(double lat, double lon, double? height, double? geoidHeight, CoordRef target)
    {
        if (!target.IsValidCombination || !GeoMath.IsValidGeographic(lat, lon)) return null;
        // Only an exact match with CoordRef.Wgs84 takes this shortcut. Any other WGS84 reference
        // goes through the switch and the projection below.
        if (target == CoordRef.Wgs84) // WGS84（経緯度・標高）は入力/出力とも変換しない
            return new CoordinateValue { Latitude = lat, Longitude = lon, EllipsoidalHeight = height,
                                         GeoidHeight = geoidHeight, GeoidModel = GeoidModel.Geoid2024, Ref = target, ZoneNumber = 0 };

        bool hasGeoid = height is not null && geoidHeight is not null;
        bool correct = hasGeoid && UsesCorrectionHeight(target.Datum);
        double ch = correct ? height!.Value : None;
        double cgh = correct ? geoidHeight!.Value : None;
        (double Latitude, double Longitude, double Height, double GeoidHeight) p = target.Datum switch
        {
            Datum.Wgs84 => (lat, lon, ch, cgh),
            Datum.Jgd2024 => CoordinateConverter.WGS84ToJGD2024(lat, lon, ch, cgh),
            Datum.Jgd2024B => CoordinateConverter.WGS84ToJGD2024B(lat, lon, ch, cgh),
            Datum.Jgd2024C => CoordinateConverter.WGS84ToJGD2024C(lat, lon, ch, cgh),
            Datum.Jgd2024D => CoordinateConverter.WGS84ToJGD2024D(lat, lon, ch, cgh, Pos2JgdVersion),
            Datum.Jgd2024BC => CoordinateConverter.WGS84ToJGD2024BC(lat, lon, ch, cgh),
            Datum.Jgd2024BD => CoordinateConverter.WGS84ToJGD2024BD(lat, lon, ch, cgh, Pos2JgdVersion),
            Datum.Jgd2011 => CoordinateConverter.WGS84ToJGD2011(lat, lon, ch, cgh),
            Datum.Jgd2000 => CoordinateConverter.WGS84ToJGD2000(lat, lon, ch, cgh),
            Datum.Tokyo => CoordinateConverter.WGS84ToTokyo(lat, lon, ch, cgh),
            _ => throw new ArgumentOutOfRangeException(nameof(target))
        };
        if (!double.IsFinite(p.Latitude) || !double.IsFinite(p.Longitude)) return null;

        // These start as the input heights and are replaced only when both are present.
        double? h = height, gh = geoidHeight;
        if (hasGeoid)
        {
            switch (target.Datum)
            {
                case Datum.Wgs84: break;
                case Datum.Jgd2011:
                {
                    // JGD2011, like JGD2000 below, is re-derived with the 2011 geoid at the
                    // converted position.
                    var (h2, g2) = Reapply(height, geoidHeight, GeoidModel.Geoid2011, p.Latitude, p.Longitude);
                    h = h2; gh = g2; break;
                }
                case Datum.Tokyo:
                {
                    // JGD2000 の経緯度でジオイド高を引き直し、GRS80 の楕円体高を Bessel へ換算する
                    var j = CoordinateConverter.WGS84ToJGD2000(lat, lon, None, None);
                    var (rh, rgh) = Reapply(height, geoidHeight, GeoidModel.Geoid2011, j.Item1, j.Item2);
                    h = rh; gh = rgh;
                    // The Bessel step runs only when the re-derived pair exists and the 2011 geoid
                    // is also valid at the Tokyo position; otherwise Reapply's pair is kept.
                    if (rh is { } hv && rgh is { } gv && ValidGeoid(GeoidModel.Geoid2011, p.Latitude, p.Longitude) is not null)
                    {
                        double bessel = EllipsoidHeight.Grs80ToBessel(j.Item1, j.Item2, hv + gv);
                        h = bessel;
                        // Setting the geoid height to bessel − hv keeps output height minus output
                        // geoid height equal to the re-derived height hv.
                        gh = bessel - hv;
                    }
                    break;
                }
                case Datum.Jgd2000:
                {
                    var (h2, g2) = Reapply(height, geoidHeight, GeoidModel.Geoid2011, p.Latitude, p.Longitude);
                    h = h2; gh = g2; break;
                }
                default: // JGD2024 系。高さ補正対応の方向は IxbeVo の高さ出力（第 3・第 4 要素）を使う
                {
                    // When correcting, IxbeVo's returned heights are used, and otherwise the
                    // caller's heights are used; either way they are then reapplied with the 2024
                    // geoid.
                    var (h2, g2) = Reapply(correct ? Opt(p.Height) : height, correct ? Opt(p.GeoidHeight) : geoidHeight,
                                           GeoidModel.Geoid2024, p.Latitude, p.Longitude);
                    h = h2; gh = g2; break;
                }
            }
        }

        if (target.Zone.Kind == ZoneKind.Geographic)
            return new CoordinateValue { Latitude = p.Latitude, Longitude = p.Longitude, EllipsoidalHeight = h,
                                         GeoidHeight = gh,
                                         GeoidModel = target.GeoidModel, Ref = target, ZoneNumber = 0 };
        if (target.Zone.Kind is ZoneKind.Jp or ZoneKind.JpAuto)
        {
            // A fixed zone wins; otherwise the zone is detected from the converted latitude and
            // longitude. Ref is rewritten to the zone actually used, so JpAuto leaves here
            // already resolved.
            int zone = target.Zone.FixedNumber ?? GaussKrugerProjection.AutoDetectZone(p.Latitude, p.Longitude);
            if (GaussKrugerProjection.ToPlaneRectangular(p.Latitude, p.Longitude, zone, target.Ellipsoid) is not { } pr) return null;
            return new CoordinateValue { Latitude = p.Latitude, Longitude = p.Longitude, X = pr.x, Y = pr.y,
                                         EllipsoidalHeight = h, GeoidHeight = gh, GeoidModel = target.GeoidModel,
                                         Ref = target with { Zone = Zone.Jp(zone) }, ZoneNumber = zone };
        }
        // Every zone kind not handled above is treated as UTM. If no fixed zone is given and none
        // can be detected from the longitude, the result is null.
        if ((target.Zone.FixedNumber ?? UtmProjection.AutoDetectZone(p.Longitude)) is not { } utmZone) return null;
        if (UtmProjection.ToUtm(p.Latitude, p.Longitude, utmZone, target.Ellipsoid) is not { } uu) return null;
        return new CoordinateValue { Latitude = p.Latitude, Longitude = p.Longitude, X = uu.X, Y = uu.Y,
                                     EllipsoidalHeight = h, GeoidHeight = gh, GeoidModel = target.GeoidModel,
                                     Ref = target with { Zone = Zone.Utm(utmZone) }, ZoneNumber = utmZone };
    }

    // 入力 → WGS84 → 出力の変換で通った計算段を集計する（高さは使わない）
    public Ccq ComputeCcq(double inputFirst, double inputSecond, CoordRef inputRef,
                          double wgs84Lat, double wgs84Lon, double? height, double? geoidHeight, CoordRef targetRef)
    {
        // An invalid position returns Ccq.Zero without starting the recorder.
        if (!GeoMath.IsValidGeographic(wgs84Lat, wgs84Lon)) return Ccq.Zero;
        // Stop sits in a finally block, so the recorder is stopped even if a conversion throws,
        // for example on an unknown datum.
        CornerStepRecorder.Start();
        List<int> steps;
        try
        {
            // The results are discarded, and only the recorded steps matter. Passing null heights
            // keeps every height branch out of the run.
            ToWgs84(inputFirst, inputSecond, null, null, inputRef);
            ConvertFromWgs84(wgs84Lat, wgs84Lon, null, null, targetRef);
        }
        finally
        {
            steps = CornerStepRecorder.Stop();
        }
        var ccq = Ccq.Zero;
        // Steps are added in recorded order, and repeated step numbers are each added again.
        foreach (int s in steps) ccq = ccq.AddStep(s);
        return ccq;
    }
}
