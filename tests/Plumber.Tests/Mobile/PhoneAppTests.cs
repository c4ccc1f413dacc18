/*
 * Drives the owner's phone app end to end against a server fixture: signing in and out through the
 * real pages, pulling a catalogue that the desktop client pushed, queuing sales while the server
 * is unreachable and flushing them later, and the updater's hash check. The constructor clears the
 * static session and points it at the fixture before each test, because SessionState and SaleQueue
 * are static and outlive a single test. The fixture and its releases folder are shared by all
 * tests in the class.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using OwnerPhoneHost;
using Plumber.Application.Sync;
using Plumber.Infrastructure.Http;
using Plumber.Mobile.Shared.Services;
using Plumber.Owner.Android;
using Plumber.Owner.Android.Pages;

namespace Plumber.Tests.Mobile;

/// <summary>The owner's phone app with the host's Essentials stand-ins, against the server stand-in.</summary>
public class PhoneAppTests : IClassFixture<StubServer>
{
    /// <summary>
    /// xUnit's class fixture gives every test here the same instance, so files written to its
    /// releases folder stay there until a test deletes them.
    /// </summary>
    private readonly StubServer server;

    public PhoneAppTests(StubServer server)
    {
        this.server = server;
        // The updater test expects a 2.0.0 release to be offered over the version installed here.
        PhoneEssentials.Install(Path.Combine(Path.GetTempPath(), "plumber-phone-tests"), "1.0.0");
        // Clearing first stops sign-in left by an earlier test from leaking in; the URL is set
        // again afterwards and is expected to survive logout.
        SessionState.Clear();
        SessionState.ServerUrl = server.BaseUrl;
    }

    /// <summary>
    /// Builds the app from its service container, fills the entries found by placeholder and taps
    /// the sign-in button. The click starts async work, so the loop polls every 50 ms, up to 100
    /// times (about five seconds), until the root becomes the tabbed page or a visible label
    /// starting "Не удалось" appears. It returns in both cases, so callers check the root
    /// themselves.
    /// </summary>
    private static async Task<App> SignInThroughLoginPage(string password)
    {
        var app = (App)MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
        var login = Assert.IsType<LoginPage>(Assert.IsType<NavigationPage>(app.Root).RootPage);
        var entries = login.GetVisualTreeDescendants().OfType<Entry>().ToList();
        entries.Single(e => e.Placeholder == "Логин").Text = "owner";
        entries.Single(e => e.Placeholder == "Пароль").Text = password;
        login.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Войти").SendClicked();
        for (var i = 0; i < 100 && app.Root is not TabbedPage && !login.GetVisualTreeDescendants().OfType<Label>().Any(l => l.IsVisible && l.Text?.StartsWith("Не удалось") == true); i++)
            await Task.Delay(50);
        return app;
    }

    [Fact]
    public async Task SignInFillsTheSessionAndLogoutClearsIt()
    {
        // A wrong password leaves the navigation root in place and no session behind.
        var refused = await SignInThroughLoginPage("wrong");
        Assert.IsType<NavigationPage>(refused.Root);
        Assert.False(SessionState.IsSignedIn);

        var app = await SignInThroughLoginPage("owner123");
        var tabs = Assert.IsType<TabbedPage>(app.Root);
        Assert.Equal(["Касса", "Продажи", "Ещё"], tabs.Children.Select(p => p.Title));
        Assert.Equal("Владелец", SessionState.DisplayName);
        Assert.NotEqual(Guid.Empty, SessionState.StoreId);
        Assert.True(SessionState.IsSignedIn);

        // Logout is reached through the "Ещё" tab's page and should clear the user fields but not
        // the server URL.
        var more = tabs.Children.OfType<MorePage>().Single();
        more.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Выйти").SendClicked();
        Assert.False(SessionState.IsSignedIn);
        Assert.Equal(string.Empty, SessionState.DisplayName);
        Assert.Equal(server.BaseUrl, SessionState.ServerUrl);
        Assert.IsType<LoginPage>(Assert.IsType<NavigationPage>(app.Root).RootPage);
    }

    [Fact]
    public async Task CatalogueFromTheDesktopQueuedSalesAndRecentReceipts()
    {
        // The desktop client signs in as admin and pushes one item, so the phone has exactly one
        // item to pull.
        var desktop = new PlumberApiClient(new HttpClient(), server.BaseUrl);
        var admin = (await desktop.LoginAsync("admin", "admin123"))!;
        var item = new CatalogItemDto(Guid.NewGuid(), "UG-20", "Уголок 20мм 90°", null, "Piece", 6m, "TJS", "Valtec", "20mm", "Ppr", null, "Фитинги", 350m);
        Assert.True(await desktop.PushCatalogAsync(admin.Token, new CatalogPushRequest(admin.StoreId, [item])));

        var api = new MobileApiClient();
        // Before SignIn, the catalogue read gives null rather than an empty list.
        Assert.Null(await api.GetCatalogAsync());
        SessionState.SignIn((await api.LoginAsync("owner", "owner123"))!);
        Assert.Equal("UG-20", Assert.Single((await api.GetCatalogAsync())!).Sku);

        // Offline: the sale is queued, as PosPage does, and a flush sends nothing.
        var before = DateTimeOffset.UtcNow.AddSeconds(-1);
        // One line of 4 at 6 gives 24, the total later checked on the receipt.
        var sale = new MobileSaleRequest(Guid.NewGuid(), [new MobileSaleLineDto(item.Id, item.NameRu, item.BaseUnit, 4m, 6m)], 24m, 30m, "TJS", DateTimeOffset.UtcNow);
        // Nothing answers on loopback port 9, so every call fails as if offline.
        SessionState.ServerUrl = "http://127.0.0.1:9";
        Assert.False(await api.PushSaleAsync(sale));
        SaleQueue.Enqueue(sale);
        // Flush returns how many sales it sent; with no server it sends none and the sale stays
        // queued.
        Assert.Equal(0, await SaleQueue.FlushAsync(api));
        Assert.Equal(1, SaleQueue.Count);
        Assert.Null(await api.GetRecentSalesAsync(50));

        SessionState.ServerUrl = server.BaseUrl;
        // With the URL restored, the flush delivers the one queued sale and empties the queue, so
        // a second flush has nothing left to send.
        Assert.Equal(1, await SaleQueue.FlushAsync(api));
        Assert.Equal(0, SaleQueue.Count);
        Assert.Equal(0, await SaleQueue.FlushAsync(api));

        // before, taken one second earlier, is the watermark for the desktop pull, so only this
        // sale comes back.
        var pulled = Assert.Single((await desktop.GetMobileSalesAsync(admin.Token, before))!);
        Assert.Equal(sale.SaleId, pulled.SaleId);
        var receipt = Assert.Single((await api.GetRecentSalesAsync(50))!);
        Assert.Equal((24m, 1), (receipt.Total, receipt.LineCount));
    }

    [Fact]
    public async Task UpdaterIsReadyForANewerReleaseWithTheRightHashOnly()
    {
        // A 2.0.0 Android package in the releases folder is the newer build the updater should
        // find.
        var release = Path.Combine(server.ReleasesDir, "plumber-android-2.0.0.apk");
        await File.WriteAllBytesAsync(release, RandomNumberGenerator.GetBytes(8192));
        var updater = new AppUpdater();
        var states = new List<UpdateState>();
        // Records each state the updater passes through, to show that it went through Downloading.
        updater.StateChanged += () => states.Add(updater.CurrentState);

        await updater.CheckAsync();
        Assert.Equal(UpdateState.ReadyToInstall, updater.CurrentState);
        Assert.Equal(1.0, updater.Progress);
        Assert.Contains(UpdateState.Downloading, states);

        // The file changes after the server gave its hash: the download no longer matches.
        var tampered = new AppUpdater();
        // The Progress check limits the rewrite to the Downloading notice raised at zero progress.
        tampered.StateChanged += () =>
        {
            if (tampered.CurrentState == UpdateState.Downloading && tampered.Progress == 0)
                File.WriteAllBytes(release, RandomNumberGenerator.GetBytes(8192));
        };
        await tampered.CheckAsync();
        Assert.Equal(UpdateState.Failed, tampered.CurrentState);
        Assert.Contains("контрольная сумма", tampered.StatusMessage);

        // With no release file left, the check finds nothing newer and the updater stays Idle.
        File.Delete(release);
        var upToDate = new AppUpdater();
        await upToDate.CheckAsync();
        Assert.Equal(UpdateState.Idle, upToDate.CurrentState);
    }
}
