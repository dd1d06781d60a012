/*
 * Streams an XML byte array through an XmlTextReader and turns each element start, element end,
 * and text or whitespace node into a call on an XmlSaxHandler, stopping once the handler sets
 * Aborted. Self-closing elements get a synthesized end call, so handlers always see matched
 * start/end pairs. Namespaces is off, so names keep their prefixes and Local strips them.
 */
using System.Xml;

namespace GeoConverterJP.Formats;

/// <summary>
/// XML の SAX 風ストリーミング。DOM を作らずに、要素の開始・文字・終了をハンドラへ順に流す。
/// ハンドラは <see cref="AbortParsing"/> で途中で解析を打ち切れる。
/// </summary>
internal abstract class XmlSaxHandler
{
    public abstract void StartElement(string name, XmlReader attributes);
    public abstract void Characters(string text);
    public abstract void EndElement(string name);
    public bool Aborted { get; private set; }
    protected void AbortParsing() => Aborted = true;
}

internal static class XmlSax
{
    public static bool Parse(byte[] data, XmlSaxHandler h)
    {
        using (var ms = new MemoryStream(data, false))
        {
            using var xr = new XmlTextReader(ms) {
                Namespaces = false,
                DtdProcessing = DtdProcessing.Ignore, // 外部 DTD へ勝手に行かせない
                XmlResolver = null,
                WhitespaceHandling = WhitespaceHandling.All,
            };
            try
            {
                // Returns true both when the whole input is read and when the handler aborts;
                // events delivered before an XmlException stay delivered even though false is
                // returned.
                while (!h.Aborted && xr.Read())
                {
                    switch (xr.NodeType)
                    {
                        case XmlNodeType.Element:
                        {
                            // Name and IsEmptyElement are read before the handler runs, because
                            // the handler gets the live reader and may move it onto attributes.
                            var n = xr.Name;
                            var empty = xr.IsEmptyElement;
                            h.StartElement(n, xr);
                            // 自己終端 <.../> は End を出さないので、open/close で組む側が落ちないように合成する
                            if (empty && !h.Aborted) h.EndElement(n);
                            break;
                        }
                        case XmlNodeType.EndElement:
                            h.EndElement(xr.Name);
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.Whitespace:
                        case XmlNodeType.SignificantWhitespace:
                            // With WhitespaceHandling.All, whitespace between elements also
                            // reaches Characters.
                            h.Characters(xr.Value);
                            break;
                    }
                }
                return true;
            }
            catch (XmlException)
            {
                return false; // 解析できなかったときは false を返す
            }
        }
    }

    /// <summary>修飾名から接頭辞を除いた local-name() 相当の部分を取る。</summary>
    public static string Local(string n)
    {
        var i = n.LastIndexOf(':');
        return i < 0 ? n : n[(i + 1)..];
    }

    /// <summary>空白区切りの数値列を読む。数値として読めない語は飛ばす。</summary>
    public static List<double> Numbers(string s)
    {
        var list = new List<double>();
        // A null separator array splits on any whitespace, so "1.5  abc\n2" yields [1.5, 2].
        foreach (var tok in s.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
        {
            if (SwiftDouble.Parse(tok) is { } v) list.Add(v);
        }
        return list;
    }
}
