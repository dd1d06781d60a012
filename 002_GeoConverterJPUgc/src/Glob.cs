/*
 * Expands a file-system glob into sorted absolute file paths. Expand handles a pattern without
 * wildcards as one literal file; otherwise Split separates the literal root directory from the
 * wildcard segments, and Walk recurses through them one segment at a time, adding matches to a
 * shared list. A visited set of (directory, segment index) frames keeps `**` from repeating work,
 * and the optional AllowDirectory hook is checked on every directory entered. Unreadable
 * directories count as empty rather than failing the expansion.
 */
using System.Text.RegularExpressions;

namespace GeoConverterJP.Ugc;

/// Minimal glob over the file system.
///   *    - any characters within one path segment
///   ?    - exactly one character within one path segment
///   **   - as a whole path segment, any number of directories (including none)
public static class Glob
{
	/// Windows and macOS file systems compare names case-insensitively by default,
	/// so matching ignores case there and is case-sensitive elsewhere.
	private static readonly bool IgnoreCase =
		OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

	/// Extra directory-level pruning, applied while descending the tree. Called with
	/// the directory about to be entered; return false to skip it entirely (nothing
	/// in it or beneath it is visited). Null means no extra pruning.
	public static Func<string, bool>? AllowDirectory
	{
		get;
		set;
	}

	public static bool HasWildcard(string s) => s.IndexOfAny(['*', '?']) >= 0;

	/// Results are distinct and sorted by ordinal string comparison.
	public static List<string> Expand(string pattern)
	{
		string p = pattern.Replace('\\', '/');
		if(!HasWildcard(p))
		{
			// Resolves the caller's original string against the current directory, giving at most
			// one path, and only when that file exists.
			string full = Path.GetFullPath(pattern);
			return File.Exists(full) ? [full] : [];
		}

		(string root, string[] parts) = Split(p);
		if(parts.Length > 0 && parts[parts.Length - 1] == "**")
		{	// A trailing `**` matches every file beneath it.
			parts = [.. parts, "*"];
		}
		string rootFull = Path.GetFullPath(root);
		if(!Directory.Exists(rootFull))
		{
			return [];
		}

		List<string> found = [];
		Walk(rootFull, parts, 0, found, new HashSet<string>(IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal));
		var comparer = IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
		// Distinct drops a file reached by more than one route through the segments, and sorting
		// uses the same case rule as matching.
		return [.. found.Distinct(comparer).OrderBy(f => f, comparer)];
	}

	/// Splits a glob into the literal prefix before the first wildcard segment and
	/// the segments from there on. A pattern without a wildcard is returned whole
	/// as the root with no segments.
	public static (string root, string[] parts) Split(string pattern)
	{
		string p = pattern.Replace('\\', '/');
		string[] segments = p.Split('/');
		// Index of the first segment containing `*` or `?`; the literal segments before it form
		// the root.
		int first = Array.FindIndex(segments, HasWildcard);
		if(first < 0)
		{
			return (p, []);	// No wildcard at all: the whole pattern is a literal path.
		}

		string root;
		if(first == 0)
		{
			// Example: "C:*.txt" gives root "C:" and parts ["*.txt"].
			if(segments[0].Length > 2 && segments[0][1] == ':' && char.IsAsciiLetter(segments[0][0]))
			{	// `C:*`: the drive prefix becomes the root, the rest of the segment the first part.
				string[] rest = [.. segments];
				rest[0] = segments[0][2..];
				return (segments[0][..2], rest);
			}
			root = ".";	// A relative pattern starts from the current directory.
		}
		else
		{
			root = string.Join('/', segments.Take(first));
			if(root.Length == 0)
			{
				root = "/";	// `/Users/...`: the very first segment is empty.
			}
			else if(root.Length == 2 && root[1] == ':' && char.IsAsciiLetter(root[0]))
			{
				root += "/";	// `C:/Users/...`: a bare drive letter alone isn't a valid root.
			}
		}

		// Literal segments after the first wildcard stay in parts and are matched through ToRegex
		// as exact names.
		return (root, [.. segments.Skip(first)]);
	}

