/*
 * Sends a device's software version to a remote HTTP service keyed by MAC address, in two steps.
 * It first GETs the collection's info endpoint with the MAC as a query parameter, and only if that
 * succeeds does it PATCH the collection's swVer endpoint with a JSON body of MAC and version. The
 * base URL and Authorization header are read from environment variables on each call, with
 * built-in constants as fallback. The result carries both status codes, both bodies, both URLs and
 * two flags: whether the PATCH was sent and whether it succeeded, judged by HTTP status together
 * with a success field in the reply.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ZALVEVO.ToolHub.Modules.Flash;

internal sealed class PmSoftwareVersionClient
{
    private const string DefaultBaseUrl = "https://pm.example";
    private const string DefaultAuthorizationHeader = "Basic YOUR_CREDENTIALS_HERE";
    private const string PmBaseUrlEnvName = "XK_TOOLHUB_PM_BASE_URL";
    private const string PmAuthorizationEnvName = "XK_TOOLHUB_PM_AUTHORIZATION";
    /// <summary>
    /// One static HttpClient serves every instance and call.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new();
    /// <summary>
    /// Null-valued payload properties are left out of the JSON instead of being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public async Task<PmSoftwareVersionSyncResult> SyncByMacAsync(
        string collectionPath,
        string mac,
        string softwareVersion,
        CancellationToken cancellationToken)
    {
        // All arguments are checked before any network call; whitespace-only strings count as
        // missing.
        if (string.IsNullOrWhiteSpace(collectionPath))
        {
            throw new ArgumentException("Collection path is required.", nameof(collectionPath));
        }

        if (string.IsNullOrWhiteSpace(mac))
        {
            throw new ArgumentException("MAC is required.", nameof(mac));
        }

        if (string.IsNullOrWhiteSpace(softwareVersion))
        {
            throw new ArgumentException("Software version is required.", nameof(softwareVersion));
        }

        var baseUrl = ResolveBaseUrl();
        var authorizationHeader = ResolveAuthorizationHeader();
        // Trimming slashes keeps single separators: a path of "/devices/" on base B gives
        // "B/devices/info?MAC=...".
        var normalizedCollectionPath = collectionPath.Trim('/');
        // The MAC is escaped, so "AA:BB" is sent as "AA%3ABB".
        var lookupUrl = $"{baseUrl}/{normalizedCollectionPath}/info?MAC={Uri.EscapeDataString(mac)}";

        using var lookupRequest = new HttpRequestMessage(HttpMethod.Get, lookupUrl);
        // The header value is added without format checks and the return value is not checked.
        lookupRequest.Headers.TryAddWithoutValidation("Authorization", authorizationHeader);

        using var lookupResponse = await SharedHttpClient.SendAsync(
            lookupRequest,
            HttpCompletionOption.ResponseContentRead,
            cancellationToken);

        // The body is read before the status check so it can be returned on failure as well.
        var lookupBody = await lookupResponse.Content.ReadAsStringAsync(cancellationToken);
        // No PATCH is sent after a failed lookup. The patch status is null and both success flags
        // are false.
        if (!lookupResponse.IsSuccessStatusCode)
        {
            return new PmSoftwareVersionSyncResult(
                lookupResponse.StatusCode,
                null,
                lookupBody,
                string.Empty,
                false,
                false,
                lookupUrl,
                string.Empty);
        }

        var patchUrl = $"{baseUrl}/{normalizedCollectionPath}/swVer";
        var payloadJson = JsonSerializer.Serialize(
            new PmSoftwareVersionPatchPayload(mac, softwareVersion),
            JsonOptions);

        using var patchRequest = new HttpRequestMessage(HttpMethod.Patch, patchUrl);
        patchRequest.Headers.TryAddWithoutValidation("Authorization", authorizationHeader);
        patchRequest.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");

        using var patchResponse = await SharedHttpClient.SendAsync(
            patchRequest,
            HttpCompletionOption.ResponseContentRead,
            cancellationToken);

        var patchBody = await patchResponse.Content.ReadAsStringAsync(cancellationToken);
        // Both tests must pass: a 200 reply whose body says success false still counts as a
        // failure.
        var success = patchResponse.IsSuccessStatusCode && ExtractSuccess(patchBody);

        return new PmSoftwareVersionSyncResult(
            lookupResponse.StatusCode,
            patchResponse.StatusCode,
            lookupBody,
            patchBody,
            true,
            success,
            lookupUrl,
            patchUrl);
    }

    private static string ResolveBaseUrl()
    {
        // Reading the variable per call lets a changed value take effect for the next sync.
        var envBaseUrl = Environment.GetEnvironmentVariable(PmBaseUrlEnvName)?.Trim();
        if (string.IsNullOrWhiteSpace(envBaseUrl))
        {
            envBaseUrl = DefaultBaseUrl;
        }

        // The trailing slash is dropped because the URL templates add their own.
        return envBaseUrl.TrimEnd('/');
    }

    private static string ResolveAuthorizationHeader()
    {
        var authorizationHeader = Environment.GetEnvironmentVariable(PmAuthorizationEnvName)?.Trim();
        if (string.IsNullOrWhiteSpace(authorizationHeader))
        {
            return DefaultAuthorizationHeader;
        }

        return authorizationHeader;
    }

    /// <summary>
    /// Reads a success flag from a reply body, first as JSON and then by plain text search.
    /// </summary>
    private static bool ExtractSuccess(string responseBody)
    {
        // A null or blank body counts as failure.
        var body = responseBody?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("success", out var successElement))
            {
                // A success property found on an object root decides the result with no fallback:
                // true, "true" or "True", or a nonzero integer give true; false, 0, "yes", 1.5 or
                // null give false.
                return successElement.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => bool.TryParse(successElement.GetString(), out var parsedString) && parsedString,
                    JsonValueKind.Number => successElement.TryGetInt32(out var parsedNumber) && parsedNumber != 0,
                    _ => false
                };
            }
        }
        catch
        {
            // Keep fallback parsing below.
        }

        // Reached for invalid JSON, a non-object root or a missing success property. The
        // case-insensitive search matches "success":true only with no space after the colon.
        return body.IndexOf("\"success\":true", StringComparison.OrdinalIgnoreCase) >= 0 ||
               body.IndexOf("success:true", StringComparison.OrdinalIgnoreCase) >= 0 ||
               body.IndexOf("success:\"true\"", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
