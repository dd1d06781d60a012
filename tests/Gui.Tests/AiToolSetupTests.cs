/*
 * Runs AiToolSetup against a throwaway home folder under the temp directory. The host it uses
 * reports Linux and finds no commands, so only tools that are set up by writing files are
 * exercised. Each test makes its own home and runs install, status and remove in turn on one setup
 * object. The allowed-folder list must be saved before InstallAsync will write anything, and the
 * whole home is deleted in finally.
 */
using System.Text.Json.Nodes;
using GeoConverterJP.Services;
using GeoConverterJP.Views.Dialogs;

namespace Gui.Tests;

/// <summary>MCP タブの設定・解除（設定ファイルに書くツール）を、一時フォルダの HOME で動かす。</summary>
public class AiToolSetupTests
{
    /// <summary>home を HOME とし、どのコマンドも見つからない Linux として組む</summary>
    private static AiToolSetup Setup(string home) =>
        new("lanraro", "ugc", "gcvd", "1.0.0", typeof(SettingsWindow).Assembly,
            new AiToolHost { Home = home, Env = _ => null, IsWindows = false, IsMac = false, Which = _ => null });

    [Fact]
    public async Task VsCode_setup_writes_and_removes_the_server_and_skill()
    {
        // An eight-character slice of a fresh GUID gives each run its own home, which the finally
        // block removes recursively.
        var home = Path.Combine(Path.GetTempPath(), "gcvd-ai-" + Guid.NewGuid().ToString("N")[..8]);
        // The test expects mcp.json to be written inside this User folder, which it creates before
        // setup.
        var user = Directory.CreateDirectory(Path.Combine(home, ".config", "Code", "User")).FullName;
        var setup = Setup(home);
        var mcpJson = Path.Combine(user, "mcp.json");
        var skill = Path.Combine(home, ".agents", "skills", "ugc", "SKILL.md");
        try
        {
            // 許可フォルダが無いうちは何も書かない
            var (refused, why) = await setup.InstallAsync(AiTool.VsCode);
            // With no allow list, the call returns false with AllowedMissingMessage as its text
            // instead of throwing, and mcp.json is not created.
            Assert.False(refused);
            Assert.Equal(setup.AllowedMissingMessage, why);
            Assert.False(File.Exists(mcpJson));

            setup.SaveAllowed([Path.Combine(home, "data")]);
            var (ok, _) = await setup.InstallAsync(AiTool.VsCode);
            Assert.True(ok);
            var server = JsonNode.Parse(File.ReadAllText(mcpJson))!["servers"]!["ugc"]!;
            Assert.Equal(setup.McpLaunch.Command, (string?)server["command"]);
            // The launch command recorded under servers.ugc must point at a file that install
            // itself put on disk.
            Assert.True(File.Exists(setup.McpLaunch.Command));
            Assert.True(File.Exists(skill));
            Assert.Equal(AiToolState.Installed, (await setup.StatusAsync())[AiTool.VsCode]);

            var (removed, _) = await setup.RemoveAsync(AiTool.VsCode);
            Assert.True(removed);
            // Removal deletes only the ugc entry, so mcp.json still parses and still has a servers
            // object.
            Assert.Null(JsonNode.Parse(File.ReadAllText(mcpJson))!["servers"]!["ugc"]);
            Assert.False(File.Exists(skill));
            Assert.Equal(AiToolState.Available, (await setup.StatusAsync())[AiTool.VsCode]);
        }
        finally
        {
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public async Task Codex_setup_adds_to_a_config_whose_array_elements_have_sub_tables()
    {
        var home = Path.Combine(Path.GetTempPath(), "gcvd-ai-" + Guid.NewGuid().ToString("N")[..8]);
        var config = Path.Combine(Directory.CreateDirectory(Path.Combine(home, ".codex")).FullName, "config.toml");
        // 配列の表の要素ごとに、同じ名前の子の表がある（TOML として正しい）
        File.WriteAllText(config, "[[profiles]]\nname = \"a\"\n[profiles.env]\nX = \"1\"\n\n[[profiles]]\nname = \"b\"\n[profiles.env]\nX = \"2\"\n");
        var setup = Setup(home);
        try
        {
            setup.SaveAllowed([Path.Combine(home, "data")]);
            var (ok, log) = await setup.InstallAsync(AiTool.Codex);
            Assert.True(ok, log);
            // Install must add its own table without breaking the repeated [[profiles]] elements
            // and their [profiles.env] sub-tables; the install log is shown if it fails.
            Assert.Contains("[mcp_servers.ugc]", File.ReadAllText(config));
            Assert.Equal(AiToolState.Installed, (await setup.StatusAsync())[AiTool.Codex]);
        }
        finally
        {
            Directory.Delete(home, true);
        }
    }
}
