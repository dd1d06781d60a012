/*
 * Creates a Map Tiles API session for each map kind, caches it for the whole process, and uses it
 * to build tile URLs and fetch attribution. GetSessionAsync is the entry point. Under a one-permit
 * semaphore it returns a cached session that is still valid, or POSTs createSession with the map
 * type and layers from Spec plus a fixed ja-JP language and JP region, then stores the result.
 * Callers pass the returned Session and the same API key to TileUrlTemplate and
 * GetAttributionAsync, which leave the cache untouched. Every failure is logged and returned as
 * null rather than thrown.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GeoConverterJP.Services;

/// <summary>
/// Google Map Tiles API（Google のタイル）のセッションを地図の種類ごとに作って使い回し、
/// タイル URL のひな形と出典表記（viewport の copyright）を得る。
/// セッションの期限は API の返す expiry（読めなければ 12 時間）で、期限の 5 分前から作り直す。
/// </summary>
public static class GoogleMapTiles
{
    /// <summary>
    /// One shared client with a 20 s timeout; a timeout surfaces as an exception that the callers
    /// turn into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    // セッションを作るのを 1 つずつにする
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Keyed by kind string and touched only while Gate is held; entries are never removed, only
    /// overwritten when a new session is made.
    /// </summary>
    private static readonly Dictionary<string, Session> Sessions = [];

    public sealed record Session(string Token, DateTimeOffset Expiry, string ImageFormat)
    {
        /// <summary>
        /// A session counts as invalid from 5 minutes before Expiry. For example, with expiry at
        /// 12:00 UTC, a call at 11:55 or later creates a new session.
        /// </summary>
        public bool IsValid => DateTimeOffset.UtcNow < Expiry - TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Ordinal prefix test, so any "g-" kind passes; Spec maps any kind it does not know to
    /// roadmap.
    /// </summary>
    public static bool IsGoogleKind(string kind) => kind.StartsWith("g-", StringComparison.Ordinal);

    /// <summary>設定画面に出す名前。</summary>
    public static string DisplayName(string kind) => kind switch
    {
        "g-road" => "Google マップ",
        "g-sat" => "Google 航空写真",
        "g-hybrid" => "Google 航空写真＋道路",
        _ => kind,
    };

    /// <summary>地図の種類ごとのセッション依頼の中身。航空写真＋道路は航空写真にラベル層を重ねる。</summary>
    private static (string MapType, string[]? LayerTypes) Spec(string kind) => kind switch
    {
        "g-sat" => ("satellite", null),
        "g-hybrid" => ("satellite", ["layerRoadmap"]),
        _ => ("roadmap", null),
    };

    /// <summary>現行のセッション。無いか期限切れなら作る（作れなかったら null）。</summary>
    public static async Task<Session?> GetSessionAsync(string apiKey, string kind)
    {
        // A blank key returns null before Gate is taken, so no request is sent.
        if (string.IsNullOrWhiteSpace(apiKey)) return null;
        // Concurrent callers wait here, so two requests for the same kind produce one session and
        // the second caller gets the cached one; different kinds are serialized as well.
        await Gate.WaitAsync();
        try
        {
            if (Sessions.TryGetValue(kind, out var cur) && cur.IsValid) return cur;
            var (mapType, layers) = Spec(kind);
            var body = new CreateSessionRequest { MapType = mapType, LayerTypes = layers };
            // Serialized through the source-generated GoogleJsonContext rather than reflection.
            using var content = new StringContent(JsonSerializer.Serialize(body, GoogleJsonContext.Default.CreateSessionRequest),
                                                  System.Text.Encoding.UTF8, "application/json");
            // The key is escaped into the query string.
            using var res = await Http.PostAsync(
                $"https://tile.googleapis.com/v1/createSession?key={Uri.EscapeDataString(apiKey)}", content);
            if (!res.IsSuccessStatusCode)
            {
                var err = await res.Content.ReadAsStringAsync();
                // Logs the status code with the API's error message, or with the first 200
                // characters of the body when no message can be read.
                IxbeVo.Logging.Log.Error($"Google Map Tiles: createSession {(int)res.StatusCode} {Summarize(err)}");
                return null;
            }
            var data = await res.Content.ReadFromJsonAsync(GoogleJsonContext.Default.CreateSessionResponse);
            var token = data?.Session;
            // A missing or empty token returns null and caches nothing, so the next call tries
            // again.
            if (token is null or { Length: 0 }) return null;
            // Expiry is read as Unix seconds in a string; a missing or non-numeric value falls
            // back to now plus 12 hours.
            var expiry = long.TryParse(data!.Expiry, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unix)
                ? DateTimeOffset.FromUnixTimeSeconds(unix)
                : DateTimeOffset.UtcNow.AddHours(12);
            // The image format defaults to "png" when the response does not give one.
            var session = new Session(token, expiry, data.ImageFormat ?? "png");
            Sessions[kind] = session;
            IxbeVo.Logging.Log.Info($"Google Map Tiles: セッション作成（{mapType}・期限 {expiry.ToLocalTime():yyyy-MM-dd HH:mm}）");
            return session;
        }
        catch (Exception ex)
        {
            // Covers transport errors, timeouts and unreadable JSON; finally still releases Gate.
            IxbeVo.Logging.Log.Error("Google Map Tiles: createSession 失敗: " + ex.Message);
            return null;
        }
        finally { Gate.Release(); }
    }

    /// <summary>タイル層へ渡す形（{x}/{y}/{z} の入った URL ひな形）。</summary>
    public static string TileUrlTemplate(Session s, string apiKey)
        => "https://tile.googleapis.com/v1/2dtiles/{z}/{x}/{y}" +
           $"?session={Uri.EscapeDataString(s.Token)}&key={Uri.EscapeDataString(apiKey)}";

    /// <summary>出典表記（viewport の copyright）。取れなければ null。</summary>
    public static async Task<string?> GetAttributionAsync(
        Session s, string apiKey, int zoom, double north, double south, double east, double west)
    {
        try
        {
            // InvariantCulture keeps '.' as the decimal point, and F6 gives six decimals. Zoom is
            // clamped, so 25 becomes 22 and -1 becomes 0; the bounds are passed as given.
            var url = string.Format(CultureInfo.InvariantCulture,
                "https://tile.googleapis.com/tile/v1/viewport" +
                "?session={0}&key={1}&zoom={2}&north={3:F6}&south={4:F6}&east={5:F6}&west={6:F6}",
                Uri.EscapeDataString(s.Token), Uri.EscapeDataString(apiKey),
                Math.Clamp(zoom, 0, 22), north, south, east, west);
            var data = await Http.GetFromJsonAsync(url, GoogleJsonContext.Default.ViewportResponse);
            return string.IsNullOrWhiteSpace(data?.Copyright) ? null : data.Copyright;
        }
        catch (Exception ex)
        {
            // Logged as a warning rather than an error, and returned as null.
            IxbeVo.Logging.Log.Warn("Google Map Tiles: viewport 失敗: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns error.message from a JSON error body, or "" if that value is null; otherwise returns
    /// the raw text cut to 200 characters.
    /// </summary>
    private static string Summarize(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var err) &&
                err.TryGetProperty("message", out var msg))
                return msg.GetString() ?? "";
        }
        catch { }
        // Reached when the body is not JSON or has no error.message.
        return json.Length > 200 ? json[..200] : json;
    }

    /// <summary>
    /// Language and Region keep their fixed defaults; Spec fills only MapType and LayerTypes.
    /// </summary>
    internal sealed class CreateSessionRequest
    {
        [JsonPropertyName("mapType")] public string MapType { get; set; } = "";
        [JsonPropertyName("layerTypes")] public string[]? LayerTypes { get; set; }
        [JsonPropertyName("language")] public string Language { get; set; } = "ja-JP";
        [JsonPropertyName("region")] public string Region { get; set; } = "JP";
    }

    internal sealed class CreateSessionResponse
    {
        [JsonPropertyName("session")] public string? Session { get; set; }
        /// <summary>
        /// Kept as a string so that GetSessionAsync parses it itself and falls back when it cannot.
        /// </summary>
        [JsonPropertyName("expiry")] public string? Expiry { get; set; }
        [JsonPropertyName("imageFormat")] public string? ImageFormat { get; set; }
    }

    internal sealed class ViewportResponse
    {
        [JsonPropertyName("copyright")] public string? Copyright { get; set; }
    }
}
