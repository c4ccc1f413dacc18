/*
 * Immutable result records for monthly sales, cashier performance, inventory movements and stock
 * losses, with money totals as Money.
 */
namespace Plumber.Domain.Reports;

public sealed record MonthlySalesReport(int Year, int Month, Money NetSales, Money EstimatedProfit);

public sealed record CashierPerformanceReport(Guid CashierId, string CashierName, int ReceiptCount, Money NetSales, Money Discounts);

public sealed record InventoryMovementReport(Guid ProductId, string ProductNameRu, decimal QuantityBase, InventoryMovementReason Reason);

public sealed record StockLossReport(
    Guid ProductId,
    string ProductNameRu,
    InventoryMovementReason Reason,
    decimal QuantityBase,
    Money EstimatedLoss)
{
    /// <summary>
    /// Set only through an object initializer; it and BatchNumber stay null when not given.
    /// </summary>
    public DateOnly? ExpirationDate { get; init; }

    public string? BatchNumber { get; init; }
}
