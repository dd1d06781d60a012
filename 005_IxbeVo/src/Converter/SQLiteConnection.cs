/*
 * Lets code written against an SQLite connection compile while refusing to open any database: the
 * constructor always throws NotSupportedException naming only the file, so Table and ExecuteScalar
 * are never reached on a real instance, and Close and Dispose do nothing.
 */
namespace IxbeVo.Converter;

// この版では SQLite は使わない。using SQLite; を持つ呼び出し側をそのままコンパイルするための最小スタブ。
// IxbeVo は SQLite.NET へは依存しない。
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:命名スタイル",
    Justification = "SQLite.NET（sqlite-net-pcl）の名前と同一にする（呼び出し側・usingを変えないため）")]
public sealed class SQLiteConnection : System.IDisposable
{
    public SQLiteConnection(string databasePath)
    {
        throw new System.NotSupportedException(
            "この版は SQLite の DB を読みません（同梱データは独自形式のパックだけ）: " +
            System.IO.Path.GetFileName(databasePath));
    }

    public System.Collections.Generic.IEnumerable<T> Table<T>()
    { throw new System.NotSupportedException("この版は SQLite の DB を読みません"); }

    public T ExecuteScalar<T>(string query, params object[] args)
    { throw new System.NotSupportedException("この版は SQLite の DB を読みません"); }

    public void Close() { }
    public void Dispose() { }
}