	/// <summary>
	/// Each non-final segment selects subdirectories to recurse into with i + 1, and the final
	/// segment selects files, so running out of segments adds nothing.
	/// </summary>
	private static void Walk(string dir, string[] parts, int i, List<string> found, HashSet<string> visited)
	{
		if(i >= parts.Length)
		{
			return;
		}

		if(AllowDirectory?.Invoke(dir) == false)
		{
			return;	// Extra pruning by the caller, applied on every recursion into a directory.
		}

		string seg = parts[i];
		bool last = i == parts.Length - 1;
		if(seg == "**")
		{
			// The NUL separator keeps keys apart; without it, directory "x1" at segment 0 and "x"
			// at segment 10 would share the key "x10".
			if(!visited.Add(dir + "\0" + i))
			{
				return;	// `**` lets a walk re-enter the same (directory, segment) frame through many different intermediate directories.
			}

			// `**` matching no directories: the next segment is tried in this same directory
			// first.
			Walk(dir, parts, i + 1, found, visited);
			foreach(string sub in SafeDirs(dir))
			{
				// Only `**` skips dot-named and linked directories; an ordinary `*` segment still
				// matches ".git". Skipping links keeps the descent from following a link back up
				// the tree.
				if(IsHidden(sub) || IsLink(sub))
				{
					continue;
				}
				Walk(sub, parts, i, found, visited);
			}
			return;
		}

		if(seg is "" or ".")
		{
			Walk(dir, parts, i + 1, found, visited);
			return;
		}

		if(seg == "..")
		{
			// At a file-system root there is no parent, so the pattern matches nothing there.
			string? up = Path.GetDirectoryName(dir);
			if(up != null)
			{
				Walk(up, parts, i + 1, found, visited);
			}
			return;
		}

		Regex re = ToRegex(seg);
		if(last)
		{
			foreach(string f in SafeFiles(dir))	// The final segment matches files only.
			{
				if(re.IsMatch(Path.GetFileName(f)))
				{
					found.Add(f);
				}
			}
			return;
		}

		foreach(string sub in SafeDirs(dir))
		{
			if(re.IsMatch(Path.GetFileName(sub)))
			{
				Walk(sub, parts, i + 1, found, visited);
			}
		}
	}

	private static Regex ToRegex(string part)
	{
		// Example: "a?.t*" escapes to "a\?\.t\*" and becomes "^a.\.t.*$", so a literal dot in the
		// name stays literal.
		string escaped = Regex.Escape(part).Replace(@"\*", ".*").Replace(@"\?", ".");
		return new Regex("^" + escaped + "$", RegexOptions.CultureInvariant | (IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
	}

	private static bool IsLink(string path)
	{
		try
		{
			return new DirectoryInfo(path).LinkTarget != null;
		}
		catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
		{
			return false;	// Protected entries like `System Volume Information` aren't links, just inaccessible.
		}
	}

	/// Only leading-`.` entries count as hidden, not the Windows HIDDEN attribute.
	private static bool IsHidden(string path) => Path.GetFileName(path).StartsWith('.');

	/// IOException/UnauthorizedAccessException: `System Volume Information` and
	/// `$RECYCLE.BIN` exist but aren't readable. Treated as an empty directory
	/// (nothing matched beneath it) rather than aborting the whole expansion.
	private static IEnumerable<string> SafeFiles(string dir)
	{
		try
		{
			// ToList enumerates inside the try, because the lazy enumeration could otherwise throw
			// after the catch has been left.
			return Directory.EnumerateFiles(dir).ToList();
		}
		catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
		{
			return [];
		}
	}

	private static IEnumerable<string> SafeDirs(string dir)
	{
		try
		{
			// Same eager enumeration as SafeFiles, for subdirectories.
			return Directory.EnumerateDirectories(dir).ToList();
		}
		catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
		{
			return [];
		}
	}
}
