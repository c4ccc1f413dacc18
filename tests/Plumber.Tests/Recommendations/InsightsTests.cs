/*
 * Checks the business insight rules, the first-week data collection policy and the password
 * hasher. Inputs builds an input record in which every list is empty unless given, so each case
 * sets only the rows one rule reads. Generate is always called with 60 and 30, and the tests read
 * back each category's estimated effect and severity.
 */
using Plumber.Application.Recommendations;
using Plumber.Application.Security;

namespace Plumber.Tests.Recommendations;

public class InsightsTests
{
    /// <summary>
    /// Nulls become empty lists, and the other arguments stay fixed: a window of 30, two zeros and
    /// the TJS currency.
    /// </summary>
    private static InsightsInputs Inputs(
        IReadOnlyList<ProductAggregate>? products = null, IReadOnlyList<NearExpiryItem>? nearExpiry = null,
        IReadOnlyList<DeadStockItem>? dead = null, IReadOnlyList<CashierBasket>? baskets = null,
        IReadOnlyList<SupplierPriceDelta>? prices = null, IReadOnlyList<WeekdayRevenue>? weekdays = null,
        double openDebt = 0, IReadOnlyList<OverdueDebt>? overdue = null, IReadOnlyList<StockoutItem>? stockouts = null,
        IReadOnlyList<CategoryRevenue>? categories = null, IReadOnlyList<ReceiptCategories>? receipts = null) =>
        new(new DateOnly(2026, 6, 15), 30, 0, 0, products ?? [], nearExpiry ?? [], dead ?? [], baskets ?? [], prices ?? [],
            weekdays ?? [], openDebt, overdue ?? [], "TJS", stockouts ?? [], categories ?? [], receipts ?? []);

    [Fact]
    public void EachRuleReportsItsCategoryWithAComputedEffect()
    {
        var id = Guid.NewGuid();
        // Each list is sized to cross one rule's threshold, so every category below should produce
        // exactly one insight.
        var inputs = Inputs(
            products: [new(id, "Кран", 1000, 900, 10, 5, 450, 1, "Краны", "Латунь"), new(id, "Труба", 1000, 500, 10, 5, 250, 1, "Трубы", "PPR")],
            nearExpiry: [new(id, "Герметик", 4, 80, 1)],
            dead: [new(id, "Смеситель", 2, 640, 90), new(id, "Уголок", 1, 6, 30)],
            baskets: [new(Guid.NewGuid(), 10, 1000, "Али"), new(Guid.NewGuid(), 10, 3000, "Вали")],
            prices: [new("Кран", "Itap", 100, 110, 20), new("Труба", "Valtec", 100, 101, 50)],
            weekdays: [new(1, 1000, 5), new(2, 1000, 5), new(0, 100, 1)],
            openDebt: 1000,
            overdue: [new("ИП Демо", 650, 21)],
            stockouts: [new(id, "Труба 32", 1.5, 4, 28)],
            categories: [new("Трубы", 800), new("Краны", 200)],
            receipts: [new(Guid.NewGuid(), ["Трубы", "Фитинги"], 100), new(Guid.NewGuid(), ["Трубы", "Фитинги"], 100), new(Guid.NewGuid(), ["Трубы"], 300)]);

        // ToDictionary throws on a repeated key, so this also checks that no category is reported
        // twice.
        var impact = BusinessInsights.Generate(inputs, 60, 30).ToDictionary(i => i.Category);

        Assert.Equal(80, impact[InsightCategory.Expiry].EstimatedImpactTjs);
        Assert.Equal(InsightSeverity.Critical, impact[InsightCategory.Expiry].Severity);
        Assert.Equal(640, impact[InsightCategory.DeadStock].EstimatedImpactTjs);
        // 1.5 × 4 × 28 = 168, built from the three numbers of the one stockout row.
        Assert.Equal(1.5 * 4 * 28, impact[InsightCategory.LostSales].EstimatedImpactTjs, 6);
        Assert.Equal(650, impact[InsightCategory.Debt].EstimatedImpactTjs);
        Assert.Equal(InsightSeverity.Critical, impact[InsightCategory.Debt].Severity);
        // The baskets average 1000 / 10 = 100 and 3000 / 10 = 300; the gap of 200 over 10 receipts
        // gives 2000.
        Assert.Equal((300 - 100) * 10, impact[InsightCategory.Staff].EstimatedImpactTjs);
        Assert.Equal(600, impact[InsightCategory.Sales].EstimatedImpactTjs);
        Assert.Equal(300, impact[InsightCategory.Concentration].EstimatedImpactTjs);
        Assert.Equal(30, impact[InsightCategory.CrossSell].EstimatedImpactTjs, 6);
        // The Кран row has 1000 revenue and 900 cost, a 100 margin, and 15% of 1000 less that
        // margin gives 50.
        Assert.Equal(1000 * 0.15 - 100, impact[InsightCategory.Pricing].EstimatedImpactTjs, 6);
        // Кран's price rising from 100 to 110 over 20 units gives 200; Труба's 1-point rise is not
        // the figure expected here.
        Assert.Equal(200, impact[InsightCategory.Supplier].EstimatedImpactTjs);
        // The list's order is checked too: the first entry must be Critical.
        Assert.Equal(InsightSeverity.Critical, BusinessInsights.Generate(inputs, 60, 30)[0].Severity);
    }

    [Fact]
    public void NothingToReportGivesNoInsight()
    {
        Assert.Empty(BusinessInsights.Generate(Inputs(), 60, 30));
        // Inputs below each rule's threshold give nothing either.
        var calm = Inputs(
            dead: [new(Guid.NewGuid(), "Уголок", 1, 6, 30)],
            baskets: [new(Guid.NewGuid(), 10, 1000, "Али"), new(Guid.NewGuid(), 10, 1100, "Вали")],
            weekdays: [new(1, 1000, 5), new(2, 900, 5), new(3, 950, 5)],
            categories: [new("Трубы", 500), new("Краны", 500)]);
        Assert.Empty(BusinessInsights.Generate(calm, 60, 30));
    }

    [Fact]
    public void FirstWeekOfSalesIsACollectionPeriod()
    {
        var now = DateTimeOffset.UtcNow;
        // With no first sale, zero days are observed; that still counts as collecting and is shown
        // as day 1.
        Assert.Equal(0, DataCollectionPolicy.ObservedDays(null, now));
        Assert.True(DataCollectionPolicy.IsCollecting(0));
        Assert.Equal(1, DataCollectionPolicy.CollectionDay(0));
        // 3.5 days counts as 3 whole days, shown as day 4 of collection.
        var three = DataCollectionPolicy.ObservedDays(now.AddDays(-3.5), now);
        Assert.Equal(3, three);
        Assert.Equal(4, DataCollectionPolicy.CollectionDay(three));
        // Seven observed days end the collection period.
        Assert.False(DataCollectionPolicy.IsCollecting(DataCollectionPolicy.ObservedDays(now.AddDays(-7), now)));
    }

    [Fact]
    public void PasswordHasherAcceptsOnlyTheRightPassword()
    {
        var hash = PasswordHasher.Hash("admin123");
        Assert.True(PasswordHasher.Verify("admin123", hash));
        Assert.False(PasswordHasher.Verify("admin124", hash));
        // Hashing the same password twice gives different strings, so the hash is not a fixed
        // function of the password alone.
        Assert.NotEqual(hash, PasswordHasher.Hash("admin123"));
        // A stored value that is not in the hash format is refused rather than thrown on.
        Assert.False(PasswordHasher.Verify("admin123", "plain-text"));
    }
}
