/*
 * Builds two pages of the main window: a searchable product catalog and a
 * purchasing‑recommendations page. BuildProductsView creates the header, the search box and the
 * list panel, and stores the box and panel in the fields productSearchBox and productListPanel.
 * RefreshProductList reads those fields and rebuilds every row from store.ListProducts() on each
 * call. BuildRecommendationsView loads products, lots and recent sales. While DataCollectionPolicy
 * reports that data is still being collected, it shows a notice; otherwise it turns sales into
 * daily series and feeds ReorderEngine and BusinessInsights. It then renders a summary, reorder
 * rows and insight cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Plumber.Application.Recommendations;
using Plumber.Domain;
using Plumber.Domain.Inventory;
using Plumber.Domain.Sales;
using Plumber.Domain.Security;
using Plumber.Infrastructure.Http;
using Plumber.Infrastructure.Sqlite;
using System.IO;
using System.Text.Json;
using WinRT.Interop;
using Windows.Graphics;
using Windows.Graphics.Printing;
using Windows.System;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow : Window
{
    private UIElement BuildProductsView()
    {
        var stack = new StackPanel { Spacing = 12 };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = Ui.H1("Товары");
        Grid.SetColumn(title, 0);
        header.Children.Add(title);
        // Users who are not signed in or lack ManageInventory get no add button; rows get no edit
        // button under the same check.
        if (currentUser != null && RolePolicy.Can(currentUser.Role, Permission.ManageInventory))
        {
            var add = Ui.PrimaryButton("Добавить товар", async (_, _) => await EditProductAsync(null));
            add.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(add, 1);
            header.Children.Add(add);
        }
        stack.Children.Add(header);

        // The field must be assigned before RefreshProductList runs at the end of this method,
        // since the refresh reads the query from it; each keystroke rebuilds the whole list.
        productSearchBox = new TextBox { PlaceholderText = "Поиск", CornerRadius = new CornerRadius(10) };
        productSearchBox.TextChanged += (_, _) => RefreshProductList();
        stack.Children.Add(productSearchBox);

        productListPanel = new StackPanel { Spacing = 8 };
        stack.Children.Add(new ScrollViewer { Content = productListPanel, MaxHeight = 640 });
        RefreshProductList();
        return stack;
    }

    private void RefreshProductList()
    {
        // Returns without doing anything when the products view has not been built yet, because
        // there is no panel to fill.
        if (productListPanel == null)
        {
            return;
        }
        productListPanel.Children.Clear();
        // A missing box or a whitespace‑only entry becomes an empty query, which matches every
        // product and selects the "catalog empty" message below rather than "nothing found".
        var query = productSearchBox?.Text.Trim() ?? string.Empty;
        // Case‑insensitive substring match on either the Russian name or the SKU; for example, the
        // query "ppr" matches SKU "PPR-20".
        var products = store.ListProducts().Where(p =>
                query.Length == 0
                || p.NameRu.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.Sku.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (products.Count == 0)
        {
            productListPanel.Children.Add(Ui.Muted(query.Length == 0 ? "Каталог пуст." : "Ничего не найдено."));
            return;
        }
        foreach (var product in products)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            info.Children.Add(Ui.Body(product.NameRu, semibold: true));
            // Blank or null parts are dropped so no stray separators appear; for example, SKU
            // "A1", empty size, material Ppr and no manufacturer or rating give "A1 · PPR".
            // Material Unspecified still contributes "—", because that text is not blank.
            var sub = string.Join(" · ", new[] { product.Sku, product.Size, MaterialName(product.Material), product.Manufacturer, product.Rating ?? string.Empty }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            info.Children.Add(Ui.Muted(sub, 12));
            Grid.SetColumn(info, 0);
            row.Children.Add(info);

            var price = Ui.Body(Ui.Tjs(product.BasePrice.Amount), semibold: true);
            price.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(price, 1);
            row.Children.Add(price);

            if (currentUser != null && RolePolicy.Can(currentUser.Role, Permission.ManageInventory))
            {
                // The lambda captures this iteration's product (foreach gives a fresh variable
                // each pass), so each button opens the editor for its own row.
                var edit = Ui.SecondaryButton("Изменить", async (_, _) => await EditProductAsync(product));
                Grid.SetColumn(edit, 2);
                row.Children.Add(edit);
            }

            productListPanel.Children.Add(Ui.Card(row, padding: 14));
        }
    }

    /// <summary>
    /// Values not listed fall back to the enum member's name instead of throwing.
    /// </summary>
    internal static string UnitName(UnitKind kind) => kind switch
    {
        UnitKind.Piece => "шт",
        UnitKind.Metre => "метр",
        UnitKind.Coil => "бухта",
        UnitKind.Box => "коробка",
        UnitKind.Pack => "упаковка",
        UnitKind.Litre => "литр",
        UnitKind.Kilogram => "кг",
        _ => kind.ToString()
    };

    /// <summary>
    /// Unspecified maps to a dash; unlisted values fall back to the enum member's name.
    /// </summary>
    internal static string MaterialName(Plumber.Domain.Material material) => material switch
    {
        Plumber.Domain.Material.Unspecified => "—",
        Plumber.Domain.Material.Ppr => "PPR",
        Plumber.Domain.Material.Pvc => "ПВХ",
        Plumber.Domain.Material.Pex => "PEX",
        Plumber.Domain.Material.Polyethylene => "ПНД",
        Plumber.Domain.Material.Copper => "Медь",
        Plumber.Domain.Material.Brass => "Латунь",
        Plumber.Domain.Material.Steel => "Сталь",
        Plumber.Domain.Material.StainlessSteel => "Нержавейка",
        Plumber.Domain.Material.CastIron => "Чугун",
        Plumber.Domain.Material.Ceramic => "Керамика",
        Plumber.Domain.Material.Rubber => "Резина",
        Plumber.Domain.Material.Other => "Другое",
        _ => material.ToString()
    };
    private UIElement BuildRecommendationsView()
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Ui.H1("Рекомендации"));

        try
        {
            // One timestamp anchors both sales windows and the as‑of date, so the reorder and
            // insight periods end at the same instant; asOf is the UTC calendar date, not the
            // local one.
            var nowUtc = DateTimeOffset.UtcNow;
            var asOf = DateOnly.FromDateTime(nowUtc.UtcDateTime);
            var products = store.ListProducts();
            // Supplier and catalog data are passed to the engine as empty lists.
            IReadOnlyList<Supplier> suppliers = Array.Empty<Supplier>();
            IReadOnlyList<SupplierCatalogItem> catalog = Array.Empty<SupplierCatalogItem>();
            var lots = store.ListLots();
            var recentSales = store.ListSales(nowUtc.AddDays(-RecoReorderWindowDays), nowUtc);
            // Null when the window holds no sales; ObservedDays receives that null.
            DateTimeOffset? earliestSale = recentSales.Count > 0
                ? recentSales.Min(s => s.CompletedAtUtc)
                : null;
            var observedDays = DataCollectionPolicy.ObservedDays(earliestSale, nowUtc);
            // While still collecting, the page shows only this notice and returns before any
            // engine or insight work.
            if (DataCollectionPolicy.IsCollecting(observedDays))
            {
                var collectBox = new StackPanel { Spacing = 6 };
                collectBox.Children.Add(Ui.H2("Собираем данные"));
                collectBox.Children.Add(
                    Ui.Muted(
                        $"День {DataCollectionPolicy.CollectionDay(observedDays)} из {DataCollectionPolicy.CollectionDays}. " +
                        "ИИ-советник начнёт давать рекомендации, когда накопится неделя продаж — пока просто работайте как обычно."));
                stack.Children.Add(Ui.Card(collectBox, 20));
                return stack;
            }
            var daily = new Dictionary<Guid, IReadOnlyList<DailySalesPoint>>();
            // Flattens only lines of kind Sale into (product, UTC day, base‑unit quantity) and
            // groups them per product, then per day with quantities summed. For example, two sales
            // of product X on the same UTC day with 3 and 2 units become one point (day, 5).
            foreach (var grp in recentSales.SelectMany(s => s.Lines.Where(l => l.Kind == SaleLineKind.Sale)
                         .Select(l => (l.ProductId, Day: DateOnly.FromDateTime(s.CompletedAtUtc.UtcDateTime), Q: (double)l.QuantityBase))).GroupBy(x => x.ProductId))
            {
                daily[grp.Key] = grp.GroupBy(x => x.Day).Select(g => new DailySalesPoint(g.Key, g.Sum(x => x.Q))).ToList();
            }
            // Keeps suggestions that either need packs or carry flags, most urgent first.
            var suggestions = ReorderEngine.Build(products, suppliers, catalog, lots, daily, ReorderPolicy.Default, asOf)
                .Where(s => s.SuggestedQtyPacks > 0 || s.Flags.Count > 0)
                .OrderByDescending(s => s.UrgencyScore)
                .ToList();
            // Insights use a subset of the sales already loaded, so their window can be no wider
            // than RecoReorderWindowDays.
            var recentSalesForInsights = recentSales.Where(s => s.CompletedAtUtc >= nowUtc.AddDays(-RecoInsightsWindowDays)).ToList();
            var insights = BusinessInsights.Generate(BuildInsightsInputs(asOf, nowUtc, products, lots, recentSales, recentSalesForInsights), ReorderPolicy.Default.DeadStockDays, RecoInsightsWindowDays);
            var summary = RecommendationSummary.Build(suggestions, insights, Money.DefaultCurrency);

            // Plain-language summary sentence (always shown).
            stack.Children.Add(BuildRecoSummaryCard(summary));

            if (suggestions.Count > 0)
            {
                // The position count includes only suggestions with packs to order, while the
                // total cost sums every kept suggestion, including flag‑only ones; the list below
                // shows at most the first 20.
                stack.Children.Add(Ui.H2($"Заказ · {suggestions.Count(s => s.SuggestedQtyPacks > 0)} позиций на {Ui.Tjs((decimal)suggestions.Sum(s => s.EstimatedCost))}"));
                var list = new StackPanel { Spacing = 8 };
                foreach (var s in suggestions.Take(20))
                {
                    list.Children.Add(BuildReorderRow(s));
                }
                stack.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320 });
            }

            stack.Children.Add(Ui.H2("Советы"));
            if (insights.Count == 0)
            {
                stack.Children.Add(Ui.Muted("Пока замечаний нет — продолжайте в том же духе."));
            }
            else
            {
                var insList = new StackPanel { Spacing = 8 };
                foreach (var rec in insights)
                {
                    insList.Children.Add(BuildInsightCard(rec));
                }
                stack.Children.Add(new ScrollViewer { Content = insList, MaxHeight = 340 });
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            stack.Children.Add(Ui.Card(Ui.Muted("Не удалось рассчитать рекомендации: " + ex.Message), 20));
        }
        return stack;
    }

}
