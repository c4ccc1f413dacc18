/*
 * Builds the sign-in form in code and wires its button. A click checks the server address and
 * stores it in SessionState, then asks MobileApiClient to log in. On success it saves the session
 * and swaps the app's root for the signed-in tabs. Each failure shows in a red label that the next
 * click hides again.
 */
using Plumber.Mobile.Shared.Services;
using Plumber.Mobile.Shared.Theme;

namespace Plumber.Owner.Android.Pages;

/// <summary>The owner's sign-in: server address, login and password, checked by the server.</summary>
public sealed class LoginPage : ContentPage
{
    private readonly MobileApiClient api = new();

    public LoginPage()
    {
        Title = "Вход";
        BackgroundColor = T.Bg;
        NavigationPage.SetHasNavigationBar(this, false);

        // The address field is prefilled from SessionState, so an address saved by an earlier
        // attempt comes back on the next launch.
        var serverEntry = new Entry { Placeholder = "Адрес сервера", Text = SessionState.ServerUrl, Keyboard = Keyboard.Url, FontSize = 15 };
        var loginEntry = new Entry { Placeholder = "Логин", FontSize = 15 };
        var passwordEntry = new Entry { Placeholder = "Пароль", IsPassword = true, FontSize = 15 };
        var error = new Label { TextColor = T.Danger, FontSize = 13, IsVisible = false };
        var signIn = UI.PrimaryButton("Войти");

        void ShowError(string text)
        {
            error.Text = text;
            error.IsVisible = true;
        }

        signIn.Clicked += async (_, _) =>
        {
            error.IsVisible = false;
            // Only an absolute address is tried, so a blank or partial one never reaches the client.
            if (!Uri.TryCreate(serverEntry.Text?.Trim(), UriKind.Absolute, out _))
            {
                ShowError("Укажите адрес сервера, например http://адрес:порт.");
                return;
            }

            // Stored before the login call and kept even when sign-in then fails.
            SessionState.ServerUrl = serverEntry.Text!;
            // The button stays disabled while the request is pending, so a second tap cannot start
            // another login; it is enabled again once the call returns, whatever its result.
            signIn.IsEnabled = false;
            var result = await api.LoginAsync(loginEntry.Text?.Trim() ?? string.Empty, passwordEntry.Text ?? string.Empty);
            signIn.IsEnabled = true;
            // The client reports failure only as null, so one message covers every cause.
            if (result is null)
            {
                ShowError("Не удалось войти: проверьте логин, пароль и связь с сервером.");
                return;
            }

            SessionState.SignIn(result);
            // SetRoot swaps the window's page, so Back cannot return to this form.
            App.SetRoot(App.SignedInTabs());
        };

        var form = new VerticalStackLayout { Spacing = 10 };
        form.Add(UI.Muted("Сервер", 13));
        form.Add(serverEntry);
        form.Add(UI.Muted("Логин и пароль владельца", 13));
        form.Add(loginEntry);
        form.Add(passwordEntry);
        form.Add(error);
        form.Add(signIn);

        var content = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 0, 16, 24) };
        content.Add(UI.Card(form, 16));
        content.Add(UI.Muted("Часть экосистемы MELVIVIK BUSINESS", 12));

        var root = new VerticalStackLayout { Spacing = 16 };
        root.Add(UI.BrandHeader("PLUMBER", "Вход для владельца магазина"));
        root.Add(content);
        Content = new ScrollView { Content = root };
    }
}
