namespace Plumber.Domain.Inventory;

/// <summary>
/// A catalogue item. BasePrice is per BaseUnit; Units lists the units it is counted and sold in.
/// </summary>
public sealed record Product(
    Guid Id,
    Guid StoreId,
    string Sku,
    string NameRu,
    string? Barcode,
    UnitKind BaseUnit,
    Money BasePrice,
    string Manufacturer,
    string Size,
    Material Material,
    IReadOnlyList<ProductUnit> Units)
{
    public string? Rating { get; init; }
    public bool IsFavorite { get; init; }
    public string? ImagePath { get; init; }
    public string? Category { get; init; }

    /// <summary>
    /// A unit the product has no sellable entry for is refused.
    /// </summary>
    public ProductUnit GetSellableUnit(UnitKind unit) =>
        Units.FirstOrDefault(u => u.Unit == unit && u.IsSellable)
        ?? throw new PlumberDomainException($"{NameRu} is not sold in {unit}.");
}

public sealed class UnitConversionService
{
    /// <summary>
    /// The base unit counts 1; any other unit converts through its FactorToBase.
    /// </summary>
    public decimal ToBase(Product product, UnitKind unit, decimal quantity)
    {
        if (unit == product.BaseUnit)
        {
            return quantity;
        }

        var productUnit = product.Units.FirstOrDefault(u => u.Unit == unit)
            ?? throw new PlumberDomainException($"{product.NameRu} has no unit {unit}.");
        return quantity * productUnit.FactorToBase;
    }
}
