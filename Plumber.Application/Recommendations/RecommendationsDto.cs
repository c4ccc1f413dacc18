namespace Plumber.Application.Recommendations;

/// <summary>Категория инсайта (для иконки/цвета в UI).</summary>
public enum InsightCategory
{
    Expiry,       // истечение партий
    DeadStock,    // неликвид
    Supplier,
    Pricing,
    Sales,
    Staff,
    Debt,         // долг покупателей
    LostSales,    // упущенная выручка
    SlowMover,
    Concentration,
    CrossSell,
}

/// <summary>Серьёзность инсайта (для сортировки).</summary>
public enum InsightSeverity
{
    /// <summary>
    /// Values rise from Info to Critical, so sorting by numeric value orders insights by
    /// seriousness.
    /// </summary>
    Info,
    Suggestion,
    Warning,
    Critical,
}

/// <summary>Уверенность прогноза.</summary>
public enum ForecastConfidence
{
    None,
    Low,
    Medium,
    High,
}

/// <summary>Тренд прогноза.</summary>
public enum TrendDirection
{
    Down,
    Flat,
    Up,
}

/// <summary>Флаги рекомендации дозаказа (фиксированный порядок в enum — порядок отображения).</summary>
public enum ReorderFlag
{
    /// <summary>
    /// The planner adds flags in this same order; reordering members changes the display order.
    /// </summary>
    StockoutImminent, // остаток в днях < lead time
    Dead,             // неликвид
    NearExpiry,       // есть быстроистекающие партии
    TrendingUp,       // спрос растёт
    ExpiryCapped,     // заказ ограничен сроком годности
}

/// <summary>Приоритет рекомендации.</summary>
public enum ReorderPriority
{
    /// <summary>
    /// Values rise with the planner's score thresholds: 25 for Medium, 55 for High, 80 for
    /// Critical.
    /// </summary>
    Low,
    Medium,
    High,
    Critical,
}

/// <summary>Вид действия в сводке.</summary>
public enum SummaryActionKind
{
    Reorder,
    Insight,
}
