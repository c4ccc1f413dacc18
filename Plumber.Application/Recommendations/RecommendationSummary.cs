/*
 * Merges reorder suggestions and insight recommendations into one summary. Suggestions with a
 * positive pack quantity give the item count and order cost, and insight impacts add up to the
 * opportunity total. The urgent reorder items fold into a single action, and each insight becomes
 * its own action. All actions are then ranked by impact and priority, and only the first few are
 * kept.
 */
using System.Globalization;
using Plumber.Domain.Inventory;

namespace Plumber.Application.Recommendations;

/// <summary>
/// Краткое саммари рекомендаций по закупкам и инсайтам: итоги и главные действия, отсортированные по эффекту.
/// </summary>
public sealed record RecommendationSummaryResult(
    int TotalItemsToReorder,
    double TotalOrderCost,
    double TotalOpportunityTjs,
    IReadOnlyList<SummaryAction> TopActions);

public static class RecommendationSummary
{
    public static RecommendationSummaryResult Build(
        IReadOnlyList<ReorderSuggestion> suggestions,
        IReadOnlyList<InsightRecommendation> insights,
        string currency = "TJS",
        int maxActions = 5)
    {
        // Null inputs count as empty lists, so the totals become 0; with both empty, TopActions is
        // an empty list.
        suggestions ??= Array.Empty<ReorderSuggestion>();
        insights ??= Array.Empty<InsightRecommendation>();

        // Suggestions with zero or negative packs are left out of the count, the order cost and
        // the reorder action.
        var toOrder = suggestions.Where(s => s.SuggestedQtyPacks > 0).ToList();
        var totalItemsToReorder = toOrder.Count;
        var totalOrderCost = toOrder.Sum(s => s.EstimatedCost);
        var totalOpportunity = insights.Sum(i => i.EstimatedImpactTjs);

        var allActions = new List<SummaryAction>();

        if (toOrder.Count > 0)
        {
            // Critical and High items are preferred; if there are none, the pool falls back to
            // every item to order, still sorted by urgency.
            var critical = toOrder.Where(s => s.Priority is ReorderPriority.Critical or ReorderPriority.High)
                .OrderByDescending(s => s.UrgencyScore)
                .ToList();
            var pool = critical.Count > 0 ? critical : toOrder.OrderByDescending(s => s.UrgencyScore).ToList();
            var urgentCost = pool.Sum(s => s.EstimatedCost);
            // The highest enum value in the pool picks the wording below: Critical gets the urgent
            // text and any other value gets the plain one.
            var urgentPriority = pool.Max(s => s.Priority);
            var titleText = urgentPriority == ReorderPriority.Critical
                ? $"Срочно пополните {pool.Count} товаров"
                : $"Пополните запасы: {pool.Count} товаров";
            // Up to three names are listed in urgency order; with five items, three names are
            // shown and " и др." is appended.
            var top = string.Join(", ", pool.Take(3).Select(s => s.Name));
            var more = pool.Count > 3 ? " и др." : string.Empty;
            var detail = urgentPriority == ReorderPriority.Critical
                ? $"Заканчиваются: {top}{more}. Закупка примерно на {Money(urgentCost, currency)}, чтобы не потерять продажи."
                : $"К заказу: {top}{more}. Ориентировочная сумма закупки {Money(urgentCost, currency)}.";
            // The reorder action's impact is its purchase cost rounded to 2 decimals, so it is
            // ranked against insight impacts on that figure.
            allActions.Add(new SummaryAction(titleText, detail, Math.Round(urgentCost, 2), urgentPriority, SummaryActionKind.Reorder));
        }

        foreach (var ins in insights)
            allActions.Add(new SummaryAction(
                ins.Title,
                ins.Detail,
                Math.Round(ins.EstimatedImpactTjs, 2),
                MapPriority(ins.Severity),
                SummaryActionKind.Insight));

        // Ties on impact go to the higher priority value; Math.Max keeps at least one action, so
        // maxActions of 0 or -3 still returns 1.
        var topActions = allActions
            .OrderByDescending(a => a.ImpactTjs)
            .ThenByDescending(a => a.Priority)
            .Take(Math.Max(1, maxActions))
            .ToList();

        return new RecommendationSummaryResult(
            totalItemsToReorder,
            Math.Round(totalOrderCost, 2),
            Math.Round(totalOpportunity, 2),
            topActions);
    }

    /// <summary>
    /// Any severity not listed maps to Low.
    /// </summary>
    private static ReorderPriority MapPriority(InsightSeverity severity) => severity switch
    {
        InsightSeverity.Critical => ReorderPriority.Critical,
        InsightSeverity.Warning => ReorderPriority.High,
        InsightSeverity.Suggestion => ReorderPriority.Medium,
        _ => ReorderPriority.Low
    };

    /// <summary>
    /// Rounds to whole units with Math.Round's default to-even rule and invariant digits: 1234.5
    /// with "TJS" gives "1234 TJS".
    /// </summary>
    private static string Money(double amount, string currency)
        => Math.Round(amount, 0).ToString("0", CultureInfo.InvariantCulture) + " " + currency;
}
