/*
 * Checks the reorder pipeline. DemandForecast turns daily sales up to a date into velocity,
 * deviation and trend, and ReorderPlanner turns one forecast with stock and lots into a suggestion
 * with flags, urgency and priority. ReorderEngine builds suggestions from products, suppliers,
 * offers, lots and sales, and RecommendationSummary ranks suggestions together with insights. The
 * helpers build forecasts and planner inputs directly, so each planner case varies a single input.
 */
using Plumber.Application.Recommendations;
using Plumber.Domain;
using Plumber.Domain.Inventory;
using static Plumber.Tests.Fixtures;

namespace Plumber.Tests.Recommendations;

public class ReorderTests
{
    /// <summary>
    /// A fixed date keeps every day offset in these tests independent of the clock.
    /// </summary>
    private static readonly DateOnly AsOf = new(2026, 6, 15);

    /// <summary>
    /// Gives one point per day ending at AsOf: i = 0 is days − 1 days before it and i = days − 1 is
    /// AsOf itself.
    /// </summary>
    private static IReadOnlyList<DailySalesPoint> Daily(int days, Func<int, double> qty) =>
        Enumerable.Range(0, days).Select(i => new DailySalesPoint(AsOf.AddDays(i - days + 1), qty(i))).ToList();

    /// <summary>
    /// Zero deviation and a flat trend by default, with 60 observed days and a sale on AsOf.
    /// </summary>
    private static DemandForecastResult Forecast(double velocity, int observed = 60, int? sinceLast = 0) =>
        new(velocity, 0, null, observed, sinceLast, TrendDirection.Flat);

    /// <summary>
    /// Each call gets a new product id and empty lots unless lots are given, and the planner
    /// settings after them stay fixed.
    /// </summary>
    private static ReorderInput Input(DemandForecastResult forecast, double stock, IReadOnlyList<ReorderLotView>? lots = null) =>
        new(Guid.NewGuid(), "Кран", null, null, forecast, stock, lots ?? [], 0, 3, 1, 2.0, 1);

    [Fact]
    public void EngineBuildsASuggestionFromProductsLotsAndSales()
    {
        var product = Pipe();
        var lots = new[]
        {
            new InventoryLot(Guid.NewGuid(), StoreId, product.Id, 10m, Money.Somoni(2m), DateTimeOffset.UtcNow),
            new InventoryLot(Guid.NewGuid(), StoreId, product.Id, 20m, Money.Somoni(5m), DateTimeOffset.UtcNow),
        };
        // Thirty days at 4 a day give a velocity of 4 and no deviation.
        var sales = new Dictionary<Guid, IReadOnlyList<DailySalesPoint>> { [product.Id] = Daily(30, _ => 4) };

        // v 4, L 3, H 14, stock 30: 12 + 2.4 safety + 56 − 30 = 40.4, so 41 units, at the lots'
        // average cost (20 + 100) / 30 = 4.
        var s = Assert.Single(ReorderEngine.Build([product], [], [], lots, sales, ReorderPolicy.Default, AsOf));
        Assert.Equal(41, s.SuggestedQtyBase);
        Assert.Equal(41, s.SuggestedQtyPacks);
        Assert.Equal(4, s.UnitPrice);
        // 41 × 4 = 164.
        Assert.Equal(164, s.EstimatedCost);
        // 30 in stock at 4 a day lasts 30 / 4 = 7.5 days.
        Assert.Equal(7.5, s.DaysLeft);
        Assert.Empty(s.Flags);
        Assert.Equal(ReorderPriority.Medium, s.Priority);
        Assert.Equal(product.NameRu, s.Name);

        // The cheapest active supplier offer sets the price; inactive offers are ignored.
        var supplier = new Supplier(Guid.NewGuid(), "Valtec TJ");
        var offers = new[]
        {
            new SupplierCatalogItem(Guid.NewGuid(), supplier.Id, product.Id, Money.Somoni(3m), true),
            new SupplierCatalogItem(Guid.NewGuid(), supplier.Id, product.Id, Money.Somoni(1m), false),
        };
        var withOffer = Assert.Single(ReorderEngine.Build([product], [supplier], offers, lots, sales, ReorderPolicy.Default, AsOf));
        // 41 units at the active offer's price of 3 give 123.
        Assert.Equal(123, withOffer.EstimatedCost);
        Assert.Equal("Valtec TJ", withOffer.SupplierName);

        // No stock and no sales: no suggestion at all.
        Assert.Empty(ReorderEngine.Build([Pipe()], [], [], [], sales, ReorderPolicy.Default, AsOf));
    }

