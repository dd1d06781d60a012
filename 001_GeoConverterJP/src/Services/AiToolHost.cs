/*
 * Gathers host facts such as operating system, home folder, app directory, environment lookup and
 * optional command helpers as init-settable values and delegates, so callers can replace them.
 * Current holds the shared instance.
 */
using System.IO;

namespace GeoConverterJP.Services;

public sealed class AiToolHost
{
    /// <summary>
    /// An empty environment value counts as unset, so AppData and LocalAppData then fall back to
    /// paths under Home.
    /// </summary>
    internal string? Var(string name)
    {
        var s = Env(name);
        return s is { Length: > 0 } ? s : null;
    }

    internal string AppData => Var("APPDATA") ?? Path.Combine(Home, "AppData", "Roaming");

    internal string LocalAppData => Var("LOCALAPPDATA")
                                    ?? Path.Combine(Home, "AppData", "Local");

    public bool IsWindows { get; init; } = OperatingSystem.IsWindows();
    public bool IsMac { get; init; } = OperatingSystem.IsMacOS();
    public string Home { get; init; } =
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public Func<string, string?> Env { get; init; } = Environment.GetEnvironmentVariable;
    public string AppDir { get; init; } = AppContext.BaseDirectory;
    public Func<string, string?>? Which { get; init; }

    public Func<string, IReadOnlyList<string>, CancellationToken, Task<(int, string)>>? Exec { get; init; }

    public static AiToolHost Current { get; internal set; } = new();
}
