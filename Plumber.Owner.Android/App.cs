using Plumber.Mobile.Shared.Services;
using Plumber.Owner.Android.Pages;

namespace Plumber.Owner.Android;

/// <summary>
/// The owner's app. It opens at the sign-in page, or straight at the tabs when a session is kept.
/// </summary>
public sealed class App : Microsoft.Maui.Controls.Application
{
    private Page root;

    public App()
    {
        root = SessionState.IsSignedIn ? SignedInTabs() : new NavigationPage(new LoginPage());
    }

    /// <summary>The page the app shows now.</summary>
    public Page Root => root;

    public static TabbedPage SignedInTabs() => new()
    {
        BarBackgroundColor = T.CardBg,
        SelectedTabColor = T.Accent,
        UnselectedTabColor = T.TextMuted,
        Children = { new PosPage(), new SalesPage(), new MorePage() },
    };

    /// <summary>Replaces the whole page, leaving no way back to the one before.</summary>
    public static void SetRoot(Page page)
    {
        if (Current is not App app) return;
        app.root = page;
        if (app.Windows.Count > 0) app.Windows[0].Page = page;
    }

    protected override Window CreateWindow(IActivationState? activationState) => new(root);
}
