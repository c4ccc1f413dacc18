/*
 * Calls the server for login, sync push, catalog push and mobile sales. Every call goes through
 * SendAsync, which builds the request from the slash-trimmed base URL, adds a bearer token and a
 * JSON body when given, and turns network failures and timeouts into null. ReadAsync adds reading
 * a JSON answer, giving default for a refused status or an unreadable body, and PushCatalogAsync
 * needs only the status.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Plumber.Application.Sync;

namespace Plumber.Infrastructure.Http;

/// <summary>
/// The desktop's client of the PLUMBER server. A server that is down or refuses gives null (or
/// false), never an exception, so callers fall back to working offline.
/// </summary>
public sealed class PlumberApiClient(HttpClient http, string baseUrl)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Trimming keeps root + "/api/…" from producing a double slash when the base URL ends in one.
    /// </summary>
    private readonly string root = baseUrl.TrimEnd('/');

    public Task<LoginResult?> LoginAsync(string userName, string password) =>
        ReadAsync<LoginResult>(HttpMethod.Post, "/api/auth/login", null, new { userName, password });

    public Task<SyncPushResponse?> PushSyncAsync(string token, SyncPushRequest request) =>
        ReadAsync<SyncPushResponse>(HttpMethod.Post, "/api/sync/push", token, request);

    public async Task<bool> PushCatalogAsync(string token, CatalogPushRequest request)
    {
        using var response = await SendAsync(HttpMethod.Post, "/api/catalog", token, request);
        // A failed send (null) and a refused status both give false.
        return response?.IsSuccessStatusCode == true;
    }

    public Task<IReadOnlyList<MobileSaleRecord>?> GetMobileSalesAsync(string token, DateTimeOffset after) =>
        ReadAsync<IReadOnlyList<MobileSaleRecord>>(HttpMethod.Get, "/api/mobile/sales?after=" + Uri.EscapeDataString(after.ToString("O")), token, null);

    private async Task<T?> ReadAsync<T>(HttpMethod method, string path, string? token, object? body)
    {
        using var response = await SendAsync(method, path, token, body);
        // Covers both a null response from SendAsync and any non-success status.
        if (response is not { IsSuccessStatusCode: true }) return default;
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException or TaskCanceledException)
        {
            return default;
        }
    }

    private async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string path, string? token, object? body)
    {
        using var request = new HttpRequestMessage(method, root + path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Serializing by the runtime type writes the anonymous login object's properties in full;
        // Web defaults use camelCase names.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        try
        {
            // The HttpClient's own timeout surfaces as TaskCanceledException and so also gives
            // null.
            return await http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}
