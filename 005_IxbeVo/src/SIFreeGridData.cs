/*
 * Declares the two lookup contracts PackedDataSource implements: one value by row and column, and
 * a mesh lookup that can pick a year layer and list the years for four corners.
 */
using System.Collections.Generic;
using System.Text.Json;
using IxbeVo.Converter;
using IxbeVo.PackedData;
using NetTopologySuite.Geometries;

namespace IxbeVo
{
    // 補正に使うデータテーブルの抽象。
    public interface IGridData
    {
        /// <summary>格子の指定位置の値（非格納位置は false）。</summary>
        bool TryGet(int row, int col, out double value);
    }

    /// <summary>メッシュ補正データ。年次番号で層を選べる。</summary>
    public interface IMeshCorrectionData
    {
        bool TryGet(string meshCode, int? yearNo, out double dbSec, out double dlSec, out double dhM);
        /// <summary>
        /// Corners are passed as bottom-left, bottom-right, top-left, top-right.
        /// </summary>
        List<int> YearNosForMesh(string bottomLeft, string bottomRight, string topLeft, string topRight);
    }
}
