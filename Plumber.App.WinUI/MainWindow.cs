/*
 * Builds the app's main window and its screens in code. The constructor picks the API address,
 * creates the API client and the local SQLite store, and seeds a first administrator if the store
 * has no users. A successful login stores the current user and a new cashier session, then builds
 * a navigation shell. The shell shows only the pages the user's role permits, and selecting a page
 * rebuilds the content area through Navigate. The update panel drives the self-updater through one
 * button that checks, downloads and stages an update, then installs it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Plumber.Application.Security;
using Plumber.Domain;
using Plumber.Domain.Inventory;
using Plumber.Domain.Sales;
using Plumber.Domain.Security;
using Plumber.Infrastructure.Http;
using Plumber.Infrastructure.Sqlite;
using Windows.System;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shared web-default serializer settings (camelCase names, case-insensitive reading) for JSON
    /// work in this window.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    public string ApiBaseUrl { get; }
    private readonly UnitConversionService units = new();
    private readonly List<SaleLine> cart = [];

    public MainWindow()
    {
        InitializeComponent();
        Title = "PLUMBER";
        inventory = new InventoryService(units);
        sales = new SaleService(units);
        settings = SettingsStore.Load();
        // The environment variable takes precedence over the saved settings value, and the
        // built-in default is used only when both are null.
        ApiBaseUrl = Environment.GetEnvironmentVariable("PLUMBER_API_URL") ?? settings.ApiUrl ?? "https://api.example/plumber-api";
        api = new PlumberApiClient(new HttpClient { Timeout = TimeSpan.FromSeconds(10) }, ApiBaseUrl);
        store = new SqliteLocalPlumberStore(Path.Combine(SettingsStore.DataDirectory, "plumber-local.db"));
        // The store is initialized before the first-run seed, so the schema is ready when
        // SeedFirstRunAdmin queries users.
        store.Initialize();
        SeedFirstRunAdmin();
        Root.Background = Ui.Brush(Ui.PageBg);
        BuildAuthHost();

        TryStartUiTour();
    }

    private void SeedFirstRunAdmin()
    {
        // Seeding runs only on an empty user table, so restarting never creates duplicate or
        // overwritten accounts.
        if (store.ListUsers().Count > 0)
        {
            return;
        }

        // The new account is tied to the configured store id, has the Administrator role and the
        // enabled flag, and stores only the hash of its initial password.
        store.UpsertUser(new UserAccount(
            Guid.NewGuid(),
            settings.StoreId,
            "admin",
            "Администратор",
            UserRole.Administrator,
            true,
            PasswordHasher.Hash("admin123")));
    }

    private void ShowLogin()
    {
        Root.Children.Clear();
        var panel = new StackPanel { Spacing = 12, Width = 360 };
        var badge = Ui.BrandBadge(56);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(badge);
        panel.Children.Add(new TextBlock { Text = "PLUMBER", FontSize = 34, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Ui.Brush(Ui.Accent), HorizontalAlignment = HorizontalAlignment.Center });
        var tagline = Ui.Muted("Магазин сантехники — касса и склад", 13);
        tagline.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(tagline);
        var userBox = new TextBox { PlaceholderText = "Логин", CornerRadius = new CornerRadius(10) };
        var passBox = new PasswordBox { PlaceholderText = "Пароль", CornerRadius = new CornerRadius(10) };
        var error = new TextBlock { Foreground = Ui.Brush(Ui.Danger), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(userBox);
        panel.Children.Add(passBox);
        panel.Children.Add(error);
        var login = Ui.PrimaryButton("Войти", (_, _) => Attempt());
        panel.Children.Add(login);
        // Pressing Enter in the password box runs the same local Attempt function as the button,
        // so both paths share one check.
        passBox.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                Attempt();
            }
        };
        var footer = Ui.Muted("Часть экосистемы MELVIVIK BUSINESS", 11);
        footer.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(footer);

        var card = Ui.Card(panel, 32);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        Root.Children.Add(card);
        // Attempt captures the text boxes and the error label from this method, so it only works
        // on the login screen built here.
        void Attempt()
        {
            // The user name is trimmed before lookup, and the password is checked against the
            // stored hash. An unknown user and a wrong password both fall through to the same
            // error text.
            if (store.GetUserByUserName(userBox.Text.Trim()) is { } user && PasswordHasher.Verify(passBox.Password, user.PasswordHash))
            {
                currentUser = user;
                // The session is assigned to the field and saved in one step. It gets a fresh id,
                // the store and user ids, the current UTC time, a null value and zero somoni.
                store.SaveSession(session = new CashierSession(Guid.NewGuid(), settings.StoreId, user.Id, DateTimeOffset.UtcNow, null, Money.Somoni(0)));
                // BuildShell reads currentUser, so it is set before the shell is built.
                BuildShell();
                return;
            }

            error.Text = "Неверный логин или пароль";
            error.Visibility = Visibility.Visible;
        }
    }

    private void BuildShell()
    {
        Root.Children.Clear();
        shell = new NavigationView
        {
            IsSettingsVisible = false,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            OpenPaneLength = 220,
            Background = Ui.Brush(Ui.PageBg),
        };
        // Each page is added only if the role holds its permission. Stock shares ManageInventory
        // with products, and settings requires ManageUsers.
        AddItem("pos", "Касса", "\uE7BF", Permission.RunPos);
        AddItem("products", "Товары", "\uE8F1", Permission.ManageInventory);
        AddItem("stock", "Склад", "\uE7B8", Permission.ManageInventory);
        AddItem("sales", "Продажи", "\uE9D9", Permission.ViewReports);
        AddItem("recommendations", "Рекомендации", "\uE945", Permission.ViewAnalytics);
        AddItem("settings", "Настройки", "\uE713", Permission.ManageUsers);
        // The updates page is added outside AddItem so its item can be kept in updatesNavItem. It
        // needs the same ManageUsers permission as settings.
        if (currentUser is not null && RolePolicy.Can(currentUser.Role, Permission.ManageUsers))
        {
            updatesNavItem = new NavigationViewItem { Content = "Обновления", Tag = "updates", Icon = new FontIcon { Glyph = "\uE777" } };
            shell.MenuItems.Add(updatesNavItem);
        }
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(14, 14, 12, 4) };
        heading.Children.Add(Ui.BrandBadge(28));
        heading.Children.Add(new TextBlock { Text = "PLUMBER", FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18, Foreground = Ui.Brush(Ui.Accent), VerticalAlignment = VerticalAlignment.Center });
        shell.PaneHeader = heading;
        var profile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // With no current user, the avatar falls back to "?" and the name and role lines are
        // empty.
        profile.Children.Add(Ui.LetterAvatar(currentUser?.DisplayName ?? "?"));
        var profileText = new StackPanel();
        profileText.Children.Add(Ui.Body(currentUser?.DisplayName ?? "", true));
        profileText.Children.Add(Ui.Muted(RoleName(currentUser?.Role), 11));
        profile.Children.Add(profileText);
        var footerText = new StackPanel { Spacing = 8, Margin = new Thickness(14, 8, 14, 14) };
        footerText.Children.Add(profile);
        footerText.Children.Add(Ui.Muted("Часть экосистемы MELVIVIK BUSINESS", 11));
        shell.PaneFooter = footerText;
        // The content grid sits in a star-sized row under an auto-sized InfoBar row, so messages
        // push the page down instead of covering it.
        shellContent = new Grid { Padding = new Thickness(24) };
        infoBar = new InfoBar { IsOpen = false, Margin = new Thickness(0, 0, 0, 12) };
        var container = new Grid();
        container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(infoBar, 0);
        Grid.SetRow(shellContent, 1);
        container.Children.Add(infoBar);
        container.Children.Add(shellContent);
        shell.Content = container;
        // The handler is attached before the first item is selected below, so that selection
        // triggers the first Navigate call.
        shell.SelectionChanged += (_, e) => { if (e.SelectedItem is NavigationViewItem item) { Navigate((string)item.Tag); } };

        // Ctrl+L on the shell runs a sync from any page. The event is marked handled so the
        // keystroke does not reach the focused control.
        var syncAccelerator = new KeyboardAccelerator { Key = VirtualKey.L, Modifiers = VirtualKeyModifiers.Control };
        syncAccelerator.Invoked += async (_, e) =>
        {
            e.Handled = true;
            await SyncNowAsync();
        };
        shell.KeyboardAccelerators.Add(syncAccelerator);
        Root.Children.Add(shell);
        // A role without any permitted page gets an empty menu and no selection, and the content
        // area stays blank.
        if (shell.MenuItems.Count > 0)
        {
            shell.SelectedItem = shell.MenuItems[0];
        }

        void AddItem(string tag, string title, string glyph, Permission permission)
        {
            // A null user or a role lacking the permission adds nothing. For example, if a role
            // has RunPos but not ViewReports, "Касса" is added and "Продажи" is skipped.
            if (currentUser is null || !RolePolicy.Can(currentUser.Role, permission))
            {
                return;
            }

            shell.MenuItems.Add(new NavigationViewItem { Content = title, Tag = tag, Icon = new FontIcon { Glyph = glyph } });
        }
    }

    private void Navigate(string tag)
    {
        // Navigate does nothing until BuildShell has created the content grid.
        if (shellContent is null)
        {
            return;
        }

        // Each navigation clears the content area and builds the view again, so no page keeps
        // state between visits.
        shellContent.Children.Clear();
        UIElement view = tag switch
        {
            "pos" => BuildPosView(),
            "products" => BuildProductsView(),
            "stock" => BuildStockView(),
            "sales" => BuildSalesView(),
            "recommendations" => BuildRecommendationsView(),
            "updates" => BuildUpdatesView(),
            "settings" => BuildSettingsView(),
            _ => Ui.H1("..."),
        };
        shellContent.Children.Add(view);
    }

    /// <summary>
    /// A null role or one not listed here maps to an empty string.
    /// </summary>
    private static string RoleName(UserRole? role) => role switch
    {
        UserRole.Administrator => "Администратор",
        UserRole.Owner => "Владелец",
        UserRole.Cashier => "Кассир",
        UserRole.Manager => "Менеджер",
        UserRole.Warehouse => "Склад",
        _ => string.Empty,
    };

    private void ShowInfo(string message, bool isError = false)
    {
        // Messages sent before the shell exists are dropped silently.
        if (infoBar is null)
        {
            return;
        }

        // There are only two severities: success by default, and error when isError is true.
        infoBar.Severity = isError ? InfoBarSeverity.Error : InfoBarSeverity.Success;
        infoBar.Message = message;
        infoBar.IsOpen = true;
    }

    /// <summary>
    /// Builds the dialog without showing it, so callers must show it themselves. The content
    /// scrolls once it passes 560 pixels, and XamlRoot is set so WinUI 3 can place the dialog in
    /// this window.
    /// </summary>
    private ContentDialog Dialog(string title, UIElement content, string primary, string close = "Отмена") => new()
    {
        Title = title,
        Content = new ScrollViewer { Content = content, MaxHeight = 560 },
        PrimaryButtonText = primary,
        CloseButtonText = close,
        DefaultButton = ContentDialogButton.Primary,
        XamlRoot = Root.XamlRoot,
    };

    private StackPanel BuildUpdateHero()
    {
        // Keeps the updater instance in a local so every button click uses the same object.
        var updater = SelfUpdater;
        var root = new StackPanel { Spacing = 12 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var badge = Ui.BrandBadge(44);
        badge.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(badge);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = $"PLUMBER {PlumberSelfUpdater.CurrentVersion()}", FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 20, Foreground = Ui.Brush(Ui.TextPrimary) });
        text.Children.Add(Ui.Muted("Канал обновлений: plumber-win · Windows x64", 12));
        row.Children.Add(text);
        root.Children.Add(row);

        var status = Ui.Muted($"Установлена версия {PlumberSelfUpdater.CurrentVersion()}", 13);
        root.Children.Add(status);

        var progress = new ProgressBar { IsIndeterminate = false, Visibility = Visibility.Collapsed };
        root.Children.Add(progress);

        // found records the release that was downloaded. button is declared before it is assigned
        // so the click lambda can refer to the button it belongs to.
        PlumberSelfUpdater.ReleaseInfo? found = null;
        Button? button = null;
        button = Ui.PrimaryButton("Проверить обновления", async (_, _) =>
        {
            // The button is disabled while work runs, and the finally block enables it again, so a
            // second click can't start a parallel check.
            button!.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            progress.IsIndeterminate = true;
            try
            {
                // Once an update is staged, the same click installs it and exits the app instead
                // of checking again.
                if (updater.HasStagedUpdate)
                {
                    updater.InstallStagedAndExit();
                    return;
                }

                if (found is null)
                {
                    status.Text = "Проверяем обновления...";
                    var info = await updater.GetLatestAsync();
                    if (info is null)
                    {
                        status.Text = "Не удалось связаться с сервером обновлений.";
                        return;
                    }

                    // A release that is not newer than the running version only updates the status
                    // text, and found stays null.
                    if (!PlumberSelfUpdater.IsNewer(info.Version, PlumberSelfUpdater.CurrentVersion()))
                    {
                        status.Text = $"У вас последняя версия ({PlumberSelfUpdater.CurrentVersion()}).";
                        return;
                    }

                    found = info;
                    // Status messages from the download are shown live. Its returned text then
                    // replaces them.
                    var outcome = await updater.DownloadAndStageAsync(info, message => status.Text = message);
                    status.Text = outcome;
                    if (updater.HasStagedUpdate)
                    {
                        // Upgrade the same button into "install & restart" once staged.
                        ((TextBlock)button.Content).Text = "Установить и перезапустить";
                    }
                    else
                    {
                        // If nothing was staged, found is cleared so the next click starts a fresh
                        // check.
                        found = null;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
            {
                // Network, file and timeout errors show a retry message and clear found. Other
                // exception types are not caught here.
                status.Text = "Обновление не удалось: проверьте соединение и попробуйте ещё раз.";
                found = null;
            }
            finally
            {
                progress.IsIndeterminate = false;
                progress.Visibility = Visibility.Collapsed;
                if (button is not null)
                {
                    button.IsEnabled = true;
                }
            }
        });
        // A build-time check: an update already staged before this panel was built gets the
        // install label at once.
        if (updater.HasStagedUpdate)
        {
            ((TextBlock)button.Content).Text = "Установить и перезапустить";
            status.Text = "Обновление готово к установке.";
        }

        root.Children.Add(button);

        // Roll-back notification from the last failed update.
        if (File.Exists(PlumberSelfUpdater.UpdateFailedMarkerPath))
        {
            // The failure message is set after the staged message, so it replaces that text when
            // both apply.
            status.Text = "Обновление не удалось — работает прежняя версия.";
            try
            {
                // Deleting the marker makes the message appear once. If the delete fails with an
                // IOException, the error is ignored and the message appears again the next time
                // the panel is built.
                File.Delete(PlumberSelfUpdater.UpdateFailedMarkerPath);
            }
            catch (IOException)
            {
            }
        }

        return root;
    }

    /// <summary>
    /// Static text panel with one check-mark row per explanatory line. The text wraps at 540
    /// pixels, and the icon is top-aligned so it stays beside the first line of wrapped text.
    /// </summary>
    private static StackPanel BuildUpdateHowItWorks()
    {
        var root = new StackPanel { Spacing = 8 };
        root.Children.Add(Ui.H2("Как работают обновления"));
        var lines = new[]
        {
            "Авто-проверка обновлений при запуске приложения.",
            "Новая версия скачивается в фоне и не мешает работе.",
            "Каждый пакет проверяется цифровой подписью MELVIVIK — неподписанные обновления отклоняются.",
            "Установка проходит атомарно; при сбое приложение откатывается на прежнюю версию.",
        };
        foreach (var line in lines)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 12,
                Foreground = Ui.Brush(Ui.Accent),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0),
            });
            row.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 13,
                Foreground = Ui.Brush(Ui.TextMuted),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 540,
            });
            root.Children.Add(row);
        }

        return root;
    }
}
