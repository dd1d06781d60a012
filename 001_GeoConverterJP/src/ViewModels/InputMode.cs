/*
 * Single-point input: typed by hand, or a simulated current position.
 */
namespace GeoConverterJP.ViewModels;

/// <summary>1 点変換の入力のしかた（手入力／現在地のシミュレーション）。</summary>
public enum InputMode
{
    Manual,
    Simulation,
}
