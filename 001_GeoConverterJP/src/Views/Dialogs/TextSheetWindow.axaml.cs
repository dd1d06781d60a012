/*
 * Shows a heading and a text block in a window that is its own DataContext, so the XAML binds
 * Heading, IsReadOnly, CanSave and Text directly to its properties. Callers use the static Show to
 * open it without blocking the owner. OnSave asks for a .txt path and writes the text box's
 * content.
 */
using System;
using System.IO;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using IxbeVo.Desktop;
using IxbeVo.Logging;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>
/// テキストシート表示ウインドウ。ラベルと本文(読み取り専用/編集可)を表示し、
/// 必要なら「保存…」で .txt に保存できる。
/// </summary>
public partial class TextSheetWindow : Window
{
    /// <summary>「名前を付けて保存」の初期ファイル名(拡張子なし)。</summary>
    private readonly string _defaultFileName;

    public string Heading { get; }
    public bool IsReadOnly { get; }
    public bool CanSave { get; }

    /// <summary>編集可のとき、入力内容を保持する(テキストボックスと双方向バインド)。</summary>
    public string Text { get; set; }

    /// <summary>XAML デザイナー用。</summary>
    public TextSheetWindow() : this("", "")
    {
    }

    public TextSheetWindow(string heading, string text, bool isReadOnly = true,
        bool canSave = false, string defaultFileName = "text")
    {
        Heading = heading;
        Text = text;
        IsReadOnly = isReadOnly;
        CanSave = canSave;
        _defaultFileName = defaultFileName;
        DataContext = this;
        InitializeComponent();
    }

    /// <summary>指定ラベル+テキストのウインドウを非モーダルで表示する。</summary>
    public static void Show(Window owner, string heading, string text,
        bool canSave = false, string defaultFileName = "text", bool isReadOnly = true)
    {
        // The static Show takes isReadOnly last, while the constructor takes it third.
        new TextSheetWindow(heading, text, isReadOnly, canSave, defaultFileName).Show(owner);
    }

    /// <summary>「名前を付けて保存」— 表示中の本文をテキストファイルに書き出す。</summary>
    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        if (!LicenseGate.IsOpen) return;   // ライセンス登録まではエクスポート不可
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "名前を付けて保存",
            SuggestedFileName = _defaultFileName,
            DefaultExtension = "txt",
            FileTypeChoices = new[] { new FilePickerFileType("テキスト") { Patterns = new[] { "*.txt" } } }
        });
        // A cancelled picker, or a chosen item with no local file path, yields null and ends the
        // save silently.
        var path = file?.TryGetLocalPath();
        if (path is null) return;

        // Writes textBox.Text exactly as displayed, without a byte-order mark; a failure is only
        // logged, never shown to the user.
        try { await File.WriteAllTextAsync(path, textBox.Text ?? "", new UTF8Encoding(false)); }
        catch (Exception ex) { Log.Error($"保存に失敗: {ex.Message}"); }
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
