/*
 * Acts as its own data context, so the markup binds directly to these properties: a fixed name and
 * heading, a version line, a status line built from edition, licence and approval flags, and a
 * fixed list of links. Pressing a link opens its address through AppPaths. The settings button
 * closes this window first and then runs the OpenSettings callback supplied by the caller.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GeoConverterJP.Services;
using IxbeVo.Desktop;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>
/// このアプリについての小さな案内（バージョン・リンク）。
/// リンクは公式サイト・マニュアル・GitHub・サポート。
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Set by the caller before the window is shown; if it stays null, the settings button only
    /// closes the window.
    /// </summary>
    public Action? OpenSettings { get; set; }

    public string AppName => "UwGCnv";
    public string Heading => "UwGCnv について";
    public string VersionLine => AppInfo.VersionAbout;
    /// <summary>
    /// The commit segment is dropped when StageAndCommit has zero length. A missing approval is
    /// worded by edition: full edition shows "not distributable", limited shows "not needed".
    /// </summary>
    public string EditionLine => $"{(AppInfo.StageAndCommit.Length > 0 ? "commit: " + AppInfo.StageAndCommit + "／" : "")}" +
                                 $"版: {(IxbeVoDesktop.IsFullEdition ? "全変換版" : "限定版")}／" +
                                 $"ライセンス確認: {(LicenseGate.CheckEnabled ? "あり" : "なし（社内試験用）")}／" +
                                 $"承認番号: {(GsiAttribution.IsApproved ? "あり" : (IxbeVoDesktop.IsFullEdition ? "なし（配布不可）" : "不要（承認の要るデータなし）"))}";
    public IReadOnlyList<AboutLink> Links { get; } = new[]
    {
        new AboutLink("概要（UwGCnv とは）", "https://www.product-site.example/about/"),
        new AboutLink("公式サイト（最新情報）", "https://www.product-site.example/blog/"),
        new AboutLink("使い方（画面説明・機能説明）", "https://www.product-site.example/screens/"),
        new AboutLink("お問い合わせ（サポート）", "https://www.product-site.example/support/"),
        new AboutLink("GitHub: example-dev", "https://github.com/example-dev"),
    };

    public AboutWindow()
    {
        // Points the compiled bindings at this window's own properties.
        DataContext = this;
        InitializeComponent();
    }

    private void OnLinkPressed(object? sender, PointerPressedEventArgs e)
    {
        // Each link TextBlock gets its AboutLink from the item template; a press whose sender
        // carries no AboutLink does nothing.
        if (sender is Control { DataContext: AboutLink link })
            AppPaths.OpenUrl(link.Url);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnSettings(object? sender, RoutedEventArgs e)
    {
        // Closing first keeps this dialog from staying open behind the settings window.
        Close();
        OpenSettings?.Invoke();
    }
}
