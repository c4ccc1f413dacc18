/*
 * Immutable customer record scoped to a store; constructing it does not run Validate, so callers
 * invoke that check themselves.
 */
namespace Plumber.Domain.Customers;

public sealed record Customer(
    Guid Id,
    Guid StoreId,
    string Name,
    string Phone,
    string Note,
    int LoyaltyPoints,
    DateTimeOffset CreatedAtUtc)
{
    /// <summary>
    /// Throws PlumberDomainException at the first failed rule, checking a blank or whitespace name
    /// before negative loyalty points; zero points passes.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new PlumberDomainException("Customer name is required.");
        }

        if (LoyaltyPoints < 0)
        {
            throw new PlumberDomainException("Loyalty points cannot be negative.");
        }
    }
}
