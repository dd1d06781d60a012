/*
 * Holds the master key used to open the encrypted data pack. That key is either a runtime key set
 * by Unlock or, when none is set, a key rebuilt from DbKeyMaterial.PartA and PartB. OpenPack
 * fetches the key, passes it to PackReader.Open and then wipes any rebuilt copy, while a runtime
 * key stays in place. Unlock and Lock replace the runtime key under InitLock.
 */
using IxbeVo.PackedData;

namespace IxbeVo.Desktop;

/// <summary>同梱 DB の暗号化。</summary>
public static class DbProtection
{
    /// <summary>
    /// Null until Unlock is called; Lock zeroes it and sets it back to null.
    /// </summary>
    private static byte[] _runtimeKey;
    private static readonly object InitLock = new();

    public static bool IsPlaintextSqlite(string path) => DbKeyDerivation.IsPlaintextSqlite(path);

    /// <summary>保護データを開ける状態か。</summary>
    public static bool HasEmbeddedKey => true; // Pack 鍵は DbKeyMaterial.PartA/PartB に常時ある
    /// <summary>
    /// Always true, because HasEmbeddedKey is a constant true.
    /// </summary>
    public static bool IsUnlocked => _runtimeKey != null || HasEmbeddedKey;

    /// <summary>実行時鍵を設定する（テスト・ツール用）。</summary>
    public static void Unlock(System.ReadOnlySpan<byte> masterKey)
    {
        if (masterKey.Length != 32) throw new System.ArgumentException("鍵は 32 バイト", nameof(masterKey));
        lock (InitLock)
        {
            // ToArray copies the span, so the caller may clear its own buffer without touching the
            // stored key.
            _runtimeKey = masterKey.ToArray();
        }
    }

    /// <summary>実行時鍵を消去して捨てる。</summary>
    public static void Lock()
    {
        lock (InitLock)
        {
            if (_runtimeKey != null) System.Array.Clear(_runtimeKey);
            _runtimeKey = null;
        }
    }

    /// <summary>dbpack.json の key_id と一致するか（dotnet run の fail-fast 用）。</summary>
    public static bool MatchesPack(System.ReadOnlySpan<byte> masterKey)
    {
        var id = IxbeVoDesktop.PackKeyId;
        // False when dbpack.json has no key_id or the key is not 32 bytes. Otherwise the
        // 16-character key ids are compared case-insensitively.
        return id != null && masterKey.Length == 32
            && string.Equals(id, DbKeyDerivation.KeyIdFor(masterKey.ToArray()), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>パック本体を開く。</summary>
    public static PackReader OpenPack(string path, string packId, string sha256)
    {
        var key = MasterKey();
        try { return PackReader.Open(path, key, packId, sha256); }
        finally { if (!ReferenceEquals(key, _runtimeKey)) System.Array.Clear(key); }
    }

    private static byte[] MasterKey()
    {
        // Read once into a local so that the null check and the return use the same reference.
        var runtime = _runtimeKey;
        if (runtime != null) return runtime;
        var a = DbKeyMaterial.PartA; var b = DbKeyMaterial.PartB;
        var k = new byte[a.Length];
        // XOR byte by byte. The length comes from PartA, so PartB must be at least as long.
        for (var i = 0; i < k.Length; i++) k[i] = (byte)(a[i] ^ b[i]);
        return k;
    }
}

/// <summary>ライセンスの認証前のため変換データを開けない。</summary>
public sealed class DatabaseLockedException : System.InvalidOperationException
{
    public DatabaseLockedException() : base("ライセンスの認証が済んでいないため、変換データを開けません。") { }
}

public sealed class UnprotectedDataException : System.InvalidOperationException
{
    /// <summary>
    /// FileName keeps the name exactly as the caller passed it, for use in its own message.
    /// </summary>
    public UnprotectedDataException(string fileName) : base($"暗号化されていない DB は読み込みません: {fileName}") { FileName = fileName; }
    public string FileName { get; }
}
