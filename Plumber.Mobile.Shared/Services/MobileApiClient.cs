using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Plumber.Infrastructure.Http;

namespace Plumber.Mobile.Shared.Services;

/// <summary>
/// The phone's client of the PLUMBER server, at SessionState.ServerUrl with the session's token.
/// Offline, refused or unreadable answers give null (or false), as the pages expect.
/// </summary>
public sealed class MobileApiClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Signs in at SessionState.ServerUrl; the desktop's client does the call.</summary>
    public Task<LoginResult?> LoginAsync(string userName, string password) =>
        new PlumberApiClient(Http, SessionState.ServerUrl).LoginAsync(userName, password);

    public Task<List<CatalogItemDto>?> GetCatalogAsync() => GetAsync<List<CatalogItemDto>>("/api/catalog");

    public Task<List<SaleCompletedPayload>?> GetRecentSalesAsync(int limit) =>
        GetAsync<List<SaleCompletedPayload>>("/api/sales/recent?limit=" + limit);

    public async Task<bool> PushSaleAsync(MobileSaleRequest sale)
    {
        try
        {
            using var response = await Http.SendAsync(Request(HttpMethod.Post, "/api/mobile/sales", JsonContent.Create(sale, options: Json)));
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (IsOffline(ex))
        {
            return false;
        }
    }

    private static async Task<T?> GetAsync<T>(string path) where T : class
    {
        try
        {
            using var response = await Http.SendAsync(Request(HttpMethod.Get, path, null));
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>(Json) : null;
        }
        catch (Exception ex) when (IsOffline(ex) || ex is JsonException)
        {
            return null;
        }
    }

    private static HttpRequestMessage Request(HttpMethod method, string path, HttpContent? content)
    {
        var request = new HttpRequestMessage(method, SessionState.ServerUrl.TrimEnd('/') + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionState.Token);
        return request;
    }

    /// <summary>No server, no answer in time, or no usable address yet.</summary>
    private static bool IsOffline(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException;
}
