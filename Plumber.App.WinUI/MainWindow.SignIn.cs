/*
 * Builds the sign-in screen and runs sign-in, and records demo sales. A sign-in first tries the
 * server through api.LoginAsync; when the server accepts, its token and store id are kept and the
 * account is cached or refreshed in the local store. The password is then always checked against
 * the local record, so the server is not needed once an account is cached. A successful check sets
 * currentUser, saves a new CashierSession and calls BuildShell. RecordDemoSale pushes one sale
 * through sales, FIFO inventory, the audit chain and the outbox, then marks its outbox event as
 * synced.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Plumber.Application.Security;
using Plumber.Domain;
using Plumber.Domain.Inventory;
using Plumber.Domain.Sales;
using Plumber.Domain.Security;
using Plumber.Domain.Sync;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a centered login card and hands it to SetHost; the click and key handlers below share
    /// the card's controls by closure.
    /// </summary>
    void BuildAuthHost()
    {
        var host = new Grid { Background = Ui.Brush(Ui.PageBg) };
        var panel = new StackPanel
            {
                MaxWidth = 400,
                Spacing = 20,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
        panel.Children.Add(new Image
        {
            Source = BrandMark(140),
            Width = 110,
            Height = 110,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        var welcome = Ui.H1("Добро пожаловать");
        welcome.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(welcome);
        var hint = Ui.Muted("Войдите, чтобы продолжить работу", 12.5);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(hint);

        var form = new StackPanel { Spacing = 16 };
        var card = Ui.Card(form, 16);
        card.Width = 360;
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        var userBox = new TextBox { PlaceholderText = "Логин" };
        var passBox = new PasswordBox { PlaceholderText = "Пароль" };
        var error = Ui.Muted("Неверный логин или пароль.", 12.5);
        error.Foreground = Ui.Brush(Ui.Danger);
        error.Visibility = Visibility.Collapsed;
        var loginBtn = Ui.PrimaryButton("Войти");
        loginBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        loginBtn.Height = 40;

        // Hides any earlier error first, so a retry that fails again shows the message afresh.
        async void SignIn(object s, RoutedEventArgs e)
        {
            error.Visibility = Visibility.Collapsed;
            // Only the user name is trimmed; the password is used exactly as typed.
            var userName = userBox.Text.Trim();
            var pass = passBox.Password;
            var online = await api.LoginAsync(userName, pass);
            // A null result skips the server branch, and the outcome rests on the local record
            // alone.
            if (online is not null)
            {
                apiToken = online.Token;
                // The settings are saved only when the server reports a different store, and the
                // session below takes settings.StoreId.
                if (settings.StoreId != online.StoreId)
                {
                    settings.StoreId = online.StoreId;
                    SettingsStore.Save(settings);
                }
            }
            // Cache the account on the first online sign-in, with a local hash of this password,
            // so later sign-ins work without the server. An existing cached account keeps its
            // record, and only takes the hash of a password the server has just accepted.
            var user = store.GetUserByUserName(userName);
            if (user is null && online is not null)
            {
                user = new UserAccount(online.UserId, online.StoreId, userName, online.DisplayName,
                    Enum.Parse<UserRole>(online.Role), true, PasswordHasher.Hash(pass));
                store.UpsertUser(user);
            }
            else if (user is not null && online is not null && !PasswordHasher.Verify(pass, user.PasswordHash))
            {
                user = user with { PasswordHash = PasswordHasher.Hash(pass) };
                store.UpsertUser(user);
            }
            // Unknown, inactive and wrong-password cases all give the same message, so it does not
            // reveal which check failed.
            if (user is null || !user.IsActive || !PasswordHasher.Verify(pass, user.PasswordHash))
            {
                error.Text = "Неверный логин или пароль.";
                error.Visibility = Visibility.Visible;
                return;
            }
            currentUser = user;
            // Each sign-in opens a new session with a fresh id, the current UTC time and zero
            // somoni.
            session = new CashierSession(Guid.NewGuid(), settings.StoreId, user.Id, DateTimeOffset.UtcNow, null,
                Money.Somoni(0));
            store.SaveSession(session);
            BuildShell();
        }

        void SignInOnEnter(object s, KeyRoutedEventArgs e)
        {
            // Other keys are ignored; Enter calls the same handler with fresh event args.
            if (e.Key == Windows.System.VirtualKey.Enter) SignIn(s, new RoutedEventArgs());
        }

        loginBtn.Click += SignIn;
        // Enter в обоих полях — кассир не должен тянуться за мышью.
        userBox.KeyDown += SignInOnEnter;
        passBox.KeyDown += SignInOnEnter;
        // The error text sits between the password box and the button in this order.
        form.Children.Add(userBox);
        form.Children.Add(passBox);
        form.Children.Add(error);
        form.Children.Add(loginBtn);
        panel.Children.Add(card);
        host.Children.Add(panel);
        SetHost(host);
    }

    /// <summary>
    /// Records one demo sale of qty base units of the product with this sku.
    /// </summary>
    void RecordDemoSale(string sku, decimal qty, DateTimeOffset at, IEnumerable<Product> products,
        UserAccount admin, CashierSession demoSession, DateTimeOffset nowUtc)
    {
        // First throws when no product has this sku.
        var product = products.First(p => p.Sku == sku);
        var line = sales.CreateLine(product, product.BaseUnit, qty, SaleLineKind.Sale);
        // The amount paid equals the line total, so there is no change to give.
        var sale = sales.Checkout(settings.StoreId, admin.Id, demoSession.Id, [line], null,
            Money.Somoni(line.LineTotal.Amount), at, false);
        // Deducts qty from this product's stored lots in FIFO order and links the movement to the
        // sale id.
        var deduction = inventory.DeductFifo(product, store.ListLots(product.Id), product.BaseUnit, qty,
            InventoryMovementReason.Sale, sale.Id, admin.Id, at, true);
        // Chains the audit event to the last stored hash, so it must be created before RecordSale
        // stores it.
        var audit = AuditEvent.Create(settings.StoreId, admin.Id, demoSession.Id, AuditAction.SaleCompleted,
            "Sale", sale.Id, at, new { demo = true }, store.GetLastAuditHash());
        var outbox = new SyncOutboxEvent(Guid.NewGuid(), settings.StoreId, demoSession.Id, SyncEventType.SaleCompleted,
            "Sale", sale.Id, "{\"demo\":true}", $"demo-{sale.Id}", SyncEventStatus.Pending, at, null, null);
        store.RecordSale(sale, deduction, audit, [outbox]);
        // The event is written as Pending and then marked synced at nowUtc, so it does not stay in
        // the pending outbox.
        store.MarkOutboxSynced([outbox.Id], nowUtc);
    }
}
