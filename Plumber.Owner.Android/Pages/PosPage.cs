/*
 * A cashier screen that shows a searchable product list, builds a cart from product taps and takes
 * cash payment. The catalog comes from the API, or, when that returns null, from a JSON copy kept
 * in Preferences. The shared `catalog` and `cart` lists are the only state. `RenderProducts` and
 * `RenderCart` rebuild their views from those lists each time. `RenderCart` also updates the
 * total, the pay button and the queue label, so it runs after every change to the cart or the
 * queue. Checkout sends the sale through the API or adds it to `SaleQueue`. On load, the catalog
 * is fetched before the queue is flushed.
 */
using System.Globalization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Plumber.Mobile.Shared.Services;
using Plumber.Mobile.Shared.Theme;

namespace Plumber.Owner.Android.Pages;

/// <summary>Режим кассира: каталог из офлайн-кэша + поиск, корзина, оплата наличными офлайн.</summary>
public sealed class PosPage : ContentPage
{
    /// <summary>
    /// Preferences key that holds the last catalog received online, serialized as JSON. It is read
    /// back when the API returns null.
    /// </summary>
    private const string CatalogCacheKey = "plumber.catalogCache";

    private readonly MobileApiClient api = new();
    private readonly List<CatalogItemDto> catalog = new();
    /// <summary>
    /// Lines keep the order they were added in. The same product can appear on several lines, each
    /// carrying the price it had when it was added.
    /// </summary>
    private readonly List<MobileSaleLineDto> cart = new();
    private readonly Entry searchEntry;
    private readonly VerticalStackLayout productList;
    private readonly VerticalStackLayout cartList;
    private readonly Label totalLabel;
    private readonly Label queueLabel;
    private readonly Button payButton;

