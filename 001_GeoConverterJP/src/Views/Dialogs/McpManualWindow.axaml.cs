/*
 * Turns a command name and the allowed-folder list into text that can be pasted into an AI tool's
 * MCP config, and shows it in a fixed-width dialog whose height follows its content. The
 * constructor builds the controls and hooks the three format radio buttons to Update. Update reads
 * the chosen format through Selected, regenerates the text with Build and CliPath, clears the copy
 * note and swaps the hint about where the file lives. Build is static and writes either TOML,
 * escaping each value with TomlString, or indented JSON. Copy puts the current text on the
 * clipboard; Close just closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>
/// MCP サーバーを「手で設定する」窓。AI ツールの設定ファイルにそのまま貼れる形を 3 つ
/// (mcpServers / VS Code の mcp.json / Codex の config.toml) 出して、写すボタンでクリップボードへ。
/// </summary>
public sealed class McpManualWindow : Window
{
    public enum Format
    {
        McpServers,
        VsCode,
        Codex
    }

    readonly string _cmd;
    readonly IReadOnlyList<string> _folders;
    /// <summary>
    /// Every call passes the Japanese text first and the English text second, and the returned
    /// string is what gets displayed.
    /// </summary>
    readonly Func<string, string, string> T;
    readonly RadioButton _mcpServers, _vscode, _codex;
    internal readonly TextBox _config;
    readonly TextBlock _where;
    internal readonly TextBlock _note;
    readonly Button _copy;
    readonly Button _close;

    public McpManualWindow(string cmd, string appName, IReadOnlyList<string> folders, Func<string, string, string> t)
    {
        _cmd = cmd;
        _folders = folders;
        T = t;

        Title = T("MCP を手で設定する", "Set Up MCP by Hand");
        Width = 510;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontSize = 14;
        var textBrush = McpSetupPanel.TextBrush;
        if (textBrush != null)
            Foreground = textBrush;
        Styles.Add(McpSetupPanel.UniformStyles());

        // The shared GroupName makes the three buttons exclusive, and starting with the mcpServers
        // button checked matches the fallback in Selected.
        _mcpServers = new RadioButton { GroupName = "mcpfmt", IsChecked = true };
        _vscode = new RadioButton { GroupName = "mcpfmt" };
        _codex = new RadioButton { GroupName = "mcpfmt" };

        _config = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 150,
            MaxHeight = 240,
            FontFamily = McpSetupPanel.Mono,
            FontSize = 12
        };
        _where = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 12 };
        _note = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        _copy = new Button();
        _close = new Button { IsCancel = true };

        var intro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = T(
                $"AI ツールの設定ファイルに {appName} の MCP サーバー（{cmd}）を手で書くときの内容です。書く場所に合う形を選び、「写す」で写して貼ってください（AI ツールを起動し直すと効きます）。",
                $"The text for adding {appName}'s MCP server ({cmd}) to an AI tool's config file by hand. Pick the format for your tool, press Copy and paste it (restart the AI tool to apply).")
        };
        var folderNote = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            FontSize = 12,
            Text = folders.Count > 0
                ? T("許可フォルダ（MCP タブの一覧）: ", "Allowed folders (from the MCP tab): ") + string.Join(", ", folders)
                : T("許可フォルダはありません（MCP タブで足すと、ここにも入ります）。", "No allowed folders (add them in the MCP tab and they appear here too).")
        };

        _mcpServers.Content = T("mcpServers（Claude Desktop・Gemini CLI・Cursor など）", "mcpServers (Claude Desktop, Gemini CLI, Cursor, …)");
        _vscode.Content = T("VS Code（mcp.json の servers）", "VS Code (servers in mcp.json)");
        _codex.Content = T("Codex（config.toml）", "Codex (config.toml)");
        // Checking one button also unchecks another, so a single switch can run Update more than
        // once; each run rebuilds everything from the current state.
        foreach (var rb in new[] { _mcpServers, _vscode, _codex })
            rb.IsCheckedChanged += (_, _) => Update();

        var formats = new StackPanel
        {
            Spacing = 2,
            Children = { _mcpServers, _vscode, _codex }
        };

        _copy.Content = T("写す", "Copy");
        _close.Content = T("閉じる", "Close");
        // Copies whatever Update last placed in _config, and a null Text becomes an empty string.
        _copy.Click += async (_, _) =>
        {
            var clip = Clipboard;
            if (clip != null)
                await clip.SetTextAsync(_config.Text ?? "");
            _note.Text = T("写しました。設定ファイルに貼って、AI ツールを起動し直してください。", "Copied. Paste it into the config file and restart the AI tool.");
        };
        _close.Click += (_, _) => Close();

        var buttons = new DockPanel
        {
            LastChildFill = false,
            Children = { _copy, _close }
        };
        // LastChildFill is false, so Copy sits at the left and Close at the right, and neither
        // stretches across the gap.
        DockPanel.SetDock(_copy, Dock.Left);
        DockPanel.SetDock(_close, Dock.Right);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 8,
            Children = { intro, formats, folderNote, _config, _where, _note, buttons }
        };

        // The radio handlers only fire on a change, so this call fills the text and hint for the
        // initial mcpServers choice.
        Update();
    }

    /// <summary>
    /// Falls back to McpServers whenever neither of the other two buttons is checked.
    /// </summary>
    Format Selected => _vscode.IsChecked == true ? Format.VsCode
        : _codex.IsChecked == true ? Format.Codex
        : Format.McpServers;

    void Update()
    {
        var f = Selected;
        // CliPath checks the disk again on every switch, so the command path reflects the files
        // present at that moment.
        _config.Text = Build(f, _cmd, CliPath(_cmd), _folders);
        // Clears the "Copied" message so that it never outlives the text it refers to.
        _note.Text = "";
        _where.Text = f switch
        {
            Format.VsCode => T(
                "書く場所: VS Code のコマンド「MCP: Open User Configuration」で開く mcp.json（servers の中に足す）。",
                "Where: mcp.json opened with the VS Code command “MCP: Open User Configuration” (add it inside servers)."),
            Format.Codex => T(
                "書く場所: ~/.codex/config.toml（Windows は %USERPROFILE%\\.codex\\config.toml）の末尾。",
                "Where: the end of ~/.codex/config.toml (%USERPROFILE%\\.codex\\config.toml on Windows)."),
            _ => T(
                "書く場所の例: Claude Desktop は claude_desktop_config.json（mac は ~/Library/Application Support/Claude/、Windows は %APPDATA%\\Claude\\）、Gemini CLI は ~/.gemini/settings.json。mcpServers がもうあるときは、その中に 1 件として足してください。",
                "Examples: Claude Desktop uses claude_desktop_config.json (~/Library/Application Support/Claude/ on macOS, %APPDATA%\\Claude\\ on Windows); Gemini CLI uses ~/.gemini/settings.json. If mcpServers already exists, add this as one more entry.")
        };
    }

    // CLI の入口（アプリフォルダ直下にあればその場所、無ければコマンド名のまま）。
    internal static string CliPath(string cmd)
    {
        // For cmd "geo" this looks for BaseDirectory/geo.exe on Windows and BaseDirectory/geo
        // elsewhere. If no such file exists, the bare name is returned and the AI tool has to find
        // it on its own.
        var path = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? cmd + ".exe" : cmd);
        return File.Exists(path) ? path : cmd;
    }

    // 書く中身（mcp + --allow）。Codex は config.toml の形、それ以外は JSON。
    internal static string Build(Format f, string name, string cli, IReadOnlyList<string> folders)
    {
        // Folders ["/a", "/b"] give args mcp --allow /a /b, while an empty list gives only mcp
        // with no --allow.
        var args = new List<string> { "mcp" };
        if (folders.Count > 0)
        {
            args.Add("--allow");
            args.AddRange(folders);
        }

        if (f == Format.Codex)
        {
            var sb = new StringBuilder();
            // The name goes in as a bare table key, while command and args are quoted. For
            // example, name "geo" with no folders yields [mcp_servers.geo], command = "geo" and
            // args = ["mcp"].
            sb.Append("[mcp_servers.").Append(name).Append("]\n");
            sb.Append("command = ").Append(TomlString(cli)).Append('\n');
            sb.Append("args = [").Append(string.Join(", ", args.Select(TomlString))).Append("]\n");
            return sb.ToString();
        }

        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            // VS Code expects the entry under servers with type stdio; the other tools take it
            // under mcpServers with no type. The three closing calls that follow end the name
            // object, the wrapper and the root.
            w.WriteStartObject(f == Format.VsCode ? "servers" : "mcpServers");
            w.WriteStartObject(name);
            if (f == Format.VsCode)
                w.WriteString("type", "stdio");
            w.WriteString("command", cli);
            w.WriteStartArray("args");
            foreach (var a in args)
                w.WriteStringValue(a);
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteEndObject();
        }
        // The trailing newline matches the TOML branch, so both formats end in a line break.
        return Encoding.UTF8.GetString(ms.ToArray()) + "\n";
    }

    // TOML の basic string。
    internal static string TomlString(string s)
    {
        var b = new StringBuilder("\"");
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default:
                    if (c < 0x20 || c == 0x7f) b.Append("\\u").Append(((int)c).ToString("X4"));
                    else b.Append(c);
                    break;
            }
        }
        return b.Append('"').ToString();
    }
}
