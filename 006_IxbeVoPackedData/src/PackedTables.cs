/*
 * In-memory tables produced by the reader. MeshTable keeps year layers in ascending order, each
 * with ascending mesh codes and parallel value columns, so a lookup is two binary searches.
 * GridTable keeps one dense row-major array over inclusive row and column ranges. Both hold scaled
 * integers that ToReal divides by Scale. The constructors are internal and rely on the ordering
 * the parser has already verified, and the arrays are stored and exposed without copying.
 */
namespace IxbeVo.PackedData;

/// <summary>
/// メッシュの値の表（年次の層ごとにメッシュコード順）。<para/>
/// 整数を <see cref="Scale"/> で割って実数にする。
/// </summary>
public sealed class MeshTable
{
    private readonly Layer[] _layers;
    private readonly int[] _yearNos;

    internal MeshTable(int columnCount, int scale, Layer[] layers)
    {
        ColumnCount = columnCount;
        Scale = scale;
        _layers = layers;
        // The years are copied into an int array once, so GetLayer can binary-search it. This is
        // correct only because the parser requires strictly ascending years.
        _yearNos = layers.Select(l => l.YearNo).ToArray();
    }

    /// <summary>列の数。</summary>
    public int ColumnCount { get; }

    /// <summary>倍率。整数 ÷ <see cref="Scale"/> が実数。</summary>
    public int Scale { get; }

    public IReadOnlyList<Layer> Layers => _layers;

    public ReadOnlySpan<int> YearNos => _yearNos;

    /// <summary>
    /// Sums the layer counts on every call; for a parsed table this equals the header's
    /// RecordCount.
    /// </summary>
    public long TotalCount
    {
        get
        {
            var n = 0L;
            foreach (var l in _layers)
            {
                n += l.Count;
            }

            return n;
        }
    }

    /// <summary>年次の層（なければ null）。</summary>
    public Layer? GetLayer(int yearNo)
    {
        // BinarySearch returns a negative number when the year is absent, which maps to null.
        var i = Array.BinarySearch(_yearNos, yearNo);
        return i >= 0 ? _layers[i] : null;
    }

    /// <summary>年次の層でメッシュの値を返す。<paramref name="values"/> は列の数以上の長さ。</summary>
    public bool TryGet(int meshCode, int yearNo, Span<int> values)
    {
        var layer = GetLayer(yearNo);
        if (layer == null)
        {
            return false;
        }

        var i = layer.IndexOf(meshCode);
        if (i < 0)
        {
            return false;
        }

        // Only the first ColumnCount entries of values are written. A shorter span makes the
        // indexer throw.
        for (var c = 0; c < ColumnCount; c++)
        {
            values[c] = layer.Columns[c][i];
        }

        return true;
    }

    /// <summary>
    /// With a single layer, that layer's year is used, so the lookup needs no year. With more
    /// layers, year 0 is looked up.
    /// </summary>
    public bool TryGet(int meshCode, Span<int> values) =>
        TryGet(meshCode, _layers.Length == 1 ? _layers[0].YearNo : 0, values);

    /// <summary>整数を実数にする。</summary>
    public double ToReal(int value) => (double)value / Scale;

    /// <summary>4 隅のメッシュのどれかを含む層の年次。</summary>
    public List<int> YearNosForCorners(int bl, int br, int tl, int tr)
    {
        var list = new List<int>();
        foreach (var l in _layers)
        {
            // Each layer is searched up to four times. Years come out in ascending order because
            // the layers are stored that way.
            if (l.IndexOf(bl) >= 0 || l.IndexOf(br) >= 0 || l.IndexOf(tl) >= 0 || l.IndexOf(tr) >= 0)
            {
                list.Add(l.YearNo);
            }
        }

        return list;
    }

    /// <summary>メッシュの一つの年次の層。<see cref="Codes"/> は昇順。</summary>
    public sealed class Layer
    {
        internal Layer(int yearNo, int[] codes, int[][] columns)
        {
            YearNo = yearNo;
            Codes = codes;
            Columns = columns;
        }

        /// <summary>年次。</summary>
        public int YearNo { get; }

        /// <summary>昇順に並んだメッシュコード。</summary>
        public int[] Codes { get; }

        /// <summary>列ごとの値（各々コードと同じ長さ）。</summary>
        public int[][] Columns { get; }

        public int Count => Codes.Length;

        /// <summary>メッシュコードの位置（なければ −1）。</summary>
        public int IndexOf(int meshCode)
        {
            var i = Array.BinarySearch(Codes, meshCode);
            // Every negative BinarySearch result, which would encode an insertion point, is
            // reduced to −1.
            return i >= 0 ? i : -1;
        }
    }
}

/// <summary>
/// 格子の値の表（行-列順）。<para/>
/// 空欄は <see cref="PackedFormat.GridMissing"/>。整数を <see cref="Scale"/> で割って実数にする。
/// </summary>
public sealed class GridTable
{
    private readonly int[] _values;

    internal GridTable(int rowMin, int rowMax, int colMin, int colMax, int scale, int[] values)
    {
        RowMin = rowMin;
        RowMax = rowMax;
        ColMin = colMin;
        ColMax = colMax;
        Scale = scale;
        _values = values;
    }

    public int RowMin { get; }

    public int RowMax { get; }

    public int ColMin { get; }

    public int ColMax { get; }

    public int Rows => RowMax - RowMin + 1;

    public int Cols => ColMax - ColMin + 1;

    /// <summary>倍率。</summary>
    public int Scale { get; }

    /// <summary>空欄でない値の数。</summary>
    public int ValidCount
    {
        get
        {
            var n = 0;
            foreach (var v in _values)
            {
                if (v != PackedFormat.GridMissing)
                {
                    n++;
                }
            }

            return n;
        }
    }

    /// <summary>
    /// Exposes the backing array read-only, in row-major order, missing markers included.
    /// </summary>
    internal ReadOnlySpan<int> RawValues => _values;

    /// <summary>範囲内で空欄でなければ値を返す。</summary>
    public bool TryGet(int row, int col, out int value)
    {
        // Outside the range, the out value is set to the missing marker and false is returned;
        // inside the range, false means the cell is empty.
        if (row < RowMin || row > RowMax || col < ColMin || col > ColMax)
        {
            value = PackedFormat.GridMissing;
            return false;
        }

        // Row-major index: with RowMin 10, ColMin 0 and 4 columns, cell (11, 2) is (11−10)×4 +
        // (2−0) = 6.
        value = _values[(row - RowMin) * Cols + (col - ColMin)];
        return value != PackedFormat.GridMissing;
    }

    /// <summary>値を実数にする。</summary>
    public double ToReal(int value) => (double)value / Scale;
}
