/*
 * Produces one ReorderSuggestion per product that has stock or sales history. Positive-quantity
 * lots and active supplier offers are grouped by product first. Each product then gets a demand
 * forecast from its daily sales and a unit price. The price comes from its chosen offer or,
 * failing that, its lots' weighted average cost. ReorderPlanner.Plan turns that input, the policy
 * and the date into the suggestion.
 */
using Plumber.Domain.Inventory;

namespace Plumber.Application.Recommendations;

public static class ReorderEngine
{
    /// <summary>
    /// Строит рекомендации по закупкам для всех товаров на заданную дату.
    /// Входные данные: справочник товаров/поставщиков/остатков + спрос из накопленных продаж.
    /// Цена — из самого дешёвого активного предложения поставщика (если есть); иначе взвешенная по партиям средняя стоимость.
    /// </summary>
    public static IReadOnlyList<ReorderSuggestion> Build(
        IReadOnlyList<Product> products,
        IReadOnlyList<Supplier> suppliers,
        IReadOnlyList<SupplierCatalogItem> supplierItems,
        IReadOnlyList<InventoryLot> lots,
        IReadOnlyDictionary<Guid, IReadOnlyList<DailySalesPoint>> salesByProduct,
        ReorderPolicy policy,
        DateOnly asOf,
        string? baseCurrency = null)
    {
        // A null policy falls back to the default one, and a blank currency falls back to "TJS".
        policy ??= ReorderPolicy.Default;
        baseCurrency = string.IsNullOrWhiteSpace(baseCurrency) ? "TJS" : baseCurrency;

        // Duplicate supplier Ids make ToDictionary throw.
        var supplierNames = suppliers.ToDictionary(s => s.Id, s => s.Name);
        // Lots with zero or negative quantity are dropped here, so they add nothing to stock on
        // hand, expiration views or average cost.
        var lotsByProduct = lots
            .Where(l => l.QuantityBase > 0)
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<InventoryLot>)g.ToList());
        // Only active offers are grouped, and every group has at least one item, so
        // PickCheapestSupplier always has an offer to return.
        var bestOffer = supplierItems
            .Where(i => i.IsActive)
            .GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => PickCheapestSupplier(g, baseCurrency));
        var result = new List<ReorderSuggestion>();

        foreach (var product in products)
        {
            var productLots = lotsByProduct.TryGetValue(product.Id, out var pl) ? pl : Array.Empty<InventoryLot>();
            var onHand = productLots.Sum(l => (double)l.QuantityBase);
            var sales = salesByProduct.TryGetValue(product.Id, out var s) ? s : Array.Empty<DailySalesPoint>();
            // Products with nothing on hand and no sales history produce no suggestion at all.
            if (onHand <= 0 && sales.Count == 0)
                continue;

            var forecast = DemandForecast.Compute(sales, asOf);

            // The offer stays null when the product has no active offer; supplier fields are then
            // null and the price comes from the lots.
            bestOffer.TryGetValue(product.Id, out var offer);

            // Сроки годности — только по партиям на остатке; лид-тайм — из политики.
            var input = new ReorderInput(
                ProductId: product.Id,
                ProductName: product.NameRu,
                SupplierId: offer?.SupplierId,
                SupplierName: offer is null ? null : supplierNames.TryGetValue(offer.SupplierId, out var sn) ? sn : null,
                Forecast: forecast,
                CurrentStockBase: onHand,
                Lots: productLots
                    .Select(l => new ReorderLotView(l.ExpirationDate ?? DateOnly.MaxValue, (double)l.QuantityBase))
                    .ToList(),
                PackSizeBase: 0,
                LeadTimeDays: policy.DefaultLeadTimeDays,
                BaseUomId: 1,
                UnitPrice: offer is not null ? (double)offer.PurchasePrice.Amount : WeightedAverageCost(productLots),
                MinOrderQty: 1);

            // Suggestions come out in the order of the products list, one for each product not
            // skipped.
            result.Add(ReorderPlanner.Plan(input, policy, asOf));
        }

        return result;
    }

    /// <summary>
    /// Example: lots of 10 at 5 and 30 at 7 give (50 + 210) / 40 = 6.5; with no quantity it returns
    /// 0 instead of dividing by zero.
    /// </summary>
    private static double WeightedAverageCost(IReadOnlyList<InventoryLot> lots)
    {
        var qty = lots.Sum(l => (double)l.QuantityBase);
        if (qty <= 0) return 0;
        return lots.Sum(l => (double)l.QuantityBase * (double)l.UnitCost.Amount) / qty;
    }

    /// <summary>
    /// Offers in the base currency win. Otherwise the alphabetically first currency, ignoring case,
    /// is used, so USD and EUR offers give EUR. Amounts are compared only within that currency, and
    /// equal prices are broken by the lower Id.
    /// </summary>
    private static SupplierCatalogItem PickCheapestSupplier(
        IEnumerable<SupplierCatalogItem> offers, string baseCurrency)
    {
        var list = offers as IReadOnlyList<SupplierCatalogItem> ?? offers.ToList();
        var currency = list.Any(i => string.Equals(i.PurchasePrice.Currency, baseCurrency, StringComparison.OrdinalIgnoreCase))
            ? baseCurrency
            : list.Select(i => i.PurchasePrice.Currency).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).First();
        return list
            .Where(i => string.Equals(i.PurchasePrice.Currency, currency, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.PurchasePrice.Amount)
            .ThenBy(i => i.Id)
            .First();
    }
}
