using System.Globalization;
using Plumber.Application.Stores;

namespace Plumber.Application.Recommendations;

/// <summary>
/// Детерминированное ядро рекомендации дозаказа.
/// Чистая функция без IO: по прогнозу продаж, остатку, заказам в пути и политике считает
/// рекомендованный объём в базовых единицах, уровень срочности и read-only список причин.
/// Всё в базовых единицах.
/// </summary>
public static class ReorderPlanner
{
    private const double Eps = 1e-6;
    private const double DaysLeftCap = 999.0; // для нулевой скорости/остатка вместо бесконечности (сериализация)
    private const double VelocityHalfSaturation = 5.0; // скорость, при которой доля срочности = 0.5
    private const double MinSeasonalAdjustment = 0.5;
    private const double MaxSeasonalAdjustment = 2.0;

    public static ReorderSuggestion Plan(ReorderInput input, ReorderPolicy policy, DateOnly asOf)
    {
        policy ??= ReorderPolicy.Default;

        double velocity = Math.Max(0, input.Forecast.DailyVelocityBase);
        double stock = Math.Max(0, input.CurrentStockBase);
        double onOrder = Math.Max(0, input.OnOrderBase);
        int leadTime = input.LeadTimeDays > 0 ? input.LeadTimeDays : policy.DefaultLeadTimeDays;
        int packBase = input.PackSizeBase > 0 ? input.PackSizeBase : 1;
        int minOrderBase = Math.Max(1, input.MinOrderQty);

        // A product with stock but no sales gets infinity; one with neither gets 0. Example: stock
        // 30, velocity 4 gives 7.5 days.
        double daysLeftRaw = velocity > Eps ? stock / velocity : (stock > Eps ? double.PositiveInfinity : 0);
        // Infinity and anything above 999 become 999 so the value can be serialized; 7.5 passes
        // through.
        double daysLeft = double.IsInfinity(daysLeftRaw) ? DaysLeftCap : Math.Min(daysLeftRaw, DaysLeftCap);

        // Safety: max(доп. множитель покрытия lead-time, z·σ_d·√L). Если stdDev неизвестно — та же формула
        // даёт 0 (детерминированная доставка), fallback сводится к чистому safetyFactor.
        double safetyFromFactor = velocity * leadTime * Math.Max(0, policy.SafetyFactor - 1);
        double safetyFromStd = policy.SafetyStockZ * input.Forecast.StdDevDaily * Math.Sqrt(Math.Max(1, leadTime));
        double safety = Math.Max(safetyFromFactor, safetyFromStd);

        double leadTimeDemand = velocity * leadTime;
        double nominalRequirement = leadTimeDemand + safety;

        // Сезонная коррекция: множитель будущего окна покрытия относительно текущего месяца.
        double seasonalAdjustment = SeasonalAdjustment(input.Forecast.SeasonalMonthlyFactors, asOf, leadTime, policy.CoverHorizonDays);

        double coverDemand = velocity * policy.CoverHorizonDays * seasonalAdjustment; // сезонный спрос
        // Lead-time demand, safety stock and the seasonal cover window, minus stock and stock on
        // order, never below zero. Example: v 4, L 3, H 14, no deviation, adjustment 1, stock 30
        // gives 12 + 2.4 + 56 − 30 = 40.4.
        double demand = Math.Max(0, leadTimeDemand + safety + coverDemand - stock - onOrder);

        // Срок годности как ограничение сверху: не заказываем больше, чем velocity × срок годности
        // за вычетом остатка и заказанного.
        double shelfLifeDemand = velocity * policy.DefaultShelfLifeDays;
        // Shelf-life ceiling. Example: shelf life 10 days gives 40 − 30 = 10, so 40.4 is cut to 10
        // and ExpiryCapped is set.
        double shelfLifeCeiling = Math.Max(0, shelfLifeDemand - stock - onOrder);
        double capped = Math.Min(demand, shelfLifeCeiling);
        // Eps keeps floating-point noise from raising the flag when the ceiling was not reached.
        bool expiryCapped = capped + Eps < demand;

        // Rounds up to whole packs. Example: 40.4 with pack 6 gives 7 packs, or 42 units.
        int rawPacks = capped > Eps ? (int)Math.Ceiling(capped / packBase) : 0;
        // The minimum applies to the pack count and only when something is ordered; a zero order
        // stays zero.
        int orderPacks = rawPacks > 0 ? Math.Max(rawPacks, minOrderBase) : 0;
        int suggestedBase = orderPacks * packBase;
        double suggestedCost = suggestedBase * Math.Max(0, input.UnitPrice);

        // ---- Флаги (порядок фиксированный: StockoutImminent, Dead, NearExpiry, TrendingUp, ExpiryCapped)
        var flags = new List<ReorderFlag>();

        double meaningful = policy.MeaningfulQtyBase;

        // Requires some stock, so an item that is already out is not flagged here.
        bool stockoutImminent = velocity > Eps && stock > Eps && daysLeftRaw < leadTime;

        int observed = input.Forecast.ObservedDays;
        var sinceLast = input.Forecast.DaysSinceLastSale;
        bool sufficientWindow = observed >= policy.MinObservedDaysForDeadJudgement;
        // A null days-since-last-sale never counts as dead, nor does a window shorter than the
        // policy minimum.
        bool dead = stock > meaningful && sufficientWindow && sinceLast is { } s && s >= policy.DeadStockDays;

        // Lots below the meaningful quantity are ignored. Already expired lots give a negative day
        // count, so they count as near expiry.
        bool nearExpiry = input.Lots is not null && input.Lots.Any(l =>
            l.QuantityBase >= meaningful && (l.ExpirationDate.DayNumber - asOf.DayNumber) < policy.NearExpiryDays);

        bool trendingUp = input.Forecast.Trend == TrendDirection.Up;

        if (stockoutImminent) flags.Add(ReorderFlag.StockoutImminent);
        if (dead) flags.Add(ReorderFlag.Dead);
        if (nearExpiry) flags.Add(ReorderFlag.NearExpiry);
        if (trendingUp) flags.Add(ReorderFlag.TrendingUp);
        if (expiryCapped) flags.Add(ReorderFlag.ExpiryCapped);

        // ---- Срочность 0..100 (непрерывная, кусочно-линейная).
        // 1) Нет продаж: NearExpiry → 15, Dead → 10, иначе 0.
        // 2) Velocity > 0:
        //    daysLeft ≤ L            : 80 + 20·(0.5·(1−daysLeft/L) + 0.5·velocityShare)
        //    daysLeft ∈ (L, L+H]     : (80 − 60·x01) · (0.6 + 0.4·velocityShare),  x01 = (daysLeft−L)/H
        //    daysLeft > L+H          : 20·(L+H)/daysLeft · (0.6 + 0.4·velocityShare)
        //    + бонусы: +5 TrendingUp, ×0.7 при NearExpiry; clamp [0,100].
        double urgency = ComputeUrgency(velocity, daysLeftRaw, leadTime, policy, dead, nearExpiry, trendingUp);
        ReorderPriority priority = DerivePriority(urgency, stockoutImminent);

        IReadOnlyList<string> reasons = BuildReasons(velocity, stock, daysLeftRaw, leadTime, policy, suggestedBase, dead, nearExpiry, trendingUp, expiryCapped, sinceLast);

        return new ReorderSuggestion(
            input.ProductId, input.ProductName, input.SupplierId, input.SupplierName,
            stock,
            Math.Round(daysLeft, 1),
            Math.Round(nominalRequirement, 2),
            suggestedBase,
            orderPacks,
            Math.Round(Math.Max(0, input.UnitPrice), 2),
            Math.Round(suggestedCost, 2),
            flags, reasons, urgency, priority);
    }

