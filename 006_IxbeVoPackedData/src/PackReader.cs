/*
 * Opens a format-2 bundle held in memory and checks it in a fixed order: whole-file SHA-256,
 * length, directory length, AES-GCM decryption of the directory, format and pack id, then every
 * section's bounds. Only when all of these pass does it derive one key per section and return a
 * reader. Section bodies are decrypted, decompressed and hashed only when OpenMesh or OpenGrid
 * asks for them. Every failure surfaces as PackedDataException.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace IxbeVo.PackedData;

/// <summary>形式 2 のパックを開く。開けたら検査は済んでいる（配付 ID を照合し、目次と区画を AEAD で認証する）。</summary>
public sealed class PackReader
{
    readonly byte[] _bytes;
    /// <summary>
    /// Indexed like Directory.Sections, with one key per section derived once in Open.
    /// </summary>
    readonly byte[][] _sectionKeys;
    private PackReader(byte[] bytes, PackDirectory directory, byte[][] sectionKeys)
    { _bytes = bytes; Directory = directory; _sectionKeys = sectionKeys; }

    /// <summary>開いた目次。</summary>
    public PackDirectory Directory { get; }

    /// <summary>パックを開く。</summary>
    public static PackReader Open(byte[] bytes, ReadOnlySpan<byte> masterKey,
        string expectedPackId, string expectedSha256)
    {
        // ① パック全体の SHA-256 を照合する。
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new PackedDataException("同梱データを開けません（パックが違います）");
        // ② パック長が 256KiB の倍数
        if (bytes.Length < PackFormat.PrefixBytes + PackFormat.TagBytes || bytes.Length % PackFormat.Align != 0)
            throw new PackedDataException("同梱データを開けません（パックの長さ）");
        // ③ nonce の後の 4B（目次の長さ）を読む
        var jsonLen = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(PackFormat.NonceBytes, 4));
        // The stored length is the directory ciphertext length plus 16, so the ciphertext spans
        // bytes 16 to jsonLen and its tag follows. A 1,000-byte directory stores 1,016, its tag
        // ends at 1,032, and sections start there.
        if (jsonLen <= PackFormat.PrefixBytes || jsonLen > PackFormat.MaxDirectoryBytes || PackFormat.PrefixBytes + jsonLen > bytes.Length)
            throw new PackedDataException("同梱データを開けません（目次の長さ）");
        var nonce = bytes.AsSpan(0, PackFormat.NonceBytes);
        // The AAD is the nonce plus the length field, so an altered length fails authentication
        // even when it passes the range checks.
        var aad = bytes.AsSpan(0, PackFormat.PrefixBytes);
        var cipher = bytes.AsSpan(PackFormat.PrefixBytes, jsonLen - PackFormat.PrefixBytes);
        var tag = bytes.AsSpan(PackFormat.PrefixBytes + jsonLen - PackFormat.PrefixBytes, PackFormat.TagBytes);
        var plain = new byte[cipher.Length];
        // The key comes from the caller's expected pack id, so a pack built under another id fails
        // here before anything is parsed.
        var dirKey = PackFormat.DirectoryKey(masterKey, expectedPackId);
        try
        {
            using var gcm = new AesGcm(dirKey, PackFormat.TagBytes);
            gcm.Decrypt(nonce, cipher, tag, plain, aad);
        }
        catch (CryptographicException ex)
        { throw new PackedDataException("同梱データを開けません（目次）", ex); }
        finally { Array.Clear(dirKey); }
        var d = PackDirectory.Parse(plain);
        Array.Clear(plain);
        if (d.Format != PackFormat.Format)
            throw new PackedDataException("同梱データを開けません（形式の版）");
        if (!string.Equals(d.PackId, expectedPackId, StringComparison.Ordinal))
            throw new PackedDataException("同梱データを開けません（パックが違います）");
        // ④ 各区画の番地が収まるか
        var dataOffset = PackFormat.PrefixBytes + jsonLen;
        // Each box must start after the directory tag, hold at least a nonce, a tag and one
        // ciphertext byte, and end inside the file, so OpenBody can slice it directly.
        foreach (var s in d.Sections)
            if (s.Offset < dataOffset || s.Length < PackFormat.NonceBytes + PackFormat.TagBytes + 1
                || s.Offset + s.Length > bytes.Length || s.BodyLength <= 0)
                throw new PackedDataException($"同梱データを開けません（区画 {s.Index}）");
        var keys = new byte[d.Sections.Count][];
        for (var i = 0; i < keys.Length; i++)
            keys[i] = PackFormat.SectionKey(masterKey, d.Sections[i].Name, d.Sections[i].DataVersion);
        return new PackReader(bytes, d, keys);
    }

    public static PackReader Open(string path, ReadOnlySpan<byte> masterKey,
        string expectedPackId, string expectedSha256)
    {
        byte[] bytes;
        try { bytes = System.IO.File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { throw new PackedDataException("同梱データを開けません（パックが見つかりません）", ex); }
        return Open(bytes, masterKey, expectedPackId, expectedSha256);
    }

    /// <summary>区画を名前で探す。</summary>
    public PackSection? Find(string name) => Directory.Find(name);

    /// <summary>メッシュを開く。区画の検査が正本で、中身の検査が落ちたら区画番号付きに付け替える。</summary>
    public MeshTable OpenMesh(PackSection section)
    {
        if (section.Kind != PackedKind.Mesh) throw new PackedDataException($"同梱データを開けません（区画 {section.Index}）");
        var body = OpenBody(section);
        // A parse failure is rethrown with the section index, and the original is kept as the
        // inner exception.
        try { return PackedReader.ParseMeshBody(section.ColumnCount, section.Scale, section.Records, body); }
        catch (PackedDataException ex) { throw new PackedDataException($"同梱データを開けません（区画 {section.Index}）", ex); }
    }

    /// <summary>網状図を開く。</summary>
    public GridTable OpenGrid(PackSection section)
    {
        if (section.Kind != PackedKind.Grid) throw new PackedDataException($"同梱データを開けません（区画 {section.Index}）");
        var body = OpenBody(section);
        try { return PackedReader.ParseGridBody(section.Scale, section.Records, body); }
        catch (PackedDataException ex) { throw new PackedDataException($"同梱データを開けません（区画 {section.Index}）", ex); }
    }

    /// <summary>区画を包みから開き、展開して本体の SHA-256 を照合する。</summary>
    internal byte[] OpenBody(PackSection section)
    {
        // The reference check requires the section object to come from this reader's own
        // directory, so an index and offsets from another pack cannot pick a key or bytes here.
        if (section.Index < 0 || section.Index >= _sectionKeys.Length || !ReferenceEquals(Directory.Sections[section.Index], section))
            throw new PackedDataException("同梱データを開けません（区画）");
        var box = _bytes.AsSpan((int)section.Offset, section.Length);
        var nonce = box[..PackFormat.NonceBytes];
        var cipher = box[PackFormat.NonceBytes..^PackFormat.TagBytes];
        var tag = box[^PackFormat.TagBytes..];
        var plain = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(_sectionKeys[section.Index], PackFormat.TagBytes);
            // The AAD binds the box to this pack id and section name, so a box copied under
            // another name or into another pack fails to authenticate.
            gcm.Decrypt(nonce, cipher, tag, plain, PackFormat.SectionAad(Directory.PackId, section.Name));
        }
        catch (CryptographicException ex)
        { throw new PackedDataException($"同梱データを開けません（区画 {section.Index}）", ex); }
        byte[] body;
        // Decompression receives the expected body length. Its failures become the section-indexed
        // error, and the plaintext is cleared either way.
        try { body = PackedReader.Decompress(plain, section.BodyLength); }
        catch (Exception ex) when (ex is PackedDataException or System.IO.InvalidDataException)
        { throw new PackedDataException($"同梱データを開けません（区画 {section.Index}）", ex); }
        finally { Array.Clear(plain); }
        // The decompressed body, not the ciphertext, is compared with the directory digest,
        // ignoring hex case.
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(body)), section.BodySha256, StringComparison.OrdinalIgnoreCase))
            throw new PackedDataException($"同梱データを開けません（区画 {section.Index}）");
        return body;
    }
}
