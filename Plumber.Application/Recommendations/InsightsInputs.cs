/*
 * Immutable records that carry a shop's figures for one insights window, from its AsOf date back
 * over WindowDays, with money in the named Currency. InsightsInputs bundles the window's revenue,
 * cost of goods and open debt with one list per breakdown: products, near-expiry and dead stock,
 * cashiers, supplier price changes, weekdays, overdue debts, stockouts, categories and per-receipt
 * categories. As records they compare by value, but list members compare by reference, so two
 * inputs with equal contents in different list instances are not equal.
 */
namespace Plumber.Application.Recommendations;

/// <summary>What the shop's data says over the insights window; amounts in Currency.</summary>
public sealed record InsightsInputs(
    DateOnly AsOf,
    int WindowDays,
    double Revenue,
    double Cogs,
    IReadOnlyList<ProductAggregate> Products,
    IReadOnlyList<NearExpiryItem> NearExpiry,
    IReadOnlyList<DeadStockItem> DeadStock,
    IReadOnlyList<CashierBasket> CashierBaskets,
    IReadOnlyList<SupplierPriceDelta> SupplierPriceDeltas,
    IReadOnlyList<WeekdayRevenue> WeekdayRevenue,
    double OpenDebtTotal,
    IReadOnlyList<OverdueDebt> OverdueDebts,
    string Currency,
    IReadOnlyList<StockoutItem> Stockouts,
    IReadOnlyList<CategoryRevenue> CategoryRevenue,
    IReadOnlyList<ReceiptCategories> ReceiptCategories);

/// <summary>
/// One product's totals for the window; Revenue minus Cogs gives its margin, e.g. 500 sold at a
/// cost of 350 leaves 150.
/// </summary>
public sealed record ProductAggregate(
    Guid ProductId,
    string Name,
    double Revenue,
    double Cogs,
    double UnitsSold,
    double OnHand,
    double StockValue,
    int DaysSinceLastSale,
    string? Category,
    string Material);

public sealed record NearExpiryItem(Guid ProductId, string Name, double Quantity, double Value, int DaysLeft);

public sealed record DeadStockItem(Guid ProductId, string Name, double OnHand, double StockValue, int DaysSinceLastSale);

public sealed record CashierBasket(Guid CashierId, int ReceiptCount, double Revenue, string CashierName);

/// <summary>A supplier's price now against before, with the units bought a month.</summary>
public sealed record SupplierPriceDelta(string ProductName, string SupplierName, double PreviousPrice, double CurrentPrice, double MonthlyUnits);

/// <summary>DayOfWeek as an int, Sunday 0.</summary>
public sealed record WeekdayRevenue(int DayOfWeek, double Revenue, int ReceiptCount);

public sealed record OverdueDebt(string DebtorName, double Remaining, int DaysOld);

/// <summary>
/// A product out of stock, with its daily selling rate, how long it has been out and its price per
/// unit.
/// </summary>
public sealed record StockoutItem(Guid ProductId, string Name, double VelocityPerDay, int DaysOutOfStock, double UnitPrice);

public sealed record CategoryRevenue(string Category, double Revenue);

/// <summary>
/// One sale's total together with the categories its lines fell into.
/// </summary>
public sealed record ReceiptCategories(Guid SaleId, IReadOnlyList<string> Categories, double Total);
