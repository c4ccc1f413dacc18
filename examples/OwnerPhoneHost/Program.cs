// Example: the owner's phone app on Linux, where MAUI has no platform (the Android host needs the MAUI
// workload). It does the host's part, builds the app through MauiProgram, signs in through the
// LoginPage's own controls and prints what the sales page's service call returns.
// Usage: dotnet run --project examples/OwnerPhoneHost -- <server url> [login] [password]
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;
using OwnerPhoneHost;
using Plumber.Mobile.Shared.Services;
using Plumber.Owner.Android;

var serverUrl = args.ElementAtOrDefault(0) ?? Environment.GetEnvironmentVariable("PLUMBER_API_URL")
    ?? throw new ArgumentException("Give the server's address, e.g. the stand-in's --urls.");
PhoneEssentials.Install(Path.Combine(Path.GetTempPath(), "plumber-owner-phone"), "1.0.0");
SessionState.ServerUrl = serverUrl;

var mauiApp = MauiProgram.CreateMauiApp();
var app = (App)mauiApp.Services.GetRequiredService<IApplication>();
Console.WriteLine($"Start page: {Describe(app.Root)}");

var login = ((NavigationPage)app.Root).RootPage;
var entries = login.GetVisualTreeDescendants().OfType<Entry>().ToList();
entries.Single(e => e.Placeholder == "Логин").Text = args.ElementAtOrDefault(1) ?? "owner";
entries.Single(e => e.Placeholder == "Пароль").Text = args.ElementAtOrDefault(2) ?? "owner123";
login.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Войти").SendClicked();

for (var i = 0; i < 100 && app.Root is not TabbedPage; i++) await Task.Delay(100);
Console.WriteLine($"After sign-in: {Describe(app.Root)}; signed in as {SessionState.DisplayName}");
if (app.Root is not TabbedPage)
{
    var error = login.GetVisualTreeDescendants().OfType<Label>().FirstOrDefault(l => l.IsVisible && l.TextColor == Plumber.Mobile.Shared.Theme.ThemePalette.Danger);
    Console.WriteLine("Sign-in refused: " + error?.Text);
    return 1;
}

var sales = await new MobileApiClient().GetRecentSalesAsync(50);
Console.WriteLine(sales is null ? "Recent receipts: no connection" : $"Recent receipts: {sales.Count}");
foreach (var s in sales ?? [])
    Console.WriteLine($"  {s.CompletedAtUtc:dd.MM HH:mm}  {s.LineCount} поз.  {s.Total:0.00} {s.Currency}");
return 0;

static string Describe(Page page) => page switch
{
    TabbedPage tabs => "tabs " + string.Join(" / ", tabs.Children.Select(c => c.Title)),
    NavigationPage nav => "navigation → " + nav.RootPage.GetType().Name,
    _ => page.GetType().Name,
};
