/*
 * Stand-in for Projektanker.Icons.Avalonia (not served by any package registry). Holds only what
 * GeoConverterJP calls: IconProvider.Current.Register<T>(), MaterialDesignIconProvider, and an
 * Icon control (Value, Foreground, FontSize) that shows its icon name as text instead of a glyph.
 * The XML namespace https://github.com/projektanker/icons.avalonia maps to this namespace.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia
{
    /// <summary>アイコンの出所</summary>
    public interface IIconProvider
    {
    }

    /// <summary>出所の登録口（代用品は登録したものを使わない）</summary>
    public sealed class IconProvider
    {
        public static IconProvider Current { get; } = new();

        public IconProvider Register<TIconProvider>() where TIconProvider : IIconProvider, new()
        {
            return this;
        }
    }

    /// <summary>アイコン。代用品は名前（mdi-…）を文字で出す</summary>
    public class Icon : TemplatedControl
    {
        public static readonly StyledProperty<string?> ValueProperty =
            AvaloniaProperty.Register<Icon, string?>(nameof(Value));

        public Icon()
        {
            Template = new FuncControlTemplate<Icon>((icon, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = icon[!ValueProperty],
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }

        public string? Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
    }
}

namespace Projektanker.Icons.Avalonia.MaterialDesign
{
    /// <summary>Material Design の出所（mdi-…）</summary>
    public sealed class MaterialDesignIconProvider : IIconProvider
    {
    }
}
