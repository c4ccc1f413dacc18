/*
 * Immutable record of what a store owes one supplier for one purchase invoice, tracking the
 * original, paid and remaining amounts with a status.
 */
namespace Plumber.Domain.Finance;

public sealed record SupplierPayable(
    Guid Id,
    Guid StoreId,
    Guid SupplierId,
    Guid PurchaseInvoiceId,
    Money OriginalAmount,
    Money PaidAmount,
    Money RemainingAmount,
    InvoicePaymentStatus Status,
    DateTimeOffset CreatedAtUtc,
    string Note)
{
    public void Validate()
    {
        // Only signs are checked, and zero passes; the three amounts are never compared with one
        // another or with Status.
        if (OriginalAmount.Amount < 0 || PaidAmount.Amount < 0 || RemainingAmount.Amount < 0)
        {
            throw new PlumberDomainException("Supplier payable amounts cannot be negative.");
        }
    }
}
