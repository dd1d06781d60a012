/*
 * Serves correction tables from one bundled pack file chosen by edition. Provide and OpenTable
 * refuse restricted names in the general edition, then, under one shared lock, get the pack
 * through OpenPack, which opens and verifies it once and keeps the reader in _pack. Provide wraps
 * the section it finds as a MeshSource or GridSource and caches it in Opened under its name
 * without extension. OpenTable returns the raw tables and caches nothing. Clear drops both caches,
 * so the next call opens and verifies the pack again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxbeVo.PackedData;

namespace IxbeVo.Desktop
{
    /// <summary>同梱パックから補正データ（メッシュ・格子）を提供するデスクトップ実装。</summary>
    public static class PackedDataSource
    {
        // Full / General の区別は PackedManifest から得る。
        public static string PackName => IxbeVoDesktop.IsFullEdition ? PackedManifest.FullName : PackedManifest.GeneralName;
        /// <summary>
        /// Chosen by the same edition flag as PackName, so the name and the expected hash always
        /// belong to the same edition.
        /// </summary>
        private static string PackSha256 => IxbeVoDesktop.IsFullEdition ? PackedManifest.FullSha256 : PackedManifest.GeneralSha256;
        public static string PackPath => Path.Combine(IxbeVoDesktop.PackageDataDirectory, PackName);
        public static bool HasPack => File.Exists(PackPath);

        // プロセス単位のキャッシュ（再読込の確実な手段は Clear() ひとつ）
        private static readonly object Gate = new();
        /// <summary>
        /// Keys ignore case, so "Sample.db" and "sample" share one entry.
        /// </summary>
        private static readonly Dictionary<string, object> Opened =
            new(System.StringComparer.OrdinalIgnoreCase);
        private static PackReader? _pack;

        public static object? Provide(string dbFileName)
        {
            // この版で扱えない名前は、まずここで拒否する。
            if (!IxbeVoDesktop.IsFullEdition && IxbeVoDesktop.IsRestrictedDbName(dbFileName))
                throw new RestrictedDataException(dbFileName);
            // The restriction check above sees the full name; only the cache and section lookup
            // use the stripped one, e.g. "sample.db" becomes "sample".
            var key = Path.GetFileNameWithoutExtension(dbFileName);  // 拡張子は見ない
            lock (Gate)
            {
                // A name missing from the pack is never cached, so each later request for it
                // searches the directory again.
                if (Opened.TryGetValue(key, out var cached)) return cached;
                var pack = OpenPack();
                var section = pack.Find(key);
                if (section is null) return null;     // 未同梱は null
                // Every kind other than Grid is served as mesh data.
                object source = section.Kind != PackedKind.Grid
                    ? new MeshSource(pack.OpenMesh(section))
                    : new GridSource(pack.OpenGrid(section));
                // Stored while still holding the lock, so concurrent callers never build two
                // sources for one key.
                Opened[key] = source;
                return source;
            }
        }

        /// <summary>同梱パックの目次を返す。</summary>
        public static PackDirectory ReadDirectory()
        {
            lock (Gate) return OpenPack().Directory;
        }

        /// <summary>対象ファイル名（完全一致、なければ先頭一致）で目次を引き、テーブルを開く。</summary>
        public static (PackSection Section, MeshTable? Mesh, GridTable? Grid)? OpenTable(string namePrefix)
        {
            // この経路でも Provide と同じ拒否を行う。
            if (!IxbeVoDesktop.IsFullEdition && IxbeVoDesktop.IsRestrictedDbName(namePrefix))
                throw new RestrictedDataException(namePrefix);
            lock (Gate)
            {
                var pack = OpenPack();
                // An exact match wins; otherwise the first section in directory order whose name
                // starts with the prefix, ignoring case.
                var section = pack.Directory.Find(namePrefix)
                    ?? pack.Directory.Sections.FirstOrDefault(s =>
                        s.Name.StartsWith(namePrefix, System.StringComparison.OrdinalIgnoreCase));
                if (section is null) return null;
                // Each call opens fresh tables; nothing is added to Opened.
                return section.Kind != PackedKind.Grid
                    ? (section, pack.OpenMesh(section), null)
                    : (section, null, pack.OpenGrid(section));
            }
        }

        public static void Clear()
        {
            lock (Gate) { Opened.Clear(); _pack = null; }
        }

        // パックは 1 回だけ開いて検証し、以後はキャッシュを返す。
        private static PackReader OpenPack()
        {
            // Only called while Gate is held, so the check and the later assignment cannot
            // interleave.
            if (_pack is not null) return _pack;
            // If this throws, _pack stays null and the next call tries again.
            var protectedPack = DbProtection.OpenPack(PackPath, PackName, PackSha256);
            // Full 以外の版で、制限対象の名前を含むパックは開かせない。
            if (!IxbeVoDesktop.IsFullEdition
                && protectedPack.Directory.Sections.Any(s => IxbeVoDesktop.IsRestrictedDbName(s.Name)))
                throw new PackedDataException("同梱データを開けません（この版のパックではありません）");
            // Assigned only after the edition check passes, so a rejected pack is reopened and
            // rejected on every call.
            _pack = protectedPack;
            return protectedPack;
        }

        private sealed class MeshSource : IMeshCorrectionData
        {
            private readonly MeshTable _table;
            /// <summary>
            /// One buffer per source, reused by every lookup.
            /// </summary>
            private readonly int[] _buf = new int[3];   // [Db, Dl, Dh] 値
            public MeshSource(MeshTable table) => _table = table;

            public bool TryGet(string meshCode, int? yearNo, out double dbSec, out double dlSec, out double dhM)
            {
                // Zeroed first, so every false return also reports zeros.
                dbSec = dlSec = dhM = 0;
                if (!TryParse(meshCode, out var code)) return false;
                bool ok;
                // Locking the buffer keeps concurrent TryGet calls on the same source from
                // overwriting each other's values.
                lock (_buf)         // 読戻しバッファの共有を防ぐ
                {
                    // A year layer is used only when a year is given and the table has more than
                    // one layer; otherwise yearNo is ignored.
                    ok = yearNo is int y && _table.Layers.Count > 1
                        ? _table.TryGet(code, y, _buf)
                        : _table.TryGet(code, _buf);
                    if (ok)
                    {
                        dbSec = _table.ToReal(_buf[0]);
                        dlSec = _table.ToReal(_buf[1]);
                        // Tables with fewer than three columns report dhM as 0.
                        dhM = _table.ColumnCount >= 3 ? _table.ToReal(_buf[2]) : 0;
                    }
                }
                return ok;
            }

            public List<int> YearNosForMesh(string bottomLeft, string bottomRight, string topLeft, string topRight)
            {
                // The non-short-circuit | runs all four parses; if any fails, an empty list is
                // returned.
                if (!TryParse(bottomLeft, out var a) | !TryParse(bottomRight, out var b)
                    | !TryParse(topLeft, out var c) | !TryParse(topRight, out var d))
                    return new List<int>();
                return _table.YearNosForCorners(a, b, c, d);
            }

            private static bool TryParse(string meshCode, out int code)
            {
                code = 0;
                // Exactly eight ASCII digits are accepted. Leading zeros are dropped, e.g.
                // "01234567" becomes 1234567. The largest value, 99999999, fits in an int.
                if (meshCode.Length != 8) return false;
                int value = 0;
                foreach (var ch in meshCode)
                {
                    if (ch is < '0' or > '9') return false;
                    value = value * 10 + (ch - '0');
                }
                code = value;
                return true;
            }
        }

        private sealed class GridSource : IGridData
        {
            private readonly GridTable _grid;
            public GridSource(GridTable grid) => _grid = grid;

            public bool TryGet(int row, int col, out double value)
            {
                if (_grid.TryGet(row, col, out var raw))
                {
                    value = _grid.ToReal(raw);
                    return true;
                }
                // On failure value is 999, so callers must check the return value.
                value = 999;
                return false;
            }
        }
    }
}
