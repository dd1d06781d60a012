/*
 * Decides whether the paid features are unlocked, from a device-sealed record in license.json and
 * from online checks of the key with Polar. Evaluate works only from the in-memory record: it sets
 * State, ExpiresAt and MaskedKey, passes the unlocked flag to LicenseGate, and raises Changed. The
 * public async operations (activate, validate, deactivate, local-only removal) all run through
 * Serial, which lets one run at a time and first re-reads the file if another process changed it.
 * LicenseStore wraps writes and deletes in an exclusive license.lock file and writes through a
 * temp file and a move. Before it overwrites or deletes, it re-checks under that lock that the
 * stored key and activation id are still the ones that were read. On load, a record whose HMAC
 * seal does not match this machine and user is marked "unsealed", and Evaluate then treats it as
 * Inactive.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxbeVo.Desktop;
using IxbeVo.Logging;

namespace GeoConverterJP.Services;

/// <summary>
/// 有料版の状態管理。購入キー（Polar の license key）を登録すると全機能が開き、解約・失効は次にオンラインで確かめたときに止まる。
/// 判定は、この端末（端末名・Windows ユーザー）の固定鍵で封をした記録（license.json）と、Polar へのオンラインでの確認で決める。
/// 画面にも ugc（コマンド・MCP）にも同じ判定（IxbeVo.Desktop.LicenseGate）を渡す。
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Polar endpoint used for activation, online validation and deactivation.
    /// </summary>
    private readonly PolarLicenseClient _client;
    /// <summary>
    /// Current registration, or null when nothing is registered. Operations replace it by
    /// reference, and the async paths compare references to notice that another operation swapped
    /// it during an await.
    /// </summary>
    private LicenseRecord? _record;
    /// <summary>
    /// Production benefit ids. Together with the trial list they define "our product". The trial
    /// list alone also decides Trial versus Active for a granted record.
    /// </summary>
    private readonly string[] _productIds;
    private readonly string[] _trialProductIds;

    /// <summary>ライセンス記録（license.json）の最終書き込み時刻・長さの控え。ずれていれば別の UwGCnv・ugc が書いたと分かる。</summary>
    private (long Ticks, long Length)? _storeStamp;

    /// <summary>
    /// ProductId values that mark records judged on this device only, with no online check and no
    /// periodic revalidation.
    /// </summary>
    private const string TestProductId = "ugc-test";
    private const string FixedTrialProductId = "ugc-fixed-trial";
    /// <summary>
    /// Stored in LastStatus when Polar reports a benefit that is in neither list, so Evaluate keeps
    /// the record Inactive while offline.
    /// </summary>
    private const string WrongProductStatus = "wrong_product";
    private const string NotOnSaleMessage =
        "発売前のため、購入したキー・試用キーはまだ登録できません"
        + "（UwGCnv の商品 ID の設定待ち）。いま登録できるのは試験用の試用キー UGCT-… だけです。";
    private const string WrongProductMessage =
        "このキーは UwGCnv のライセンスではありません"
        + "（SolneRel Pro・UwVGrep・UwVCmp など、ほかの製品のキーの可能性があります）。"
        + "UwGCnv で購入したキーか試用キーを入れてください。";
    private const string ChangedWhileValidatingMessage =
        "確かめている間に、ほかの画面・ugc でライセンスの登録が変わったので、結果を保存しませんでした（いまの登録はそのままです）。";
    private const string ChangedMessage =
        "解除の途中でライセンスの登録が変わった（別のキーを登録した など）ので、消していません。いまの登録はそのままです。";

    /// <summary>本番の設定で作る。</summary>
    public LicenseManager() : this(new PolarLicenseClient("YOUR_POLAR_ORGANIZATION_ID", null, PolarConfig.BaseUrl), null, null) { }

    /// <summary>
    /// When the gate is disabled, nothing is loaded and State stays NotRequired, and every public
    /// operation returns early. Otherwise the stamp is taken before the load, so a write that lands
    /// between them still shows up as a change at the next Refresh.
    /// </summary>
    public LicenseManager(PolarLicenseClient client,
                          IEnumerable<string>? productIds = null, IEnumerable<string>? trialProductIds = null)
    {
        _client = client;
        // 空の ID は捨てる（空同士が「一致」になるのを防ぐ）
        _productIds = (productIds ?? PolarConfig.BenefitIds).Where(static i => i.Length > 0).ToArray();
        _trialProductIds = (trialProductIds ?? PolarConfig.TrialBenefitIds).Where(static i => i.Length > 0).ToArray();
        // Everything after this point, including loading the record, is skipped when license
        // checking is off.
        if (!LicenseGate.CheckEnabled)
        {
            State = LicenseState.NotRequired;
            return;
        }
        _storeStamp = LicenseStore.Stamp();
        _record = LicenseStore.Load();
        Evaluate();
    }

    /// <summary>ライセンス記録（license.json）が別の UwGCnv・ugc で書き変わっていたら読み直す（画面とコマンド・MCP では別々に起動するので）。</summary>
    public void Refresh()
    {
        // The stamp is the file's last-write ticks plus its length, and a mismatch reloads the
        // record. Evaluate runs even when nothing changed, so expiry and the grace window are
        // re-judged against the current time.
        if (!LicenseGate.CheckEnabled) return;
        var stamp = LicenseStore.Stamp();
        if (stamp != _storeStamp)
        {
            _storeStamp = stamp;
            _record = LicenseStore.Load();
        }
        Evaluate();
    }

    /// <summary>状態を判定し直すたびに呼ぶ。</summary>
    public event Action? Changed;

    /// <summary>
    /// Set only by Evaluate, apart from the NotRequired case in the constructor.
    /// </summary>
    public LicenseState State { get; private set; }

    public DateTimeOffset? ExpiresAt { get; private set; }

    public string MaskedKey { get; private set; } = "";

    /// <summary>
    /// NotRequired, Active and Trial unlock; Unactivated and Inactive do not.
    /// </summary>
    public bool IsUnlocked => State is LicenseState.NotRequired or LicenseState.Active or LicenseState.Trial;

    /// <summary>購入ページ（Polar）。</summary>
    public string CheckoutUrl => "https://buy.polar.sh/YOUR_CHECKOUT_LINK_ID";

    /// <summary>有効・社内試験版のとき以外は購入ページを開ける。</summary>
    public bool CanBuy => State is not (LicenseState.NotRequired or LicenseState.Active);

    // ---- 設定・ライセンス画面の表示 ----

    /// <summary>状態の日本語表記。期限は端末のローカル時刻で出す。</summary>
    public string StatusLabel => State switch
    {
        LicenseState.NotRequired => "社内試験版（ライセンス確認なし・全機能）",
        LicenseState.Unactivated => "未登録（ファイル変換の書き出しはロック中・1 点変換は使えます）",
        LicenseState.Trial =>
            _record is { } ft && IsFixedTrialRecord(ft)
                ? (ExpiresAt is { } fe
                    ? $"試用中（試験用の試用キー・{fe.ToLocalTime():yyyy-MM-dd HH:mm} まで・ビルドから 2 日）"
                    : "試用中（試験用の試用キー）")
                : (ExpiresAt is { } te
                    ? $"試用中（残り {Math.Max(0, (int)Math.Ceiling((te - DateTimeOffset.UtcNow).TotalDays))} 日）"
                    : "試用中"),
        LicenseState.Active =>
            ViaSharedTestKey ? "有効（試験用キー・共通の置き場所・社内試験用ビルドだけ）"
            : _record is { } tr && IsTestRecord(tr) ? "有効（試験用キー・社内試験用ビルドだけ）"
            : ExpiresAt is { } ae ? $"有効（{ae.ToLocalTime():yyyy-MM-dd} まで）"
            : "有効",
        LicenseState.Inactive => _record is { } ir && !IsLocalRecord(ir) && !IsOurProduct(ir.ProductId)
            ? (ProductsConfigured
                ? "無効（UwGCnv のライセンスではありません。ファイル変換の書き出しはロック中・1 点変換は使えます）"
                : "無効（発売前・商品 ID の設定待ちのため、購入したキーはまだ使えません。1 点変換は使えます）")
            : "無効（期限切れ・失効・要オンライン確認。ファイル変換の書き出しはロック中・1 点変換は使えます）",
        _ => "",
    };

    /// <summary>登録しているキーの種類の表記。</summary>
    public string EntryLabel
    {
        // The checks run in order and the first match wins. The fixed trial and test records are
        // recognised before the trial-list check, so they never show the generic trial label.
        get
        {
            if (MaskedKey.Length == 0) return "";
            if (ViaSharedTestKey) return "試験用キー（共通の置き場所）";
            if (_record is not { } r) return "";
            if (IsFixedTrialRecord(r)) return "試験用の試用キー（ビルドから 2 日）";
            if (IsTestRecord(r)) return "試験用キー";
            // Falls back to the trial label when the product id is in the trial list, even after
            // the record has gone Inactive.
            return State == LicenseState.Trial || IsTrial(r) ? "試用キー" : "ライセンス";
        }
    }

    /// <summary>
    /// Remaining days are rounded up and clamped at zero. For example, 30 hours left gives
    /// TotalDays 1.25, Ceiling gives 2, and the text shows 残り 2 日; an expiry already past shows 0.
    /// </summary>
    public string EntryDetail => MaskedKey.Length == 0
        ? ""
        : $"{MaskedKey}（{(IsUnlocked ? "有効" : "無効（期限切れ・失効）")}{(IsUnlocked && ExpiresAt is { } exp ? $"・残り {Math.Max(0, (int)Math.Ceiling((exp - DateTimeOffset.UtcNow).TotalDays))} 日" : "")}）";

    /// <summary>試験用キーは使わなくした。</summary>
    public static bool TestKeyEnabled => false;

    /// <summary>共通の置き場所の試験用キーで開いているか（試験用キーは使わなくしたので常に偽）。</summary>
    public bool ViaSharedTestKey { get; private set; }

    /// <summary>試験用キーは使わなくしたので常に偽を返す。</summary>
    private static bool SharedTestKeyPresent() => false;

    /// <summary>試験用キーは使わなくしたので常に偽を返す。</summary>
    private static bool IsTestKey(string key) => false;

    /// <summary>
    /// A key plus activation id that identifies one registration. Record equality compares both,
    /// which is what the Current != target checks rely on.
    /// </summary>
    public sealed record RegistrationToken(string Key, string? ActivationId);

    private static bool IsTestRecord(LicenseRecord r) => r.ProductId == TestProductId;

    /// <summary>固定の試用キーの記録か（ビルドから 2 日で止まる）。</summary>
    private static bool IsFixedTrialRecord(LicenseRecord r) => r.ProductId == FixedTrialProductId;

    /// <summary>
    /// True for records that are judged from this device alone and never sent to Polar for
    /// validation.
    /// </summary>
    private static bool IsLocalRecord(LicenseRecord r) => IsTestRecord(r) || IsFixedTrialRecord(r);

    /// <summary>
    /// Shows at most 12 stars and then the last four characters of the trimmed key.
    /// "ABCD-1234-WXYZ" (14 characters) becomes ten stars plus "WXYZ". A key of four characters or
    /// fewer becomes "****".
    /// </summary>
    public static string Mask(string key)
    {
        var k = key.Trim();
        return k.Length > 4 ? new string('*', Math.Min(k.Length - 4, 12)) + k[^4..] : "****";
    }

    /// <summary>記録の内容・封から状態を決める（オンライン確認はしない）。結果は IxbeVo.Desktop.LicenseGate に渡す。</summary>
    private void Evaluate()
    {
        // The chain is ordered and the first match decides. Example: a sealed record with
        // LastStatus "granted", a product in the trial list, no expiry, and last validated 10 days
        // ago gives Trial; at 15 days it gives Inactive. LastValidatedUtcTicks of 0 counts as
        // inside the 14-day window.
        var r = _record;
        var now = DateTimeOffset.UtcNow;
        var state = r is null || r.Key.Length == 0 ? LicenseState.Unactivated
            : IsTestRecord(r) ? (IsTestKey(r.Key) && r.Seal is not null && r.LastStatus == "granted" ? LicenseState.Active : LicenseState.Inactive)
            : IsFixedTrialRecord(r) ? (FixedTrialKey.Matches(r.Key) && r.Seal is not null && r.LastStatus == "granted" && FixedTrialKey.IsValidNow(now) ? LicenseState.Trial : LicenseState.Inactive)
            : (r.Seal is null || r.LastStatus is "revoked" or "disabled" or "unsealed" or WrongProductStatus) ? LicenseState.Inactive
            : !IsOurProduct(r.ProductId) ? LicenseState.Inactive
            : r.ExpiresUtcTicks > 0 && now >= new DateTimeOffset(r.ExpiresUtcTicks, TimeSpan.Zero) ? LicenseState.Inactive
            : r.LastStatus == "granted"
                // 署名のある「granted」は最後の成功確認から 14 日だけ使える
                ? (r.LastValidatedUtcTicks == 0 || now <= new DateTimeOffset(r.LastValidatedUtcTicks, TimeSpan.Zero).AddDays(14) ? (IsTrial(r) ? LicenseState.Trial : LicenseState.Active) : LicenseState.Inactive)
                : LicenseState.Inactive;

        // The shared-key override applies only to states that would otherwise lock, and it lifts
        // them to Active.
        ViaSharedTestKey = state is LicenseState.Unactivated or LicenseState.Inactive && SharedTestKeyPresent();
        if (ViaSharedTestKey) state = LicenseState.Active;

        MaskedKey = ViaSharedTestKey ? LicenseManager.Mask(SharedTestLicense.KeyFor("ugc") ?? "")
                  : r?.Key is { Length: > 0 } ? Mask(r.Key)
                  : "";

        // For a fixed trial record, the expiry comes from FixedTrialKey rather than from the
        // stored ticks.
        ExpiresAt = ViaSharedTestKey ? null
            : r is not null && IsFixedTrialRecord(r) ? FixedTrialKey.ExpiresAt()
            : r is { ExpiresUtcTicks: > 0 } ? new DateTimeOffset(r.ExpiresUtcTicks, TimeSpan.Zero)
            : null;
        // State is assigned before LicenseGate.Set and Changed, so both of them see the new value
        // through IsUnlocked.
        State = state;
        LicenseGate.Set(IsUnlocked);   // 画面・ugc がコマンド・MCP の拒否やツールの状態文言に読む
        Log.Info($"ライセンス: {State}");
        Changed?.Invoke();
    }

    /// <summary>
    /// Matching is case-insensitive. A null or empty product id is never a trial.
    /// </summary>
    private bool IsTrial(LicenseRecord r)
        => r.ProductId is { Length: > 0 } id && _trialProductIds.Contains(id, StringComparer.OrdinalIgnoreCase);

    /// <summary>Polar のベネフィット ID か（本番と試験用のどちらか）。</summary>
    private bool IsOurProduct(string? id) => id is { Length: > 0 } && (_productIds.Contains(id, StringComparer.OrdinalIgnoreCase) || _trialProductIds.Contains(id, StringComparer.OrdinalIgnoreCase));

    /// <summary>この製品のベネフィット ID ならそれを、でなければ null を返す。</summary>
    private string? MatchProduct(string? benefitId) => IsOurProduct(benefitId) ? benefitId : null;

    /// <summary>本番のベネフィット ID が設定済みか。</summary>
    public bool ProductsConfigured => _productIds.Length > 0;

    /// <summary>
    /// Lets one operation run at a time within this instance. Other processes are kept apart by
    /// license.lock instead.
    /// </summary>
    private readonly SemaphoreSlim _ops = new(1, 1);

    /// <summary>
    /// Waits for the single slot, reloads the record if the file changed, then runs op. A queued
    /// operation therefore sees the file as the previous operation left it.
    /// </summary>
    private async Task<T> Serial<T>(Func<Task<T>> op)
    {
        await _ops.WaitAsync();
        if (State != LicenseState.NotRequired) Refresh();   // 別プロセスが書いていれば読み直してから進める
        try { return await op(); }
        finally { _ops.Release(); }
    }

    /// <summary>キーを登録する: Polar で有効化 → オンラインで確かめる → 端末の封をして保存。
    /// 封は記録した端末（MachineName+UserName）で検査するので、ほかの PC・Windows ユーザーへコピーしても使えない。</summary>
    public Task<(bool Ok, string? Error)> ActivateAsync(string key, string deviceLabel)
        => Serial(() => ActivateCore(key, deviceLabel));

    /// <summary>いまの記録のキーをオンラインで確かめ直す。</summary>
    public Task<(bool Ok, string? Error)> ValidateAsync() => Serial(ValidateCore);

    /// <summary>
    /// Order of checks: NotRequired, then the offline fixed trial key, then keys that look like one
    /// but do not match, then configuration and empty input. Only after those does it probe that
    /// the file is writable, activate with Polar, and validate online.
    /// </summary>
    private async Task<(bool Ok, string? Error)> ActivateCore(string key, string deviceLabel)
    {
        if (State == LicenseState.NotRequired)
            return (false, "社内試験版はライセンス登録が要りません。");

        // The fixed trial key needs no network: the record is built, sealed and saved here.
        // _record is replaced and evaluated even if the save fails, so the key still works in this
        // process, and the error is returned.
        if (FixedTrialKey.Matches(key))
        {
            if (!FixedTrialKey.IsValidNow(DateTimeOffset.UtcNow) || FixedTrialKey.ExpiresAt() is not { } fixedExpires)
                return (false, $"この試用キーは期限切れです（ビルド {FixedTrialKey.CurrentBuild} から 2 日だけ使えます）。");
            var fixedRecord = new LicenseRecord { Key = key.Trim().ToUpperInvariant(), ProductId = FixedTrialProductId, LastStatus = "granted", ExpiresUtcTicks = fixedExpires.UtcTicks, LastValidatedUtcTicks = DateTime.UtcNow.Ticks };
            fixedRecord.Seal = LicenseStore.SealOf(fixedRecord);
            var fixedErr = LicenseStore.Save(fixedRecord);
            _record = fixedRecord;
            Evaluate();
            return fixedErr is null ? (true, null) : (false, SaveFailedMessage(fixedErr));
        }

        // A key shaped like the fixed trial key that does not match it is rejected before anything
        // is sent to Polar.
        if (FixedTrialKey.LooksLike(key))
            return (false, "この試用キーは使えません（UwGCnv の試験用の試用キー UGCT-… ではないか、打ち間違いです）。"
                         + "購入したキー・Polar の試用キーは UGC-… または UGCT-… の長いキーです。");

        if (!PolarConfig.IsConfigured)
            return (false, "organization_id が未設定です。");

        key = key.Trim();
        if (key.Length == 0)
            return (false, "ライセンスキーを入力してください。");

        if (!ProductsConfigured)
            return (false, NotOnSaleMessage);

        // 書ける場所か先に確かめる（書けないまま Polar で有効化すると、この PC の記録を書けずに台数を使ったままになる）
        var blocked = LicenseStore.CheckWritable();
        // Checked before activation so a write failure never leaves a Polar activation that no
        // local record remembers.
        if (blocked is not null) return (false, CannotWriteMessage(blocked));

        var act = await _client.ActivateAsync(key, deviceLabel);
        if (!act.Ok) return (false, $"登録できませんでした（{act.Error}）。キーと通信を確かめてください。");

        // この有効化を指して確かめる
        var previous = _record;
        // The fresh record has no seal yet. ValidateRecord seals it, and stored: false saves it
        // without comparing it against the file.
        var fresh = new LicenseRecord { Key = key, ActivationId = act.ActivationId };
        _record = fresh;
        var v = await ValidateRecord(fresh, saveWrongProduct: false, stored: false);
        // The save failed for a registration that would otherwise be kept, so the activation is
        // undone with Polar and the message says whether that worked.
        if (v.WriteError is not null && !v.Discard)
        {
            // 記録がまだこの登録のときだけ前の記録に戻す
            if (ReferenceEquals(_record, fresh)) _record = previous;
            // The old record is restored only if _record is still this fresh object, so a newer
            // registration from another operation is not overwritten.
            Evaluate();
            var undone = await UndoAfterWriteFailure(key, act.ActivationId, v.WriteError);
            return (false, undone);
        }
        // Discard means a product mismatch or products not configured. The activation is withdrawn
        // with Polar, and network errors during that are ignored. The returned result is still the
        // failure from validation.
        if (v.Discard)
        {
            // この登録は使わない（商品の取り違え・発売前など）ので、Polar の有効化も取り消す
            if (ReferenceEquals(_record, fresh)) _record = previous;
            Evaluate();
            if (act.ActivationId is { Length: > 0 } activationId)
            {
                try
                {
                    await _client.DeactivateAsync(key, activationId);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
                {
                }
            }
        }
        return (v.Ok, v.Error);
    }

    /// <summary>
    /// Used only before any call to Polar, so the message can say no device slot was used.
    /// </summary>
    private static string CannotWriteMessage(string why) =>
        $"ライセンスの記録（{LicenseStore.FilePath}）に書けません（{why}）。"
        + "ほかの UwGCnv・ugc が書いている途中か、フォルダ・ファイルに書き込めない可能性があります。"
        + "Polar には送っていません（台数は使っていません）。書けるようにしてから、もう一度登録してください。";

    /// <summary>Polar には登録できたがこの PC の記録に書けなかったとき、できるだけ元に戻して伝える。
    /// 取り消せないときは「台数が 1 つ残ったまま」だと伝える。</summary>
    private async Task<string> UndoAfterWriteFailure(string key, string? activationId, string writeError)
    {
        // Item1 is the success flag of the client's deactivate result. undone stays false when
        // there is no activation id or the call throws a network error, and the message then
        // reports one slot still used.
        var masked = Mask(key);
        var undone = false;
        if (activationId is { Length: > 0 })
        {
            try
            {
                undone = (await _client.DeactivateAsync(key, activationId)).Item1;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
            }
        }
        return $"ライセンスの記録（{LicenseStore.FilePath}）に書けませんでした（{writeError}）。\n"
             + (undone
                 ? $"この PC の記録に書けなかったので、Polar での有効化（キー {masked}）を取り消しました。台数は使っていません。書けるようにしてから、もう一度登録してください。"
                 : $"Polar での有効化（キー {masked}）は済みましたが、この PC の記録に書けず、有効化を取り消すこともできませんでした。Polar にこの PC の登録が 1 台分残っています。書けるようにしてから同じキーをもう一度登録すると、もう 1 台分を使います。台数が足りないときは、購入時のメールの案内（Polar のお客さまページ）から使っていない登録を外してください。");
    }

    /// <summary>いまの記録のキーがまだ有効かを、Polar に問い合わせる。</summary>
    private async Task<(bool Ok, string? Error)> ValidateCore()
    {
        // With checking off, validation counts as a success without any network call.
        if (State == LicenseState.NotRequired) return (true, null);
        // Validating the stored record, so a wrong-product result is saved, and the write is
        // conditional on the file still holding this registration.
        var v = await ValidateRecord(_record, saveWrongProduct: true, stored: true);
        return (v.Ok, v.Error);
    }

    /// <summary>一つの記録をオンラインで確かめる。stored は記録がすでにライセンス記録（license.json）にあるとき。
    /// Discard はこの登録を使わず Polar の有効化も取り消すべきとき、WriteError は保存に失敗したときの理由。</summary>
    private async Task<(bool Ok, string? Error, bool Discard, string? WriteError)> ValidateRecord(LicenseRecord? r, bool saveWrongProduct, bool stored)
    {
        // Missing record or empty key: nothing to validate, and nothing is discarded.
        if (r is null || r.Key.Length == 0)
            return (false, "ライセンスキーが登録されていません。", false, null);

        // 試験用・固定の試用キーは端末の記録で判定する（オンライン確認はしない）
        if (IsTestRecord(r))
        {
            // Test and fixed trial records are judged only by Evaluate, and the result is read
            // back through IsUnlocked.
            Evaluate();
            return IsUnlocked ? (true, null, false, null) : (false, "試験用キーは社内試験用ビルドでだけ使えます。", false, null);
        }
        if (IsFixedTrialRecord(r))
        {
            Evaluate();
            return IsUnlocked ? (true, null, false, null) : (false, "試験用の試用キーの期限が切れています（ビルドから 2 日だけ使えます）。", false, null);
        }

        // The online call happens here. From this await on, _record may have been replaced by
        // another path.
        var rep = await _client.ValidateAsync(r.Key, r.ActivationId);
        if (!rep.Ok)
        {
            // Offline, the last sealed verdict stands, including the 14-day grace, and the message
            // says whether it still unlocks.
            Evaluate();  // オンラインで確かめられないときは、すでに記録した判定（猶予つき）に任せる
            return (false, $"オンラインで確かめられませんでした（{rep.Error}）。" + (IsUnlocked ? "猶予内なのでそのまま使えます。" : ""), false, null);
        }

        // 確かめている間に登録が切り替わっていたら、結果を保存しない
        if (!ReferenceEquals(_record, r))
            return (false, "確かめている間にライセンスの登録が変わったので、結果を保存しませんでした。", false, null);

        // By this point r is still the current record. MatchProduct returns null for a benefit in
        // neither list, and for every benefit when both lists are empty.
        var productId = MatchProduct(rep.BenefitId);
        if (productId is null)
        {
            // Polar の別製品のキー（SolneRel Pro など）・発売前（未設定）は使わない
            var msg = ProductsConfigured ? WrongProductMessage : NotOnSaleMessage;
            // 別製品だったことを記録して、次からはオンラインなしで同じ判定にする
            if (saveWrongProduct)
            {
                // The real benefit id replaces ProductId and the status becomes wrong_product, so
                // Evaluate rejects the record without going online again.
                r.LastStatus = WrongProductStatus;
                r.ProductId = rep.BenefitId;   // 実物のベネフィット ID を記録する
                r.ExpiresUtcTicks = rep.ExpiresAt?.UtcTicks ?? 0;
                r.LastValidatedUtcTicks = DateTime.UtcNow.Ticks;
                r.Seal = LicenseStore.SealOf(r);
                var saved = SaveValidated(r, stored);
                // Another process changed the registration, so nothing was written. Discard is set
                // but WriteError is null, so callers skip the undo path.
                if (saved.Changed) return (false, ChangedWhileValidatingMessage, true, null);
                Evaluate();
                if (saved.Error is not null) return (false, SaveFailedMessage(saved.Error), true, saved.Error);
            }
            return (false, msg, true, null);
        }

        // LastStatus is copied from Polar as is. Only "granted" can unlock in Evaluate; "revoked",
        // "disabled" and any other value lock.
        r.LastStatus = rep.Status;
        r.ProductId = productId;
        r.ExpiresUtcTicks = rep.ExpiresAt?.UtcTicks ?? 0;
        r.LastValidatedUtcTicks = DateTime.UtcNow.Ticks;
        // The seal covers every field set above, so it must be computed last. Changing a field
        // after this makes the next Load mark the record unsealed.
        r.Seal = LicenseStore.SealOf(r);
        var write = SaveValidated(r, stored);
        if (write.Changed) return (false, ChangedWhileValidatingMessage, false, null);
        // Evaluate runs before the save error is turned into a message, because SaveFailedMessage
        // wording depends on IsUnlocked.
        Evaluate();
        if (write.Error is not null) return (false, SaveFailedMessage(write.Error), false, write.Error);

        // Online success with a status that does not unlock is reported with Polar's status text.
        return IsUnlocked ? (true, null, false, null) : (false, $"このキーは使えません（{rep.Status}）。", false, null);
    }

    /// <summary>オンラインで確かめた結果をライセンス記録（license.json）へ書く。stored は記録がそこから来ているとき。
    /// そのときは、ファイルの登録（キー・ActivationId）が読んだときのままの場合だけ書く。
    /// Changed が真なら、ファイルの登録が変わっていたので何も書かず、記録を読み直した。Error は保存に失敗したときの理由（null なら書けた）。</summary>
    private (bool Changed, string? Error) SaveValidated(LicenseRecord r, bool stored)
    {
        // A record that is not yet in the file is saved with no comparison against it.
        if (!stored) return (false, LicenseStore.Save(r));
        try
        {
            var (changed, error) = LicenseStore.Locked(() =>
            {
                var current = LicenseStore.Load();
                // The file's registration is read and compared under the same lock as the write,
                // so a key registered by another process in between is not overwritten.
                if (current is null || current.Key != r.Key || current.ActivationId != r.ActivationId)
                    return (Changed: true, Error: (string?)null);   // ファイルには何も書いていない
                return (Changed: false, Error: LicenseStore.SaveCore(r));   // 読んだときの登録のまま：書く
            });
            // On a mismatch, the record from the file becomes the current one and is evaluated.
            if (changed) ReloadFromStore();   // 別のキー・登録になっていたら記録を読み直して、いまの判定に写す
            return (changed, error);
        }
        catch (IOException ex)
        {
            // Reached when the lock cannot be taken within its timeout.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// The stamp is refreshed along with the record, so the next Refresh does not reload the same
    /// file again.
    /// </summary>
    private void ReloadFromStore()
    {
        _storeStamp = LicenseStore.Stamp();
        _record = LicenseStore.Load();
        Evaluate();
    }

    /// <summary>
    /// Callers run Evaluate first, so the wording reflects whether the key still unlocks in this
    /// process.
    /// </summary>
    private string SaveFailedMessage(string err) =>
        $"ライセンスを保存できませんでした（{err}）。"
        + (IsUnlocked
            ? "この画面では使えますが、ugc（コマンド・MCP）と次の起動には反映されません。"
            : "このキーはこの画面でも使えなくなりましたが、保存できなかったので、ugc（コマンド・MCP）と次の起動にはまだ反映されていません。")
        + $"保存先のフォルダの書き込みの権限を確かめてください: {IxbeVoDesktop.AppDataDirectory}";

    /// <summary>いま記録している登録の目印（解除のとき、どの記録を外したか見失わないようにする）。</summary>
    private RegistrationToken? Current => _record is { Key.Length: > 0 } r ? new RegistrationToken(r.Key, r.ActivationId) : null;

    /// <summary>この PC のライセンス登録を解除する。
    /// ① 記録に有効化の ID があれば、Polar にそれを外したことを伝える。Polar に登録が見つからなければ NotFound と目印を返し、
    /// 伝えられなかった（通信不良など）ときは何も消さずに理由を返す（後で「解除」をもう一度押せる）。
    /// ② 登録がまだ同じなら、この PC の記録を消す。</summary>
    public Task<DeactivateResult> DeactivateAsync() => Serial(DeactivateCore);

    /// <summary>
    /// Polar is told first and the local record is removed second. Any Polar failure or not-found
    /// stops before anything local is touched.
    /// </summary>
    private async Task<DeactivateResult> DeactivateCore()
    {
        if (State == LicenseState.NotRequired) return new DeactivateResult(null);

        var r = _record;
        var target = Current;
        // With no activation id or no organization configured, Polar is skipped and only the local
        // record is removed.
        if (r is { Key.Length: > 0, ActivationId: { Length: > 0 } } && PolarConfig.IsConfigured)
        {
            var (success, notFound, why) = await _client.DeactivateAsync(r.Key, r.ActivationId);
            // The token is returned so a caller can pass it to RemoveLocalOnlyAsync and remove
            // exactly this registration.
            if (notFound)
                return new DeactivateResult("ライセンスの窓口（Polar）にこのパソコンの登録が見つかりませんでした（ほかで既に外したか、キーが変わった可能性があります）。外していません。", NotFound: true, Target: target);
            if (!success)
                return new DeactivateResult($"ライセンスの窓口（Polar）に外したことを伝えられなかったので、外していません（登録はそのままです。{why}）。インターネットにつながっているか確かめて、もう一度「解除」を押してください。");
        }

        // Polar に伝えている間に登録が変わっていたら、消さない
        if (Current != target) return new DeactivateResult(ChangedMessage);
        // Only the error text is passed on. A change detected inside RemoveLocal yields a null
        // error here.
        return new DeactivateResult(RemoveLocal(target).Error);
    }

    /// <summary>この PC の登録を、Polar に触れずに外す。target は外す登録の目印。</summary>
    public Task<string?> RemoveLocalOnlyAsync(RegistrationToken? target) => Serial(() =>
    {
        if (State == LicenseState.NotRequired) return Task.FromResult<string?>(null);
        // A null target or a registration that has changed since the token was taken: nothing is
        // removed.
        if (target is null || Current != target) return Task.FromResult<string?>(ChangedMessage);   // 登録が切り替わった
        var (changed, error) = RemoveLocal(target);
        return Task.FromResult(changed ? ChangedMessage : error);
    });

    /// <summary>
    /// Under the lock, the file is deleted only if it still holds target; a null target or a
    /// missing record skips the comparison. If the file holds another registration, that
    /// registration is loaded instead and nothing is deleted.
    /// </summary>
    private (bool Changed, string? Error) RemoveLocal(RegistrationToken? target)
    {
        string? fileError;
        try
        {
            var (changed, error) = LicenseStore.Locked(() =>
            {
                var current = LicenseStore.Load();
                if (current is not null && target is not null
                    && (current.Key != target.Key || current.ActivationId != target.ActivationId))
                    return (Changed: true, Error: (string?)null);
                return (Changed: false, Error: LicenseStore.DeleteCore());
            });
            if (changed)
            {
                ReloadFromStore();
                return (true, null);
            }
            fileError = error;
        }
        catch (IOException ex)
        {
            fileError = ex.Message;
        }
        // ファイルを消せなくても、この画面の登録は外す
        _record = null;
        // The in-memory registration is cleared even when the file could not be deleted, and the
        // message says the other processes still see it.
        Evaluate();
        return (false, fileError is null ? null
            : $"保存したライセンスを消せませんでした（{fileError}）。この画面では外れましたが、ugc（コマンド・MCP）と次の起動では登録されたままになります。{IxbeVoDesktop.AppDataDirectory} の license.json を確かめてください");
    }

    /// <summary>解除の結果（DeactivateAsync の戻り値）。NotFound のときは Target に外そうとした登録の目印を入れる。</summary>
    public sealed record DeactivateResult(string? Error, bool NotFound = false, RegistrationToken? Target = null);

    /// <summary>再確認の時期なら、前回の自動再確認から cooldown（既定 1 時間）経っているときだけオンラインで確かめる。
    /// 返すのは失敗したときの理由（確かめなかった・成功したときは null）。</summary>
    public string? RevalidateIfDue(TimeSpan? cooldown = null)
    {
        // Blocks the caller while ValidateAsync runs on the thread pool. The cooldown mark is set
        // before the call, so a failed check is not retried for an hour by default.
        if (!ShouldRevalidate()) return null;
        if (DateTime.UtcNow - _lastAutoRevalidate < (cooldown ?? TimeSpan.FromHours(1))) return null;
        _lastAutoRevalidate = DateTime.UtcNow;
        var (_, error) = Task.Run(ValidateAsync).GetAwaiter().GetResult();
        return error;
    }

    /// <summary>
    /// MinValue lets the first due check pass the cooldown.
    /// </summary>
    private DateTime _lastAutoRevalidate = DateTime.MinValue;

    /// <summary>オンラインで確かめ直す時期か（最後の確認から 7 日）。
    /// 登録していない・試験用や固定の試用キー・社内試験版では確かめない。</summary>
    public bool ShouldRevalidate()
    {
        // Revalidation is due 7 days after the last success, while Evaluate keeps a granted record
        // unlocked until 14 days. That leaves a seven-day span for the online check to succeed.
        var r = _record;
        if (State == LicenseState.NotRequired || r is null || r.Key.Length == 0 || IsLocalRecord(r)) return false;
        return r.LastValidatedUtcTicks == 0 || DateTime.UtcNow - new DateTime(r.LastValidatedUtcTicks, DateTimeKind.Utc) > TimeSpan.FromDays(7);
    }

    /// <summary>
    /// File access for license.json. The Core methods expect the caller to hold license.lock; Save
    /// and Delete take it themselves.
    /// </summary>
    internal static class LicenseStore
    {
        static string Path => System.IO.Path.Combine(IxbeVoDesktop.AppDataDirectory, "license.json");

        public static string FilePath => Path;

        /// <summary>記録に書けるかを、中身を変えずに確かめる。書けなければ理由を返す。</summary>
        public static string? CheckWritable()
        {
            // Probes writability the same way a save does, under the lock. An existing file is
            // rewritten with its own content through a temp file and a move. That gives it a new
            // write time, so its stamp changes and Refresh in each process reloads identical
            // content.
            try
            {
                return Locked<string?>(() =>
                {
                    var dir = System.IO.Path.GetDirectoryName(Path)!;
                    if (File.Exists(Path))
                    {
                        // 同じフォルダに一時ファイルを書いて置き換える（保存と同じ手順）
                        var original = File.ReadAllText(Path);
                        var probe = Path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
                        try { File.WriteAllText(probe, original); File.Move(probe, Path, overwrite: true); }
                        finally { try { if (File.Exists(probe)) File.Delete(probe); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
                    }
                    else
                    {
                        // 記録がないときは作らない（一時ファイルは閉じると消える）
                        using var probe = new FileStream(System.IO.Path.Combine(dir, "license.json.check-" + Guid.NewGuid().ToString("N")),
                            FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                    }
                    return null;
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Trailing periods and whitespace are trimmed because the text is placed inside
                // parentheses in a longer message.
                return ex.Message.TrimEnd().TrimEnd('.', '。').TrimEnd();
            }
        }

        /// <summary>記録（license.json）の最終書き込み時刻・長さ。記録がなければ null。</summary>
        public static (long Ticks, long Length)? Stamp()
        {
            try
            {
                var info = new FileInfo(Path);
                // A missing or unreadable file gives null, and two nulls compare equal in Refresh.
                return info.Exists ? (info.LastWriteTimeUtc.Ticks, info.Length) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static LicenseRecord? Load()
        {
            try
            {
                if (!File.Exists(Path)) return null;
                // Uses the source-generated JSON context for LicenseRecord. Unreadable or
                // malformed JSON is treated as no record.
                var r = JsonSerializer.Deserialize(File.ReadAllText(Path), LicenseJsonContext.Default.LicenseRecord);
                if (r is null || r.Key.Length == 0) return null;
                // 封が合わない記録（コピー・手書き）は失効させる
                if (r.Seal != SealOf(r)) r.LastStatus = "unsealed";
                return r;
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>ほかの UwGCnv・ugc と同時に書かないためのロックファイル。</summary>
        static string LockPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, "license.lock");

        /// <summary>ロックファイル（license.lock）を取ってから f を呼ぶ。取れなければ 10 秒まで待ち、それでも取れなければ IOException を投げる。</summary>
        public static T Locked<T>(Func<T> f)
        {
            var dir = System.IO.Path.GetDirectoryName(Path)!;
            Directory.CreateDirectory(dir);
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
            FileStream lockFile;
            while (true)
            {
                try
                {
                    lockFile = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    break;
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    // ほかのプロセスがロック中なので、少し待って取り直す
                    System.Threading.Thread.Sleep(25);
                }
            }
            using (lockFile)
            {
                return f();
            }
        }

        public static string? Save(LicenseRecord r)
        {
            try { return Locked(() => SaveCore(r)); }
            catch (IOException ex) { return ex.Message; }
        }

        /// <summary>一時ファイルに書いてから置き換える。ロックは呼び出し側で取る。</summary>
        public static string? SaveCore(LicenseRecord r)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                // The temp file sits in the same folder, so the move replaces license.json in one
                // step and readers see either the old content or the new.
                var tmp = Path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(r, LicenseJsonContext.Default.LicenseRecord));
                File.Move(tmp, Path, overwrite: true);
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Error("ライセンスの保存に失敗: " + ex.Message);
                return ex.Message;
            }
        }

        /// <summary>ロックを取って記録を消す。</summary>
        public static string? Delete()
        {
            // Lock timeouts come back as error text instead of an exception.
            try { return Locked(DeleteCore); }
            catch (IOException ex) { return ex.Message; }
        }

        public static string? DeleteCore()
        {
            // A missing file counts as deleted.
            try { if (File.Exists(Path)) File.Delete(Path); return null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Error("ライセンスの削除に失敗: " + ex.Message); return ex.Message; }
        }

        /// <summary>この PC（端末名・Windows ユーザー）の固定鍵で記録の中身に封をする。ほかの PC へ写した記録は封が合わなくなる。</summary>
        public static string SealOf(LicenseRecord r)
        {
            // The HMAC key is a SHA-256 of a constant with the machine name and user name. The
            // payload joins the key, activation id, product id, status, expiry and last-validated
            // ticks with newlines in a fixed order. Changing any field, or the machine or user,
            // changes the seal.
            var key = SHA256.HashData(Encoding.UTF8.GetBytes("SEAL_SALT_PLACEHOLDER:" + Environment.MachineName + ":" + Environment.UserName));
            var payload = string.Join("\n", r.Key, r.ActivationId ?? "", r.ProductId ?? "", r.LastStatus ?? "",
                r.ExpiresUtcTicks.ToString(), r.LastValidatedUtcTicks.ToString());
            // Lowercase hex of a 32-byte HMAC, 64 characters.
            return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        }
    }
}
