namespace Plumber.Domain.Inventory;

public sealed record Supplier(Guid Id, string Name);

/// <summary>
/// A supplier's offer for one product; only active offers are considered for reorders.
/// </summary>
public sealed record SupplierCatalogItem(Guid Id, Guid SupplierId, Guid ProductId, Money PurchasePrice, bool IsActive);
