namespace Plumber.Domain.Inventory;

/// <summary>
/// One receipt of stock, counted in the product's base unit.
/// </summary>
public sealed record InventoryLot(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    decimal QuantityBase,
    Money UnitCost,
    DateTimeOffset ReceivedAtUtc)
{
    public string? BatchNumber { get; init; }
    public DateOnly? ExpirationDate { get; init; }

    /// <summary>
    /// A lot expiring today is not yet expired.
    /// </summary>
    public bool IsExpired(DateOnly today) => ExpirationDate is { } expiry && expiry < today;
}

public sealed record InventoryMovement(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    Guid? LotId,
    decimal QuantityBase,
    InventoryMovementReason Reason,
    Guid? SaleId,
    Guid? UserId,
    DateTimeOffset OccurredAtUtc,
    string Note);

public sealed record InventoryDeduction(IReadOnlyList<InventoryLot> UpdatedLots, IReadOnlyList<InventoryMovement> Movements);

public sealed record InventoryReconciliation(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    decimal LocalQuantityBase,
    decimal ServerQuantityBase,
    string Reason,
    DateTimeOffset CreatedAtUtc);
