/*
 * Shows the commands that put the bundled ugc command on PATH or take it off again, as copyable
 * text in a TextSheetWindow. Nothing is run: the user copies the lines into a terminal.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace GeoConverterJP.Views.Dialogs;

/// <summary>
/// ヘルプ →「コマンドライン設定…」。ugc を PATH に通す・外すコマンドを、コピーできる文で出す。
/// </summary>
public static class UgcCliCommandDialog
{
    public static Task RunAsync(Window owner)
    {
        var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string text;
        if (OperatingSystem.IsWindows())
        {
            text = "ターミナルで ugc と打つだけで使えるようにする（PowerShell）:\n\n"
                + $"[Environment]::SetEnvironmentVariable('Path', [Environment]::GetEnvironmentVariable('Path', 'User') + ';{dir}', 'User')\n\n"
                + "解除する（PowerShell）:\n\n"
                + $"[Environment]::SetEnvironmentVariable('Path', (([Environment]::GetEnvironmentVariable('Path', 'User') -split ';') -ne '{dir}') -join ';', 'User')\n";
        }
        else
        {
            var ugc = Path.Combine(dir, "ugc");
            text = "ターミナルで ugc と打つだけで使えるようにする:\n\n"
                + $"mkdir -p ~/.local/bin && ln -sf '{ugc}' ~/.local/bin/ugc\n\n"
                + "（~/.local/bin が PATH に無いときは、シェルの設定に export PATH=\"$HOME/.local/bin:$PATH\" を足す）\n\n"
                + "解除する:\n\n"
                + "rm ~/.local/bin/ugc\n";
        }
        return new TextSheetWindow("コマンドライン設定", text).ShowDialog(owner);
    }
}
