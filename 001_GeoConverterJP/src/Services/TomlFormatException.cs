/*
 * Signals TOML text that cannot be parsed, as a FormatException.
 */
using System;

namespace GeoConverterJP.Services;

/// <summary>
/// TOML テキストを解析できないときの例外。
/// </summary>
public sealed class TomlFormatException : FormatException
{
    public TomlFormatException(string message, int line) : base(message)
    {
        Line = line;
    }

    public int Line { get; }
}
