// STAND-IN for the PLUMBER server, which is not part of this tree: a small in-memory ASP.NET Core
// minimal API with the routes both clients call (../../shared/DESIGN.md, "Server routes").
// Sign-in is a plain stand-in over the accounts in accounts.json; everything is lost on exit.
// Start: dotnet run --project stubs/PlumberApi -- --urls http://127.0.0.1:5080 [--releases DIR] [--accounts FILE]
using System.Security.Cryptography;
using System.Text.Json;
using Plumber.Application.Billing;
using Plumber.Application.Sync;
using Plumber.Domain;
using Plumber.Infrastructure.Http;

namespace PlumberApi;

public sealed record StubAccount(string UserName, string Password, string Role, string DisplayName, Guid StoreId, Guid BusinessId, Guid UserId);

public static class PlumberApiServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var accountsFile = app.Configuration["accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
        var state = new StubState(LoadAccounts(accountsFile), app.Configuration["releases"]);

        app.MapPost("/api/auth/login", (LoginRequest body) =>
            state.Login(body.UserName, body.Password) is { } result ? Results.Ok(result) : Results.Unauthorized());

        app.MapPost("/api/sync/push", (HttpRequest request, SyncPushRequest body) =>
            state.Authorize(request) is { } account ? Results.Ok(state.Push(account, body)) : Results.Unauthorized());

        app.MapPost("/api/catalog", (HttpRequest request, CatalogPushRequest body) =>
        {
            if (state.Authorize(request) is not { } account) return Results.Unauthorized();
            state.ReplaceCatalog(account.StoreId, body.Items);
            return Results.Ok();
        });

        app.MapGet("/api/catalog", (HttpRequest request) =>
            state.Authorize(request) is { } account ? Results.Ok(state.Catalog(account.StoreId)) : Results.Unauthorized());

        app.MapPost("/api/mobile/sales", (HttpRequest request, MobileSaleRequest body) =>
        {
            if (state.Authorize(request) is not { } account) return Results.Unauthorized();
            state.AddMobileSale(account, body);
            return Results.Ok();
        });

        app.MapGet("/api/mobile/sales", (HttpRequest request, DateTimeOffset? after) =>
            state.Authorize(request) is { } account
                ? Results.Ok(state.MobileSales(account.StoreId, after ?? DateTimeOffset.MinValue))
                : Results.Unauthorized());

        app.MapGet("/api/sales/recent", (HttpRequest request, int? limit) =>
            state.Authorize(request) is { } account ? Results.Ok(state.RecentSales(account.StoreId, limit ?? 50)) : Results.Unauthorized());

        app.MapGet("/api/releases/latest", (HttpRequest request, string channel) =>
            state.LatestRelease(channel, $"{request.Scheme}://{request.Host}") is { } release ? Results.Ok(release) : Results.NotFound());

        app.MapGet("/api/releases/files/{name}", (string name) =>
            state.ReleaseFile(name) is { } path ? Results.File(path, "application/octet-stream", name) : Results.NotFound());

        return app;
    }

    private static List<StubAccount> LoadAccounts(string file)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var accounts = JsonSerializer.Deserialize<List<StubAccount>>(File.ReadAllText(file), options) ?? [];
        // A user id is made from the user name, so it stays the same across restarts.
        return accounts.Select(a => a with { UserId = new Guid(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(a.UserName))) }).ToList();
    }
}

public sealed record LoginRequest(string UserName, string Password);

/// <summary>The stand-in's memory: tokens, sync keys, receipts, catalogues, phone sales, releases.</summary>
internal sealed class StubState(List<StubAccount> accounts, string? releasesDir)
{
    private readonly object gate = new();
    private readonly Dictionary<string, StubAccount> tokens = new();
    private readonly HashSet<(Guid Store, string Key)> syncKeys = new();
    private readonly Dictionary<Guid, List<SaleCompletedPayload>> receipts = new();
    private readonly Dictionary<Guid, IReadOnlyList<CatalogItemDto>> catalogs = new();
    private readonly Dictionary<Guid, MobileSaleRecord> mobileSales = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public LoginResult? Login(string userName, string password)
    {
        var account = accounts.FirstOrDefault(a => a.UserName == userName && a.Password == password);
        if (account is null) return null;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (gate) tokens[token] = account;
        return new LoginResult(token, account.UserId, account.StoreId, account.BusinessId, account.Role, account.DisplayName);
    }

    public StubAccount? Authorize(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (gate) return tokens.GetValueOrDefault(header["Bearer ".Length..].Trim());
    }

