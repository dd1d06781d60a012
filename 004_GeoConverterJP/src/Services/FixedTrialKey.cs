/*
 * Checks time-limited trial keys and decides whether the running build may still be used.
 * LooksLike screens a key's shape, and Matches compares a PBKDF2-SHA256 hash of the upper-cased
 * key with a stored hash. IsValidNow allows use only in a window around the build time read from
 * the entry assembly's BuildStamp metadata. Each allowed check writes the newest time seen to
 * every seen folder, and a later check whose clock is more than ClockSlack behind that record
 * fails. BuildOverride, KeyOverride and SeenFolders are shared static settings that replace the
 * build stamp, the key hash and the folder list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace GeoConverterJP.Services
{
    /// <summary>
    /// 期限つきの試用鍵の検査。ビルド時刻から一定時間だけ有効とし、使った時刻を
    /// 複数の置き場に残して、時計を戻して使い続けることを弾く。
    /// </summary>
    public static class FixedTrialKey
    {
        /// <summary>ビルド時刻から使える時間。</summary>
        public const int ValidHours = 48;

        /// <summary>鍵の検査に使う PBKDF2 の反復回数</summary>
        public const int Iterations = 200000;

        /// <summary>使った時刻を残すファイル名</summary>
        public const string SeenFileName = ".fixed-trial-seen";

        /// <summary>二つ目の置き場のフォルダ名。アプリのデータフォルダの親の下に作る</summary>
        public const string SecondSeenFolderName = "UwGCnv";

        /// <summary>使った時刻を残す既定の置き場。アプリのデータフォルダと、その親の下の二つ目の置き場</summary>
        public static IEnumerable<string> DefaultSeenFolders()
        {
            var folder = IxbeVo.Desktop.IxbeVoDesktop.AppDataDirectory;
            // Trailing separators are trimmed first because GetDirectoryName on a path ending in a
            // separator returns that same folder rather than its parent; a root with no parent
            // falls back to the folder itself.
            var parent = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? folder;
            return new[] { folder, Path.Combine(parent, SecondSeenFolderName) };
        }

        // The shipped salt and hash are not in this source; empty values keep Matches working
        // while no key can match.
        private const string UgcSalt = "";
        private const string UgcHash = "";

        // 置けば、入口のアセンブリの BuildStamp の代わりに使う
        public static string? BuildOverride { get; set; }
        // 置けば、既定の塩とハッシュの代わりに使う
        internal static (string Salt, string Hash)? KeyOverride { get; set; }
        /// <summary>
        /// A fixed +9 hour offset, so build stamps are read as Japan time whatever the machine's
        /// time zone.
        /// </summary>
        private static readonly TimeSpan Jst = TimeSpan.FromHours(9);

        // 他の鍵と紛れないよう形で弾く。13 字で、AllowedShapes の語始まり
        public static bool LooksLike(string? key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            var k = key.Trim();
            // Example "UGCT-ABCD-EFG": 13 characters with '-' at index 9; positions 5 to 12 other
            // than 9 must be ASCII letters or digits, and the prefix is checked case-insensitively
            // last.
            if (k.Length != 13 || k[9] != '-') return false;
            for (var i = 5; i < 13; i++)
                if (i != 9 && !char.IsAsciiLetterOrDigit(k[i])) return false;
            return AllowedShapes.Any(p => k.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keyed by the normalised key and salt so repeat checks skip the 200000 iterations;
        /// entries are never removed, and access is locked because the cache is static and shared.
        /// </summary>
        private static readonly Dictionary<(string Key, string Salt), string> Computed = new();

        public static bool Matches(string? key)
        {
            // 上書きがあれば、その塩とハッシュで検査する
            var (effSalt, effHash) = KeyOverride ?? (UgcSalt, UgcHash);
            return Matches(key, effSalt, effHash);
        }

        /// <summary>指定された塩とハッシュで検査する</summary>
        public static bool Matches(string? key, string saltHex, string hashHex)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            // Upper-casing before hashing makes keys case-insensitive, so "ugct-..." hashes the
            // same as "UGCT-...".
            var k = key.Trim().ToUpperInvariant();
            string? computed;
            lock (Computed)
            {
                if (!Computed.TryGetValue((k, saltHex), out computed))
                {
                    // 同じ鍵と塩の計算結果は覚えておく
                    computed = Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(
                        Encoding.UTF8.GetBytes(k),
                        Convert.FromHexString(saltHex),
                        Iterations,
                        HashAlgorithmName.SHA256,
                        outputLength: 32)).ToLowerInvariant();
                    Computed[(k, saltHex)] = computed;
                }
            }
            // Both sides are lower-case hex, so the stored hash may be given in either case;
            // FixedTimeEquals returns false on a length mismatch.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(computed),
                Encoding.ASCII.GetBytes(hashHex.ToLowerInvariant()));
        }

        /// <summary>入口のアセンブリに付けた BuildStamp の値。BuildOverride があればそちらを使う</summary>
        public static string CurrentBuild
        {
            get
            {
                if (BuildOverride is { } o) return o;
                var entry = Assembly.GetEntryAssembly();
                // No entry assembly or no BuildStamp entry yields an empty string, which BuildTime
                // turns into null, so IsValidNow then fails.
                return entry?.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(m => m.Key == "BuildStamp")?.Value ?? "";
            }
        }

        /// <summary>BuildStamp の値を日本時間の時刻に読み換える。読めなければ null</summary>
        public static DateTimeOffset? BuildTime(string build)
        {
            if (string.IsNullOrWhiteSpace(build)) return null;
            // yy.MM.dd.HH の形だけを読む
            if (!DateTime.TryParseExact(build.Trim(), "yy.MM.dd.HH", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var dt)) return null;
            // The stamp has hour precision only; the parsed clock time is paired with +09:00
            // instead of being converted.
            return new DateTimeOffset(dt, Jst);
        }

        /// <summary>今の版が使えなくなる時刻。ビルド時刻を読めなければ null</summary>
        public static DateTimeOffset? ExpiresAt(string? build = null)
        {
            var t = BuildTime(build ?? CurrentBuild);
            return t is null ? null : t.Value.AddHours(ValidHours);
        }

        /// <summary>
        /// いま使えるかを答える。ビルド時刻の 1 時間前から ValidHours 時間後までの間だけ
        /// 使え、ビルド時刻を読めなければ使えない。記録された最新の時刻より ClockSlack を
        /// 超えて前へ戻した時計も弾く。使える時は今の時刻を記録する。
        /// </summary>
        public static bool IsValidNow(DateTimeOffset now, string? build = null)
        {
            var built = BuildTime(build ?? CurrentBuild);
            // Allowed from one hour before the build hour until just before ValidHours after it;
            // built at hour 0, use runs from hour -1 to 47:59:59, and an unreadable stamp always
            // fails.
            if (built is not { } bt || now < bt.AddHours(-1) || now >= bt.AddHours(ValidHours))
                return false;

            var seen = LastSeen();
            // With ClockSlack at ten minutes and a record of 12:00, a clock at 11:50 passes and
            // 11:49 fails.
            if (seen is { } lo && now < lo - ClockSlack)
                return false;

            // Only successful checks record, so a rejected check leaves the stored time unchanged.
            Record(now);
            return true;
        }

        /// <summary>置き場のうち過去に記録された最も新しい時刻</summary>
        public static DateTimeOffset? LastSeen()
        {
            // The newest record across all folders wins, so one remaining file is enough; missing,
            // unreadable or non-numeric files are skipped, and NumberStyles.None rejects signs.
            long best = 0L;
            foreach (var folder in Folders())
            {
                try
                {
                    var path = Path.Combine(folder, SeenFileName);
                    if (File.Exists(path) && long.TryParse(File.ReadAllText(path).Trim(),
                            NumberStyles.None, CultureInfo.InvariantCulture, out var ticks))
                        best = Math.Max(best, ticks);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            // Stored ticks are read as UTC; no usable record, or only zero, gives null.
            return best <= 0 ? null : new DateTimeOffset(best, TimeSpan.Zero);
        }

        /// <summary>今の時刻を、過去の記録と合わせて、置き場のすべてへ書く</summary>
        private static void Record(DateTimeOffset now)
        {
            long carried;
            var hi = LastSeen();
            // Carrying the maximum means a clock still within the slack but behind the record
            // never lowers the stored time.
            carried = hi is null ? now.UtcTicks : Math.Max(now.UtcTicks, hi.Value.UtcTicks);
            foreach (var folder in Folders())
            {
                try
                {
                    // Creating the folder lets the second location appear on first use; errors are
                    // caught per folder, so one unwritable folder does not stop the others.
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, SeenFileName),
                        carried.ToString(CultureInfo.InvariantCulture));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        // 使った時刻を残す置き場の一覧を返す
        internal static Func<IEnumerable<string>> SeenFolders { get; set; } = DefaultSeenFolders;

        private static IEnumerable<string> Folders()
        {
            // A null provider or result gives an empty list and empty names are dropped; ToList
            // runs the enumeration inside the try so I/O errors from the provider are caught here.
            try { return SeenFolders?.Invoke()?.Where(f => !string.IsNullOrEmpty(f)).ToList() ?? new(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
        }

        /// <summary>記録された最新の時刻より前へ戻った時計を許す幅</summary>
        public static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(10);

        private static readonly string[] AllowedShapes = { "UGCT-", "UVGT-", "UVCT-" };
    }
}