    [Fact]
    public void PlannerFlagsDeadNearExpiryCappedAndImminentStockout()
    {
        // Seventy days without a sale against 60 observed days makes the item dead, so nothing is
        // ordered.
        var dead = ReorderPlanner.Plan(Input(Forecast(0, observed: 60, sinceLast: 70), 50), ReorderPolicy.Default, AsOf);
        Assert.Equal([ReorderFlag.Dead], dead.Flags);
        Assert.Equal(0, dead.SuggestedQtyPacks);
        Assert.Equal(10, dead.UrgencyScore);
        Assert.StartsWith("Неликвид", dead.ReasonText[0]);

        // The whole stock of 5 sits in a lot expiring five days after AsOf, which raises
        // NearExpiry with urgency 15.
        var near = ReorderPlanner.Plan(Input(Forecast(0), 5, [new ReorderLotView(AsOf.AddDays(5), 5)]), ReorderPolicy.Default, AsOf);
        Assert.Equal([ReorderFlag.NearExpiry], near.Flags);
        Assert.Equal(15, near.UrgencyScore);

        // A deviation of 2 gives 1.65 × 2 × √3 ≈ 5.7 of safety stock: 12 + 5.7 + 56 − 30, so 44.
        var variable = ReorderPlanner.Plan(Input(new(4, 2, null, 60, 0, TrendDirection.Flat), 30), ReorderPolicy.Default, AsOf);
        Assert.Equal(44, variable.SuggestedQtyBase);

        // Shelf life 10 days: 4 × 10 − 30 = 10 instead of 40.4.
        var capped = ReorderPlanner.Plan(Input(Forecast(4), 30), ReorderPolicy.Default with { DefaultShelfLifeDays = 10 }, AsOf);
        Assert.Equal(10, capped.SuggestedQtyBase);
        Assert.Contains(ReorderFlag.ExpiryCapped, capped.Flags);

        // 8 units at 4 a day last two days, which the planner treats as an imminent stockout with
        // Critical priority.
        var imminent = ReorderPlanner.Plan(Input(Forecast(4), 8), ReorderPolicy.Default, AsOf);
        Assert.Equal(ReorderFlag.StockoutImminent, imminent.Flags[0]);
        Assert.Equal(ReorderPriority.Critical, imminent.Priority);

        // No sale ever (a null days-since-last) and no stock give a zero order with Low priority.
        var noSales = ReorderPlanner.Plan(Input(Forecast(0, sinceLast: null), 0), ReorderPolicy.Default, AsOf);
        Assert.Equal(0, noSales.SuggestedQtyBase);
        Assert.Equal(["Нет продаж за период — заказ не требуется"], noSales.ReasonText);
        Assert.Equal(ReorderPriority.Low, noSales.Priority);
    }

    [Fact]
    public void ForecastComesFromTheHistoryUpToAsOf()
    {
        // An empty history gives zero velocity and no last-sale day.
        var empty = DemandForecast.Compute([], AsOf);
        Assert.Equal(0, empty.DailyVelocityBase);
        Assert.Null(empty.DaysSinceLastSale);

        // Three days 6, 0, 3: mean 3, deviation √6; a point after asOf is left out.
        var shortHistory = DemandForecast.Compute(
            [new(AsOf.AddDays(-2), 6), new(AsOf, 3), new(AsOf.AddDays(1), 100)], AsOf);
        Assert.Equal(3, shortHistory.DailyVelocityBase);
        Assert.Equal(Math.Sqrt(6), shortHistory.StdDevDaily, 6);
        // The span is counted inclusively from the first point to AsOf, so the gap day still
        // counts.
        Assert.Equal(3, shortHistory.ObservedDays);
        Assert.Equal(0, shortHistory.DaysSinceLastSale);
        Assert.Equal(TrendDirection.Flat, shortHistory.Trend);

        // Ten days at 1 then ten at 5: the later half is higher, so the trend is Up, and the mean
        // is 60 / 20 = 3.
        var rising = DemandForecast.Compute(Daily(20, i => i < 10 ? 1 : 5), AsOf);
        Assert.Equal(TrendDirection.Up, rising.Trend);
        Assert.Equal(3, rising.DailyVelocityBase);
        Assert.Equal(TrendDirection.Down, DemandForecast.Compute(Daily(20, i => i < 10 ? 5 : 1), AsOf).Trend);
        // Twenty days of history give no monthly seasonal factors.
        Assert.Null(rising.SeasonalMonthlyFactors);
    }

    [Fact]
    public void SummaryCollapsesReordersIntoOneActionAndRanksByImpact()
    {
        // urgent has two days of cover and is Critical; calm has 30 units and 7.5 days of cover.
        var urgent = ReorderPlanner.Plan(Input(Forecast(4), 8), ReorderPolicy.Default, AsOf);
        var calm = ReorderPlanner.Plan(Input(Forecast(4), 30), ReorderPolicy.Default, AsOf);
        var insight = new InsightRecommendation(InsightCategory.Debt, InsightSeverity.Warning, "Долги", "…", 1000);

        // The two reorders fold into one action, and the Warning insight with an effect of 1000 is
        // ranked ahead of it with High priority.
        var summary = RecommendationSummary.Build([urgent, calm], [insight]);
        Assert.Equal(2, summary.TotalItemsToReorder);
        Assert.Equal(urgent.EstimatedCost + calm.EstimatedCost, summary.TotalOrderCost);
        Assert.Equal(1000, summary.TotalOpportunityTjs);
        Assert.Equal(2, summary.TopActions.Count);
        Assert.Equal(SummaryActionKind.Insight, summary.TopActions[0].Kind);
        Assert.Equal(ReorderPriority.High, summary.TopActions[0].Priority);
        // The title counts only the urgent reorder, so it says 1 even though two items are to be
        // reordered.
        Assert.Equal("Срочно пополните 1 товаров", summary.TopActions[1].Title);

        // No suggestions and no insights give no actions.
        Assert.Empty(RecommendationSummary.Build([], []).TopActions);
    }
}
