/*
 * Turns definition text into a flat list of TomlDef entries, one for each header and each
 * key/value line, and each entry carries its full path, the raw value text and a line number.
 * Parse normalizes line endings and runs a single-use Parser, which walks the text once with a
 * shared cursor and line counter. Run sends each line to Header or KeyValue, and these call Keys,
 * Value and the string readers, which all advance that same cursor. Four collections keyed by
 * joined paths record what has been defined so far, so redefinitions and clashes between tables,
 * arrays of tables and values are rejected in reading order.
 */
using System.Text;

namespace GeoConverterJP.Services;

/// <summary>One header or key/value line read from the file.</summary>
/// <param name="Path">Table names followed by the key names (an element of an array of tables appears as "#n", counted from 1).</param>
/// <param name="IsHeader">True for a [...] or [[...]] line.</param>
/// <param name="HeaderRaw">The header of the current table as written (empty above the first header).</param>
/// <param name="Value">The raw text of the value as written; null for a header line.</param>
/// <param name="Line">Line number, from 1.</param>
public sealed record TomlDef(IReadOnlyList<string> Path, bool IsHeader,
    string HeaderRaw, string? Value, int Line);

/// <summary>Parser for the subset of TOML used by the definition files.</summary>
/// <remarks>
/// A parse error is thrown as TomlFormatException, whose message the caller shows as it is.
/// </remarks>
public static class TomlLite
{
    /// <summary>Reads the whole text and returns its headers and key/value entries.</summary>
    /// <exception cref="TomlFormatException">Part of the text cannot be read.</exception>
    public static List<TomlDef> Parse(string text)
    {
        // CRLF is folded to LF first so every reader can treat '\n' alone as the line end, and the
        // line counts stay correct.
        var p = new Parser(text.Replace("\r\n", "\n"));
        p.Run();
        return p.Defs;
    }

    /// <summary>Returns null when the text reads without error, otherwise the message of the first error.</summary>
    public static string? Problem(string text)
    {
        // Only the format exception becomes a message; any other exception still propagates to the
        // caller.
        try { Parse(text); return null; }
        catch (TomlFormatException e) { return e.Message; }
    }

    /// <summary>Whether the path starts with the given names.</summary>
    public static bool StartsWith(IReadOnlyList<string> path, params string[] prefix)
    {
        if (path.Count < prefix.Length) return false;
        // Compares position by position over the prefix only, so an empty prefix matches every
        // path; ["a","b","c"] starts with "a","b" but not with "b".
        return prefix.Select((s, i) => path[i] == s).All(b => b);
    }

    /// <summary>Recursive descent reader following the TOML grammar.</summary>
    /// <remarks>_i is the position of the next character to read, _line its line number.</remarks>
    private sealed class Parser(string s)
    {
        private string text = s;
        public readonly List<TomlDef> Defs = new();

        /// <summary>
        /// Err reads _line at the moment the exception is built, so readers that span several lines
        /// reset _line to their starting line before throwing.
        /// </summary>
        private int _i, _line = 1;
        /// <summary>
        /// KeyValue puts this path in front of every key, and Header replaces it.
        /// </summary>
        private List<string> _table = new();     // path of the current table
        private string _headerRaw = "";           // header of the current table as written
        private readonly HashSet<string> _values = new();    // paths holding a value
        private readonly HashSet<string> _explicit = new();  // tables defined by a header
        private readonly HashSet<string> _implicit = new();  // tables defined by dotted keys or as parents
        /// <summary>
        /// The stored count is the index of the latest element, so the n-th [[x]] header names its
        /// table "#n".
        /// </summary>
        private readonly Dictionary<string, int> _arrays = new(); // arrays of tables and their element counts

        /// <summary>
        /// Joins the path parts with a control character into one string, so a whole path can serve
        /// as a key in the sets and dictionary above.
        /// </summary>
        private static string Key(IEnumerable<string> path) => string.Join("\u0001", path);
        private TomlFormatException Err(string m) => new(m, _line);

