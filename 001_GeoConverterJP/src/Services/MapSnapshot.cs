/*
 * Renders a control into PNG bytes at the window's pixel scaling, then writes those bytes and a
 * coordinate text file side by side under a time-based name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace GeoConverterJP.Services;

/// <summary>
/// コントロールの描画結果を PNG にして保存する。
/// </summary>
public static class MapSnapshot
{
    /// <summary>
    /// コントロールを PNG にする。幅か高さが 2 px 未満なら null.
    /// </summary>
    public static byte[]? CapturePng(Control control)
    {
        var w = (int)Math.Round(control.Bounds.Width);
        var h = (int)Math.Round(control.Bounds.Height);
        if (w < 2 || h < 2) return null;
        var tl = TopLevel.GetTopLevel(control);
        // With no top level the scale is 1.0; a 400×300 control at scale 1.5 gives a 600×450
        // bitmap at 144 DPI.
        var scale = tl?.RenderScaling ?? 1.0;
        using var bmp = new RenderTargetBitmap(
            new PixelSize((int)(w * scale), (int)(h * scale)),
            new Vector(96.0 * scale, 96.0 * scale));
        bmp.Render(control);
        using var s = new MemoryStream();
        bmp.Save(s);
        return s.ToArray();
    }

    /// <summary>
    /// 保存する。座標のテキストも一緒に書き出す。
    /// 戻り値は保存した PNG のパス。
    /// </summary>
    public static string Save(byte[] png, string coordinateText, DateTime now)
    {
        var baseName = Path.Combine(AppPaths.DataDirectory(now), $"map_{now:HHmmss}");
        // The PNG and the text share one base name, so their paths differ only in extension.
        File.WriteAllBytes(baseName + ".png", png);
        File.WriteAllText(baseName + ".txt", coordinateText);
        return baseName + ".png";
    }
}
