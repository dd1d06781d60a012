/*
 * Wraps three license-key calls to an online licensing service (validate, activate for a labelled
 * device, deactivate) behind one client that holds the organization id, base address and HTTP
 * client. Each call builds a request record, serializes it through the source-generated JSON
 * context, posts it, and maps the response into a result value. Network failures, timeouts and
 * malformed JSON become failed results carrying the exception message. Other exceptions, such as a
 * null key hitting Trim, still propagate to the caller.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;

namespace GeoConverterJP.Services;

public sealed record PolarActivateResult(bool Ok, string ActivationId, string Error);

public sealed class PolarLicenseClient
{
    public const string ProdBaseUrl = "https://api.polar.sh";
    public const string SandboxBaseUrl = "https://sandbox-api.polar.sh";
    public const string ApiVersion = "2026-10";
    public const string VersionHeader = "Polar-Version";

    /// <summary>
    /// Request bodies sent to the service; the organization id is added from the constructor so
    /// callers never pass it.
    /// </summary>
    internal sealed record ValidateRequest(string Key, string OrganizationId, string? ActivationId);
    internal sealed record ActivateRequest(string Key, string OrganizationId, string Label);
    internal sealed record DeactivateRequest(string Key, string OrganizationId, string ActivationId);
    /// <summary>
    /// Only these three response fields are read; any other fields in the reply are ignored during
    /// deserialization.
    /// </summary>
    internal sealed record ValidatedLicenseKey(
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
        [property: JsonPropertyName("benefit_id")] string? BenefitId);
    internal sealed record ActivationResponse([property: JsonPropertyName("id")] string? Id);

    private readonly HttpClient _http;
    private readonly string _orgId;
    private readonly string _baseUrl;

    public PolarLicenseClient(string organizationId, HttpClient? http = null, string? baseUrl = null)
    {
        _orgId = organizationId;
        // The 15-second timeout applies only to a client created here; a caller-supplied client
        // keeps its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Trimming the trailing slash keeps the appended "/v1/..." paths from producing a double
        // slash when the base is given with one.
        _baseUrl = (baseUrl ?? ProdBaseUrl).TrimEnd('/');
        // Removing before adding stops a shared client from collecting a second version value when
        // several instances are built on it.
        _http.DefaultRequestHeaders.Remove(VersionHeader);
        _http.DefaultRequestHeaders.Add(VersionHeader, ApiVersion);
    }

    public async Task<PolarValidateResult> ValidateAsync(string key, string? activationId, CancellationToken ct = default)
    {
        try
        {
            // A blank or whitespace activation id is sent as null, so validation then runs without
            // tying the key to a device.
            var body = new ValidateRequest(key.Trim(), _orgId, string.IsNullOrWhiteSpace(activationId) ? null : activationId);
            var json = System.Text.Json.JsonSerializer.Serialize(body, PolarJsonContext.Default.ValidateRequest);
            using var content = Json(json);
            using var resp = await _http.PostAsync($"{_baseUrl}/v1/customer-portal/license-keys/validate", content, ct);
            // A rejected key or server error yields Ok false with an error such as "HTTP 404", and
            // status, expiry and benefit all null.
            if (!resp.IsSuccessStatusCode) return new PolarValidateResult(false, null, null, null, $"HTTP {(int)resp.StatusCode}");
            var result = await resp.Content.ReadFromJsonAsync(PolarJsonContext.Default.ValidatedLicenseKey, ct);
            if (result is null) return new PolarValidateResult(false, null, null, null, "empty response");
            // Ok here means only that the service answered; the key's real standing is in Status
            // and ExpiresAt.
            return new PolarValidateResult(true, result.Status, result.ExpiresAt, result.BenefitId, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return new PolarValidateResult(false, null, null, null, ex.Message);
        }
    }

    public async Task<PolarActivateResult> ActivateAsync(string key, string label, CancellationToken ct = default)
    {
        try
        {
            var body = new ActivateRequest(key.Trim(), _orgId, label);
            var json = System.Text.Json.JsonSerializer.Serialize(body, PolarJsonContext.Default.ActivateRequest);
            using var content = Json(json);
            using var resp = await _http.PostAsync($"{_baseUrl}/v1/customer-portal/license-keys/activate", content, ct);
            if (!resp.IsSuccessStatusCode) return new PolarActivateResult(false, null, $"HTTP {(int)resp.StatusCode}");
            var result = await resp.Content.ReadFromJsonAsync(PolarJsonContext.Default.ActivationResponse, ct);
            // A reply without an id is treated as failure, because later validate and deactivate
            // calls need that id.
            if (result is null || string.IsNullOrEmpty(result.Id)) return new PolarActivateResult(false, null, "no activation id");
            return new PolarActivateResult(true, result.Id, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return new PolarActivateResult(false, null, ex.Message);
        }
    }

    /// <summary>
    /// Returns a tuple rather than a result record, so callers read Ok, NotFound and Error
    /// directly.
    /// </summary>
    public async Task<(bool Ok, bool NotFound, string? Error)> DeactivateAsync(string key, string activationId, CancellationToken ct = default)
    {
        try
        {
            var body = new DeactivateRequest(key.Trim(), _orgId, activationId);
            var json = System.Text.Json.JsonSerializer.Serialize(body, PolarJsonContext.Default.DeactivateRequest);
            using var content = Json(json);
            var resp = await _http.PostAsync($"{_baseUrl}/v1/customer-portal/license-keys/deactivate", content, ct);
            try
            {
                if (resp.IsSuccessStatusCode) return (true, false, null);
                // A 404 sets NotFound with no error text, keeping an already-removed activation
                // apart from other failures.
                if (resp.StatusCode == HttpStatusCode.NotFound) return (false, true, null);
                return (false, false, $"HTTP {(int)resp.StatusCode}");
            }
            finally { resp?.Dispose(); }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return (false, false, ex.Message);
        }
    }

    /// <summary>
    /// Every request body is sent as UTF-8 with the application/json content type.
    /// </summary>
    private static StringContent Json(string s) => new(s, Encoding.UTF8, "application/json");
}