    private static double SeasonalAdjustment(double[]? monthly, DateOnly asOf, int leadTime, int coverHorizon)
    {
        if (monthly is null || monthly.Length != 12 || coverHorizon <= 0) return 1.0;
        double current = monthly[asOf.Month - 1];
        // A zero factor for the current month is treated as 1 to avoid dividing by zero.
        if (current <= Eps) current = 1.0;
        double sum = 0;
        int count = 0;
        // Averages the monthly factor over each day of the window after delivery. Example: L 3, H
        // 14 covers days 3 to 16 from asOf.
        for (int d = leadTime; d < leadTime + coverHorizon; d++)
        {
            int m = asOf.AddDays(d).Month - 1;
            sum += monthly[m];
            count++;
        }
        double future = count > 0 ? sum / count : current;
        // Example: current 1.0, window average 2.6 gives 2.0 after clamping.
        return Math.Clamp(future / current, MinSeasonalAdjustment, MaxSeasonalAdjustment);
    }

    private static double ComputeUrgency(double velocity, double daysLeftRaw, int leadTime,
        ReorderPolicy policy, bool dead, bool nearExpiry, bool trendingUp)
    {
        // Saturating share: v 5 gives 0.5, v 15 gives 0.75, never 1.
        double velocityShare = velocity / (velocity + VelocityHalfSaturation);

        if (velocity <= Eps)
        {
            if (nearExpiry) return 15;
            return dead ? 10 : 0;
        }

        int lt = Math.Max(1, leadTime);
        int h = lt + policy.CoverHorizonDays;
        double daysLeft = double.IsInfinity(daysLeftRaw) ? DaysLeftCap : daysLeftRaw;

        double u; // 0..100
        if (daysLeft <= lt)
        {
            double x01 = 1.0 - (daysLeft / lt);
            // Example: daysLeft 0, share 0.5 gives 80 + 20·(0.5 + 0.25) = 95.
            u = 80 + 20 * (0.5 * x01 + 0.5 * velocityShare);
        }
        else if (daysLeft <= h)
        {
            double y01 = (daysLeft - lt) / Math.Max(Eps, h - lt);
            u = (80 - 60 * y01) * (0.6 + 0.4 * velocityShare);
        }
        else
        {
            // At daysLeft = h the decay is 1, matching the end of the middle band, so the score
            // has no jump there.
            double decay = h / Math.Max(Eps, daysLeft);
            u = 20 * decay * (0.6 + 0.4 * velocityShare);
        }

        if (trendingUp) u += 5;
        // The bonus is applied before the factor: (u + 5)·0.7.
        if (nearExpiry) u *= 0.7;

        return Math.Clamp(Math.Round(u, 1), 0, 100);
    }

