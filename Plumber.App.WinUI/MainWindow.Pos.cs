/*
 * Builds and drives the point-of-sale screen, with a searchable product list on the left and a
 * cart with discount, clear and checkout buttons on the right. Product rows add lines through
 * AddLineAsync, and RefreshCart redraws the cart and its discounted total from the shared cart
 * list and cartDiscount. CheckoutAsync picks a payment dialog according to settings and creates
 * the sale through SaleService. It then deducts stock FIFO for each sale line and writes the sale,
 * stock changes, an audit event and a pending sync event to the local store in one RecordSale
 * call. When part of the total is left unpaid, it also stores a customer debt account and the
 * payment taken at the till.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Plumber.Application.Sync;
using Plumber.Domain;
using Plumber.Domain.Finance;
using Plumber.Domain.Inventory;
using Plumber.Domain.Sales;
using Plumber.Domain.Security;
using Plumber.Domain.Sync;
using Plumber.Infrastructure.Http;
using Plumber.Infrastructure.Sqlite;
using Windows.Storage.Pickers;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Discount for the whole cart rather than for one line; it is reset together with the cart by
    /// the clear button and after a completed sale.
    /// </summary>
    private Discount? cartDiscount;
    /// <summary>
    /// These controls stay null until BuildPosView creates them, and the refresh methods return
    /// early while they are null.
    /// </summary>
    private StackPanel? cartPanel;
    private TextBlock? cartTotalText;
    private StackPanel? posProductList;
    private TextBox? posSearchBox;
    private StackPanel? productListPanel;
    private TextBox? productSearchBox;
    private const int RecoReorderWindowDays = 90;
    private const int RecoInsightsWindowDays = 30;
    private const int RecoOverdueDebtDays = 14;
    private TextBlock? syncStatusText;
    private StackPanel? stockListPanel;
    private NavigationViewItem? updatesNavItem;
    private PlumberSelfUpdater? selfUpdater;
    /// <summary>
    /// Local store that serves products, stock levels and lots, and records sales, audit events and
    /// customer debts.
    /// </summary>
    private readonly SqliteLocalPlumberStore store;
    private readonly PlumberApiClient api;
    private readonly LocalSettings settings;
    private readonly InventoryService inventory;
    private readonly SaleService sales;
    private UserAccount? currentUser;
    private CashierSession? session;
    private string? apiToken;
    private NavigationView? shell;
    private Grid? shellContent;
    private InfoBar? infoBar;

    // ------------------------------------------------------------------ POS

    private Microsoft.UI.Xaml.UIElement BuildPosView()
    {
        // Two columns: the product list takes the remaining width and the cart card has a fixed
        // width of 380.
        var root = new Grid { ColumnSpacing = 20 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });

        // Left: product search + list
        StackPanel left = new() { Spacing = 12 };
        left.Children.Add(Ui.H1("Касса"));
        posSearchBox = new() { PlaceholderText = "Поиск: название, артикул или штрихкод", CornerRadius = new CornerRadius(10) };
        // Each change to the search text rebuilds the product list from the store.
        posSearchBox.TextChanged += (_, _) => RefreshPosProducts();
        left.Children.Add(posSearchBox);
        posProductList = new StackPanel { Spacing = 8 };
        left.Children.Add(new ScrollViewer { Content = posProductList, MaxHeight = 640 });
        Grid.SetColumn(left, 0);
        root.Children.Add(left);

        // Right: cart + checkout
        StackPanel right = new() { Spacing = 12 };
        right.Children.Add(Ui.H2("Чек"));
        cartPanel = new StackPanel { Spacing = 8 };
        right.Children.Add(new ScrollViewer { Content = cartPanel, MaxHeight = 420 });
        cartTotalText = new TextBlock { FontSize = 24, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Ui.Brush(Ui.Accent) };
        right.Children.Add(cartTotalText);
        Button btnDiscount = Ui.SecondaryButton("Скидка", async (_, _) => await EditDiscountAsync());
        Button btnCheckout = Ui.PrimaryButton("Оплата", async (_, _) => await CheckoutAsync());
        // Clearing also drops the discount, so it cannot carry over into the next cart.
        Button btnClear = Ui.SecondaryButton("Очистить", (_, _) => { cart.Clear(); cartDiscount = null; RefreshCart(); });
        StackPanel cartButtons = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        cartButtons.Children.Add(btnDiscount);
        cartButtons.Children.Add(btnClear);
        right.Children.Add(cartButtons);
        right.Children.Add(btnCheckout);
        Border rightCard = Ui.Card(right, 20);
        Grid.SetColumn(rightCard, 1);
        root.Children.Add(rightCard);

        // Both lists are filled here, right after the fields they write to have been assigned.
        RefreshPosProducts();
        RefreshCart();
        return root;
    }

    private void RefreshPosProducts()
    {
        if (posProductList is null)
        {
            return;
        }
        posProductList.Children.Clear();
        // An empty or whitespace-only query matches every product.
        string query = posSearchBox?.Text.Trim() ?? string.Empty;
        // Name, SKU and barcode are matched as case-insensitive substrings, and a product without
        // a barcode can match only by name or SKU. At most 60 matches are shown.
        List<Product> products = store.ListProducts()
            .Where(p => query.Length == 0
                || p.NameRu.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.Sku.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (p.Barcode?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            .Take(60)
            .ToList();
        if (products.Count == 0)
        {
            // With no query, an empty result means the store has no products, so the hint points
            // to adding products and receiving stock; otherwise the search simply matched nothing.
            posProductList.Children.Add(Ui.Muted(query.Length == 0 ? "Нет товаров. Добавьте их в разделе «Товары» и оприходуйте на «Складе»." : "Ничего не найдено.", 13));
            return;
        }
        foreach (Product product in products)
        {
            Grid row = new() { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel info = new();
            info.Children.Add(Ui.Body(product.NameRu, true));
            // Blank size, manufacturer or rating values are skipped. A size of "20 mm" with an
            // empty manufacturer and rating gives meta "20 mm", and the separator before the stock
            // label is added only when meta is not empty.
            string meta = string.Join(" · ", new[] { product.Size, product.Manufacturer, product.Rating }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // Stock is read from the store for each row, and the 0.## format drops trailing zeros,
            // so 5.00 shows as 5.
            info.Children.Add(Ui.Muted($"{meta}{(meta.Length > 0 ? " · " : string.Empty)}Остаток: {store.GetStockBase(product.Id):0.##}", 12));
            Grid.SetColumn(info, 0);
            row.Children.Add(info);

            TextBlock price = Ui.Body(Ui.Tjs(product.BasePrice.Amount), true);
            price.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(price, 1);
            row.Children.Add(price);

            // The lambda captures this iteration's product, so each button adds its own row's
            // product.
            Button add = Ui.SecondaryButton("+", async (_, _) => await AddLineAsync(product));
            Grid.SetColumn(add, 2);
            row.Children.Add(add);

            posProductList.Children.Add(Ui.Card(row, 14));
        }
    }

    private void RefreshCart()
    {
        if (cartPanel is null || cartTotalText is null)
        {
            return;
        }
        cartPanel.Children.Clear();
        foreach (SaleLine line in cart)
        {
            Grid row = new() { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel info = new();
            info.Children.Add(Ui.Body(line.ProductNameRu, false));
            info.Children.Add(Ui.Muted($"{line.Quantity:0.##} x {Ui.Tjs(line.UnitPrice.Amount)}", 12));
            Grid.SetColumn(info, 0);
            row.Children.Add(info);

            TextBlock total = Ui.Body(Ui.Tjs(line.LineTotal.Amount), true);
            total.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(total, 1);
            row.Children.Add(total);

            // The button removes the line captured for this row and then redraws the whole cart.
            Button remove = Ui.SecondaryButton("x", (_, _) => { cart.Remove(line); RefreshCart(); });
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);

            cartPanel.Children.Add(row);
        }
        // Subtotal is the sum of the line totals, and the cart discount is subtracted for display:
        // lines of 60 and 40 with a discount of 10 show 90 along with the discount amount.
        decimal subtotal = cart.Aggregate(0m, (sum, l) => sum + l.LineTotal.Amount);
        decimal discount = cartDiscount?.Amount ?? 0m;
        cartTotalText.Text = discount > 0
            ? $"Итого: {Ui.Tjs(subtotal - discount)} (скидка {discount:0.00})"
            : $"Итого: {Ui.Tjs(subtotal)}";
    }

    private async Task CheckoutAsync()
    {
        // Without a signed-in user and an open cashier session, checkout does nothing and shows no
        // message.
        if (currentUser is null || session is null)
        {
            return;
        }
        if (cart.Count == 0)
        {
            ShowInfo("Чек пуст.", true);
            return;
        }
        decimal subtotal = cart.Aggregate(0m, (sum, l) => sum + l.LineTotal.Amount);
        decimal discount = cartDiscount?.Amount ?? 0m;
        // This is the same subtotal minus discount that RefreshCart shows, so the dialog asks for
        // the amount the cashier sees.
        decimal totalDue = subtotal - discount;

        // If loan sales are enabled, show extended payment dialog
        // Otherwise, just handle cash/card payment
        SalePaymentPlan? plan;
        if (settings.LoanSalesEnabled)
        {
            plan = await ShowPaymentPlanDialogAsync(totalDue);
        }
        else
        {
            plan = await ShowSimplePaymentDialogAsync(totalDue);
        }

        // A null plan means the dialog was cancelled or rejected the input, in which case it has
        // already said why; the cart stays as it is.
        if (plan is null)
        {
            return;
        }

        try
        {
            // Underpayment is allowed only when the plan carries a positive debt. The cart is
            // passed as a new list, so clearing the cart later does not change the list given to
            // Checkout.
            SaleTransaction sale = sales.Checkout(settings.StoreId, currentUser.Id, session.Id, cart.ToList(), cartDiscount, plan.PaidNow, DateTimeOffset.UtcNow, allowUnderpayment: plan.RemainingDebt.Amount > 0);

            // Deduct stock FIFO per product line.
            List<InventoryLot> updatedLots = new();
            List<InventoryMovement> movements = new();
            // workingLots starts as all lots and, after each line, has the lots that line changed
            // swapped in. Two lines of the same product therefore draw from lots already reduced
            // by the first line, not from the original quantities.
            List<InventoryLot> workingLots = store.ListLots().ToList();
            // Only lines of kind Sale take stock; lines of any other kind are skipped here.
            foreach (SaleLine saleLine in cart.Where(l => l.Kind == SaleLineKind.Sale))
            {
                // A missing product throws a domain error before RecordSale is reached.
                Product product = store.GetProduct(saleLine.ProductId) ?? throw new PlumberDomainException("Товар не найден: " + saleLine.ProductNameRu + ".");
                InventoryDeduction deduction = inventory.DeductFifo(product, workingLots, saleLine.Unit, saleLine.Quantity, InventoryMovementReason.Sale, sale.Id, currentUser.Id, sale.CompletedAtUtc, true);
                workingLots = workingLots.Where(l => deduction.UpdatedLots.All(u => u.Id != l.Id)).Concat(deduction.UpdatedLots).ToList();
                foreach (InventoryLot lot in deduction.UpdatedLots)
                {
                    // Keeping only the latest version of each lot means a lot touched by several
                    // lines is passed on once, with its final quantity.
                    updatedLots.RemoveAll(l => l.Id == lot.Id);
                    updatedLots.Add(lot);
                }
                movements.AddRange(deduction.Movements);
            }

            // The audit event takes the store's most recent audit hash and a summary of the sale
            // total and the line count.
            AuditEvent audit = AuditEvent.Create(settings.StoreId, currentUser.Id, session.Id, AuditAction.SaleCompleted, "Sale", sale.Id, sale.CompletedAtUtc, new { Total = sale.Total.Amount, LinesCount = cart.Count }, store.GetLastAuditHash());

            string payload = System.Text.Json.JsonSerializer.Serialize(new SaleCompletedPayload(sale.Id, sale.Total.Amount, sale.Total.Currency, sale.CompletedAtUtc, cart.Count), WebJson);
            // The sync event starts as Pending, with a key built from the sale id so each sale
            // gets its own.
            SyncOutboxEvent saleEvent = new(Guid.NewGuid(), settings.StoreId, session.Id, SyncEventType.SaleCompleted, "Sale", sale.Id, payload, $"sale-{sale.Id}", SyncEventStatus.Pending, sale.CompletedAtUtc, null, null);
            // The sale, lot updates, movements, audit event and sync event go to the store in one
            // call, and the debt records below are written only after this call returns.
            store.RecordSale(sale, new InventoryDeduction(updatedLots, movements), audit, new[] { saleEvent });

            // Create debt record if debt remains
            if (plan.RemainingDebt.Amount > 0)
            {
                // The debt opens at the full total; the payment booked below brings it down to
                // what is left.
                var debtAccount = new CustomerDebtAccount(
                    Guid.NewGuid(),
                    settings.StoreId,
                    sale.Id,
                    plan.CustomerId,
                    plan.DebtorName,
                    plan.DebtorPhone,
                    sale.Total,
                    Money.Zero(sale.Total.Currency),
                    sale.Total,
                    sale.CompletedAtUtc,
                    null,
                    currentUser.Id
                );
                store.UpsertCustomerDebt(debtAccount);

                // When nothing was paid, no payment is booked and the debt stays at the full
                // total. A total of 100 with 30 paid stores a debt of 100 plus a payment of 30.
                if (plan.PaidNow.Amount > 0)
                {
                    var payment = new CustomerDebtPayment(
                        Guid.NewGuid(),
                        settings.StoreId,
                        debtAccount.Id,
                        plan.PaidNow,
                        sale.CompletedAtUtc,
                        currentUser.Id,
                        "Оплачено при частичной продаже"
                    );
                    store.AddCustomerDebtPayment(payment);
                }
            }

            // A debt sale reports the amount paid, the remaining debt and the debtor name; a fully
            // paid sale reports the change computed by the sale.
            string message = plan.RemainingDebt.Amount > 0
                ? $"Продано в долг: оплачено {Ui.Tjs(plan.PaidNow.Amount)}, долг {Ui.Tjs(plan.RemainingDebt.Amount)} · {plan.DebtorName}"
                : "Продажа завершена. Сдача: " + Ui.Tjs(sale.Change.Amount);
            ShowInfo(message, false);
            // The cart and discount are reset first, then the cart and product list are redrawn so
            // the shown stock reflects the deduction.
            cart.Clear();
            cartDiscount = null;
            RefreshCart();
            RefreshPosProducts();
        }
        catch (PlumberDomainException ex)
        {
            // Only PlumberDomainException is caught here; the cart is kept so the cashier can
            // correct it and try again.
            ShowInfo(ex.Message, true);
        }
    }
}