        /// <summary>The character at the current position, or '\0' past the end.</summary>
        private char Cur => _i < text.Length ? text[_i] : '\0';
        private bool End => _i >= text.Length;

        /// <summary>Top level: reads blank lines, comments, headers and key/value lines until the end.</summary>
        public void Run()
        {
            while (true)
            {
                // Indentation before any line is ignored.
                SkipWs();
                if (End) break;
                switch (Cur)
                {
                    // Line breaks are counted here and inside the multi-line readers, so every
                    // '\n' the cursor passes must go through one of them.
                    case '\n':
                        _i++;
                        _line++;
                        break;
                    case '#':
                        SkipComment();
                        break;
                    case '[':
                        Header();
                        EndOfLine();
                        break;
                    default:
                        KeyValue();
                        EndOfLine();
                        break;
                }
            }
        }

        /// <summary>Skips spaces and tabs.</summary>
        private void SkipWs()
        {
            while (Cur is '\t' or ' ')
                _i++;
        }
        private void SkipComment()
        {
            while (!End && Cur != '\n')
                _i++;
        }

        /// <summary>After a header or value, allows only spaces and a comment up to the end of the line.</summary>
        /// <exception cref="TomlFormatException">Other characters follow on the line.</exception>
        private void EndOfLine()
        {
            SkipWs();
            if (Cur == '#') SkipComment();
            if (End) return;
            if (Cur != '\n')
                throw Err("行の残りに読めない文字があります");
            // the '\n' itself is consumed by Run
        }

        /// <summary>Reads a [table] or [[array of tables]] header.</summary>
        private void Header()
        {
            var start = _i;
            // "[[" is tested before the single-bracket case; otherwise the second '[' would reach
            // Keys and fail as an unreadable key.
            var aot = text.AsSpan(_i).StartsWith("[[");
            _i += aot ? 2 : 1;
            SkipWs();
            var path = Keys();
            SkipWs();
            if (aot)
            {
                if (!text.AsSpan(_i).StartsWith("]]")) throw Err("見出しの ]] がありません");
                _i += 2;
            }
            else
            {
                if (Cur != ']') throw Err("見出しの ] がありません");
                _i++;
            }
            // raw keeps the brackets and the inner spacing exactly as written, for example "[ a .
            // b ]".
            var raw = text[start.._i];
            path = InLatestElement(path);
            // A header may not extend a path whose prefix holds a value: after a = 1, the header
            // [a.b] fails.
            CheckNoValueAbove(path, path.Count);

            if (aot)
            {
                var k = Key(path);
                // An array of tables may not share its name with a value or with a [table];
                // repeated [[...]] headers with the same name just add elements.
                if (_values.Contains(k) || _explicit.Contains(k))
                    throw Err("同じ名前の表がすでにあります");
                // The first [[fruit]] gives the path fruit/#1 and the count 1, and the second
                // gives fruit/#2.
                var n = _arrays.TryGetValue(k, out var prev) ? prev + 1 : 1;
                _arrays[k] = n;
                // each element of the array gets its own table named by its index, from 1
                path = [.. path, "#" + n];
            }
            else
            {
                var k = Key(path);
                // A [table] is rejected when a key, an earlier header or an array of tables
                // already owns the path. A table that exists only implicitly, such as a after
                // [a.b], may still get its own header later.
                if (_values.Contains(k))
                    throw Err("値を入れた所と同じ名前の表です");
                if (_explicit.Contains(k))
                    throw Err("同じ表の見出しが 2 回あります");
                if (_arrays.ContainsKey(k))
                    throw Err("配列の表と同じ名前の表です");
                _explicit.Add(k);
            }
            // Every proper prefix becomes an implicit table; for [[fruit]] this includes "fruit"
            // itself, because the path now ends in "#1", so a later key named fruit conflicts.
            for (var i = 1; i < path.Count; i++)
                _implicit.Add(Key(path.Take(i)));

            _table = path;
            _headerRaw = raw;
            // Headers are recorded with a null value so callers can see where each table begins,
            // in file order.
            Defs.Add(new TomlDef(path, true, raw, null, _line));
        }

