// Kept out of the build (see the README): these older variants of the stock receipt, the till's
// "+" and the discount button are replaced by PromptReceiveLotAsync, AddLineAsync and
// EditDiscountAsync, and need classes that no other part has (Procurement, SessionGuard,
// DecimalParser, DiscountType, Ui.InputDouble).
using Plumber.Domain;
using Plumber.Domain.Inventory;
using Plumber.Domain.Sales;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Picks a product, asks for quantity and unit among the product's catalogue units by display
    /// name, and receives the stock with no cost, supplier, barcode or expiry. It returns silently
    /// without a user or session, or when a prompt is cancelled.
    /// </summary>
    private async Task ReceiveGoodsAsync()
    {
        if (currentUser is null || session is null) return;
        var product = await PickProductAsync("Приход — выберите товар");
        if (product is null) return;
        var unitMap = new Dictionary<string, UnitKind>();
        // Units are keyed by display name; two kinds with the same name keep the later one. The
        // first name is the default choice.
        foreach (var kind in CatalogUnits(product)) unitMap[UnitName(kind)] = kind;
        var choice = await PromptCustomAsync($"Сколько и в каких единицах принято «{product.NameRu}»?", "Поступление",
            ("quantity", "Количество", "5"), ("unit", "Единица", unitMap.Keys.First(), unitMap.Keys.ToArray()));
        if (choice is null) return;

        decimal qty;
        try { qty = DecimalParser.RequiredPositive(choice["quantity"], "Количество"); }
        catch (ArgumentException ex) { ShowError(ex.Message); return; }
        if (!unitMap.TryGetValue(choice["unit"], out var unit)) return;

        // The access check runs only after both prompts; SessionGuard.Resolve decides from the
        // user and what IssueCashier returns, and a refusal shows its reason.
        var amount = store.IssueCashier(session.Id, currentUser.Id, DateTimeOffset.UtcNow);
        var access = SessionGuard.Resolve(currentUser, amount);
        if (!access.CanStart) { ShowError(access.Reason ?? "Нет доступа."); return; }

        var receipt = Procurement.ReceiveStock(store, inventory, settings.StoreId, currentUser, session,
            product, unit, qty, cost: null, supplier: null, barcode: null, expiry: null);
        if (!receipt.Ok) { ShowError(receipt.Error!); return; }
        RefreshStockList();
        ShowInfo($"Принято: «{product.NameRu}», {UnitName(unit)} ×{qty:0.##}.");
    }

    /// <summary>
    /// Only stock-tracked products ask for a quantity; others go in as 1. A blank, unparseable or
    /// non-positive entry adds nothing. The line is priced at the base price with a zero discount.
    /// </summary>
    private async Task AddToCartAsync(Product product)
    {
        decimal qty = 1m;
        if (product.TracksStock)
        {
            string raw = Ui.InputDouble(this, $"Количество: {product.NameRu}", "Количество", 1, "Продать", "Отмена") ?? string.Empty;
            if (!decimal.TryParse(raw, out qty) || qty <= 0)
            {
                return;
            }
        }

        decimal price = product.BasePrice.Amount;

        cart.Add(new SaleLine(Guid.NewGuid(), product.Id, product.NameRu, qty, product.Unit,
            new Money(price, Money.DefaultCurrency), SaleLineKind.Product, 0m, Array.Empty<string>()));
        RefreshCart();
    }

    /// <summary>
    /// The field labels and the keys given to GetInput are the same strings, so each value is found
    /// by its own field.
    /// </summary>
    private async Task AskDiscountAsync()
    {
        var typeRaw = await Ui.InputMultiAsync(this, "Тип скидки", new List<(string, string?, bool)>
        {
            ("Тип (0 - фиксированная, 1 - процент)", cartDiscount?.Type.ToString() ?? "0", false),
            ("Значение (сумма или %)", cartDiscount?.Amount.ToString("0.##"), false)
        }, "OK", "Отмена");
        if (typeRaw is null)
        {
            return;
        }
        string typeText = Ui.GetInput(typeRaw, "Тип (0 - фиксированная, 1 - процент)");
        string valueText = Ui.GetInput(typeRaw, "Значение (сумма или %)");
        // A bad type, a bad value or a value of zero or less clears the cart discount rather than
        // keeping the old one.
        if (!Enum.TryParse(typeText?.Trim(), out DiscountType discountType) || !decimal.TryParse(valueText?.Trim(), out decimal value) || value <= 0)
        {
            cartDiscount = null;
            RefreshCart();
            return;
        }
        cartDiscount = new Discount(discountType, value);
        RefreshCart();
    }
}
