/*
 * A product unit with its base-unit factor and price; Validate rejects impossible values.
 */
namespace Plumber.Domain.Inventory;

public sealed record ProductUnit(
    Guid Id,
    Guid ProductId,
    UnitKind Unit,
    string DisplayNameRu,
    decimal FactorToBase,
    bool IsSellable,
    Money Price)
{
    public void Validate()
    {
        // A factor of zero also fails; a price of zero passes.
        if (FactorToBase <= 0)
            throw new PlumberDomainException("Unit conversion factor must be positive.");

        if (Price.Amount < 0)
            throw new PlumberDomainException("Unit price cannot be negative.");
    }
}
