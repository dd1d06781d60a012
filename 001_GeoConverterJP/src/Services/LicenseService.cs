/*
 * Exposes a LicenseManager's state for data binding. It copies State, MaskedKey and ExpiresAt into
 * observable properties whenever the manager raises Changed, and once at construction. Changes to
 * those three fields notify the computed properties listed with them, so buttons and labels that
 * read the manager refresh together. The notes are built from LicenseGate.CheckEnabled and the
 * manager's flags, and activation, validation, deactivation and local removal are forwarded to the
 * manager unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using IxbeVo.Desktop;

namespace GeoConverterJP.Services;

/// <summary>
/// LanraRo のライセンス状態を IxbeVo.Desktop の部品で検証する（本体側の糊）。
/// 状態を画面に結べる形で出し、有効化・確認・解除は LicenseManager に渡す。
/// </summary>
public sealed partial class LicenseService : ObservableObject
{
    /// <summary>
    /// Created here and never replaced; every property and call below reads it.
    /// </summary>
    private readonly LicenseManager _m = new();

    public LicenseService()
    {
        // Subscribed before the first Sync, so later changes are mirrored; the first Sync seeds
        // the initial values.
        _m.Changed += Sync;
        Sync();
    }

    /// <summary>
    /// Properties that read only the manager, such as CheckoutUrl or CanBuy, are refreshed for the
    /// view only when State actually changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusLabel), nameof(IsUnlocked), nameof(CanActivate), nameof(CanDeactivate), nameof(CheckoutUrl), nameof(CanBuy), nameof(EntryLabel), nameof(EntryDetail))]
    private LicenseState state;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EntryLabel), nameof(EntryDetail))] private string maskedKey = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusLabel))] private DateTimeOffset? expiresAt;

    private void Sync()
    {
        // The generated setters notify only when a value differs, so an unchanged State does not
        // refresh the properties that depend on it.
        State = _m.State; MaskedKey = _m.MaskedKey; ExpiresAt = _m.ExpiresAt;
    }

    // ビュー結合（ライセンス・タブ）が読む語。文言の出所は IxbeVo.Desktop の LicenseManager
    public string EntryLabel => _m.EntryLabel;
    public string EntryDetail => _m.EntryDetail;

    public string? CheckoutUrl => _m.CheckoutUrl;
    public bool IsUnlocked => _m.IsUnlocked;
    public bool CanBuy => _m.CanBuy;

    // バインディング用の算出プロパティ（ボタンの有効・無効）
    public bool CanActivate => State != LicenseState.NotRequired;
    /// <summary>
    /// Deactivation is enabled only in these two states.
    /// </summary>
    public bool CanDeactivate => State is LicenseState.Active or LicenseState.Inactive;

    /// <summary>画面の一行（ステータスバー）の文面。</summary>
    public string StatusLabel => _m.StatusLabel;

    /// <summary>発売前・社内試験用ビルドの案内。出すものがなければ空。</summary>
    public string BeforeSaleNote => LicenseGate.CheckEnabled
        ? (_m.ProductsConfigured
            ? (LicenseManager.TestKeyEnabled ? "社内試験用ビルドです（試験用キーも登録できます）。" : "")
            : "発売前のため、購入したキーの登録はまだできません（いま登録できるのは、試験用の試用キー UGCT-…〔ビルドから 2 日〕"
              + (LicenseManager.TestKeyEnabled ? "と、社内試験用ビルドの試験用キー" : "") + "だけです）。")
        : "このビルドは社内試験用です（ライセンスを確かめません）。";
    /// <summary>
    /// True only when checks are enabled and either products are not configured, or they are
    /// configured and the test key is enabled; otherwise the note is empty and this is false.
    /// </summary>
    public bool HasBeforeSaleNote => BeforeSaleNote.Length > 0;

    /// <summary>画面の案内のうち購入の一行。</summary>
    public string PurchaseNote => _m.ProductsConfigured
        ? "LanraRo のライセンスをお持ちでない場合は、こちらから購入できます。"
        : "LanraRo のライセンスは、発売後にこちらから購入できます。";

    /// <summary>画面の案内のうち登録で使えるようになることと、確かめ直しの間隔の一行。</summary>
    public string BuildNote => LicenseGate.CheckEnabled
        ? "購入したライセンスキー（または試用キー）を登録すると、ファイル変換の書き出しと結果のファイル保存が使えます。登録後は 7 日ごとにオンラインで確かめ直し、オフラインでは最後に確かめた日から 14 日まで使えます。"
        : "このビルドは社内試験用です（ライセンスを確かめません）。";

    /// <summary>
    /// Static pass-through, so a key can be masked without an instance.
    /// </summary>
    public static string Mask(string key) => LicenseManager.Mask(key);

    /// <summary>
    /// The manager's result is passed through unchanged; resulting state reaches the bound
    /// properties only through Changed and Sync.
    /// </summary>
    public Task<(bool ok, string message)> ActivateAsync(string key, string deviceLabel) => _m.ActivateAsync(key, deviceLabel);
    public Task<(bool ok, string message)> ValidateAsync() => _m.ValidateAsync();
    public Task<LicenseManager.DeactivateResult> DeactivateAsync() => _m.DeactivateAsync();
    public Task<string?> RemoveLocalOnlyAsync(LicenseManager.RegistrationToken target) => _m.RemoveLocalOnlyAsync(target);
    /// <summary>
    /// Delegates the revalidation decision entirely to the manager.
    /// </summary>
    public bool ShouldRevalidate() => _m.ShouldRevalidate();
}
