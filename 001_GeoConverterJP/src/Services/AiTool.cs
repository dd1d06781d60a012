namespace GeoConverterJP.Services;

/// <summary>MCP を設定できる AI ツール。</summary>
public enum AiTool
{
    Claude,
    ClaudeDesktop,
    Codex,
    Gemini,
    VsCode,
}

/// <summary>AI ツールごとの設定の状態。</summary>
public enum AiToolState
{
    /// <summary>調べられなかった。</summary>
    Unknown,
    /// <summary>設定済み。</summary>
    Installed,
    /// <summary>ツールはあり、直接の設定を書ける。</summary>
    DirectAvailable,
    /// <summary>未設定（見つかったが設定していない。StateAsync の DirectAvailable と同じ）。</summary>
    Available = DirectAvailable,
    /// <summary>この PC に見つからない。</summary>
    Missing,
    /// <summary>手で登録した物がある（書き換えない）。</summary>
    HandRegistered,
    /// <summary>設定ファイルが読めない（書き換えない）。</summary>
    Unreadable,
}
