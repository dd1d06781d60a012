/*
 * Derives per-file secrets from a master key with HMAC-SHA256, and detects unencrypted SQLite
 * files by their 16-byte header. PassphraseFor and KeyIdFor both put the Scheme prefix into their
 * HMAC message, so changing Scheme changes every passphrase and key id at once. IsPlaintextSqlite
 * needs no key and looks only at the start of the file.
 */
using System.Security.Cryptography;

namespace IxbeVo.Desktop;

/// <summary>
/// DB 暗号化の鍵派生。
/// マスター鍵から HMAC-SHA256 でファイルごとのパスフレーズと鍵の識別子を作る。
/// </summary>
internal static class DbKeyDerivation
{
    internal const string Scheme = "gcvd-db-v1";
    internal static readonly byte[] SqliteMagic = System.Text.Encoding.ASCII.GetBytes("SQLite format 3\0");

    /// <summary>パス依存なし。ファイル名（小文字）だけを文脈に使う。</summary>
    internal static string PassphraseFor(byte[] master, string dbFileName)
    {
        if (master == null || master.Length < 32) throw new System.ArgumentException("鍵は 32 バイト以上", nameof(master));
        // Only the lowercased file name enters the HMAC, so "C:\x\TKY2JGD.db" and "tky2jgd.db"
        // give the same passphrase whatever the folder.
        var name = System.IO.Path.GetFileName(dbFileName).ToLowerInvariant();
        using (var hmac = new HMACSHA256(master))
        {
            // The result is 64 lowercase hex characters, one pair per HMAC byte.
            return System.Convert.ToHexString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{Scheme}:{name}"))).ToLowerInvariant();
        }
    }

    /// <summary>鍵の識別用（16 桁）。秘密は含まない。</summary>
    internal static string KeyIdFor(byte[] master)
    {
        using (var hmac = new HMACSHA256(master))
        {
            // Only the first 8 of the 32 HMAC bytes are hex-encoded, giving 16 characters. The
            // "key-id" context keeps it distinct from any per-file passphrase.
            return System.Convert.ToHexString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{Scheme}:key-id")), 0, 8).ToLowerInvariant();
        }
    }

    internal static bool IsPlaintextSqlite(string path)
    {
        try
        {
            using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            Span<byte> head = stackalloc byte[16];
            // A short read, as from a file under 16 bytes, counts as not plaintext.
            return fs.Read(head) == 16 && head.SequenceEqual(SqliteMagic);
        }
        catch (System.IO.IOException) { return false; } // 消えていた・読めなかった: 中身は「平文 SQLite」ではない
    }
}
