/*
 * Chooses which features a map draws. Select filters out disabled kinds, features with no box and
 * features outside the viewport. It then keeps them all, or gives each kind a share of the limit
 * in proportion to its visible count and picks evenly spaced indices within that share. The
 * returned indices are in ascending order. EvenlySpaced and ThinVertices subsample lists while
 * keeping their order, and ThinVertices also keeps the last element.
 */
using System.Collections.Generic;
using System.Linq;

namespace GeoConverterJP.Formats;

/// <summary>地図描画用の間引き（第9巻 5.2・第6巻 原則）。上限 512 点</summary>
public static class MapThinning
{
    public const int MaxItems = 512;

    /// <summary>
    /// 描画する図形の添字を返す。可視数が上限以下なら全部、超えるなら種類ごとに比例して等間隔に抜く（第9巻 5.2）
    /// </summary>
    public static Result Select(IReadOnlyList<MapFeatureKind> kinds, IReadOnlyList<GeoBox?> boxes, GeoBox? viewport, ISet<MapFeatureKind> enabled, int limit = MaxItems)
    {
        var byKind = new Dictionary<MapFeatureKind, List<int>>();
        for (int i = 0; i < kinds.Count; i++)
        {
            if (!enabled.Contains(kinds[i])) { continue; }
            // A feature with no box is never drawn.
            if (boxes[i] is not { } box) { continue; }
            if (viewport is { } vp && !vp.Intersects(box)) { continue; }
            if (!byKind.TryGetValue(kinds[i], out var l)) { byKind[kinds[i]] = l = []; }
            l.Add(i);
        }
        int total = byKind.Values.Sum(l => l.Count);
        var per = new Dictionary<MapFeatureKind, (int Visible, int Drawn)>();
        // A limit of zero or less turns thinning off.
        if (total <= limit || limit <= 0)
        {
            foreach (var (k, l) in byKind) { per[k] = (l.Count, l.Count); }
            return new Result { Indices = byKind.Values.SelectMany(x => x).OrderBy(x => x).ToList(), VisibleCount = total, PerKind = per };
        }
        var picked = new List<int>();
        foreach (var k in MapFeatureKindExtensions.AllCases)
        {
            if (!byKind.TryGetValue(k, out var l) || l.Count == 0) { continue; }
            // Uses integer division, and every visible kind gets at least one. For example, limit
            // 512 with 600 points and 400 lines gives 307 and 204.
            int n = Math.Max(1, l.Count * limit / total);
            var pick = EvenlySpaced(l, n);
            per[k] = (l.Count, pick.Count);
            picked.AddRange(pick);
        }
        picked.Sort();
        return new Result { Indices = picked, VisibleCount = total, PerKind = per };
    }

    public sealed class Result
    {
        public List<int> Indices { get; init; } = [];
        public int VisibleCount { get; init; }
        public Dictionary<MapFeatureKind, (int Visible, int Drawn)> PerKind { get; init; } = [];
    }

    /// <summary>等間隔に N 個（順序を保つ部分列。N が元の数以上なら元のまま）</summary>
    public static List<T> EvenlySpaced<T>(IReadOnlyList<T> list, int count)
    {
        if (count >= list.Count) { return [.. list]; }
        if (count <= 0) { return []; }
        var s = new List<T>(count);
        // Picks index i*Count/count, so 10 items with 4 wanted gives 0, 2, 5, 7.
        for (int i = 0; i < count; i++) { s.Add(list[i * list.Count / count]); }
        return s;
    }

    /// <summary>属性表示用：頂点が多すぎたら等間隔に抜き、端点は残す（第9巻 5.2。1000 超で）</summary>
    public static List<T> ThinVertices<T>(IReadOnlyList<T> vs, int max = 1000)
    {
        // A max below 2 returns an unchanged copy.
        if (vs.Count <= max || max < 2) { return [.. vs]; }
        var r = new List<T>(max);
        // The first max−1 picks spread over 0…Count−1, and the last element is appended; 5 items
        // with max 3 gives 0, 2, 4.
        for (int i = 0; i < max - 1; i++) { r.Add(vs[i * (vs.Count - 1) / (max - 1)]); }
        r.Add(vs[^1]);
        return r;
    }
}
