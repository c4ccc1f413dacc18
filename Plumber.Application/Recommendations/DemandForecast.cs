namespace Plumber.Application.Recommendations;

/// <summary>Demand seen in the sales history, per day in base units.</summary>
public sealed record DemandForecastResult(
    double DailyVelocityBase,
    double StdDevDaily,
    double[]? SeasonalMonthlyFactors,
    int ObservedDays,
    int? DaysSinceLastSale,
    TrendDirection Trend);

public static class DemandForecast
{
    /// <summary>Change between the two halves of the history that counts as a trend.</summary>
    private const double TrendThreshold = 0.2;
    private const int MinDaysForTrend = 14;
    private const int MinDaysForSeasonality = 365;

    /// <summary>
    /// Uses the points up to asOf. The window runs from the first sale to asOf, days without sales
    /// counting as zero: velocity is its mean, StdDevDaily its standard deviation.
    /// </summary>
    public static DemandForecastResult Compute(IReadOnlyList<DailySalesPoint> sales, DateOnly asOf)
    {
        var points = (sales ?? Array.Empty<DailySalesPoint>()).Where(p => p.Day <= asOf).ToList();
        if (points.Count == 0)
            return new DemandForecastResult(0, 0, null, 0, null, TrendDirection.Flat);

        var first = points.Min(p => p.Day);
        var observed = asOf.DayNumber - first.DayNumber + 1;
        var daily = new double[observed];
        foreach (var p in points)
            daily[p.Day.DayNumber - first.DayNumber] += p.Quantity;

        var velocity = daily.Average();
        var std = Math.Sqrt(daily.Sum(q => (q - velocity) * (q - velocity)) / observed);
        var sold = points.Where(p => p.Quantity > 0).ToList();
        int? sinceLast = sold.Count > 0 ? asOf.DayNumber - sold.Max(p => p.Day).DayNumber : null;

        return new DemandForecastResult(velocity, std, Seasonality(daily, first), observed, sinceLast, Trend(daily));
    }

    private static TrendDirection Trend(double[] daily)
    {
        if (daily.Length < MinDaysForTrend) return TrendDirection.Flat;
        var half = daily.Length / 2;
        var earlier = daily.Take(half).Average();
        var recent = daily.Skip(daily.Length - half).Average();
        if (recent > earlier * (1 + TrendThreshold) && recent > 0) return TrendDirection.Up;
        if (recent < earlier * (1 - TrendThreshold)) return TrendDirection.Down;
        return TrendDirection.Flat;
    }

    /// <summary>
    /// Each month's mean daily sales over the overall mean; only with a year of history, and a
    /// month never seen counts 1.
    /// </summary>
    private static double[]? Seasonality(double[] daily, DateOnly first)
    {
        if (daily.Length < MinDaysForSeasonality) return null;
        var overall = daily.Average();
        if (overall <= 0) return null;
        var factors = new double[12];
        for (var m = 0; m < 12; m++)
        {
            var inMonth = daily.Where((_, i) => first.AddDays(i).Month == m + 1).ToList();
            factors[m] = inMonth.Count > 0 ? inMonth.Average() / overall : 1.0;
        }
        return factors;
    }
}
