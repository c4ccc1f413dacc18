/*
 * Generate runs each rule in turn on the prepared InsightsInputs, adds at most one insight per
 * rule, then sorts by severity and estimated impact, both descending; the sort is stable, so the
 * rule order breaks any remaining ties. deadStockDays filters the dead-stock list again, and
 * windowDays only appears in the weekday text. Names, DayName and Money format the text: up to
 * three names, Russian weekday names and amounts rounded to whole units with the currency code.
 */
using System.Globalization;

namespace Plumber.Application.Recommendations;

/// <summary>
/// Turns the shop's figures into advice, one rule per InsightCategory; a rule with nothing to
/// report adds nothing. Each insight carries an estimated effect in the inputs' currency.
/// </summary>
public static class BusinessInsights
{
    /// <summary>
    /// A soonest expiry of this many days or fewer makes the expiry insight critical.
    /// </summary>
    private const int CriticalExpiryDays = 2;
    /// <summary>
    /// Margin as a fraction of revenue: 0.15 is 15%.
    /// </summary>
    private const double TargetMargin = 0.15;
    /// <summary>
    /// Below 70% of the reference (the best basket, the mean weekday) counts as weak.
    /// </summary>
    private const double WeakShare = 0.7;
    /// <summary>
    /// The top category must earn more than half of all category revenue.
    /// </summary>
    private const double ConcentrationShare = 0.5;
    /// <summary>
    /// Assumes 10% of the receipts that have one category of the pair would add the other.
    /// </summary>
    private const double CrossSellUptake = 0.1;
    /// <summary>
    /// A supplier rise of 5% or more is reported.
    /// </summary>
    private const double PriceRiseThreshold = 0.05;