    public SyncPushResponse Push(StubAccount account, SyncPushRequest request)
    {
        var results = new List<SyncEventResult>();
        lock (gate)
        {
            foreach (var e in request.Events)
            {
                if (e.StoreId != account.StoreId)
                    results.Add(new SyncEventResult(e.Id, "Rejected", "Event belongs to another store."));
                else if (!Enum.GetNames<SyncEventType>().Contains(e.Type))
                    results.Add(new SyncEventResult(e.Id, "Rejected", $"Unknown event type '{e.Type}'."));
                else if (!syncKeys.Add((account.StoreId, e.IdempotencyKey)))
                    results.Add(new SyncEventResult(e.Id, "Duplicate", null));
                else
                {
                    results.Add(new SyncEventResult(e.Id, "Accepted", null));
                    if (e.Type == nameof(SyncEventType.SaleCompleted) && ReadReceipt(e.PayloadJson) is { } receipt)
                        ReceiptsOf(account.StoreId).Add(receipt);
                }
            }
        }

        return new SyncPushResponse(
            results.Count(r => r.Outcome == "Accepted"),
            results.Count(r => r.Outcome == "Duplicate"),
            results.Count(r => r.Outcome == "Rejected"),
            results);
    }

    private static SaleCompletedPayload? ReadReceipt(string json)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<SaleCompletedPayload>(json, Json);
            return payload is { SaleId: var id } && id != Guid.Empty ? payload : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private List<SaleCompletedPayload> ReceiptsOf(Guid storeId) =>
        receipts.TryGetValue(storeId, out var list) ? list : receipts[storeId] = new List<SaleCompletedPayload>();

    public void ReplaceCatalog(Guid storeId, IReadOnlyList<CatalogItemDto> items)
    {
        lock (gate) catalogs[storeId] = items.ToList();
    }

    public IReadOnlyList<CatalogItemDto> Catalog(Guid storeId)
    {
        lock (gate) return catalogs.GetValueOrDefault(storeId) ?? [];
    }

    public void AddMobileSale(StubAccount account, MobileSaleRequest sale)
    {
        lock (gate)
            mobileSales.TryAdd(sale.SaleId, new MobileSaleRecord(sale.SaleId, account.StoreId, account.UserId, sale.Lines,
                sale.Total, sale.Paid, sale.Currency, sale.CompletedAtUtc, DateTimeOffset.UtcNow));
    }

    public IReadOnlyList<MobileSaleRecord> MobileSales(Guid storeId, DateTimeOffset after)
    {
        lock (gate)
            return mobileSales.Values.Where(m => m.StoreId == storeId && m.ReceivedAtUtc > after).OrderBy(m => m.ReceivedAtUtc).ToList();
    }

    public IReadOnlyList<SaleCompletedPayload> RecentSales(Guid storeId, int limit)
    {
        lock (gate)
            return ReceiptsOf(storeId)
                .Concat(mobileSales.Values.Where(m => m.StoreId == storeId)
                    .Select(m => new SaleCompletedPayload(m.SaleId, m.Total, m.Currency, m.CompletedAtUtc, m.Lines.Count)))
                .DistinctBy(s => s.SaleId)
                .OrderByDescending(s => s.CompletedAtUtc)
                .Take(Math.Max(0, limit))
                .ToList();
    }

    /// <summary>Release files are named CHANNEL-VERSION.EXT, e.g. plumber-win-1.4.0.msix.</summary>
    public ReleaseDto? LatestRelease(string channel, string baseUrl)
    {
        if (releasesDir is null || !Directory.Exists(releasesDir)) return null;
        var latest = Directory.GetFiles(releasesDir)
            .Select(path => (path, name: Path.GetFileName(path)))
            .Where(f => f.name.StartsWith(channel + "-", StringComparison.Ordinal))
            .Select(f => (f.path, f.name, version: Version.TryParse(Path.GetFileNameWithoutExtension(f.name)[(channel.Length + 1)..], out var v) ? v : null))
            .Where(f => f.version is not null)
            .OrderByDescending(f => f.version)
            .FirstOrDefault();
        if (latest.path is null) return null;
        using var file = File.OpenRead(latest.path);
        return new ReleaseDto(latest.version!.ToString(), channel, $"{baseUrl}/api/releases/files/{Uri.EscapeDataString(latest.name)}",
            Convert.ToHexString(SHA256.HashData(file)), null, false, File.GetLastWriteTimeUtc(latest.path));
    }

    public string? ReleaseFile(string name)
    {
        if (releasesDir is null || Path.GetFileName(name) != name) return null;
        var path = Path.Combine(releasesDir, name);
        return File.Exists(path) ? Path.GetFullPath(path) : null;
    }
}
