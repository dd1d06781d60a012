/*
 * A positional record holds both strings as init-only properties, and two instances are equal when
 * both values match.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GeoConverterJP.Views.Dialogs;

public sealed record AboutLink(string Label, string Url);
