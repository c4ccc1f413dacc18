namespace Plumber.Application.Recommendations;

/// <summary>Base-unit quantity sold on one day.</summary>
public sealed record DailySalesPoint(DateOnly Day, double Quantity);

/// <summary>A lot on hand as the planner sees it; lots without expiry carry DateOnly.MaxValue.</summary>
public sealed record ReorderLotView(DateOnly ExpirationDate, double QuantityBase);

/// <summary>Everything the planner needs for one product, in base units.</summary>
public sealed record ReorderInput(
    Guid ProductId,
    string ProductName,
    Guid? SupplierId,
    string? SupplierName,
    DemandForecastResult Forecast,
    double CurrentStockBase,
    IReadOnlyList<ReorderLotView> Lots,
    int PackSizeBase,
    int LeadTimeDays,
    int BaseUomId,
    double UnitPrice,
    int MinOrderQty,
    double OnOrderBase = 0);

/// <summary>Planner settings; Default is what the desktop uses.</summary>
public sealed record ReorderPolicy
{
    public static ReorderPolicy Default { get; } = new();

    public int DefaultLeadTimeDays { get; init; } = 3;
    public int CoverHorizonDays { get; init; } = 14;
    /// <summary>Lead-time demand multiplier; 1.2 keeps a fifth of it as safety stock.</summary>
    public double SafetyFactor { get; init; } = 1.2;
    /// <summary>Service-level z for the deviation-based safety stock (1.65 ≈ 95 %).</summary>
    public double SafetyStockZ { get; init; } = 1.65;
    public int DefaultShelfLifeDays { get; init; } = 365;
    public double MeaningfulQtyBase { get; init; } = 1;
    public int MinObservedDaysForDeadJudgement { get; init; } = 30;
    public int DeadStockDays { get; init; } = 60;
    public int NearExpiryDays { get; init; } = 30;
}

public sealed record ReorderSuggestion(
    Guid ProductId,
    string Name,
    Guid? SupplierId,
    string? SupplierName,
    double StockBase,
    double DaysLeft,
    double RequirementBase,
    int SuggestedQtyBase,
    int SuggestedQtyPacks,
    double UnitPrice,
    double EstimatedCost,
    IReadOnlyList<ReorderFlag> Flags,
    IReadOnlyList<string> ReasonText,
    double UrgencyScore,
    ReorderPriority Priority);

public sealed record SummaryAction(string Title, string Detail, double ImpactTjs, ReorderPriority Priority, SummaryActionKind Kind);

public sealed record InsightRecommendation(
    InsightCategory Category,
    InsightSeverity Severity,
    string Title,
    string Detail,
    double EstimatedImpactTjs);
