/*
 * Reads and writes world files, the six-line text form of an affine pixel-to-world transform. Read
 * decodes the bytes, takes the first six numeric lines as A, D, B, E, C, F and guesses from the
 * origin whether they are projected or geographic. Points then turns them into named reference
 * points that carry px/py attributes. Write reverses this: it finds the points whose attributes
 * are exactly px 0/0, 1000/0 and 0/1000 in the chosen output coordinate system and derives the six
 * values again from their differences.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

/// <summary>ワールドファイル（6 行の数値 A, D, B, E, C, F）の読み書き。画素 (px, py) から世界座標 X = A·px + B·py + C、Y = D·px + E·py + F を求める。</summary>
public static class WorldFileFormat
{
    /// <summary>画素ベクトルを求める参照点の画素オフセット。</summary>
    public const double Span = 1000.0;

    /// <summary>直近の <c>Read</c> が残した注意書き（スレッドごと）。</summary>
    [ThreadStatic]
    public static string? LastReadNote;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // --- 読み ---

    /// <summary>ワールドファイルとして読み込み、<c>GeoFeatureSet</c> に変換する。</summary>
    public static GeoFeatureSet Read(byte[] data)
    {
        // The note is set at the start of every Read, before decoding, so it is present even when
        // Read throws.
        LastReadNote = "ワールドファイルは測地系を持ちません。入力座標系を選んでください（第4巻 12 章）";
        // まず UTF-8（BOM は飛ばす）として読み、不正なら CP932 に落とす
        string? text = null;
        try
        {
            // A UTF-8 byte order mark is skipped; if decoding throws DecoderFallbackException,
            // text stays null and the whole buffer, BOM included, is decoded as CP932 instead.
            int start = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            text = TextEncodings.Utf8NoBom.GetString(data, start, data.Length - start);
        }
        catch (System.Text.DecoderFallbackException)
        {
        }

        if (text == null)
        {
            try { text = TextEncodings.Cp932.GetString(data); }
            catch (System.Text.DecoderFallbackException) { throw new GeoFileException(GeoFileErrorKind.DecodeFailed, ""); }
        }

        // 行ごとに数値を拾う（数値でない行は読み飛ばす）
        var vals = new List<double>();
        var sb = new System.Text.StringBuilder();
        // Each segment is trimmed, and blank or non-numeric segments are dropped, so comments or
        // stray lines do not shift the positions of the numbers.
        void Flush()
        {
            string t = CsvParser.TrimWhitespaces(sb.ToString());
            sb.Clear();
            if (t.Length == 0) return;
            if (SwiftDouble.Parse(t) is double v) vals.Add(v);
        }

        foreach (char ch in text)
        {
            // CR LF produces an empty segment between the two characters, which Flush discards.
            if (IsSwiftNewline(ch))
            {
                Flush();
            }
            else
            {
                sb.Append(ch);
            }
        }

        // Flushes the last line when the text does not end with a newline.
        Flush();

        // At least six numbers are required; any beyond the sixth are ignored.
        if (vals.Count < 6)
        {
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "ワールドファイルは 6 行の数値です");
        }

        double A = vals[0], D = vals[1], B = vals[2], E = vals[3], C = vals[4], F = vals[5];
        // 原点が経緯度の範囲に収まらなければ投影座標とみなす
        bool projected = !(Math.Abs(C) <= 180.0) || !(Math.Abs(F) <= 90.0);
        // With no image size, only the origin, +1000px x and +1000px y points are produced.
        var points = Points(A, D, B, E, C, F, null, null, projected);

        return new GeoFeatureSet
        {
            EncodingName = "UTF-8",
            Headers = new List<string> {
                "px", "py",
            },
            Features = points,
            Info = $"ワールドファイル A={SwiftDescription(A)} D={SwiftDescription(D)} B={SwiftDescription(B)} E={SwiftDescription(E)} C={SwiftDescription(C)} F={SwiftDescription(F)}（画像サイズ不明＝原点と画素ベクトルだけ）",
        };
    }

    /// <summary>6 つの値から参照点（原点・+1000px x・+1000px y、画像サイズが分かれば右上・右下・左下も）を作る。</summary>
    internal static List<GeoFeatureRecord> Points(
        double A, double D, double B, double E, double C, double F,
        int? width, int? height, bool projected)
    {
        // Applies the affine transform, for example A = 0.5, B = 0, C = 400000 at px = 1000 gives
        // X = 400500; projected results are stored swapped, with X holding northing and Y holding
        // easting.
        GeoPointRecord PointAt(double px, double py)
        {
            double X = C + A * px + B * py, Y = F + D * px + E * py;
            return projected
                ? new GeoPointRecord { X = Y, Y = X }
                : new GeoPointRecord { Lat = Y, Lon = X };
        }

        var specs = new List<(string name, double px, double py)>
        {
            ("原点(左上画素中心)", 0, 0),
            ("+1000px x", Span, 0),
            ("+1000px y", 0, Span),
        };
        // The corner points need both dimensions above 1, so a one-pixel-wide image gets none.
        if (width is int w && height is int h && w > 1 && h > 1)
        {
            specs.Add(("右上", w - 1, 0));
            specs.Add(("右下", w - 1, h - 1));
            specs.Add(("左下", 0, h - 1));
        }

        var features = new List<GeoFeatureRecord>(specs.Count);
        foreach (var sp in specs)
        {
            // The px/py strings use F0, which produces exactly the "0" and "1000" that Write later
            // matches.
            var attrs = new Dictionary<string, string>
            {
                ["px"] = sp.px.ToString("F0", Inv),
                ["py"] = sp.py.ToString("F0", Inv),
            };
            var pt = PointAt(sp.px, sp.py) with { Name = sp.name, Attributes = attrs };
            // The feature gets its own copy of the attributes, so it does not share a dictionary
            // with the point.
            features.Add(new GeoFeatureRecord(
                Geometry<GeoPointRecord>.Point(pt), sp.name,
                new Dictionary<string, string>(attrs)));
        }

        return features;
    }

    /// <summary>`components(separatedBy: .newlines)` の区切り文字。</summary>
    private static bool IsSwiftNewline(char c) => c switch
    {
        '\n' or '\u000B' or '\u000C' or '\r' or '\u0085' or '\u2028' or '\u2029' => true,
        _ => false,
    };

    // --- 書き ---

    /// <summary>変換結果の参照点 3 点からワールドファイルを書き出す。座標は <c>options.TargetRefIndex</c> の出力座標系の値を使う。</summary>
    public static byte[] Write(ConversionResultSet result, FileWriteOptions options)
    {
        // Clamps out-of-range indices to the last output system, for example 5 with two systems
        // gives 1; only an empty OutputRefs leaves refIndex at 0 and reaches the throw.
        int refIndex = Math.Clamp(options.TargetRefIndex, 0, Math.Max(result.OutputRefs.Count - 1, 0));
        if (refIndex >= result.OutputRefs.Count)
            throw new GeoFileException(GeoFileErrorKind.ParseFailed, "出力座標系が指定されていません");
        CoordRef outRef = result.OutputRefs[refIndex];
        bool projected = outRef.Zone.IsProjected;

        // 点の世界座標 (X, Y)。投影座標なら (y, x)、経緯度なら (経度, 緯度)
        (double X, double Y)? WorldXY(ConvertedPoint v)
        {
            var r = refIndex < v.Results.Count ? v.Results[refIndex] : null;
            if (r is null) return null;
            if (projected)
            {
                // Swaps northing/easting back to world-file order, with X as easting and Y as
                // northing.
                if (r.X is double X && r.Y is double Y) return (X: Y, Y: X);
            }
            else
            {
                if (r.Latitude is double La && r.Longitude is double Lo) return (X: Lo, Y: La);
            }

            return null;
        }

        (double X, double Y) o, plusX, plusY;
        {
            (double X, double Y) ? origin = null, plusXPoint = null, plusYPoint = null;
            // Points are matched only by exact px/py attribute text; if several match the same
            // pair, the last one wins.
            foreach (var feat in result.CompleteFeatures)
            {
                if (feat.Geometry.IsPoint && WorldXY(feat.Geometry.Points[0]) is (double X, double Y) v)
                {
                    feat.Source.Attributes.TryGetValue("px", out var ax);
                    feat.Source.Attributes.TryGetValue("py", out var ay);
                    switch (ax, ay)
                    {
                        case ("0", "0"): origin = v; break;
                        case ("1000", "0"): plusXPoint = v; break;
                        case ("0", "1000"): plusYPoint = v; break;
                    }
                }
            }

            if (origin is (double tx, double ty) && plusXPoint is (double x1, double y1) && plusYPoint is (double x2, double y2))
            {
                o = (tx, ty);
                plusX = (x1, y1);
                plusY = (x2, y2);
            }
            else throw new GeoFileException(GeoFileErrorKind.ParseFailed, "ワールドファイルの出力には「原点」「+1000px x」「+1000px y」の 3 点が要ります（ワールドファイルか GeoTIFF を入力にしてください）");
        }

        // Each coefficient is the world difference over 1000 pixels, for example origin X 400000
        // and +1000px x at 400500 give A = 0.5.
        double A = (plusX.X - o.X) / Span;
        double D = (plusX.Y - o.Y) / Span;
        double B = (plusY.X - o.X) / Span;
        double E = (plusY.Y - o.Y) / Span;

        // 6 行（A, D, B, E, C=原点 X, F=原点 Y）。投影座標は小数 6 桁、経緯度は 12 桁
        string fmt = projected ? "F6" : "F12";
        // The order A, D, B, E, C, F matches what Read expects, and every line, including the
        // last, ends with LF.
        var values = new[] { A, D, B, E, o.X, o.Y }.Select(v => v.ToString(fmt, Inv));
        return System.Text.Encoding.UTF8.GetBytes(string.Join("\n", values) + "\n");
    }

    internal static string SwiftDescription(double d)
    {
        if (double.IsNaN(d)) return "nan";
        if (double.IsPositiveInfinity(d)) return "inf";
        if (double.IsNegativeInfinity(d)) return "-inf";
        if (d == 0.0) return double.IsNegative(d) ? "-0.0" : "0.0";
        // Below 2^53 every integral double is exact and fits in a long, so the cast prints it
        // fully, for example 3.0 gives "3.0".
        if (d == Math.Floor(d) && Math.Abs(d) < 9007199254740992.0) // 整数値は .0 付きの小数表記
            return ((long)d).ToString(Inv) + ".0";
        return SwiftJsonValue.FormatDouble(d);
    }
}