    public PosPage()
    {
        productList = new VerticalStackLayout { Spacing = 8 };
        cartList = new VerticalStackLayout { Spacing = 6 };
        Title = "Касса";
        BackgroundColor = T.Bg;

        var header = UI.HeaderGradient("Касса", $"Кассир: {SessionState.DisplayName}");

        searchEntry = new Entry { Placeholder = "Поиск: название, артикул, штрихкод", FontSize = 15 };
        // Every keystroke rebuilds the whole product list. This relies on `productList` having
        // been assigned above.
        searchEntry.TextChanged += (_, _) => RenderProducts();

        totalLabel = new Label { FontSize = 22, FontAttributes = FontAttributes.Bold, TextColor = T.Accent, Text = "Итого: 0.00 TJS" };
        queueLabel = UI.Muted(string.Empty, 12);

        payButton = UI.PrimaryButton("Оплата");
        payButton.Clicked += async (_, _) => await CheckoutAsync();
        var clearButton = new Button
        {
            Text = "Очистить",
            BackgroundColor = Colors.White,
            TextColor = T.TextMuted,
            CornerRadius = 12,
            HeightRequest = 42,
            BorderColor = T.CardBorder,
            BorderWidth = 1,
        };
        // Clearing empties only the in-memory cart. Queued or already sent sales are not affected.
        clearButton.Clicked += (_, _) => { cart.Clear(); RenderCart(); };

        var cartCard = new VerticalStackLayout { Spacing = 10 };
        cartCard.Add(UI.Title("Чек", 16));
        cartCard.Add(cartList);
        cartCard.Add(totalLabel);
        var payGrid = new Grid { ColumnSpacing = 10 };
        payGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        payGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        payGrid.Add(payButton, 0, 0);
        payGrid.Add(clearButton, 1, 0);
        cartCard.Add(payGrid);
        cartCard.Add(queueLabel);

        var content = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 0, 16, 24) };
        content.Children.Add(UI.Card(cartCard, 16));
        content.Children.Add(searchEntry);
        content.Children.Add(productList);

        var stack = new VerticalStackLayout { Spacing = 14 };
        stack.Children.Add(header);
        stack.Children.Add(content);

        var refresher = new RefreshView
        {
            Content = new ScrollView { Content = stack },
        };
        // Pull-to-refresh forces a reload. `IsRefreshing` is reset after the load finishes, which
        // stops the spinner whichever source was used.
        refresher.Command = new Command(async () => { await LoadCatalogAsync(force: true); refresher.IsRefreshing = false; });
        Content = refresher;

        // The catalog is loaded and rendered first. The flush then redraws the cart only if it
        // reports a positive count, which refreshes the queue label.
        Loaded += async (_, _) =>
        {
            await LoadCatalogAsync(force: false);
            await FlushQueueAsync();
        };
    }

    private async Task LoadCatalogAsync(bool force)
    {
        // A null result is treated as being offline. A non-null result, even an empty list,
        // replaces the catalog and overwrites the cached copy.
        var online = await api.GetCatalogAsync();
        if (online is not null)
        {
            catalog.Clear();
            catalog.AddRange(online);
            Preferences.Set(CatalogCacheKey, System.Text.Json.JsonSerializer.Serialize(online));
        }
        else if (catalog.Count == 0 || force)
        {
            // The cache is read only when nothing is in memory yet or on pull-to-refresh.
            // Otherwise a failed load keeps the list already shown. A missing entry or malformed
            // JSON leaves `catalog` unchanged.
            try
            {
                var raw = Preferences.Get(CatalogCacheKey, string.Empty);
                if (!string.IsNullOrEmpty(raw))
                {
                    var cached = System.Text.Json.JsonSerializer.Deserialize<List<CatalogItemDto>>(raw);
                    if (cached is not null)
                    {
                        catalog.Clear();
                        catalog.AddRange(cached);
                    }
                }
            }
            catch (System.Text.Json.JsonException) { }
        }
        // Both views are redrawn whichever branch ran. After a failed first load with no cache,
        // this shows the empty-catalog hint.
        RenderProducts();
        RenderCart();
    }

    private void RenderProducts()
    {
        productList.Clear();
        // An empty or whitespace query matches every item. A null barcode never matches, so such
        // items can still be found by name or SKU.
        var query = searchEntry.Text?.Trim() ?? string.Empty;
        // Only the first 40 matches in catalog order are shown. For example, a query matching 100
        // items lists the first 40, and the user narrows the search to reach the rest.
        var matches = catalog
            .Where(p => query.Length == 0
                        || p.NameRu.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || p.Sku.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || (p.Barcode?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            .Take(40)
            .ToList();

        if (matches.Count == 0)
        {
            // The message separates "no catalog at all" from "nothing matches the query".
            productList.Add(UI.Card(UI.Muted(
                catalog.Count == 0
                    ? "Каталог ещё не получен: попросите владельца нажать «Синхронизировать» на кассе, затем потяните вниз."
                    : "Ничего не найдено.", 13), 16));
            return;
        }

        foreach (var item in matches)
        {
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new VerticalStackLayout { Spacing = 2 };
            info.Add(new Label
            {
                Text = item.NameRu,
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                TextColor = T.TextPrimary,
            });
            // Size and manufacturer are joined, with blanks skipped. For example, Size "1/2" with
            // a null Manufacturer gives "1/2 · ~12 в наличии", and both blank gives "~12 в
            // наличии".
            var extra = string.Join(" · ", new[] { item.Size, item.Manufacturer }.Where(s => !string.IsNullOrWhiteSpace(s)));
            info.Add(UI.Muted($"{extra}{(extra.Length > 0 ? " · " : string.Empty)}~{item.StockBase:0.#} в наличии", 12));
            grid.Add(info, 0, 0);

            var priceBlock = new VerticalStackLayout { Spacing = 2, HorizontalOptions = LayoutOptions.End };
            priceBlock.Add(new Label { Text = $"{item.Price:0.00}", FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = T.Accent, HorizontalTextAlignment = TextAlignment.End });
            grid.Add(priceBlock, 1, 0);

            var card = UI.Card(grid, 14);
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) => await AddToCartAsync(item);
            card.GestureRecognizers.Add(tap);
            productList.Add(card);
        }
    }

    private async Task AddToCartAsync(CatalogItemDto item)
    {
        var input = await DisplayPromptAsync(item.NameRu, $"Количество ({UnitLabel(item.BaseUnit)})",
            accept: "В чек", cancel: "Отмена", initialValue: "1", keyboard: Keyboard.Numeric);
        // A comma is turned into a dot and the text is parsed with the invariant culture, so "1,5"
        // and "1.5" both give 1.5. Cancel (null), blank, unparsable, zero or negative input adds
        // nothing.
        if (string.IsNullOrWhiteSpace(input) || !decimal.TryParse(input.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        {
            return;
        }
        // The unit price is copied from the catalog item at this moment. A later catalog reload
        // does not change lines already in the cart.
        cart.Add(new MobileSaleLineDto(item.Id, item.NameRu, item.BaseUnit, qty, item.Price));
        RenderCart();
    }

    private void RenderCart()
    {
        cartList.Clear();
        foreach (var line in cart)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Add(new Label { Text = $"{line.NameRu} × {line.Quantity:0.#}", FontSize = 14, TextColor = T.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation }, 0, 0);
            grid.Add(new Label { Text = $"{line.Quantity * line.UnitPrice:0.00}", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = T.TextPrimary }, 1, 0);
            var remove = new Label { Text = "✕", TextColor = T.Danger, FontSize = 16, Padding = new Thickness(8, 0) };
            var removeTap = new TapGestureRecognizer();
            // Lines are removed one at a time, not by product, so only one line goes even when the
            // same product appears twice.
            removeTap.Tapped += (_, _) => { cart.Remove(line); RenderCart(); };
            remove.GestureRecognizers.Add(removeTap);
            grid.Add(remove, 2, 0);

            cartList.Add(grid);
        }

        if (cart.Count == 0)
        {
            cartList.Add(UI.Muted("Добавьте товары из списка ниже.", 13));
        }

        // The total is recomputed from scratch. For example, 2 × 15.50 + 1.5 × 10.00 gives "Итого:
        // 46.00 TJS".
        totalLabel.Text = $"Итого: {cart.Sum(l => l.Quantity * l.UnitPrice):0.00} TJS";
        // This disables payment on an empty cart. `CheckoutAsync` repeats the check independently.
        payButton.IsEnabled = cart.Count > 0;

        // The queue count is read only here, so the label changes only when `RenderCart` runs.
        var queued = SaleQueue.Count;
        queueLabel.Text = queued > 0 ? $"Ожидает отправки: {queued} чек(ов) — отправятся при появлении связи." : string.Empty;
    }

    private async Task CheckoutAsync()
    {
        if (cart.Count == 0)
        {
            return;
        }

        // This uses the same formula as the displayed total, so the prompt matches the label.
        var total = cart.Sum(l => l.Quantity * l.UnitPrice);
        var input = await DisplayPromptAsync("Оплата", $"К оплате: {total:0.00} TJS. Получено:",
            initialValue: total.ToString("0.00", CultureInfo.InvariantCulture), keyboard: Keyboard.Numeric,
            accept: "Завершить", cancel: "Отмена");

        // Payment below the total is refused. For example, with a total of 46.00, "50" passes with
        // 4.00 change, while "40" shows the alert. Cancel returns null and exits silently. Blank
        // or unparsable input also shows the shortfall alert.
        if (string.IsNullOrWhiteSpace(input) || !decimal.TryParse(input.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var paid) || paid < total)
        {
            if (input is not null)
            {
                await DisplayAlert("Касса", "Сумма оплаты меньше итога. Продажа в долг доступна только на основной кассе.", "OK");
            }
            return;
        }

        // Each sale gets a new Guid and a UTC timestamp. `ToList` gives the sale its own list, so
        // clearing `cart` below leaves its lines in place.
        var sale = new MobileSaleRequest(Guid.NewGuid(), cart.ToList(), total, paid, "TJS", DateTimeOffset.UtcNow);
        var change = paid - total;

        // When the push reports failure, the sale is queued. The change is shown to the cashier
        // either way.
        if (await api.PushSaleAsync(sale))
        {
            await DisplayAlert("Продажа завершена", $"Сдача: {change:0.00} TJS", "OK");
        }
        else
        {
            SaleQueue.Enqueue(sale);
            await DisplayAlert("Продажа сохранена", $"Сдача: {change:0.00} TJS. Нет связи — чек отправится автоматически.", "OK");
        }

        // The cart is cleared on both paths. `RenderCart` then also picks up the new queue count.
        cart.Clear();
        RenderCart();
    }

    private async Task FlushQueueAsync()
    {
        // Redrawing happens only when the flush returns a positive count. Otherwise the screen is
        // left as it is.
        if (await SaleQueue.FlushAsync(api) > 0)
        {
            RenderCart();
        }
    }

    /// <summary>
    /// Maps unit codes to short Russian labels for the quantity prompt. Unknown codes are shown
    /// unchanged.
    /// </summary>
    private static string UnitLabel(string baseUnit) => baseUnit switch
    {
        "Piece" => "шт",
        "Metre" => "м",
        "Coil" => "бухта",
        "Box" => "коробка",
        "Pack" => "упаковка",
        "Litre" => "л",
        "Kilogram" => "кг",
        _ => baseUnit,
    };
}