    private static ReorderPriority DerivePriority(double urgency, bool stockoutImminent)
    {
        // An imminent stockout is Critical whatever the score.
        if (stockoutImminent || urgency >= 80) return ReorderPriority.Critical;
        if (urgency >= 55) return ReorderPriority.High;
        if (urgency >= 25) return ReorderPriority.Medium;
        return ReorderPriority.Low;
    }

    private static IReadOnlyList<string> BuildReasons(double velocity, double stock, double daysLeftRaw,
        int leadTime, ReorderPolicy policy, double suggestedBase,
        bool dead, bool nearExpiry, bool trendingUp, bool expiryCapped, int? daysSinceLastSale)
    {
        var reasons = new List<string>();

        if (dead)
        {
            string since = daysSinceLastSale is { } sl ? $"не продавался {sl} дн" : "нет продаж за период";
            reasons.Add($"Неликвид: {since} — остаток {Num(stock)} завис без движения");
            if (nearExpiry) reasons.Add($"Есть партии с истечением срока < {policy.NearExpiryDays} дн");
            // Dead items return early, so stock-level and order reasons are never added for them.
            return reasons;
        }

        if (velocity <= Eps)
        {
            reasons.Add("Нет продаж за период — заказ не требуется");
            return reasons;
        }

        if (daysLeftRaw < leadTime)
            reasons.Add($"Заканчивается через {Num(daysLeftRaw)} дн (срок поставки {leadTime} дн)");
        else if (!double.IsInfinity(daysLeftRaw))
            reasons.Add("Хватит на " + Num(daysLeftRaw) + " дн");

        if (suggestedBase > Eps)
            reasons.Add($"Рекомендуем заказать {Num(suggestedBase)} на {policy.CoverHorizonDays} дн");

        if (trendingUp) reasons.Add("Спрос растёт");
        if (nearExpiry) reasons.Add($"Часть остатка истекает < {policy.NearExpiryDays} дн");
        if (expiryCapped) reasons.Add("Заказ ограничен сроком годности");

        return reasons;
    }

    private static string Num(double value) =>
        Math.Round(value, value < 10 ? 1 : 0).ToString("0.#", CultureInfo.InvariantCulture);
}
