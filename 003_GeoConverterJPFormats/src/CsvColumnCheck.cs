/*
 * Samples up to 200 rows of the chosen coordinate columns and reports warnings and flags before
 * conversion. If no column pair is chosen, it looks for a column whose sampled values are all
 * valid mesh codes. For projected input it compares the mean absolute X and Y to spot a swap or
 * values too small for metres. Otherwise it looks for degree-minute-second text or large numbers,
 * then checks the means against Japan's latitude and longitude range. Each of these branches
 * returns early, so at most one of them adds warnings.
 */
using System.Globalization;

namespace GeoConverterJP.Formats;

/// <summary>
/// CSV の緯度・経度／メッシュ列の先頭行チェック（<c>CsvColumnCheck.swift</c>）。
/// 第4巻 2 章（列の対応）と 1 章（単位のいろいろ）の注意を変換前に出す。
/// </summary>
public static class CsvColumnCheck
{
    public sealed class Result
    {
        public List<string> Warnings { get; } = new();
        public bool SwapSuggested { get; set; }
        public bool DmsSuggested { get; set; }
        /// <summary>緯度／経度を選ばなかったときに、メッシュ列っぽい値の列から拾った候補</summary>
        public string? MeshColumn { get; set; }
    }

    /// <summary>
    /// 緯度／経度あるいはメッシュ列の選択ミスを、先頭約 200 行のサンプルの値から見つける。
    /// </summary>
    public static Result Check(IReadOnlyList<string> headers, IReadOnlyList<GeoPointRecord> points,
                               string latColumn, string lonColumn, CoordRef inputRef)
    {
        var result = new Result();

        // Gathers trimmed, non-empty values of column idx from the first 200 records, skipping
        // records too short to have that field. A null index gives an empty list.
        List<string> Col(int? idx)
        {
            if (idx is not int i) return new List<string>();
            return points.Take(200).Where(p => i < p.SourceFields.Count)
                .Select(p => CsvParser.TrimWhitespaces(p.SourceFields[i]))
                .Where(s => s.Length > 0).ToList();
        }

        int? latIdx = IndexOf(headers, latColumn);
        int? lonIdx = IndexOf(headers, lonColumn);
        var latV = Col(latIdx);
        var lonV = Col(lonIdx);

        // 1) 緯度／経度を選んでいない — メッシュ列を丸ごと緯度・経度だと思って変換する事故が多い
        if (latIdx == null || lonIdx == null)
        {
            for (int i = 0; i < headers.Count; i++)
            {
                var v = Col(i);
                // The first column whose sampled values are all valid mesh codes is chosen. An
                // empty column is never chosen.
                if (v.Count > 0 && v.All(s => MeshCode.IsValid(s)))
                {
                    result.MeshColumn = headers[i];
                    break;
                }
            }
        }

        // If either chosen column is missing or empty, only the mesh candidate can be reported.
        if (latV.Count == 0 || lonV.Count == 0) return result;

        // 2) 投影座標系なら、X と Y の入れ替わりと値の小ささを見る
        if (inputRef.Zone.IsProjected)
        {
            var lats = latV.Select(SwiftDouble.Parse).Where(v => v != null).Select(v => v!.Value).ToList();
            var lons = lonV.Select(SwiftDouble.Parse).Where(v => v != null).Select(v => v!.Value).ToList();
            // Each column needs at least three parseable numbers.
            if (lats.Count <= 2 || lons.Count <= 2) return result;   // 数値が少なすぎる → 他の検査も出番なし
            double latMean0 = lats.Sum(Math.Abs) / lats.Count;
            double lonMean0 = lons.Sum(Math.Abs) / lons.Count;
            // X（北）は ±約 38 万 m、Y（東）は ±約 16 万 m（原点基準）
            if (lonMean0 > 170_000 && latMean0 < 170_000)
            {
                // Example: an X mean of 50,000 with a Y mean of 200,000 raises this warning.
                result.Warnings.Add("X（北）と Y（東）が逆の可能性があります。平面直角座標の Y（東西）は原点から約 ±160 km の範囲ですが、Y 列の値が大きく X 列が小さい並びです（第4巻 1 章）");
                result.SwapSuggested = true;
            }
            // Both means under 200 point to degrees or kilometres rather than metres.
            if (latMean0 < 200 && lonMean0 < 200)
                result.Warnings.Add("座標の値が小さすぎます（m 単位の平面直角座標ではなく、km か任意座標、または緯度経度の可能性）");
            return result;
        }

        // 3) 度分秒・度分表記（度・分秒の記号、または「度 分 秒」の空白区切りを含む）
        bool dms = latV.Any(s => s.Contains('°') || s.Contains('\'') || s.Contains('′') || s.Contains('"') ||
                                 s.Count(c => c == ' ' || c == ':') >= 2);
        var latVals = latV.Select(SwiftDouble.Parse).Where(v => v != null).Select(v => v!.Value).ToList();
        var lonVals = lonV.Select(SwiftDouble.Parse).Where(v => v != null).Select(v => v!.Value).ToList();

        // DMS is assumed if any text marker appears, or if three or more parseable latitudes are
        // all at least 1000.
        if (dms || (latVals.Count > 2 && latVals.All(v => v >= 1000)))
        {
            result.DmsSuggested = true;
            // Values from 1,000 up to under 100,000 give the degree-minute message. Larger values
            // give the degree-minute-second message.
            bool ddmm = latVals.Count > 2 && latVals.All(v => Math.Abs(v) >= 1_000 && Math.Abs(v) < 100_000);
            result.Warnings.Add(ddmm
                ? "緯度・経度が度・分（NMEA の DDMM.mmmm）の表記に見えます。「座標表示形式」を DMS にすると度・分として換算して読みます（第4巻 2 章）"
                : "緯度・経度が度分秒（DMS）の表記に見えます。「座標表示形式」を DMS にすると換算して読みます（第4巻 2 章）");
            return result;
        }

        if (latVals.Count <= 2 || lonVals.Count <= 2) return result;
        // These means are signed, unlike the absolute means in the projected branch.
        double latMean = latVals.Sum() / latVals.Count, lonMean = lonVals.Sum() / lonVals.Count;
        // 日本の緯度は 20〜46 付近、経度は 122〜154 付近
        if (latMean >= 122 && latMean <= 154 && lonMean >= 20 && lonMean <= 46)
        {
            // Example: a latitude mean of 139.7 and a longitude mean of 35.6 each fall in the
            // other's range, so a swap is suggested.
            result.Warnings.Add($"緯度と経度が入れ替わっていませんか？（緯度列の平均 {latMean.ToString("F3", CultureInfo.InvariantCulture)}・経度列の平均 {lonMean.ToString("F3", CultureInfo.InvariantCulture)}。日本は緯度 20〜46・経度 122〜154）");
            result.SwapSuggested = true;
        }
        else if (!(latMean >= 20 && latMean <= 46 && lonMean >= 122 && lonMean <= 154))
        {
            // Any other mix outside the expected ranges gets only this general warning, with no
            // swap flag.
            result.Warnings.Add("緯度・経度が日本の範囲（緯度 20〜46・経度 122〜154）を外れています。列の選択・単位・投影座標でないかを確かめてください（第4巻 2 章）");
        }
        return result;
    }

    /// <summary>
    /// Header names must match exactly, including case. The first of duplicate names wins, and no
    /// match gives null.
    /// </summary>
    private static int? IndexOf(IReadOnlyList<string> headers, string name)
    {
        for (int i = 0; i < headers.Count; i++)
            if (headers[i] == name) return i;
        return null;
    }
}
