/*
 * Fits a four-parameter similarity transform (scale, rotation, translation) from drawing
 * coordinates to public coordinates by least squares, and keeps the coefficients together with
 * per-point residuals. Fit keeps only complete pairs and centres both point sets on their
 * centroids. It then solves a and b in closed form and sets the translation so the centroids
 * coincide. Residuals come from running Apply on every fitted point. Inverse undoes Apply by
 * dividing through the squared scale, and PairsFrom turns sidecar known points into Fit input.
 */
namespace GeoConverterJP.Formats;

/// <summary>
/// 対応点セットから 2D 相似変換（Helmert）を最小二乗でフィットする。
/// モデルは x' = a·x − b·y + tx, y' = b·x + a·y + ty（a = A·cos、b = A·sin と置くと 4 変数の線形最小二乗）。
/// 図面側座標と公共座標を結び、元図座標↔公共座標の変換に使う。
/// </summary>
public sealed partial class Helmert2D
{
    public sealed partial class Pair
    {
        /// <summary>図面側座標。</summary>
        public double? X { get; set; }
        public double? Y { get; set; }
        /// <summary>公共座標。</summary>
        public double? XPublic { get; set; }
        public double? YPublic { get; set; }
        public string Name { get; set; } = "";
        /// <summary>図面側座標と公共座標の4値が揃っているか。</summary>
        public bool IsComplete => X != null && Y != null && XPublic != null && YPublic != null;
    }

    /// <summary>
    /// Dx and Dy are transformed minus public, and Dist is the Euclidean length of (Dx, Dy).
    /// </summary>
    public sealed record Residual(string Name, double Dx, double Dy, double Dist);

    public double A { get; }
    public double B { get; }
    public double Tx { get; }
    public double Ty { get; }
    public List<Residual> Residuals { get; } = new();

    public const string NotEnoughPointsMessage = "対応点は 2 点以上必要です（図面側の x,y と公共座標の X,Y が揃った行）";
    public const string DegenerateMessage = "対応点が 1 か所に重なっています";

    public Helmert2D(double a, double b, double tx, double ty)
    {
        A = a;
        B = b;
        Tx = tx;
        Ty = ty;
    }

    /// <summary>スケール係数（図単位 → 公共側単位）= √(a² + b²)。</summary>
    public double Scale => Math.Sqrt(A * A + B * B);

    /// <summary>回転角（度。反時計回り正）= atan2(b, a) × 180/π。</summary>
    public double RotationDegrees => Math.Atan2(B, A) * 180.0 / Math.PI;

    /// <summary>
    /// Zero only when no residuals exist; Fit always records at least two.
    /// </summary>
    public double MaxResidual => Residuals.Count == 0 ? 0 : Residuals.Max(r => r.Dist);

    /// <summary>元図座標(x, y) → 公共座標(X, Y)。</summary>
    public (double X, double Y) Apply(double x, double y) =>
        (A * x - B * y + Tx, B * x + A * y + Ty);

    /// <summary>公共座標(X, Y) → 元図座標(x, y)。</summary>
    public (double X, double Y) Inverse(double X, double Y)
    {
        // ss is the squared scale, because the inverse of [[a,−b],[b,a]] is its transpose divided
        // by ss. Example: a=0, b=2, t=(10,10) sends (1,0) to (10,12); Inverse gives rx=0, ry=2 and
        // returns ((0+4)/4, (0+0)/4) = (1,0).
        var ss = A * A + B * B;
        var rx = X - Tx;
        var ry = Y - Ty;
        return ((A * rx + B * ry) / ss, (-B * rx + A * ry) / ss);
    }

    /// <summary>
    /// 揃った対応点から重心基準の最小二乗で当てはめ、各点の残差（変換後 − 公共座標）を記録する。
    /// </summary>
    public static Helmert2D Fit(IEnumerable<Pair> pairs)
    {
        var ps = pairs.Where(p => p.IsComplete).ToList();
        // Fewer than two points cannot fix both scale and rotation.
        if (ps.Count < 2)
            throw new InvalidOperationException(NotEnoughPointsMessage);
        var n = (double)ps.Count;
        var cx = ps.Sum(p => p.X!.Value) / n;
        var cy = ps.Sum(p => p.Y!.Value) / n;
        var qx = ps.Sum(p => p.XPublic!.Value) / n;
        var qy = ps.Sum(p => p.YPublic!.Value) / n;
        // For centred p and v, sxx sums |p|², sxy sums the dot products p·v and syy sums the cross
        // products p×v, so the normal equations give a = sxy/sxx and b = syy/sxx.
        double sxx = 0, syy = 0, sxy = 0;
        foreach (var p in ps)
        {
            var px = p.X!.Value - cx; var py = p.Y!.Value - cy;
            var vx = p.XPublic!.Value - qx; var vy = p.YPublic!.Value - qy;
            sxx += px * px + py * py;
            sxy += px * vx + py * vy;
            syy += px * vy - py * vx;
        }
        // The negated comparison also rejects NaN; sxx is zero when every drawing point is the
        // same, such as two pairs both at (5,5).
        if (!(sxx > 0)) throw new InvalidOperationException(DegenerateMessage);
        var a = sxy / sxx;
        var b = syy / sxx;
        // Translation makes Apply(cx, cy) equal (qx, qy). Example: (0,0)→(10,10) and (1,0)→(10,12)
        // give sxx=0.5, sxy=0, syy=1, so a=0 and b=2 (scale 2, 90°), and t=(10, 11−1)=(10,10).
        var self = new Helmert2D(a, b, qx - (a * cx - b * cy), qy - (b * cx + a * cy));
        foreach (var p in ps)
        {
            var (ex, ey) = self.Apply(p.X!.Value, p.Y!.Value);
            var dx = ex - p.XPublic!.Value;
            var dy = ey - p.YPublic!.Value;
            self.Residuals.Add(new Residual(p.Name, dx, dy, Math.Sqrt(dx * dx + dy * dy)));
        }
        return self;
    }

    /// <summary>CrsSidecar の KnownPoints（図座標＋公共座標が揃った行）から対応点を作る。</summary>
    public static List<Pair> PairsFrom(CrsSidecar? sidecar) =>
        (sidecar?.KnownPoints ?? new List<CrsSidecar.KnownPoint>())
        .Where(k => k.X != null && k.Y != null && k.XPublic != null && k.YPublic != null)
        .Select(k => new Pair { Name = k.Name ?? "", X = k.X, Y = k.Y, XPublic = k.XPublic, YPublic = k.YPublic })
        .ToList();
}
