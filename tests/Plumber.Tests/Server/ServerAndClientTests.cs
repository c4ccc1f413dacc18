/*
 * Exercises the sync server and the desktop HTTP client against a server fixture: sign-in and
 * bearer auth, repeated sync pushes, catalogue replacement, phone sales pulled after a time
 * watermark, the Windows updater's version and hash checks, and the client's null or false results
 * when nothing listens. SignedIn logs in as admin through the client and returns a raw HttpClient
 * carrying the bearer token, for endpoints the client does not wrap. All tests here share one
 * fixture instance, so checks filter by their own ids wherever another test's data could show up.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Plumber.Application.Sync;
using Plumber.Infrastructure.Http;

namespace Plumber.Tests.Server;

public class ServerAndClientTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each call builds a new client with its own HttpClient.
    /// </summary>
    private PlumberApiClient Client() => new(new HttpClient(), server.BaseUrl);

    private async Task<(HttpClient Http, LoginResult Login)> SignedIn()
    {
        var login = (await Client().LoginAsync("admin", "admin123"))!;
        var http = new HttpClient { BaseAddress = new Uri(server.BaseUrl) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
        return (http, login);
    }

    /// <summary>
    /// Every event gets fresh ids; only the store, type, payload and key come from the caller, and
    /// the key is what repeats are matched on.
    /// </summary>
    private static SyncEventDto Event(Guid storeId, string type, string payload, string key) =>
        new(Guid.NewGuid(), storeId, Guid.NewGuid(), type, "Sale", Guid.NewGuid(), payload, key, DateTimeOffset.UtcNow);

    [Fact]
    public async Task SignInIsAcceptedOrRefused()
    {
        var login = await Client().LoginAsync("admin", "admin123");
        Assert.NotNull(login);
        Assert.Equal("Administrator", login.Role);
        Assert.Null(await Client().LoginAsync("admin", "wrong"));

        using var anonymous = new HttpClient();
        // Without a bearer token the catalogue endpoint answers 401.
        var refused = await anonymous.GetAsync(server.BaseUrl + "/api/catalog");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task SyncAcceptsOncePerKeyAndRejectsForeignOrUnknownEvents()
    {
        var (http, login) = await SignedIn();
        var sale = new SaleCompletedPayload(Guid.NewGuid(), 150m, "TJS", DateTimeOffset.UtcNow, 2);
        var events = new List<SyncEventDto>
        {
            Event(login.StoreId, "SaleCompleted", JsonSerializer.Serialize(sale, Json), "sale-" + sale.SaleId),
            Event(login.StoreId, "AuditEvent", "{}", "audit-" + Guid.NewGuid()),
        };

        var first = (await Client().PushSyncAsync(login.Token, new SyncPushRequest(login.StoreId, events)))!;
        // Both events are new, so both are accepted.
        Assert.Equal((2, 0, 0), (first.Accepted, first.Duplicates, first.Rejected));

        // Resends the same two events plus one for a foreign store id and one with the unknown
        // type "Sale": the repeats should come back as duplicates and the other two as rejected,
        // each with an error text.
        var again = events.Append(Event(Guid.NewGuid(), "SaleCompleted", "{}", "x-" + Guid.NewGuid()))
            .Append(Event(login.StoreId, "Sale", "{}", "y-" + Guid.NewGuid())).ToList();
        var second = (await Client().PushSyncAsync(login.Token, new SyncPushRequest(login.StoreId, again)))!;
        Assert.Equal((0, 2, 2), (second.Accepted, second.Duplicates, second.Rejected));
        Assert.All(second.Results.Where(r => r.Outcome == "Rejected"), r => Assert.False(string.IsNullOrEmpty(r.Error)));
        // A bad token gives null instead of a result.
        Assert.Null(await Client().PushSyncAsync("bad-token", new SyncPushRequest(login.StoreId, events)));

        // The accepted SaleCompleted event appears in recent sales with its total and line count.
        var recent = await http.GetFromJsonAsync<List<SaleCompletedPayload>>("/api/sales/recent?limit=10", Json);
        Assert.Contains(recent!, r => r.SaleId == sale.SaleId && r.Total == 150m && r.LineCount == 2);
    }

    [Fact]
    public async Task CatalogueIsReplacedAndReadBack()
    {
        var (http, login) = await SignedIn();
        CatalogItemDto Item(string sku) => new(Guid.NewGuid(), sku, "Кран " + sku, null, "Piece", 65m, "TJS", "Itap", "1/2\"", "Brass", null, "Краны", 12m);
        // The second push replaces the first list rather than adding to it, so only KR-3 is read
        // back.
        Assert.True(await Client().PushCatalogAsync(login.Token, new CatalogPushRequest(login.StoreId, [Item("KR-1"), Item("KR-2")])));
        Assert.True(await Client().PushCatalogAsync(login.Token, new CatalogPushRequest(login.StoreId, [Item("KR-3")])));
        var items = await http.GetFromJsonAsync<List<CatalogItemDto>>("/api/catalog", Json);
        Assert.Equal("KR-3", Assert.Single(items!).Sku);
        // A bad token gives false.
        Assert.False(await Client().PushCatalogAsync("bad-token", new CatalogPushRequest(login.StoreId, [])));
    }

    [Fact]
    public async Task PhoneSaleIsKeptOnceAndPulledAfterTheWatermark()
    {
        var (http, login) = await SignedIn();
        // One second back, so the watermark falls before this sale's receive time.
        var before = DateTimeOffset.UtcNow.AddSeconds(-1);
        var sale = new MobileSaleRequest(Guid.NewGuid(), [new MobileSaleLineDto(Guid.NewGuid(), "Уголок", "Piece", 3m, 6m)], 18m, 20m, "TJS", DateTimeOffset.UtcNow);
        (await http.PostAsJsonAsync("/api/mobile/sales", sale, Json)).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync("/api/mobile/sales", sale, Json)).EnsureSuccessStatusCode();

        var pulled = (await Client().GetMobileSalesAsync(login.Token, before))!.Where(m => m.SaleId == sale.SaleId).ToList();
        var record = Assert.Single(pulled);
        // The server stamps the record with the signed-in user and store.
        Assert.Equal(login.UserId, record.CashierUserId);
        Assert.Equal(login.StoreId, record.StoreId);
        // Pulling from the record's own receive time leaves it out, so the watermark is exclusive.
        Assert.DoesNotContain((await Client().GetMobileSalesAsync(login.Token, record.ReceivedAtUtc))!, m => m.SaleId == sale.SaleId);

        var recent = await http.GetFromJsonAsync<List<SaleCompletedPayload>>("/api/sales/recent?limit=50", Json);
        Assert.Contains(recent!, r => r.SaleId == sale.SaleId && r.LineCount == 1);
        // Recent sales come newest first by completion time.
        Assert.True(recent!.Zip(recent.Skip(1)).All(p => p.First.CompletedAtUtc >= p.Second.CompletedAtUtc));
    }

    [Fact]
    public async Task UpdaterStagesANewerReleaseOnlyWithTheRightHash()
    {
        // The staging folder is the one that holds the failed marker, and it is removed first so
        // that an earlier staged update cannot make HasStagedUpdate true.
        var updatesDir = Path.GetDirectoryName(PlumberSelfUpdater.UpdateFailedMarkerPath)!;
        if (Directory.Exists(updatesDir)) Directory.Delete(updatesDir, true);
        var content = RandomNumberGenerator.GetBytes(4096);
        await File.WriteAllBytesAsync(Path.Combine(server.ReleasesDir, "plumber-win-1.0.0.msix"), content);
        // Two releases with the same bytes; 999.0.0 is the one expected as latest.
        await File.WriteAllBytesAsync(Path.Combine(server.ReleasesDir, "plumber-win-999.0.0.msix"), content);
        var updater = new PlumberSelfUpdater(server.BaseUrl);

        var latest = (await updater.GetLatestAsync())!;
        Assert.Equal("999.0.0", latest.Version);
        Assert.True(PlumberSelfUpdater.IsNewer(latest.Version, PlumberSelfUpdater.CurrentVersion()));
        Assert.False(PlumberSelfUpdater.IsNewer(latest.Version, "999.0.0"));
        // Versions compare by number rather than text, so 1.9.0 is older than 1.10.0, and "beta"
        // does not count as newer.
        Assert.False(PlumberSelfUpdater.IsNewer("1.9.0", "1.10.0"));
        Assert.False(PlumberSelfUpdater.IsNewer("beta", "1.0.0"));

        // A hash of 64 zeros does not match the download, so staging is refused with a message and
        // nothing is staged.
        var refused = await updater.DownloadAndStageAsync(latest with { Sha256 = new string('0', 64) }, _ => { });
        Assert.Contains("отклонено", refused);
        Assert.False(updater.HasStagedUpdate);

        var progress = new List<string>();
        await updater.DownloadAndStageAsync(latest, progress.Add);
        Assert.True(updater.HasStagedUpdate);
        Assert.NotEmpty(progress);
        // The staged file holds exactly the bytes the server served.
        Assert.Equal(content, await File.ReadAllBytesAsync(Path.Combine(updatesDir, "plumber-win-999.0.0.msix")));
        // Removes the staging folder so that later runs start with nothing staged.
        Directory.Delete(updatesDir, true);
    }

    [Fact]
    public async Task ClientGivesNullWhenNoServerListens()
    {
        // Nothing listens on loopback port 9, so each call fails to connect; the client reports
        // null or false instead of throwing.
        var offline = new PlumberApiClient(new HttpClient(), "http://127.0.0.1:9");
        Assert.Null(await offline.LoginAsync("admin", "admin123"));
        Assert.False(await offline.PushCatalogAsync("t", new CatalogPushRequest(Guid.NewGuid(), [])));
        Assert.Null(await offline.GetMobileSalesAsync("t", DateTimeOffset.MinValue));
        Assert.Null(await new PlumberSelfUpdater("http://127.0.0.1:9").GetLatestAsync());
    }
}
