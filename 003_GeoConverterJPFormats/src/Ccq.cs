/*
 * Counts how many grid corners with a non-zero correction the conversion steps of one point
 * passed through (Numerator) against how many corners they looked up (Denominator, four per
 * step). A value with no step has no data; all corners non-zero is normal.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// 変換で参照した補正格子の4隅のうち、非ゼロの補正値を持つ隅の数（分子）と参照した隅の数（分母）。
/// </summary>
public readonly record struct Ccq(int Numerator, int Denominator)
{
    /// <summary>計算段なし（補正なし）。</summary>
    public static Ccq Zero => new(0, 0);

    /// <summary>1段ごとに4隅を参照する。</summary>
    public const int CornersPerStep = 4;

    /// <summary>計算段が1つ以上あるか。</summary>
    public bool HasData => Denominator > 0;

    /// <summary>参照したすべての隅が非ゼロか。</summary>
    public bool IsNormal => HasData && Numerator == Denominator;

    /// <summary>"分子/分母"。データが無ければ "-/-"。</summary>
    public string DisplayPlain => HasData ? $"{Numerator}/{Denominator}" : "-/-";

    /// <summary>非ゼロの隅の数が <paramref name="nonZeroCorners"/> の計算段を1つ足す。</summary>
    public Ccq AddStep(int nonZeroCorners) => new(Numerator + nonZeroCorners, Denominator + CornersPerStep);

    /// <summary>2つの集計を足し合わせる。</summary>
    public static Ccq operator +(Ccq a, Ccq b) => new(a.Numerator + b.Numerator, a.Denominator + b.Denominator);

    public override string ToString() => DisplayPlain;
}