    public static IReadOnlyList<InsightRecommendation> Generate(InsightsInputs inputs, int deadStockDays, int windowDays)
    {
        var result = new List<InsightRecommendation>();
        var cur = inputs.Currency;

        // Expiry: the whole value of lots about to expire is at risk.
        if (inputs.NearExpiry.Count > 0)
        {
            var value = inputs.NearExpiry.Sum(i => i.Value);
            // Lots with 1 and 5 days left give a soonest of 1, which makes the insight critical.
            var soonest = inputs.NearExpiry.Min(i => i.DaysLeft);
            result.Add(new InsightRecommendation(InsightCategory.Expiry,
                soonest <= CriticalExpiryDays ? InsightSeverity.Critical : InsightSeverity.Warning,
                $"Истекает срок: {inputs.NearExpiry.Count} партий",
                $"{Names(inputs.NearExpiry.Select(i => i.Name))}: ближайший срок через {soonest} дн. Продайте со скидкой, пока не списали {Money(value, cur)}.",
                value));
        }

        // Dead stock: capital frozen in goods unsold for deadStockDays or longer.
        var dead = inputs.DeadStock.Where(d => d.DaysSinceLastSale >= deadStockDays).ToList();
        if (dead.Count > 0)
        {
            var frozen = dead.Sum(d => d.StockValue);
            result.Add(new InsightRecommendation(InsightCategory.DeadStock, InsightSeverity.Warning,
                $"Неликвид: {dead.Count} товаров",
                $"{Names(dead.Select(d => d.Name))} не продаются {deadStockDays}+ дн. В них заморожено {Money(frozen, cur)}.",
                frozen));
        }

        // Lost sales: daily velocity × days out of stock × price.
        if (inputs.Stockouts.Count > 0)
        {
            // A product selling 2 a day, out for 5 days at 40 TJS, adds 400 to the lost estimate.
            var lost = inputs.Stockouts.Sum(s => s.VelocityPerDay * s.DaysOutOfStock * s.UnitPrice);
            result.Add(new InsightRecommendation(InsightCategory.LostSales, InsightSeverity.Critical,
                $"Нет в наличии: {inputs.Stockouts.Count} ходовых товаров",
                $"{Names(inputs.Stockouts.Select(s => s.Name))} закончились. Упущено примерно {Money(lost, cur)}.",
                lost));
        }

        // Debt: what overdue debtors still owe.
        if (inputs.OverdueDebts.Count > 0)
        {
            // Critical only when overdue debt is more than half of all open debt: 600 of 1000 is
            // critical, exactly 500 is a warning. Debtors are named largest debt first.
            var owed = inputs.OverdueDebts.Sum(d => d.Remaining);
            result.Add(new InsightRecommendation(InsightCategory.Debt,
                owed > inputs.OpenDebtTotal / 2 ? InsightSeverity.Critical : InsightSeverity.Warning,
                $"Просроченные долги: {inputs.OverdueDebts.Count}",
                $"{Names(inputs.OverdueDebts.OrderByDescending(d => d.Remaining).Select(d => d.DebtorName))} должны {Money(owed, cur)} из {Money(inputs.OpenDebtTotal, cur)} открытого долга.",
                owed));
        }

        // Staff: the weakest average basket brought up to the best one.
        var baskets = inputs.CashierBaskets.Where(c => c.ReceiptCount > 0).ToList();
        // Needs two cashiers with receipts. Best average 100 and weakest 60 is below 70, so with
        // 50 receipts the impact is 40 × 50 = 2000.
        if (baskets.Count >= 2)
        {
            var best = baskets.MaxBy(c => c.Revenue / c.ReceiptCount)!;
            var weakest = baskets.MinBy(c => c.Revenue / c.ReceiptCount)!;
            var bestAvg = best.Revenue / best.ReceiptCount;
            var weakAvg = weakest.Revenue / weakest.ReceiptCount;
            if (weakAvg < bestAvg * WeakShare)
                result.Add(new InsightRecommendation(InsightCategory.Staff, InsightSeverity.Suggestion,
                    $"Средний чек кассира {weakest.CashierName} ниже",
                    $"{Money(weakAvg, cur)} против {Money(bestAvg, cur)} у {best.CashierName}. Предлагайте сопутствующие товары.",
                    (bestAvg - weakAvg) * weakest.ReceiptCount));
        }

        // Sales: the weakest weekday brought up to the average weekday.
        if (inputs.WeekdayRevenue.Count >= 3)
        {
            // Needs at least three weekdays with sales; the mean counts only the days present.
            // Revenues 100, 100 and 40 give a mean of 80, and 40 is below 56, so the impact is 40.
            var mean = inputs.WeekdayRevenue.Average(w => w.Revenue);
            var weakest = inputs.WeekdayRevenue.MinBy(w => w.Revenue)!;
            if (weakest.Revenue < mean * WeakShare)
                result.Add(new InsightRecommendation(InsightCategory.Sales, InsightSeverity.Info,
                    $"Слабый день: {DayName(weakest.DayOfWeek)}",
                    $"Выручка {Money(weakest.Revenue, cur)} против {Money(mean, cur)} в среднем за {windowDays} дн. Попробуйте акцию в этот день.",
                    mean - weakest.Revenue));
        }

        // Concentration: revenue above half in one category is at risk if that demand falls.
        var categoryTotal = inputs.CategoryRevenue.Sum(c => c.Revenue);
        if (inputs.CategoryRevenue.Count >= 2 && categoryTotal > 0)
        {
            // The impact is the top category's revenue above half the total: 600 of 1000 is a 60%
            // share with an impact of 100.
            var top = inputs.CategoryRevenue.MaxBy(c => c.Revenue)!;
            var share = top.Revenue / categoryTotal;
            if (share > ConcentrationShare)
                result.Add(new InsightRecommendation(InsightCategory.Concentration, InsightSeverity.Info,
                    $"Выручка зависит от категории «{top.Category}»",
                    $"{share:P0} выручки приходится на одну категорию. Развивайте остальные.",
                    top.Revenue - categoryTotal * ConcentrationShare));
        }

        // Cross-sell: receipts with only one of the most frequent pair of categories.
        var pairs = inputs.ReceiptCategories
            .SelectMany(r => r.Categories.SelectMany(a => r.Categories.Where(b => string.CompareOrdinal(a, b) < 0).Select(b => (a, b))))
            .GroupBy(p => p)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.a).ThenBy(g => g.Key.b)
            .FirstOrDefault();
        // Pairs are ordered by ordinal comparison, so each unordered pair is counted once per
        // receipt; the most frequent pair wins, ties broken by name, and it must appear in at
        // least two receipts. The impact is 10% of the summed totals of receipts holding only one
        // of the two: 20 such receipts averaging 50 give 100.
        if (pairs is not null && pairs.Count() >= 2)
        {
            var (a, b) = pairs.Key;
            var single = inputs.ReceiptCategories.Where(r => r.Categories.Contains(a) != r.Categories.Contains(b)).ToList();
            if (single.Count > 0)
                result.Add(new InsightRecommendation(InsightCategory.CrossSell, InsightSeverity.Suggestion,
                    $"«{a}» и «{b}» покупают вместе",
                    $"В {single.Count} чеках была только одна из категорий. Предлагайте вторую у кассы.",
                    single.Average(r => r.Total) * single.Count * CrossSellUptake));
        }

