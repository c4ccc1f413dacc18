/*
 * Builds the settings screen in code: a profile card from the session, an editable server address,
 * an update section and a logout button, all inside one scrolling column. The update section is
 * driven by one shared updater. SyncUpdateUi reads the updater's state, message and progress and
 * maps them onto the badge, progress bar and button. It runs at construction, on each appearance,
 * and on every StateChanged while the page is shown. Logout clears the session before swapping the
 * app root to the login page.
 */
using Plumber.Mobile.Shared.Services;
using Plumber.Mobile.Shared.Theme;

namespace Plumber.Owner.Android.Pages;

public sealed class MorePage : ContentPage
{
    /// <summary>
    /// Because the field is static, every MorePage instance in the process shares this one updater,
    /// so its state and progress outlive any single page.
    /// </summary>
    private static readonly AppUpdater Updater = new();

    public MorePage()
    {
        Title = "Ещё";
        BackgroundColor = T.Bg;

        var root = new VerticalStackLayout { Spacing = 16 };

        root.Add(UI.HeaderGradient("Ещё", "Настройки приложения"));

        var content = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 0, 16, 24) };

        var profileGrid = new Grid { ColumnSpacing = 12 };
        profileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        profileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        // The avatar takes the raw display name, while the title below falls back to a fixed label
        // when the name is null or whitespace.
        profileGrid.Add(UI.LetterAvatar(SessionState.DisplayName, 40), 0, 0);
        profileGrid.Add(new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                UI.Title(string.IsNullOrWhiteSpace(SessionState.DisplayName) ? "Владелец" : SessionState.DisplayName, 16),
                UI.Muted(string.IsNullOrWhiteSpace(SessionState.BusinessName) ? "PLUMBER" : SessionState.BusinessName, 12),
            }
        }, 1, 0);
        content.Add(UI.Card(profileGrid, 16));

        var urlStack = new VerticalStackLayout { Spacing = 8 };
        urlStack.Add(UI.Title("Сервер", 16));
        var serverEntry = new Entry { Text = SessionState.ServerUrl, FontSize = 14, Keyboard = Keyboard.Url };
        urlStack.Add(serverEntry);
        var saveButton = UI.PrimaryButton("Сохранить");
        saveButton.HeightRequest = 44;
        saveButton.Clicked += async (s, e) =>
        {
            // A null entry text is stored as an empty string rather than null.
            SessionState.ServerUrl = serverEntry.Text ?? string.Empty;
            // Reading the value back from the session shows what was actually stored, in case the
            // setter changes the text.
            serverEntry.Text = SessionState.ServerUrl;
            await DisplayAlert("PLUMBER", "Адрес сервера сохранён.", "OK");
        };
        urlStack.Add(saveButton);
        content.Add(UI.Card(urlStack, 16));

        var updateStack = new VerticalStackLayout { Spacing = 8 };
        // The badge stays hidden until SyncUpdateUi sees the ReadyToInstall state.
        var updateBadge = new Border
        {
            BackgroundColor = Color.FromArgb("#DCFCE7"),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(999) },
            Padding = new Thickness(10, 2),
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = "Готово к установке", FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = T.Success },
        };
        var updateHeader = new HorizontalStackLayout { Spacing = 8 };
        updateHeader.Children.Add(UI.Title("Обновления", 16));
        updateHeader.Children.Add(updateBadge);
        updateStack.Add(updateHeader);
        var updateStatus = UI.Muted("Версия " + AppInfo.Current.VersionString, 13);
        updateStack.Add(updateStatus);
        var updateProgress = new ProgressBar { ProgressColor = T.Accent, IsVisible = false };
        updateStack.Add(updateProgress);
        var updateButton = UI.PrimaryButton("Проверить обновления");
        updateButton.HeightRequest = 44;
        updateStack.Add(updateButton);
        content.Add(UI.Card(updateStack, 16));

        void SyncUpdateUi()
        {
            // Every control update is posted to the main thread, so this can be invoked from
            // whatever thread raises StateChanged.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // When the updater has no status message, the installed version string is shown
                // instead.
                updateStatus.Text = Updater.StatusMessage ?? "Версия " + AppInfo.Current.VersionString;
                updateBadge.IsVisible = Updater.CurrentState == UpdateState.ReadyToInstall;
                updateProgress.IsVisible = Updater.CurrentState == UpdateState.Downloading;
                updateProgress.Progress = Updater.Progress;
                updateButton.Text = Updater.CurrentState switch
                {
                    UpdateState.Downloading => "Скачивание...",
                    UpdateState.ReadyToInstall => "Установить обновление",
                    _ => "Проверить обновления",
                };
                // Disabling the button during a download stops a second check or install from
                // starting while one is running.
                updateButton.IsEnabled = Updater.CurrentState != UpdateState.Downloading;
            });
        }

        // The page follows the static updater only while it is shown, so a page that was left
        // holds no handler there; showing it again catches up with the current state at once.
        Appearing += (s, e) => { Updater.StateChanged += SyncUpdateUi; SyncUpdateUi(); };
        Disappearing += (s, e) => Updater.StateChanged -= SyncUpdateUi;
        updateButton.Clicked += async (s, e) =>
        {
            // One button serves both roles: in ReadyToInstall it installs, and in any other state
            // it starts a check.
            if (Updater.CurrentState == UpdateState.ReadyToInstall)
            {
                Updater.Install();
            }
            else
            {
                await Updater.CheckAsync();
            }
        };
        // This first sync fills the controls from the current updater state as the page is built,
        // before any Appearing event.
        SyncUpdateUi();

        var logoutButton = new Button
        {
            Text = "Выйти",
            BackgroundColor = Colors.White,
            TextColor = T.Danger,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 14,
            HeightRequest = 48,
            BorderColor = T.CardBorder,
            BorderWidth = 1,
        };
        logoutButton.Clicked += (s, e) =>
        {
            // The session is cleared first so the new login page starts with no stored
            // credentials. Replacing the root with a fresh NavigationPage drops this page's
            // navigation stack.
            SessionState.Clear();
            App.SetRoot(new NavigationPage(new LoginPage()));
        };
        content.Add(logoutButton);

        content.Add(UI.Muted($"PLUMBER by MELVIVIK · версия {AppInfo.Current.VersionString}", 12));
        content.Add(UI.Muted("Часть экосистемы MELVIVIK BUSINESS", 12));

        root.Add(content);
        // The scroll view lets the whole column, header included, scroll when it is taller than
        // the screen.
        Content = new ScrollView { Content = root };
    }
}