        /// <summary>Fails when any proper prefix of <paramref name="path"/> shorter than <paramref name="upto"/> already holds a value.</summary>
        private void CheckNoValueAbove(List<string> path, int upto)
        {
            // Starts at 1 and stops before upto, so the full path itself is not checked here; each
            // caller tests that path with its own rules.
            for (var i = 1; i < upto; i++)
                if (_values.Contains(Key(path.Take(i))))
                    throw Err("値を入れた所の下に書き足しています");
        }

        /// <summary>Places every proper prefix that names an array of tables inside its latest element.</summary>
        private List<string> InLatestElement(List<string> path)
        {
            var r = new List<string>();
            for (var i = 0; i < path.Count; i++)
            {
                r.Add(path[i]);
                if (i < path.Count - 1 && _arrays.TryGetValue(Key(r), out var n))
                    r.Add("#" + n);
            }
            return r;
        }

        /// <summary>Reads a key = value line.</summary>
        /// <exception cref="TomlFormatException">The key, "=" or the value cannot be read, or the key conflicts with an earlier definition.</exception>
        private void KeyValue()
        {
            // The starting line is kept because a multi-line string or array read by Value
            // advances _line before the entry is recorded.
            var line = _line;
            var keys = Keys();
            SkipWs();
            if (Cur != '=') throw Err("キーのあとに = がありません");
            _i++;
            SkipWs();
            var valueStart = _i;
            Value();
            // Value only moves the cursor; the text between the start and the cursor is kept,
            // trimmed, and is never converted.
            var raw = text[valueStart.._i].Trim();

            // the full path is the current table followed by the (possibly dotted) key
            var path = new List<string>(_table);
            path.AddRange(keys);
            // Example: under [server], the line port.http = 80 gives the path server/port/http.
            CheckNoValueAbove(path, path.Count);
            var k = Key(path);
            if (_values.Contains(k))
                throw Err("同じキーが 2 回あります");
            // A key may not name any table, whether it was made by a header, by dotted keys or as
            // a parent, and it may not name an array of tables.
            if (_explicit.Contains(k) || _implicit.Contains(k) || _arrays.ContainsKey(k))
                throw Err("表と同じ名前のキーです");
            // tables created by the dotted part of the key must not be tables defined by a header
            for (var i = _table.Count + 1; i < path.Count; i++)
            {
                // Only the prefixes added by the dotted key are checked. Under [server], port.http
                // = 80 fails when a [server.port] header came earlier, because server/port is
                // explicit.
                var p = Key(path.Take(i));
                if (_explicit.Contains(p))
                    throw Err("見出しで定義した表に、点のキーで書き足しています");
                _implicit.Add(p);
            }
            // Once a path holds a value, later keys or headers beneath it are refused through
            // CheckNoValueAbove.
            _values.Add(k);
            Defs.Add(new TomlDef(path, false, _headerRaw, raw, line));
        }

        /// <summary>Reads a key, possibly dotted into several parts.</summary>
        private List<string> Keys()
        {
            var keys = new List<string>();
            while (true)
            {
                // Whitespace is allowed on either side of each dot, so "a . b" reads as two parts.
                SkipWs();
                keys.Add(OneKey());
                SkipWs();
                if (Cur != '.') break;
                _i++;
            }
            return keys;
        }

        /// <summary>Reads one bare or quoted key part.</summary>
        private string OneKey()
        {
            // Quoted parts are returned decoded, so "a.b" in quotes is one part that contains a
            // dot.
            if (Cur == '"') return BasicString();
            if (Cur == '\'') return LiteralString();
            var start = _i;
            // Bare keys accept only ASCII letters, digits, '-' and '_'; any other character ends
            // the scan, and an empty result is an error.
            while (!End && (char.IsAsciiLetterOrDigit(Cur) || Cur is '-' or '_'))
                _i++;
            if (start == _i) throw Err("キーが読めません");
            return text[start.._i];
        }

