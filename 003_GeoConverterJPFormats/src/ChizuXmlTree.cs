/*
 * Builds a small element tree from map XML bytes through the SAX layer, keeping each element's
 * name without its prefix, its attributes (also without prefixes), its child elements and its
 * own text. Lookups by name search descendants depth-first in document order.
 */
using System.Text;
using System.Xml;

namespace GeoConverterJP.Formats;

/// <summary>地図XML の要素木の1要素。名前は接頭辞を除いたもの。</summary>
public sealed class ChizuXmlNode
{
    public string Name { get; }
    public Dictionary<string, string> Attrs { get; } = new();
    public List<ChizuXmlNode> Children { get; } = new();
    /// <summary>この要素の直下の文字（子要素の中の文字は含まない）。</summary>
    public StringBuilder Text { get; } = new();

    public ChizuXmlNode(string name) => Name = name;

    /// <summary>子孫のうち名前が一致する要素（文書順、自身は含まない）。</summary>
    public IEnumerable<ChizuXmlNode> All(string name)
    {
        foreach (var c in Children)
        {
            if (c.Name == name) yield return c;
            foreach (var d in c.All(name)) yield return d;
        }
    }

    /// <summary>子孫のうち最初に名前が一致する要素。無ければ null。</summary>
    public ChizuXmlNode? First(string name) => All(name).FirstOrDefault();

    /// <summary>最初に名前が一致する子孫の文字（前後の空白を除く）。無ければ null。</summary>
    public string? TextOf(string name) => First(name)?.Text.ToString().Trim();
}

/// <summary>地図XML のバイト列から <see cref="ChizuXmlNode"/> の木を組む。</summary>
public static class ChizuXmlTreeBuilder
{
    /// <summary>ルート要素を返す。解析できなければ null。</summary>
    public static ChizuXmlNode? Build(byte[] data)
    {
        var h = new Handler();
        if (!XmlSax.Parse(data, h)) return null;
        return h.Root;
    }

    private sealed class Handler : XmlSaxHandler
    {
        private readonly Stack<ChizuXmlNode> _open = new();
        public ChizuXmlNode? Root;

        public override void StartElement(string name, XmlReader attributes)
        {
            var node = new ChizuXmlNode(XmlSax.Local(name));
            if (attributes.MoveToFirstAttribute())
            {
                do
                {
                    // 名前空間宣言は属性に入れない
                    if (attributes.Name == "xmlns" || attributes.Name.StartsWith("xmlns:", StringComparison.Ordinal)) continue;
                    node.Attrs[XmlSax.Local(attributes.Name)] = attributes.Value;
                } while (attributes.MoveToNextAttribute());
                attributes.MoveToElement();
            }
            if (_open.Count > 0) _open.Peek().Children.Add(node);
            else Root ??= node;
            _open.Push(node);
        }

        public override void Characters(string text)
        {
            if (_open.Count > 0) _open.Peek().Text.Append(text);
        }

        public override void EndElement(string name)
        {
            if (_open.Count > 0) _open.Pop();
        }
    }
}
