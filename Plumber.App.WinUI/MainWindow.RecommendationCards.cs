/*
 * Builds the inputs for the business-insight rules from the store's products, lots, sales and
 * debts, and renders recommendation results as cards. BuildInsightsInputs reduces the sales window
 * per product to revenue, estimated cost, stock on hand and days since the last sale, picks out
 * dead stock and stockouts, and adds near-expiry lots, cashier baskets, weekday revenue,
 * per-receipt categories and overdue debts. It reads the store directly and through UnitCostFor
 * and ProductName. The three static builders turn a summary, a reorder suggestion and an insight
 * into Ui cards, colouring titles by priority or severity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Plumber.Domain;
using Plumber.Domain.Inventory;
using Plumber.Domain.Finance;
using Plumber.Domain.Sales;
using Plumber.Domain.Security;
using Plumber.Infrastructure.Sqlite;
using Plumber.Application.Recommendations;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// history is used only to find each product's last sale; every total comes from window. asOf
    /// is the date for expiry checks, nowUtc the instant that day counts are measured from.
    /// </summary>
    private InsightsInputs BuildInsightsInputs(DateOnly asOf, DateTimeOffset nowUtc,
        IReadOnlyList<Product> products, IReadOnlyList<InventoryLot> lots,
        IReadOnlyList<SaleTransaction> history, IReadOnlyList<SaleTransaction> window)
    {
        // On-hand stock sums every lot's quantity as it stands, while UnitCostFor counts only lots
        // above zero.
        var lotsByProduct = lots.GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Only Sale-kind lines count as a sale. A product with no such line anywhere in history
        // has no entry here and is treated below as never sold.
        var lastSaleByProduct = history
            .SelectMany(s => s.Lines.Where(l => l.Kind == SaleLineKind.Sale)
                .Select(l => (l.ProductId, s.CompletedAtUtc)))
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Max(x => x.CompletedAtUtc));

        var aggregates = new List<ProductAggregate>();
        var dead = new List<DeadStockItem>();
        var stockouts = new List<StockoutItem>();
        foreach (var product in products)
        {
            // Each product scans every receipt in the window, so the work grows with products
            // times receipt lines.
            var productLines = window
                .SelectMany(s => s.Lines.Where(l => l.ProductId == product.Id && l.Kind == SaleLineKind.Sale))
                .ToList();
            var unitsSold = productLines.Sum(l => (double)l.QuantityBase);
            var revenue = productLines.Sum(l => (double)l.LineTotal.Amount);
            // Cost of goods is estimated as units sold times the current average lot cost, not the
            // cost of the lots actually sold: 10 units at an average of 3.5 give 35.
            var unitCost = UnitCostFor(product.Id);
            var onHand = lotsByProduct.TryGetValue(product.Id, out var productLots)
                ? productLots.Sum(l => (double)l.QuantityBase)
                : 0.0;
            // Days are truncated toward zero, so 2.9 days counts as 2. A never-sold product gets
            // int.MaxValue, stored as 9999 in the aggregate, and that value keeps it out of both
            // the dead-stock and the stockout lists.
            var daysSince = lastSaleByProduct.TryGetValue(product.Id, out var last)
                ? (int)(nowUtc - last).TotalDays
                : int.MaxValue;
            aggregates.Add(new ProductAggregate(product.Id, product.NameRu, revenue, unitsSold * unitCost,
                unitsSold, onHand, onHand * unitCost, daysSince == int.MaxValue ? 9999 : daysSince,
                product.Category, MaterialName(product.Material)));
            // Dead stock means units still on hand and no stock sale for the policy's dead-stock days or more.
            if (onHand > 0 && daysSince != int.MaxValue && daysSince >= ReorderPolicy.Default.DeadStockDays)
                dead.Add(new DeadStockItem(product.Id, product.NameRu, onHand, onHand * unitCost, daysSince));
            // A stockout needs nothing on hand and sales inside the window. Velocity spreads the
            // window's units over its days, e.g. 30 units over 30 days is 1 a day; days out of
            // stock are capped at RecoOverdueDebtDays.
            if (onHand <= 0 && unitsSold > 0 && daysSince != int.MaxValue)
            {
                var velocityPerDay = unitsSold / RecoInsightsWindowDays;
                stockouts.Add(new StockoutItem(product.Id, product.NameRu, velocityPerDay,
                    Math.Min(daysSince, RecoOverdueDebtDays), (double)product.BasePrice.Amount));
            }
        }

        // Lots with stock that expire between asOf and seven days later, both ends included;
        // DaysLeft is the calendar-day difference, 0 for a lot expiring on asOf. Value uses the
        // product's average lot cost.
        var nearExpiry = lots
            .Where(l => l.ExpirationDate is { } exp && exp >= asOf && exp <= asOf.AddDays(7) && l.QuantityBase > 0)
            .Select(l => new NearExpiryItem(l.ProductId, ProductName(l.ProductId), (double)l.QuantityBase,
                (double)l.QuantityBase * UnitCostFor(l.ProductId), l.ExpirationDate!.Value.DayNumber - asOf.DayNumber))
            .ToList();

        // A cashier not among the listed users is shown by the id's text.
        var users = store.ListUsers().ToDictionary(u => u.Id, u => u.DisplayName);
        var cashierBaskets = window.GroupBy(s => s.CashierId)
            .Select(g => new CashierBasket(g.Key, g.Count(), g.Sum(s => (double)s.Total.Amount),
                users.TryGetValue(g.Key, out var n) ? n : g.Key.ToString()))
            .ToList();

        // The weekday comes from local time, cast to its DayOfWeek number with Sunday as 0.
        // Weekdays without sales are left out rather than given zero.
        var weekdayRevenue = window.GroupBy(s => (int)s.CompletedAtUtc.ToLocalTime().DayOfWeek)
            .Select(g => new WeekdayRevenue(g.Key, g.Sum(s => (double)s.Total.Amount), g.Count()))
            .ToList();

        // Products without a category, and lines whose product is not in the list, both fall under
        // "Прочее". Each receipt lists each category once.
        var categoriesByProduct = products.ToDictionary(p => p.Id, p => p.Category ?? "Прочее");
        var receiptCategories = window.Select(s => new ReceiptCategories(
                s.Id, s.Lines.Select(l => categoriesByProduct.TryGetValue(l.ProductId, out var c) ? c : "Прочее").Distinct().ToList(),
                (double)s.Total.Amount))
            .ToList();
        // A receipt's total is split evenly across its categories: a 90 TJS receipt with three
        // categories adds 30 to each.
        var categoryRevenue = receiptCategories
            .SelectMany(r => r.Categories.Select(c => (c, r.Total / Math.Max(1, r.Categories.Count))))
            .GroupBy(x => x.c)
            .Select(g => new CategoryRevenue(g.Key, g.Sum(x => x.Item2)))
            .ToList();

        // Overdue means an open debt created at least RecoOverdueDebtDays ago; the open-debt total
        // passed on covers all open debts, overdue or not.
        var debts = store.ListCustomerDebts(openOnly: true);
        var overdue = debts.Where(d => d.CreatedAtUtc <= nowUtc.AddDays(-RecoOverdueDebtDays))
            .Select(d => new OverdueDebt(d.DebtorName, (double)d.RemainingAmount.Amount,
                Math.Max(0, (int)(nowUtc - d.CreatedAtUtc).TotalDays)))
            .ToList();

        // Revenue is the sum of receipt totals and cost the sum of per-product estimates. Supplier
        // price deltas are passed empty, so the supplier rule has nothing to report for these
        // inputs.
        return new InsightsInputs(
            asOf, RecoInsightsWindowDays,
            window.Sum(s => (double)s.Total.Amount),
            aggregates.Sum(a => a.Cogs),
            aggregates,
            nearExpiry,
            dead,
            cashierBaskets,
            Array.Empty<SupplierPriceDelta>(),
            weekdayRevenue,
            debts.Sum(d => (double)d.RemainingAmount.Amount),
            overdue,
            Money.DefaultCurrency,
            stockouts,
            categoryRevenue,
            receiptCategories);
    }

    // ---------------- Рекомендации: сводка и виджет совета ----------------

    private static Border BuildRecoSummaryCard(RecommendationSummaryResult summary)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Ui.H2("Главное сейчас"));
        panel.Children.Add(Ui.Muted(
            $"К заказу: {summary.TotalItemsToReorder} поз. на {summary.TotalOrderCost:0} TJS · потенциал советов: {summary.TotalOpportunityTjs:0} TJS",
            13));
        // At most three top actions are shown, in the order the summary gives them; an empty list
        // shows the all-clear line instead.
        foreach (var action in summary.TopActions.Take(3))
        {
            var row = new StackPanel { Spacing = 2 };
            var title = Ui.Body(action.Title, true);
            title.Foreground = Ui.Brush(action.Priority switch
            {
                ReorderPriority.Critical => Ui.Danger,
                ReorderPriority.High => Ui.Accent,
                _ => Ui.TextPrimary,
            });
            row.Children.Add(title);
            row.Children.Add(Ui.Muted(action.Detail, 12));
            panel.Children.Add(row);
        }
        if (summary.TopActions.Count == 0)
            panel.Children.Add(Ui.Muted("Все показатели в норме.", 13));
        return Ui.Card(panel, 20);
    }

    /// <summary>
    /// Name and reasons take the stretching left column, quantity and cost the right one.
    /// </summary>
    private static Border BuildReorderRow(ReorderSuggestion s)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        var name = Ui.Body(s.Name, true);
        if (s.Priority == ReorderPriority.Critical) name.Foreground = Ui.Brush(Ui.Danger);
        left.Children.Add(name);
        left.Children.Add(Ui.Muted(string.Join(" · ", s.ReasonText), 12));
        Grid.SetColumn(left, 0);
        row.Children.Add(left);

        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // No positive quantity shows a dash and no positive cost an empty line. "0.#" prints 2.5
        // as "+2.5" and 3 as "+3".
        right.Children.Add(Ui.Body(s.SuggestedQtyBase > 0 ? $"+{s.SuggestedQtyBase:0.#}" : "—", true));
        right.Children.Add(Ui.Muted(s.EstimatedCost > 0 ? $"{s.EstimatedCost:0} TJS" : string.Empty, 11));
        Grid.SetColumn(right, 1);
        row.Children.Add(right);

        return Ui.Card(row, 14);
    }

    private static Border BuildInsightCard(InsightRecommendation insight)
    {
        var panel = new StackPanel { Spacing = 4 };
        var title = Ui.Body(insight.Title, true);
        title.Foreground = Ui.Brush(insight.Severity switch
        {
            InsightSeverity.Critical => Ui.Danger,
            InsightSeverity.Warning => Ui.Accent,
            _ => Ui.TextPrimary,
        });
        panel.Children.Add(title);
        panel.Children.Add(Ui.Muted(insight.Detail, 12));
        // The green impact line appears only for a positive estimate, rounded to whole somoni.
        if (insight.EstimatedImpactTjs > 0)
        {
            var impact = Ui.Muted($"≈ {insight.EstimatedImpactTjs:0} TJS", 12);
            impact.Foreground = Ui.Brush(Ui.Success);
            panel.Children.Add(impact);
        }
        return Ui.Card(panel, 14);
    }
}