        /// <summary>Reads the value after "=" up to its end.</summary>
        private void Value()
        {
            // An empty value after '=' is rejected here instead of being read as an empty bare
            // token.
            if (End || Cur == '\n') throw Err("= のあとに値がありません");
            // Triple quotes are tested before the single-quote cases, since a triple quote also
            // begins with one quote.
            if (text.AsSpan(_i).StartsWith("\"\"\"")) { BasicString(multi: true); return; }
            if (text.AsSpan(_i).StartsWith("'''")) { LiteralString(multi: true); return; }
            switch (Cur)
            {
                case '"':
                    BasicString();
                    return;
                case '\'':
                    LiteralString();
                    return;
                case '[':
                    Bracket('[', ']');
                    return;
                case '{':
                    Bracket('{', '}');
                    return;
            }
            // anything else (number, boolean, date/time) runs up to the end of the line,
            // a comment, a comma or a closing bracket
            var start = _i;
            // The scan also stops at ',', ']' and '}', so a token can end inside a bracket; at top
            // level those characters are then refused by EndOfLine.
            while (!End && Cur is not ('\n' or '#' or ',' or ']' or '}'))
                _i++;
            var v = text[start.._i].TrimEnd();
            // The cursor moves back over trailing spaces so EndOfLine sees them; for "42   # x", v
            // is "42" and the cursor sits right after the 2.
            _i = start + v.Length;
            if (v.Length == 0) throw Err("値が読めません");
            // only a date and time separated by a space may contain a space
            if (v.Contains(' ') && (v.Length < 19 || !char.IsAsciiDigit(v[0])))
                throw Err("値が読めません");
        }

        /// <summary>Reads an array or an inline table, including nested brackets and strings.</summary>
        /// <remarks>An inline table must stay on one line and may not contain comments.</remarks>
        private void Bracket(char open, char close)
        {
            // depth counts both kinds of bracket together; the first character read is the opener,
            // so depth becomes 1 on the first pass.
            var depth = 0;
            // Kept so that an unclosed bracket is reported at the line where it opened.
            var line = _line;
            while (!End)
            {
                // Strings are handed to the string readers so that brackets, '#' and line breaks
                // inside them affect neither depth nor comment handling.
                if (text.AsSpan(_i).StartsWith("\"\"\""))
                {
                    BasicString(multi: true);
                    continue;
                }

                if (text.AsSpan(_i).StartsWith("'''"))
                {
                    LiteralString(multi: true);
                    continue;
                }

                switch (Cur)
                {
                    case '"':
                        BasicString();
                        continue;
                    case '\'':
                        LiteralString();
                        continue;
                    case '#':
                        if (open == '{') throw Err("1 行の表の中にコメントがあります");
                        SkipComment();
                        continue;
                    // An array may span several lines, and each line break inside it is counted
                    // here.
                    case '\n':
                        if (open == '{') throw Err("1 行の表が閉じていません");
                        _i++;
                        _line++;
                        continue;
                    case '[' or '{':
                        depth++;
                        break;
                    case ']' or '}':
                        depth--;
                        // The closing character is compared with the opener only when depth
                        // returns to zero, that is, for the outermost pair.
                        if (depth == 0)
                        {
                            if (Cur != close) throw Err("括弧の対が合いません");
                            _i++;
                            return;
                        }

                        break;
                }
                _i++;
            }
            _line = line;
            throw Err(open == '[' ? "配列が閉じていません" : "1 行の表が閉じていません");
        }

        /// <summary>Reads a double-quoted string; <paramref name="multi"/> for a triple-quoted one.</summary>
        private string BasicString(bool multi = false)
        {
            // Escapes and line-ending backslashes are decoded, so the result is the string's
            // value; OneKey uses it as a key part.
            var line = _line;
            _i += multi ? 3 : 1;
            var sb = new StringBuilder();
            while (!End)
            {
                if (multi && text.AsSpan(_i).StartsWith("\"\"\""))
                {
                    _i += 3;
                    while (Cur == '"') // quotes right before the closing ones belong to the content
                    { sb.Append('"'); _i++; }

                    return sb.ToString();
                }
                var c = Cur;
                // In a single-line string the first unescaped '"' ends it, because an escaped
                // quote has already been consumed by Escape.
                if (!multi && c == '"') { _i++; return sb.ToString(); }
                if (c == '\n' && !multi) throw Err("文字列が閉じていません");
                if (c == '\n') _line++;
                if (c != '\\')
                {
                    sb.Append(c);
                    _i++;
                    continue;
                }

                // A backslash as the very last character cannot start an escape, so leaving the
                // loop reports the string as unclosed.
                if (_i + 1 >= text.Length) break;
                Escape(sb, multi);
            }
            _line = line;
            throw Err("文字列が閉じていません");
        }

