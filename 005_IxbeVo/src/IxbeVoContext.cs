/*
 * Holds delegates that the host app assigns at startup so the shared library can read the OS
 * level, build number and correction models; every internal accessor calls its delegate again on
 * each use.
 */
using System;

namespace IxbeVo
{
    /// <summary>
    /// IxbeVo（共有クラスライブラリ）が、実行環境（スマホ／PC）から必要とする情報を
    /// 受け取る窓口。
    ///
    /// 環境ごとの差（実行環境のレベル・ビルド番号）を
    /// ここに集約し、各プラットフォームのアプリ起動時に供給する。
    ///
    /// 供給されていない場合の既定値：
    ///   OS レベル = null
    ///   ビルド番号 = "unknown"
    /// </summary>
    public static class IxbeVoContext
    {
        /// <summary>実行環境の OS レベルを返す。</summary>
        public static Func<int?> AplLevelProvider { get; set; }

        /// <summary>ビルド番号を返す。</summary>
        public static Func<string> BuildNoProvider { get; set; }

        // IxbeVo 内部から使う解決済みの値
        internal static int? AplLevel => AplLevelProvider?.Invoke();
        /// <summary>
        /// Falls back to "unknown" both when no provider is set and when the provider returns null.
        /// </summary>
        internal static string BuildNo => BuildNoProvider?.Invoke() ?? "unknown";

        // ---- 補正モデル（IMeshCorrectionData / IGridData）の供給元 ----

        /// <summary>補正モデルを供給する関数。引数は DB 名で、
        /// 戻り値は <see cref="IMeshCorrectionData"/> または <see cref="IGridData"/> のいずれか。</summary>
        public static Func<string, object> CorrectionDataProvider { get; set; }

        /// <summary>
        /// The as cast yields null, not an exception, when no provider is set or it returns the
        /// other interface type.
        /// </summary>
        internal static IMeshCorrectionData MeshDataFor(string dbFileName)
            => CorrectionDataProvider?.Invoke(dbFileName) as IMeshCorrectionData;

        internal static IGridData GridDataFor(string dbFileName)
            => CorrectionDataProvider?.Invoke(dbFileName) as IGridData;
    }
}
