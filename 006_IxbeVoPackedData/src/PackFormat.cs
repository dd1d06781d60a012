/*
 * Holds the format-2 bundle constants and the HKDF-SHA256 derivations that give separate 32-byte
 * keys for the pack id, the directory and each section. It also holds the case-insensitive byte
 * scan that PackWriter uses to reject bundles containing a listed string. The keys differ only by
 * their info text, so one master key yields an unrelated key for each pack id and for each section
 * name and version.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace IxbeVo.PackedData;

/// <summary>形式 2（束ねた電子媒体）の設計値。形式 1 の <see cref="PackedFormat"/> には足さない。</summary>
public static class PackFormat
{
    /// <summary>パックの形式の整数。区画の形式（1）とは違う。目次が持つ。</summary>
    public const int Format = 2;

    /// <summary>パックの長さの刻み 256KiB。</summary>
    public const int Align = 262_144;

    /// <summary>先頭の前置 16B（目次の nonce 12B ＋ 目次の長さ 4B）。</summary>
    public const int PrefixBytes = 16;

    /// <summary>GCM の乱数 12B。</summary>
    public const int NonceBytes = 12;
    /// <summary>
    /// GCM tag length. Writer and reader both build AesGcm with this size and place each tag
    /// directly after its ciphertext.
    /// </summary>
    public const int TagBytes = 16;

    /// <summary>目次の長さの安全帯。越えたらファイルが食い違っているものとして扱う。</summary>
    public const int MaxDirectoryBytes = 1_048_576;

    /// <summary>利用区分（パック ID と目次が持つ）。</summary>
    public const string EditionFull = "Full";
    public const string EditionGeneral = "General";

    /// <summary>禁止文字列。</summary>
    public static readonly IReadOnlyList<string> ForbiddenStrings = new[]
    {
        "TKY2JGD",
        "jgdMerge",
        "pos2jgd",
        "SemiDyna",
        "JPGEO",
        "gsigeo",
        ".par",
        ".db",
        "GCVDPAK",
        "tky2jgd_corrections",
        "mesh_corrections",
        "geoid_data",
        "db_sec",
        "dl_sec",
    };

    /// <summary>パック ID を作る鍵。</summary>
    public static byte[] NameKey(ReadOnlySpan<byte> masterKey) => Derive(masterKey, "gpd-v2:name");

    /// <summary>目次を包む鍵。</summary>
    public static byte[] DirectoryKey(ReadOnlySpan<byte> masterKey, string packId) =>
        Derive(masterKey, "gpd-v2:dir:" + packId);

    /// <summary>区画を包む鍵。info に区画名と data_version を足す（改訂が別鍵）。</summary>
    public static byte[] SectionKey(ReadOnlySpan<byte> masterKey, string name, string dataVersion) =>
        Derive(masterKey, "gpd-v2:sec:" + name + ":" + dataVersion);

    /// <summary>パック ID（16 桁小文字 hex）。利用区分・作成日・区画名と版から作る。</summary>
    public static string PackIdFor(ReadOnlySpan<byte> masterKey, string edition, string created,
        IEnumerable<(string Name, string DataVersion)> sections)
    {
        // Sections go in input order, so reordering them, or changing the edition, the creation
        // text or any version, gives a different id. Sections A@1 and B@2 make the text end in
        // "A@1,B@2".
        var raw = "gpd-v2:" + edition + ":" + created + ":" +
            string.Join(",", System.Linq.Enumerable.Select(sections, s => s.Name + "@" + s.DataVersion));
        var key = NameKey(masterKey);
        try
        {
            var mac = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(raw));
            // Only the first 8 of the 32 MAC bytes are kept, which gives the 16 lowercase hex
            // digits that IsPackIdShape expects.
            return Convert.ToHexStringLower(mac, 0, 8);
        }
        finally { Array.Clear(key); }
    }

    /// <summary>
    /// Accepts lowercase hex only, matching the output of PackIdFor.
    /// </summary>
    public static bool IsPackIdShape(string name) => name.Length == 16
        && System.Linq.Enumerable.All(name, c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>区画の AEAD の AAD（パック ID ＋ 区画名）。</summary>
    internal static byte[] SectionAad(string packId, string name) => Encoding.UTF8.GetBytes(packId + name);

    /// <summary>
    /// 一致した禁止文字列を返す（無ければ null）。
    /// 大文字小文字は区別しない。
    /// </summary>
    public static string? FindForbidden(ReadOnlySpan<byte> bytes)
    {
        foreach (var w in ForbiddenStrings)
            if (IndexOfAsciiIgnoreCase(bytes, w) >= 0) return w;
        return null;
    }

    /// <summary>
    /// Lowercases the word once, then tests each start position against the word's first byte in
    /// either case. In the remaining bytes it folds A–Z to lowercase before comparing, so "Ab"
    /// matches "aB", while non-letter bytes must match exactly.
    /// </summary>
    static int IndexOfAsciiIgnoreCase(ReadOnlySpan<byte> bytes, string word)
    {
        var w = Encoding.ASCII.GetBytes(word.ToLowerInvariant());
        var a = w[0];
        var u = (byte)char.ToUpperInvariant((char)a);
        for (var i = 0; i <= bytes.Length - w.Length; i++)
        {
            var b = bytes[i];
            if (b != a && b != u) continue;
            var ok = true;
            for (var k = 1; k < w.Length; k++)
            {
                var c = bytes[i + k];
                if (c is >= (byte)'A' and <= (byte)'Z') c += 32;
                if (c != w[k]) { ok = false; break; }
            }
            if (ok) return i;
        }
        return -1;
    }

    static byte[] Derive(ReadOnlySpan<byte> masterKey, string info)
    {
        // Master keys shorter than 32 bytes are rejected. Longer ones are used whole as HKDF input
        // with an empty salt.
        if (masterKey.Length < 32) throw new ArgumentException("マスター鍵は 32 バイト以上", nameof(masterKey));
        var k = new byte[32];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, k, ReadOnlySpan<byte>.Empty, Encoding.UTF8.GetBytes(info));
        return k;
    }
}
