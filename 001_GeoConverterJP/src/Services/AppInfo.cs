/*
 * Builds the app's version texts from assembly metadata. VersionString reads the informational
 * version, with fallbacks. Every other text re-parses it on each access, splitting at '+' for the
 * commit or build part and at '-' for the stage. BuildStamp, when present, is appended as the
 * build time. Nothing is cached, so each getter reads the attributes again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GeoConverterJP.Services;

/// <summary>
/// アプリの表示名と version の単一情報源。
/// version 表記は &lt;version&gt;・&lt;stage&gt;・&lt;コミットid&gt; の並び。</summary>
public static class AppInfo
{
    public const string DisplayName = "UwGCnv";
    public const string ShortName   = "GCVD";

    /// <summary>InformationalVersion、無ければアセンブリの Version、どちらも無い時は 0.0.0。</summary>
    public static string VersionString =>
        Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "0.0.0";

    /// <summary>AssemblyMetadata の BuildStamp（ビルド日時）。無ければ空。</summary>
    public static string BuildStamp =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildStamp")?.Value ?? "";

    public static string VersionDisplay =>
        "Version " + VersionShort;

    /// <summary>About 用。"+" / "-" 以降を落とした version に、BuildStamp があればビルド日時を添える。</summary>
    public static string VersionAbout
    {
        get
        {
            var v = VersionString;
            // Cuts at whichever of '+' or '-' comes first, so both stage and commit are dropped;
            // "1.2.0-beta+abc" becomes "1.2.0".
            int cut = v.IndexOfAny(new[] { '+', '-' });
            if (cut >= 0) v = v[..cut];
            return BuildStamp.Length > 0 ? $"Version {v}  (build {BuildStamp})" : "Version " + v;
        }
    }

    /// <summary>ステージ名と短コミット（末尾8文字）を「・」で並べた文字列。</summary>
    public static string StageAndCommit
    {
        get
        {
            var v = VersionString;
            var commit = "";
            int p = v.IndexOf('+');
            // The '+' part is split off first so that a '-' inside the commit text is not taken as
            // the stage separator.
            if (p >= 0) { commit = v[(p + 1)..]; v = v[..p]; }
            int dash = v.IndexOf('-');
            var parts = new List<string>();
            if (dash >= 0) parts.Add(v[(dash + 1)..]);           // stage
            if (commit.Length > 0)
                parts.Add(commit.Length > 8 ? commit[^8..] : commit);
            return string.Join("・", parts);
        }
    }

    /// <summary>version（BuildStamp があればビルド日時付き）・ステージ名・+部の末尾8文字を「・」で並べた文字列。</summary>
    public static string VersionShort
    {
        get
        {
            var v = VersionString;
            var build = "";
            int p = v.IndexOf('+');
            if (p >= 0) { build = v[(p + 1)..]; v = v[..p]; }
            string stage = "";
            int dash = v.IndexOf('-');
            if (dash >= 0) { stage = v[(dash + 1)..]; v = v[..dash]; }
            // For "1.2.0-beta+abcdef1234567890" without BuildStamp, the result is
            // "1.2.0・beta・34567890"; an empty stage or build part is simply left out.
            var parts = new List<string>() { v + (BuildStamp.Length>0 ? "（ビルド "+BuildStamp+"）" : "") };
            if (stage.Length > 0) parts.Add(stage);
            if (build.Length > 0)
                parts.Add(build.Length > 8 ? build[^8..] : build);
            return string.Join("・", parts);
        }
    }

    /// <summary>VersionString に、BuildStamp があれば「（ビルド …）」を付けた文字列。</summary>
    public static string BuildString
    {
        get
        {
            var bs = BuildStamp;
            // Unlike the other texts, keeps the full VersionString, including the stage and the
            // '+' part.
            return bs.Length > 0 ? VersionString + "（ビルド " + bs + "）" : VersionString;
        }
    }


}