        // Pricing: products sold below the target margin, raised to it.
        var thin = inputs.Products.Where(p => p.Revenue > 0 && (p.Revenue - p.Cogs) / p.Revenue < TargetMargin).ToList();
        // Revenue 100 with cost 90 is a 10% margin, below 15%; the impact is 15 − 10 = 5, the
        // gross profit still needed to reach the target.
        if (thin.Count > 0)
            result.Add(new InsightRecommendation(InsightCategory.Pricing, InsightSeverity.Warning,
                $"Низкая наценка: {thin.Count} товаров",
                $"{Names(thin.Select(p => p.Name))} приносят меньше {TargetMargin:P0} маржи. Пересмотрите цены.",
                thin.Sum(p => p.Revenue * TargetMargin - (p.Revenue - p.Cogs))));

        // Supplier: what a month of purchases costs more after a price rise.
        var rises = inputs.SupplierPriceDeltas
            .Where(d => d.PreviousPrice > 0 && (d.CurrentPrice - d.PreviousPrice) / d.PreviousPrice >= PriceRiseThreshold)
            .ToList();
        // A price going from 10 to 10.5 is a 5% rise and counts; the impact is 0.5 times the
        // monthly units.
        if (rises.Count > 0)
            result.Add(new InsightRecommendation(InsightCategory.Supplier, InsightSeverity.Warning,
                $"Поставщики подняли цены: {rises.Count} позиций",
                $"{Names(rises.Select(r => $"{r.ProductName} ({r.SupplierName})"))}. Сравните предложения.",
                rises.Sum(r => (r.CurrentPrice - r.PreviousPrice) * r.MonthlyUnits)));

        // Severity is sorted by the enum's underlying value, highest first.
        return result
            .OrderByDescending(i => i.Severity)
            .ThenByDescending(i => i.EstimatedImpactTjs)
            .ToList();
    }

    private static string Names(IEnumerable<string> names)
    {
        var list = names.ToList();
        // Five names print as the first three followed by " и др.".
        return string.Join(", ", list.Take(3)) + (list.Count > 3 ? " и др." : string.Empty);
    }

    /// <summary>
    /// The number is cast to DayOfWeek, so 0 gives the Russian name for Sunday.
    /// </summary>
    private static string DayName(int dayOfWeek) =>
        CultureInfo.GetCultureInfo("ru-RU").DateTimeFormat.GetDayName((DayOfWeek)dayOfWeek);

    /// <summary>
    /// Math.Round with digits rounds halves to even: 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static string Money(double amount, string currency) =>
        Math.Round(amount, 0).ToString("0", CultureInfo.InvariantCulture) + " " + currency;
}
