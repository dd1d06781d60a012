/*
 * Builds a settings panel that writes the app's MCP server and skill into the chosen AI tools or
 * removes them, lists the allowed folders, and opens a window with config text to paste by hand.
 * The constructor builds every control once, fills the folder list, and runs a status check each
 * time the panel is attached to the visual tree. Install, remove and status work runs through
 * Task.Run and then returns to the UI thread to update controls. The _running flag, set only by
 * SetBusy, keeps operations from overlapping because UpdateEnabled disables the buttons while it
 * is true. Output lines reach the log through Append, which posts them to the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using GeoConverterJP.Services;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>
/// MCP サーバー導入パネル。各 AI ツールの設定ファイルに MCP サーバー
/// （<see cref="AiToolSetup.CommandName"/>）とスキルを書き込む・外す。
/// 許可フォルダ（MCP が読んでよい場所）もここで一覧し、足し引きする。
/// </summary>
public sealed class McpSetupPanel : UserControl
{
    private readonly AiToolSetup _setup;
    /// <summary>
    /// Every user-facing string goes through this delegate as a pair: the Japanese text first, then
    /// the English text.
    /// </summary>
    private readonly Func<string, string, string> T;
    private readonly string _noFolderNote;
    /// <summary>
    /// Both maps are keyed by every tool in AiToolSetup.AllTools. RefreshAsync and RunAsync index
    /// them directly, so a status for any other tool would throw.
    /// </summary>
    internal readonly Dictionary<AiTool, CheckBox> _checks = new();
    internal readonly Dictionary<AiTool, TextBlock> _states = new();
    /// <summary>
    /// Multiple selection lets DropFolders remove several folders at once.
    /// </summary>
    internal readonly ListBox _folders = new() { SelectionMode = SelectionMode.Multiple, MinHeight = 76, MaxHeight = 110 };
    internal readonly Button _install = new(), _remove = new(), _refresh = new(),
                             _add = new(), _drop = new(), _manual = new();
    internal readonly TextBox _log = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 70,
        MaxHeight = 140,
        FontFamily = Mono,
        FontSize = 12,
    };
    private readonly TextBlock _busyText = new() { Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
    internal readonly TextBlock _desktopNote = new() { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    /// <summary>
    /// True while a check, set-up or removal is in progress. It is changed only through SetBusy, so
    /// the buttons are re-evaluated whenever it changes.
    /// </summary>
    private bool _running;

    // 見出しの書体
    private static readonly FontFamily HeaderFont = AppFonts.Ja;

    /// <param name="appName">アプリの名前（画面に出す文に使います）。</param>
    /// <param name="noFolderNote">許可フォルダの説明の後ろに足す文。</param>
    public McpSetupPanel(AiToolSetup setup, Func<string, string, string> t, string appName, string noFolderNote)
    {
        _setup = setup;
        T = t;
        _noFolderNote = noFolderNote;
        var cmd = setup.CommandName;

        // 画面全体の文字の大きさ
        FontSize = 14;
        if (TextBrush is { } brush) Foreground = brush;
        // ボタン・一覧・チェック欄の外見もここで揃える
        Styles.Add(UniformStyles());
        var intro = Body(T($"AI ツールに {appName} の MCP サーバー（{cmd}）とスキルを設定します。",
                           $"Set up {appName}'s MCP server ({cmd}) and skill in your AI tools."));
        ToolTip.SetTip(intro, T($"「{cmd} を使う」スキルも入ります。どのフォルダで AI ツールを開いても使えるようになります（AI ツールを起動し直すと効きます）。",
                               $"A skill telling the AI to use {cmd} is added too. It works in any folder you open in the AI tool (restart the AI tool to apply)."));
        // 導入する AI ツールは 2 列・3 段に並べる
        var boxes = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*"),
            RowDefinitions = new RowDefinitions("Auto,6,Auto,6,Auto"),
        };
        // i places the tools in the grid. Column i % 2 * 2 is 0 or 2, and row i / 2 * 2 is 0, 2 or
        // 4, which skips the spacer tracks. For example, the fourth tool (i = 3) lands in column
        // 2, row 2. The layout has room for six tools.
        var i = 0;
        foreach (var tool in AiToolSetup.AllTools)
        {
            var box = new CheckBox { Content = Label(tool) };
            var state = new TextBlock { FontSize = 12, Opacity = 0.75, Margin = new Thickness(28, -4, 0, 0) };
            // Checking or unchecking a tool changes whether Set up and Remove are enabled.
            box.IsCheckedChanged += OnCheckChanged;
            var toolTip = tool switch
            {
                AiTool.VsCode => T($"{AiToolSetup.DisplayName(tool)} に設定する・解除する（チェックしたものに［設定］［解除］が効く）。mcp.json にコメントがあると、書き換えたときに消えて書式も整え直されます（元の物は控え mcp.json.bak-… に残ります）",
                                 $"Set up or remove for {AiToolSetup.DisplayName(tool)} (Set up / Remove act on the checked tools). Comments in mcp.json are lost and the file is reformatted when it is rewritten (the original is kept as mcp.json.bak-…)"),
                AiTool.Claude => T("Claude Code と、Claude デスクトップアプリの Code タブに設定する・解除する（どちらも ~/.claude.json を読む）。claude コマンドがあればプラグイン（MCP ＋スキル）で入れ、無ければ ~/.claude.json に MCP を直接書いてスキルを ~/.claude/skills に置きます（元の物は控え .claude.json.bak-… に残ります）",
                                 "Set up or remove for Claude Code and the Code tab of the Claude desktop app (both read ~/.claude.json). With the claude command it installs the plugin (MCP + skill); without it, it writes the MCP server into ~/.claude.json and puts the skill in ~/.claude/skills (the original is kept as .claude.json.bak-…)"),
                _ when !AiToolSetup.HasSkill(tool) => T("Claude デスクトップアプリのチャット用の設定ファイル claude_desktop_config.json に MCP サーバーを書く・外す（スキルは入りません。Code タブはこちらではなく「Claude Code」の方で設定します。アプリを終了して起動し直すと効きます）",
                                                       "Add or remove the MCP server in the Claude desktop app's chat config claude_desktop_config.json (no skill is added; the Code tab is set up with \"Claude Code\" instead; quit and restart the app to apply)"),
                _ => T($"{AiToolSetup.DisplayName(tool)} に設定する・解除する（チェックしたものに［設定］［解除］が効く）",
                      $"Set up or remove for {AiToolSetup.DisplayName(tool)} (Set up / Remove act on the checked tools)"),
            };
            // Tools without a skill get the chat-config text. The Claude and VsCode cases are
            // matched before that, so they always get their own text.
            ToolTip.SetTip(box, toolTip);
            var stack = new StackPanel { Children = { box, state } };
            Grid.SetColumn(stack, i % 2 * 2);
            Grid.SetRow(stack, i / 2 * 2);
            boxes.Children.Add(stack);
            _checks[tool] = box;
            _states[tool] = state;
            i++;
        }

        _install.Content = T("設定", "Set up");
        _remove.Content = T("解除", "Remove");
        _refresh.Content = T("状態を確かめる", "Check status");
        ToolTip.SetTip(_install, T("チェックした AI ツールに MCP サーバーとスキルを設定する（AI ツールを起動し直すと効きます）", "Set up the MCP server and skill in the checked AI tools (restart them to apply)"));
        ToolTip.SetTip(_remove, T("チェックした AI ツールから外す（AI ツールを起動し直すと外れます）", "Remove from the checked AI tools (restart them to finish)"));
        ToolTip.SetTip(_refresh, T("各 AI ツールに設定してあるかを確かめ直す", "Check again whether each AI tool is set up"));
        // These handlers await the async work so that exceptions surface in the handler. RunAsync
        // and RefreshAsync also check their own preconditions.
        _install.Click += async (_, _) => await RunAsync(install: true);
        _remove.Click += async (_, _) => await RunAsync(install: false);
        _refresh.Click += async (_, _) => await RefreshAsync();
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _install, _remove, _refresh, _busyText },
        };
        _desktopNote.Text = T("Claude デスクトップの Code タブは「Claude Code」、チャットは「Claude Desktop（チャット）」で設定します（チャットにはスキルは入りません）。先に許可フォルダを足してください。どの AI ツールも、起動し直すと効きます。",
                             "The Code tab of the Claude desktop app is set up with \"Claude Code\"; its chat with \"Claude Desktop (Chat)\" (no skill for the chat). Add allowed folders first. Restart each AI tool to apply.");
        _add.Content = T("追加…", "Add…");
        _drop.Content = T("外す", "Remove");
        // The same text is used as the tooltip for both the folder list and its header. The
        // caller's noFolderNote is added after a space.
        var folderNote = T($"{cmd} が読んでよいフォルダ（全ツール共通・複数可）。この外のファイルは扱いません。",
                           $"Folders {cmd} may read (shared by all tools; several allowed). Files outside them are not used.") + " " + _noFolderNote;
        ToolTip.SetTip(_add, T("読んでよいフォルダを足す（AI ツールで MCP を起動し直すと効きます）", "Add folders it may read (restart MCP in the AI tool to apply)"));
        ToolTip.SetTip(_drop, T("一覧で選んだフォルダを外す", "Remove the selected folders"));
        ToolTip.SetTip(_folders, folderNote);
        _add.Click += async (_, _) => await AddFoldersAsync();
        _drop.Click += (_, _) => DropFolders();
        // Remove is enabled as soon as at least one folder is selected.
        _folders.SelectionChanged += (_, _) => _drop.IsEnabled = _folders.SelectedItems?.Count > 0;
        var sideButtons = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            Margin = new Thickness(8, 0, 0, 0),
            Children = { _add, _drop },
        };
        var allowedRow = new DockPanel();
        DockPanel.SetDock(sideButtons, Dock.Right);
        allowedRow.Children.Add(sideButtons);
        allowedRow.Children.Add(_folders);
        var allowedHeader = Header(T("許可フォルダ", "Allowed folders"));
        ToolTip.SetTip(allowedHeader, folderNote);
        _manual.Content = T("手で設定する（設定を写す）…", "Set Up by Hand (Copy Config)…");
        ToolTip.SetTip(_manual, T("上に無い AI ツール（Cursor など）では、設定ファイルに貼る文をここで作って写せます（スキルは入りません）。",
                                  "For AI tools not listed above (such as Cursor), make the text to paste into the tool's config file here (no skill is added)."));
        _manual.Click += (_, _) => OpenManual(appName);
        var content = new StackPanel
        {
            Margin = new Thickness(4, 8, 10, 4),
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        content.Children.Add(intro);
        content.Children.Add(Header(T("設定先", "AI tools")));
        content.Children.Add(boxes);
        content.Children.Add(_desktopNote);
        content.Children.Add(actions);
        content.Children.Add(allowedHeader);
        content.Children.Add(allowedRow);
        content.Children.Add(_manual);
        var resultHeader = Header(T("結果", "Output"));
        ToolTip.SetTip(resultHeader, T($"入れる物は {_setup.DataDir} に置き、許可フォルダは {_setup.AllowFile} に書きます。", $"Files go to {_setup.DataDir}; allowed folders are saved in {_setup.AllowFile}."));
        content.Children.Add(resultHeader);
        content.Children.Add(_log);
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content,
        };

        // The list is filled before UpdateEnabled runs. No tool is checked yet, so Set up and
        // Remove start disabled until RefreshAsync checks the tools it finds.
        LoadFolders();
        UpdateEnabled();
        // This runs on every attach, not only the first. The Tag marker in RefreshAsync keeps
        // later refreshes from re-checking boxes the user has cleared.
        AttachedToVisualTree += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// 画面の中の部品の大きさを統一するための見た目の決まり。ボタンと一覧とチェック欄の
    /// 高さと書体の大きさをここで揃える。
    /// </summary>
    internal static Styles UniformStyles()
    {
        // The panel and the error dialog both use these styles, so buttons, list rows and check
        // boxes look the same in both.
        var styles = new Styles();
        styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5)),
                new Setter(Layoutable.MinHeightProperty, 32.0),
                new Setter(Layoutable.MinWidthProperty, 64.0),
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // 一覧の行もボタンと同じ大きさの文字にする
        styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
            },
        });
        // チェック欄の文字もボタンと同じ大きさ
        styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
            },
        });
        return styles;
    }

    private static TextBlock Header(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            FontFamily = HeaderFont,
            Margin = new Thickness(0, 6, 0, 0),
        };
    }

    private static TextBlock Body(string text)
    {
        return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14 };
    }

    /// <summary>
    /// The two Claude entries get their own labels so the Code tab and chat targets can be told
    /// apart. Every other tool uses its display name.
    /// </summary>
    internal string Label(AiTool tool) => tool switch
    {
        AiTool.Claude => T("Claude Code（Code タブも）", "Claude Code (incl. Code tab)"),
        AiTool.ClaudeDesktop => T("Claude Desktop（チャット）", "Claude Desktop (Chat)"),
        _ => AiToolSetup.DisplayName(tool),
    };

    /// <summary>
    /// Any state not listed here shows an empty line under the check box.
    /// </summary>
    private string StateText(AiToolState s) => s switch
    {
        AiToolState.Installed => T("設定済み", "Set up"),
        AiToolState.Available => T("未設定", "Not set up"),
        AiToolState.Missing => T("この PC に見つかりません", "Not found on this PC"),
        AiToolState.HandRegistered => T("手で登録した物があります（書き換えません）", "Registered by hand (left as is)"),
        AiToolState.Unreadable => T("設定ファイルが読めません（書き換えません）", "Config file cannot be read (left as is)"),
        _ => "",
    };

    private void UpdateEnabled()
    {
        // Only boxes that are both checked and enabled count. A tool found missing is disabled, so
        // it can never start a set-up or removal.
        var any = AiToolSetup.IsSupported && !_running
            && _checks.Values.Any(c => c.IsChecked == true && c.IsEnabled);
        _install.IsEnabled = any;
        _remove.IsEnabled = any;
        _refresh.IsEnabled = AiToolSetup.IsSupported && !_running;
        _add.IsEnabled = !_running;
        _drop.IsEnabled = !_running && _folders.SelectedItems?.Count > 0;
    }

    private void OnCheckChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => UpdateEnabled();

    /// <summary>各ツールの現在の状態を調べて並びに出す。ファイルを読むだけ（裏で動かす）。</summary>
    private async Task RefreshAsync()
    {
        // If an operation is already running, the check is skipped rather than queued. RunAsync
        // therefore calls this only after SetBusy(false).
        if (!AiToolSetup.IsSupported || _running) return;
        SetBusy(true, T("確かめています…", "Checking…"));
        try
        {
            // Task.Run unwraps the returned task, so the status read happens off the UI thread.
            // The code after the await runs back on the UI thread and can set control properties.
            var statuses = await Task.Run(() => _setup.StatusAsync());
            foreach (var (tool, state) in statuses)
            {
                _states[tool].Text = StateText(state);
                var box = _checks[tool];
                // A missing tool is disabled and unchecked on every refresh. A found tool stays
                // enabled and keeps whatever check the user gave it.
                box.IsEnabled = state != AiToolState.Missing;
                if (state == AiToolState.Missing) box.IsChecked = false;
                // 初回だけ、見つかった物にチェックを入れておく
                else if (box.Tag is null) { box.IsChecked = true; box.Tag = "init"; }
            }
        }
        catch (Exception ex)
        {
            Append(T("状態を確かめられませんでした: ", "Could not check status: ") + ex.Message);
        }
        finally
        {
            SetBusy(false, "");
        }
    }

    /// <summary>チェックした AI ツールに設定する・から外す。結果は「結果」の欄に書く。</summary>
    private async Task RunAsync(bool install)
    {
        // Tools are taken in AllTools order, not in the order they were clicked, so the log and
        // the failure list follow the panel's order.
        var tools = AiToolSetup.AllTools.Where(t => _checks[t].IsChecked == true && _checks[t].IsEnabled).ToList();
        if (tools.Count == 0) return;
        // The log is cleared directly before any Append is posted, so the cleared text is never
        // overwritten by an older queued line.
        _log.Text = "";
        // When no allowed folder exists, installing stops before SetBusy and before any tool is
        // touched. Removing skips this check.
        if (install && _setup.AllowedMissing())
        {
            // 許可フォルダが無いうちは何も書かず、足す所へ案内する
            var reason = T(_setup.AllowedMissingMessage,
                           $"An allowed-folder list is required. Add MCP allowed folders first (no folder in {_setup.AllowFile}). Nothing was written to any AI tool.");
            Append(T("設定できません: ", "Not set up: ") + reason);
            var addNow = await ShowErrorAsync(T("設定できません", "Cannot Set Up"), reason, T("許可フォルダを足す…", "Add Folders…"));
            // The view moves to the folder list whichever button closes the dialog. The folder
            // picker opens only if the action button was pressed.
            GoToFolders();
            if (addNow) await AddFoldersAsync();
            return;
        }
        SetBusy(true, install ? T("設定しています…", "Setting up…") : T("解除しています…", "Removing…"));
        var failures = new List<string>();
        try
        {
            foreach (var tool in tools)
            {
                // This is set again before each tool, from whether T returns its second argument.
                // Output from the setup code then uses whichever text T gives at that moment.
                _setup.English = T("ja", "en") == "en";
                // Each tool runs one after another, off the UI thread. A tool that returns ok =
                // false does not stop the loop, but an exception leaves the loop and skips the
                // remaining tools.
                var (ok, output) = await Task.Run(() => install ? _setup.InstallAsync(tool) : _setup.RemoveAsync(tool));
                Append("[" + Label(tool) + "] " + (ok ? "OK" : T("失敗", "Failed")));
                if (output.Length > 0) Append(output);
                // The summary line for a failure keeps only the first non-blank line of the
                // output. For example, output "\n  \nerror: x\nmore" gives "・<label>: error: x".
                // Output with no non-blank line falls back to the failure word.
                if (!ok)
                    failures.Add("・" + Label(tool) + ": "
                                 + (output.Split('\n').FirstOrDefault(l => l.Trim().Length > 0) ?? T("失敗", "Failed")));
            }
            Append(install ? T("AI ツールを起動し直すと効きます。", "Restart the AI tool to apply.")
                           : T("AI ツールを起動し直すと外れます。", "Restart the AI tool to finish removing."));
            // Windows の Claude デスクトップは窓を閉じても残るので、終わらせ方を添える
            if (OperatingSystem.IsWindows() && tools.Any(t => t is AiTool.Claude or AiTool.ClaudeDesktop))
                Append(T("Claude デスクトップは、窓を閉じても通知領域（画面右下）に残って動き続けます。通知領域の Claude のアイコンを右クリックして［終了］を選び、スタートから起動し直してください。Code タブは新しいセッションを始めると読みます。",
                         "The Claude desktop app keeps running in the notification area after you close its window. Right-click the Claude icon in the notification area, choose Quit, and start it again. In the Code tab, start a new session."));
        }
        catch (Exception ex)
        {
            Append(T("失敗しました: ", "Failed: ") + ex.Message);
            // An exception counts as one failure and carries its message, even though no tool name
            // is known for it.
            failures.Add("・" + ex.Message);
        }
        finally
        {
            SetBusy(false, "");
        }
        // The dialog appears after SetBusy(false), so the panel is usable again once it closes.
        // The final refresh waits until the dialog is closed.
        if (failures.Count > 0)
        {
            await ShowErrorAsync(
                install ? T("設定できませんでした", "Could Not Set Up") : T("解除できませんでした", "Could Not Remove"),
                (install ? T("次の AI ツールに設定できませんでした。", "These AI tools could not be set up.")
                         : T("次の AI ツールから解除できませんでした。", "These AI tools could not be removed from."))
                + "\n\n" + string.Join("\n", failures)
                + "\n\n" + T("詳しくは「結果」の欄を見てください。", "See Output for details."),
                null);
        }
        // Statuses are read again after every run, whether it succeeded or failed, so the lines
        // under each tool reflect what was written.
        await RefreshAsync();
    }

    /// <summary>許可フォルダの一覧を見える所に出し、そこへ移る。</summary>
    private void GoToFolders()
    {
        _folders.BringIntoView();
        _folders.Focus();
    }

    /// <summary>
    /// 問題をダイアログで知らせる。<paramref name="action"/> を渡すとそのボタンも出し、
    /// それが押されたら true を返す。
    /// </summary>
    private async Task<bool> ShowErrorAsync(string title, string message, string? action)
    {
        // Without an owning Window, no dialog is shown and the method returns false. The caller
        // then behaves as if only OK had been pressed.
        if (TopLevel.GetTopLevel(this) is not Window owner) return false;
        var acted = false;
        var win = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Because OK is the cancel button, Escape closes the dialog with the result false. OK is
        // also the default button, but only when there is no action button.
        var ok = new Button
        {
            Content = "OK",
            IsCancel = true,
            IsDefault = action is null,
            MinWidth = 80,
        };
        ok.Click += (_, _) => win.Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        if (action is not null)
        {
            // 操作のボタンがあれば、それを既定にする
            var actionButton = new Button { Content = action, IsDefault = true };
            // acted becomes true only through this button. Closing by OK, Escape or the title bar
            // leaves it false.
            actionButton.Click += (_, _) => { acted = true; win.Close(); };
            buttons.Children.Add(actionButton);
        }
        buttons.Children.Add(ok);
        var body = new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 };
        if (TextBrush is { } brush) body.Foreground = brush;
        win.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 16,
            Children = { body, buttons },
        };
        win.Styles.Add(UniformStyles());
        await win.ShowDialog(owner);
        return acted;
    }

    private void SetBusy(bool busy, string text)
    {
        // The flag is set before UpdateEnabled runs so that the buttons reflect the new state
        // right away.
        _running = busy;
        _busyText.Text = text;
        UpdateEnabled();
    }

    private void Append(string line)
    {
        // Post queues the update on the UI thread, so Append can be called from any thread. Lines
        // keep their call order. For example, on an empty log "a" becomes "a", and then "b" makes
        // it "a\nb".
        Dispatcher.UIThread.Post(() =>
        {
            _log.Text = string.IsNullOrEmpty(_log.Text) ? line : _log.Text + "\n" + line;
        });
    }

    private void LoadFolders()
    {
        // Assigning a fresh list replaces the old items and clears the selection. If reading
        // fails, the old list stays on screen and only the log shows the error.
        if (ReadAllowed() is { } folders) _folders.ItemsSource = folders;
    }

    /// <summary>The stored allowed folders, or null after logging why they could not be read.</summary>
    private List<string>? ReadAllowed()
    {
        try { return _setup.LoadAllowed(); }
        catch (Exception ex)
        {
            Append(T("許可フォルダを読めませんでした: ", "Could not read allowed folders: ") + ex.Message);
            return null;
        }
    }

    private async Task AddFoldersAsync()
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        // If the picker is cancelled, the result is empty and the method returns below without
        // saving.
        var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = true,
            Title = T("読んでよいフォルダを選ぶ", "Choose folders it may read"),
        });
        // Items without a local path drop out because TryGetLocalPath gives null and
        // OfType<string> removes it. Trailing separators are trimmed, so "C:\Data\" is saved as
        // "C:\Data", and a bare "/" becomes empty and is dropped.
        var picks = picked.Select(p => p.TryGetLocalPath()).OfType<string>()
            .Select(p => p.TrimEnd('/', '\\')).Where(p => p.Length > 0).ToList();
        if (picks.Count == 0) return;
        // New picks are appended to the list currently stored, not to the list on screen. Nothing
        // here removes duplicates before saving.
        if (ReadAllowed() is not { } current) return;
        SaveFolders(current.Concat(picks));
        Append(T("許可フォルダを足しました（AI ツールで MCP を起動し直すと効きます）: ", "Added allowed folders (restart MCP in the AI tool to apply): ") + string.Join(", ", picks));
    }

    private void DropFolders()
    {
        // The selected strings are compared exactly and case-sensitively with the stored list read
        // again from disk. A folder whose stored text differs from the shown text is kept.
        var drop = _folders.SelectedItems?.OfType<string>().ToHashSet() ?? [];
        if (drop.Count == 0) return;
        if (ReadAllowed() is not { } current) return;
        SaveFolders(current.Where(f => !drop.Contains(f)));
        Append(T("許可フォルダを外しました: ", "Removed allowed folders: ") + string.Join(", ", drop));
    }

    private void SaveFolders(IEnumerable<string> folders)
    {
        try
        {
            // After a successful save the list is reloaded from storage, so it shows what was
            // actually written. On failure the list on screen is left as it was.
            _setup.SaveAllowed(folders);
            LoadFolders();
        }
        catch (Exception ex)
        {
            Append(T("許可フォルダを書けませんでした: ", "Could not save allowed folders: ") + ex.Message);
        }
    }

    /// <summary>手で設定するときの文。今の許可フォルダも、貼る文にそのまま入っている。</summary>
    private void OpenManual(string appName)
    {
        List<string> allowed;
        // If the stored folders cannot be read, the manual text is still built, with an empty
        // folder list.
        try { allowed = _setup.LoadAllowed(); }
        catch { allowed = []; }   // 一覧が読めなくても、文の作成は止めない
        var win = new McpManualWindow(_setup.CommandName, appName, allowed, T);
        // When there is an owning Window the manual window opens as a modal dialog without being
        // awaited. Otherwise it opens as a separate, non-modal window.
        if (TopLevel.GetTopLevel(this) is Window owner) win.ShowDialog(owner);
        else win.Show();
    }

    internal static FontFamily Mono => AppFonts.Mono;

    // 文字の色はテーマ任せ
    internal static IBrush? TextBrush => null;

    /// <summary>文を注意の色で出す。</summary>
    internal static void Warn(TextBlock t) => t.Foreground = ThemeInk.Warn;
}
