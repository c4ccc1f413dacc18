namespace Plumber.Application.Recommendations;

/// <summary>
/// The first week of sales is a collection period: no advice is given until 7 full days have passed
/// since the earliest sale.
/// </summary>
public static class DataCollectionPolicy
{
    public const int CollectionDays = 7;

    /// <summary>Whole days since the earliest sale; 0 without sales.</summary>
    public static int ObservedDays(DateTimeOffset? earliestSaleUtc, DateTimeOffset nowUtc) =>
        earliestSaleUtc is { } first ? Math.Max(0, (int)(nowUtc - first).TotalDays) : 0;

    public static bool IsCollecting(int observedDays) => observedDays < CollectionDays;

    /// <summary>The day of the collection period, from 1 to 7.</summary>
    public static int CollectionDay(int observedDays) => Math.Clamp(observedDays + 1, 1, CollectionDays);
}
