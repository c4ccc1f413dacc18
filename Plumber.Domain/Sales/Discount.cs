/*
 * Checks a discount against a subtotal: amounts from 0 up to the whole subtotal pass, so 100 off
 * 100 is allowed.
 */
namespace Plumber.Domain.Sales;

public sealed record Discount(decimal Amount, string Reason, Guid AppliedByUserId)
{
    public void Validate(Money subtotal)
    {
        if (Amount < 0m) throw new PlumberDomainException("Discount cannot be negative.");
        if (Amount > subtotal.Amount) throw new PlumberDomainException("Discount cannot exceed the subtotal.");
    }
}
