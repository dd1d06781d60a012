/*
 * Ties file saving and export to license state while leaving conversion open. Two volatile flags
 * are shared. Enable marks a checked build and closes the gate until Set reports a result, and
 * Require throws LicenseLockedException while the gate is closed. Without Enable the gate stays
 * open.
 */
namespace IxbeVo.Desktop;

/// <summary>
/// ファイル交付（保存・書き出し）の権限を、ライセンスの成立と結び付ける。
/// 変換そのものは止めず、交付経路を閉じる。
///
/// 検査を入れたビルドでだけ有効にする。入れていないビルドは常に開いている。
/// </summary>
public static class LicenseGate
{
    public const string SaveLockedMessage = "結果のファイル保存はライセンス（試用を含む）でご利用いただけます。1 点の座標変換と画面での確認はそのまま使えます。設定の「ライセンス」から登録してください。";

    /// <summary>検査を入れたビルドか。起動時の成立を待つ間、保存だけを止められるようにする。</summary>
    private static volatile bool _checkEnabled;
    private static volatile bool _open = true;

    public static bool CheckEnabled => _checkEnabled;

    /// <summary>検査を入れたビルドは、初期判定が出るまで閉じて始める。</summary>
    public static void Enable()
    {
        _checkEnabled = true;
        // Enable overwrites any earlier Set, so it must run before the first license result is
        // applied.
        _open = false;
    }

    public static bool IsOpen => _open;

    /// <summary>
    /// With checking off, any value, even false, leaves the gate open. With checking on, the gate
    /// follows the argument.
    /// </summary>
    public static void Set(bool open) => _open = open || !_checkEnabled;

    public static void Require()
    {
        if (!_open) throw new LicenseLockedException();
    }
}

public sealed class LicenseLockedException : InvalidOperationException
{
    public LicenseLockedException()
        : base("ライセンスが登録されていないか期限が切れているため、ファイル変換の書き出しは使えません（1 点の座標変換とファイルの読み込み・表示はそのまま使えます）。設定の「ライセンス」から登録してください（試用キーもあります）。") { }
}
