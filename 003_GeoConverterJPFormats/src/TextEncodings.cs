/*
 * Turns raw file bytes into text by trying decoders from strictest to loosest, and reports which
 * one worked. Each decoder throws on invalid input, so a failure passes on to the next step and
 * never yields replacement characters. The static constructor registers the code-page provider
 * before CP932 is first used. Encode turns a characters-not-representable failure into null for
 * callers to report.
 */
using System.Text;

namespace GeoConverterJP.Formats;

/// <summary>
/// テキスト入出力のエンコーディング。
///
/// 読み込み時は UTF-8 BOM → UTF-16 BOM → UTF-8 → Shift-JIS/CP932 の順に
/// 検出する。UTF-8 は明示的な strict 指定が必要（.NET の既定は置換）。
/// </summary>
public static class TextEncodings
{
    /// <summary>厳格な UTF-8（検出と書き出し用。BOM なし）。</summary>
    public static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    static TextEncodings()
    {
        // Without this registration, code page 932 is not available on .NET and Cp932 would throw.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>CP932 (Windows-31J)。</summary>
    public static Encoding Cp932 => Encoding.GetEncoding(932, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    /// <summary>
    /// バイト列をテキストへ戻す。読み込みに使われたエンコーディング名も返す。
    /// </summary>
    public static (string? text, string encoding) DecodeData(byte[] data)
    {
        // UTF-8 BOM
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            // The three BOM bytes are skipped; if the rest is not valid UTF-8, detection falls
            // through to the later checks.
            try { return (Utf8NoBom.GetString(data, 3, data.Length - 3), "UTF-8 (BOM あり)"); }
            catch (DecoderFallbackException) { /* fall through */ }
        }

        if (data.Length >= 2)
        {
            if (data[0] == 0xFF && data[1] == 0xFE)
            {
                // FF FE marks little-endian and FE FF big-endian; both are reported simply as
                // "UTF-16".
                try { return (new UnicodeEncoding(false, true, throwOnInvalidBytes: true).GetString(data, 2, data.Length - 2), "UTF-16"); }
                catch (DecoderFallbackException) { /* fall through */ }
            }
            else if (data[0] == 0xFE && data[1] == 0xFF)
            {
                try { return (new UnicodeEncoding(true, true, throwOnInvalidBytes: true).GetString(data, 2, data.Length - 2), "UTF-16"); }
                catch (DecoderFallbackException) { /* fall through */ }
            }
        }

        // Plain ASCII passes this strict check, so such files are reported as UTF-8.
        try { return (Utf8NoBom.GetString(data), "UTF-8"); }
        catch (DecoderFallbackException) { /* fall through */ }

        try
        {
            // The label only records whether CP932-specific bytes appeared; the text is decoded
            // with CP932 either way.
            return (Cp932.GetString(data),
                UsesCp932Extensions(data) ? "CP932 (Windows Shift-JIS)" : "Shift-JIS");
        }
        catch (DecoderFallbackException) { /* fall through */ }

        // Null text tells Read to raise a decode error.
        return (null, "不明");
    }

    /// <summary>
    /// バイト列が CP932 拡張領域の文字、または Shift-JIS に無い 1 バイト値
    /// （0x80・0xA0・0xFD 以上）を含むか判定する。
    /// </summary>
    private static bool UsesCp932Extensions(byte[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            byte lead = data[i];
            // These ranges are the double-byte lead bytes; any other byte is handled as a single
            // byte.
            bool isLead = (lead >= 0xE0 && lead <= 0xFC) || (lead >= 0x81 && lead <= 0x9F);
            if (isLead)
            {
                switch (lead)
                {
                    case 0x87:
                        // NEC 特殊文字のリードバイト。
                        return true;
                    case 0xED or 0xEE or >= 0xFA:
                        // NEC 選定 IBM 拡張文字・IBM 拡張文字のリードバイト。
                        return true;
                    default:
                        // The trail byte is skipped so it is not taken as a lead or a single byte.
                        i++;
                        break;
                }
            }
            else if (lead == 0x80 || lead == 0xA0 || lead >= 0xFD)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any label starting with "UTF" maps to BOM-less strict UTF-8, and every other label maps to
    /// CP932.
    /// </summary>
    public static Encoding ForLabel(string label) =>
        label.StartsWith("UTF", StringComparison.Ordinal) ? Utf8NoBom : Cp932;

    /// <summary>文字列をバイト列へ。表現できない文字があれば null。</summary>
    public static byte[]? Encode(string text, Encoding encoding)
    {
        // Because the encoders used here throw on unrepresentable characters, such text returns
        // null instead of substituted bytes.
        try { return encoding.GetBytes(text); }
        catch (EncoderFallbackException) { return null; }
    }
}