        /// <summary>Reads the escape sequence at the current backslash.</summary>
        private void Escape(StringBuilder sb, bool multi)
        {
            // Each simple escape consumes two characters: the backslash and the letter.
            switch (text[_i + 1])
            {
                case 'b': sb.Append('\b'); _i += 2; return;
                case 't': sb.Append('\t'); _i += 2; return;
                case 'n': sb.Append('\n'); _i += 2; return;
                case 'f': sb.Append('\f'); _i += 2; return;
                case 'r': sb.Append('\r'); _i += 2; return;
                case '"': sb.Append('"'); _i += 2; return;
                case '\\': sb.Append('\\'); _i += 2; return;
                case 'U' or 'u':
                    {
                        var n = text[_i + 1] == 'u' ? 4 : 8;
                        if (_i + 2 + n > text.Length) throw Err("文字列の \\u の書き方が読めません");
                        var hex = text.Substring(_i + 2, n);
                        // Values above 0x10FFFF and the surrogate range D800–DFFF are refused, so
                        // ConvertFromUtf32 only receives valid scalar values.
                        if (!hex.All(char.IsAsciiHexDigit)
                            || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                                null, out var code)
                            || code is < 0 or > 0x10FFFF or >= 0xD800 and <= 0xDFFF)
                            throw Err("文字列の \\u の書き方が読めません");
                        sb.Append(char.ConvertFromUtf32(code));
                        _i += 2 + n;
                        return;
                    }
            }
            // in a multi-line string a backslash at the end of a line drops the line break
            // and all whitespace that follows it
            if (multi)
            {
                // j starts at the character after the backslash and skips spaces and tabs; the
                // escape counts as a line-ending one only when a line break comes next.
                var j = _i + 1;
                while (j < text.Length && text[j] is '\t' or ' ') j++;
                if (j < text.Length && (text[j] == '\n'
                    || (text[j] == '\r' && j + 1 < text.Length && text[j + 1] == '\n')))
                {
                    // Every following space, tab and line break is dropped, and _line advances for
                    // each '\n', so the content resumes at the first non-blank character.
                    while (j < text.Length && text[j] is '\t' or '\n' or '\r' or ' ')
                    {
                        if (text[j] == '\n') _line++;
                        j++;
                    }
                    _i = j;
                    return;
                }
            }
            // Any other character after a backslash, or a line-ending backslash outside a
            // multi-line string, is an error.
            throw Err("文字列の \\ の書き方が読めません");
        }

        /// <summary>Reads a single-quoted string; <paramref name="multi"/> for a triple-quoted one.</summary>
        private string LiteralString(bool multi = false)
        {
            var line = _line;
            _i += multi ? 3 : 1;
            // Literal strings have no escapes, so the result is the text between the quotes
            // exactly as written.
            var start = _i;
            while (!End)
            {
                if (multi && text.AsSpan(_i).StartsWith("'''"))
                {
                    var s = text[start.._i];
                    _i += 3;
                    while (Cur == '\'') _i++;
                    return s;
                }

                var c = Cur;
                if (!multi && c == '\'')
                {
                    var s = text[start.._i];
                    _i++;
                    return s;
                }

                if (c == '\n' && !multi) throw Err("文字列が閉じていません");
                // Multi-line literal strings count their line breaks so that later errors report
                // the right line.
                if (c == '\n') _line++;
                _i++;
            }
            _line = line;
            throw Err("文字列が閉じていません");
        }
    }
}
